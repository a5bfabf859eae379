/*
 * Checks Module1's start-up state and its lock and handle helpers. The tests read and write
 * Module1's static fields, so parallel test runs are switched off for the whole assembly. The
 * start-up test forces the native state to initializing, expects Initialize to throw a
 * ModuleLoadException wrapping an InvalidOperationException, and then restores the saved state.
 * The lock test pairs references with releases, and the handle test resolves a GCHandle stored in
 * native memory.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
    [Fact]
    public void ModuleStartRanAndAFailingStepNamesItself()
    {
        Assert.True(Module1.GetInitializedFlag());
        Assert.Equal(CrtImplementationDetails.Progress.State.Completed, Module1.startupProgress);
        Assert.Equal(1, Module1.rawDllMainAttached);

        // The saved state is restored after the failing call so later tests still see a completed
        // start-up.
        var saved = Module1.__native_startup_state;
        Module1.__native_startup_state = __enative_startup_state.initializing;
        var languageSupport = (CrtImplementationDetails.LanguageSupport*)Module1.@new(4);
        Module1.LanguageSupportConstruct(languageSupport);
        var error = Assert.Throws<CrtImplementationDetails.ModuleLoadException>(() => Module1.Initialize(languageSupport));
        Module1.LanguageSupportDestruct(languageSupport);
        Module1.__native_startup_state = saved;
        Assert.Equal("The C++ module failed to load during native initialization.\n", error.Message);
        Assert.IsType<InvalidOperationException>(error.InnerException);
    }
}

public unsafe class ModuleLockAndHandleTests
{
    [Fact]
    public void LockCountPairsAndShellComesBackThroughItsHandle()
    {
        // Enter and exit both succeed while references are held. IsLockCreated stays true after
        // ReleaseLock, and only after ReleaseLockReference does it turn false and TryEnterLock
        // fail.
        Assert.True(Module1.AddLockReferenceAndCheck());
        Module1.AddLockReference();
        Assert.True(Module1.TryEnterLock());
        Assert.True(Module1.TryExitLock());
        Module1.ReleaseLock();
        Assert.True(Module1.IsLockCreated());
        Module1.ReleaseLockReference();
        Assert.False(Module1.IsLockCreated());
        Assert.False(Module1.TryEnterLock());

        var shell = new CSQLShell();
        var holder = (SQLShellRoot*)Module1.@new(4);
        *(int*)holder = (int)System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(shell));
        // The holder's first int is a GCHandle to the shell, cast to int. Both accessors resolve
        // it to that same object, and Destruct sets the int to 0.
        Assert.Same(shell, Module1.SQLShellRootMember(holder));
        Assert.Same(shell, Module1.SQLShellRootValue(holder));
        Module1.SQLShellRootDestruct(holder);
        Assert.Equal(0, *(int*)holder);
    }
}
