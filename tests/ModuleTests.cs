using System;
using Xunit;

public unsafe class ModuleTests
{
    [Fact]
    public void ModuleStartRanAndAFailingStepNamesItself()
    {
        Assert.True(Module1.GetInitializedFlag());
        Assert.Equal(d.Progress.State.Completed, Module1.bnj);
        Assert.Equal(1, Module1.rawDllMainAttached);

        var saved = Module1.__native_startup_state;
        Module1.__native_startup_state = __enative_startup_state.initializing;
        var languageSupport = (d.LanguageSupport*)Module1.@new(4);
        Module1.LanguageSupportConstruct(languageSupport);
        var error = Assert.Throws<d.ModuleLoadException>(() => Module1.Initialize(languageSupport));
        Module1.LanguageSupportDestruct(languageSupport);
        Module1.__native_startup_state = saved;
        Assert.Equal("The C++ module failed to load during native initialization.\n", error.Message);
        Assert.IsType<InvalidOperationException>(error.InnerException);
    }
}
