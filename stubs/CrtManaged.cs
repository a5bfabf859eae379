// Stand-in for the managed start-up support of the C++ runtime that a mixed module links: the
// load-failure exceptions, the uninitializer that runs handlers when the domain goes away, and
// the start-up steps that Initialize drives.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
    /// <summary>One word: a GCHandle holding the current load-failure text.</summary>
    internal struct LanguageSupport
    {
        internal int handle;
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message) { }

        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    /// <summary>Runs its handlers, the last added first, when the domain unloads or the process exits.</summary>
    internal sealed class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly List<EventHandler> handlers = new List<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += Uninitialize;
            AppDomain.CurrentDomain.ProcessExit += Uninitialize;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Add(handler);
            }
        }

        private void Uninitialize(object source, EventArgs arguments)
        {
            EventHandler[] pending;
            lock (handlers)
            {
                pending = handlers.ToArray();
                handlers.Clear();
            }
            for (var i = pending.Length - 1; i >= 0; i--)
            {
                pending[i](source, arguments);
            }
        }
    }

    internal static class Progress
    {
        internal enum State
        {
            Unloaded,
            Started,
            Completed,
        }
    }
}

internal struct StringRoot { }

internal struct PostDllMain
{
    internal int isDll;
    internal int instance;
}

internal struct PostRawDllMain
{
    internal int unused;
}

internal static unsafe partial class Module1
{
    // Uninitialize work is registered; the latch lets one DomainUnload through.
    internal static int uninitializeCounter;
    internal static int uninitializeLatch;
    // The start-up ran to its end.
    internal static bool loadedFlag;
    internal static bool initializedFlag;
    // Progress of the native, default-domain, uninitializer and whole start-up steps.
    internal static CrtImplementationDetails.Progress.State nativeProgress;
    internal static CrtImplementationDetails.Progress.State defaultDomainProgress;
    internal static CrtImplementationDetails.Progress.State uninitializerProgress;
    internal static CrtImplementationDetails.Progress.State startupProgress;
    // Per-process start-up done; native start-up done here; the native runtime started here.
    internal static bool perProcessInitialized;
    internal static bool nativeInitializedHere;
    internal static bool nativeRuntimeStarted;
    // Domains that ran Initialize; references to the lock object and its GCHandle.
    internal static int domainCount;
    internal static int lockReferenceCount;
    internal static void* lockHandle;

    private static readonly PostDllMain* postDllMain = (PostDllMain*)@new(8);
    private static readonly PostRawDllMain* postRawDllMain = (PostRawDllMain*)@new(4);

    /// <summary>The start-up steps, each naming itself in the failure text first.</summary>
    internal static void RunStartupSteps(CrtImplementationDetails.LanguageSupport* _native_cor_data)
    {
        startupProgress = CrtImplementationDetails.Progress.State.Started;
        SetHandleTarget((StringRoot*)_native_cor_data, "The C++ module failed to load during native initialization.\n");
        nativeProgress = CrtImplementationDetails.Progress.State.Started;
        if (__native_startup_state == __enative_startup_state.initializing)
        {
            throw new InvalidOperationException("The native start-up of the module is already in progress.");
        }
        if (__native_startup_state == __enative_startup_state.uninitialized && IsManagedStartupSafe())
        {
            __native_startup_state = __enative_startup_state.initializing;
            PostDllMainConstruct(postDllMain);
            RegisterFirstStaticCleanup();
            PostRawDllMainConstruct(postRawDllMain);
            RegisterSecondStaticCleanup();
            __native_startup_state = __enative_startup_state.initialized;
            nativeRuntimeStarted = true;
            nativeInitializedHere = true;
        }
        nativeProgress = CrtImplementationDetails.Progress.State.Completed;

        defaultDomainProgress = CrtImplementationDetails.Progress.State.Started;
        InitializeDefaultAppDomain(_native_cor_data);
        defaultDomainProgress = CrtImplementationDetails.Progress.State.Completed;

        uninitializerProgress = CrtImplementationDetails.Progress.State.Started;
        InitializeUninitializer(_native_cor_data);
        uninitializeCounter = 1;
        uninitializerProgress = CrtImplementationDetails.Progress.State.Completed;

        loadedFlag = true;
        initializedFlag = true;
        startupProgress = CrtImplementationDetails.Progress.State.Completed;
    }

    /// <summary>Per-process start-up, done once, by the default domain.</summary>
    internal static void InitializePerProcess()
    {
        if (IsDefaultAppDomain() && !perProcessInitialized)
        {
            AppDomain.CurrentDomain.ProcessExit += (source, arguments) => ProcessExitCallback(null);
            perProcessInitialized = true;
        }
    }

    internal static bool IsDefaultAppDomain() => AppDomain.CurrentDomain.IsDefaultAppDomain();

    internal static bool IsManagedStartupSafe() => IsManagedInitializationSafe();

    /// <summary>The last domain is gone: the process-wide cleanup runs.</summary>
    internal static void LastDomainCleanup()
    {
        ProcessExitCallback(null);
    }

    internal static void AllocateLockHandle(object value)
    {
        lockHandle = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(value));
    }

    internal static object GetLockObject() => lockHandle == null ? null : GCHandle.FromIntPtr((IntPtr)lockHandle).Target;

    internal static void FreeLockHandle()
    {
        if (lockHandle != null)
        {
            GCHandle.FromIntPtr((IntPtr)lockHandle).Free();
            lockHandle = null;
        }
    }

    internal static void PostDllMainCleanup() => PostDllMainDestruct(postDllMain);

    internal static void PostRawDllMainCleanup() => RawDllMainDetach();
}
