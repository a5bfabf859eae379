// Stand-in for the managed start-up support of the C++ runtime that a mixed module links: the
// load-failure exceptions, the uninitializer that runs handlers when the domain goes away, and
// the start-up steps that Initialize drives.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace d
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

internal struct ls { }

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
    internal static int bnq;
    internal static int bng;
    // The start-up ran to its end.
    internal static bool bnl;
    internal static bool bnz;
    // Progress of the native, default-domain, uninitializer and whole start-up steps.
    internal static d.Progress.State bnt;
    internal static d.Progress.State bno;
    internal static d.Progress.State bnw;
    internal static d.Progress.State bnj;
    // Per-process start-up done; native start-up done here; the native runtime started here.
    internal static bool bny;
    internal static bool boa;
    internal static bool boe;
    // Domains that ran Initialize; references to the lock object and its GCHandle.
    internal static int bob;
    internal static int bom;
    internal static void* bol;

    private static readonly PostDllMain* postDllMain = (PostDllMain*)@new(8);
    private static readonly PostRawDllMain* postRawDllMain = (PostRawDllMain*)@new(4);

    /// <summary>The start-up steps, each naming itself in the failure text first.</summary>
    internal static void cwl(d.LanguageSupport* _native_cor_data)
    {
        bnj = d.Progress.State.Started;
        SetHandleTarget((ls*)_native_cor_data, "The C++ module failed to load during native initialization.\n");
        bnt = d.Progress.State.Started;
        if (__native_startup_state == __enative_startup_state.initializing)
        {
            throw new InvalidOperationException("The native start-up of the module is already in progress.");
        }
        if (__native_startup_state == __enative_startup_state.uninitialized && cvu())
        {
            __native_startup_state = __enative_startup_state.initializing;
            PostDllMainConstruct(postDllMain);
            RegisterFirstStaticCleanup();
            PostRawDllMainConstruct(postRawDllMain);
            RegisterSecondStaticCleanup();
            __native_startup_state = __enative_startup_state.initialized;
            boe = true;
            boa = true;
        }
        bnt = d.Progress.State.Completed;

        bno = d.Progress.State.Started;
        InitializeDefaultAppDomain(_native_cor_data);
        bno = d.Progress.State.Completed;

        bnw = d.Progress.State.Started;
        InitializeUninitializer(_native_cor_data);
        bnq = 1;
        bnw = d.Progress.State.Completed;

        bnl = true;
        bnz = true;
        bnj = d.Progress.State.Completed;
    }

    /// <summary>Per-process start-up, done once, by the default domain.</summary>
    internal static void cvx()
    {
        if (cvt() && !bny)
        {
            AppDomain.CurrentDomain.ProcessExit += (source, arguments) => ProcessExitCallback(null);
            bny = true;
        }
    }

    internal static bool cvt() => AppDomain.CurrentDomain.IsDefaultAppDomain();

    internal static bool cvu() => IsManagedInitializationSafe();

    /// <summary>The last domain is gone: the process-wide cleanup runs.</summary>
    internal static void cwo()
    {
        ProcessExitCallback(null);
    }

    internal static void cxb(object value)
    {
        bol = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(value));
    }

    internal static object cxc() => bol == null ? null : GCHandle.FromIntPtr((IntPtr)bol).Target;

    internal static void cxd()
    {
        if (bol != null)
        {
            GCHandle.FromIntPtr((IntPtr)bol).Free();
            bol = null;
        }
    }

    internal static void cqp() => PostDllMainDestruct(postDllMain);

    internal static void crm() => RawDllMainDetach();
}
