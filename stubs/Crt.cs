// Stand-in for the Microsoft C runtime: heap, math and memory routines, and the exit queue that
// runs the module's static cleanups.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

internal enum __enative_startup_state
{
    uninitialized,
    initializing,
    initialized,
}

internal static unsafe partial class Module1
{
    internal static __enative_startup_state __native_startup_state;
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;

    private static readonly List<IntPtr> exitQueue = new List<IntPtr>();

    /// <summary>Zeroed memory, as the objects built in it expect.</summary>
    internal static void* @new(uint size)
    {
        // Unlike the C runtime's operator new, which leaves new memory uninitialised, this stub
        // clears every byte before returning it, so objects built here start with all fields zero.
        var memory = (void*)Marshal.AllocHGlobal((int)size);
        ZeroBytes(memory, size);
        return memory;
    }

    internal static void ZeroBytes(void* memory, uint size)
    {
        for (var i = 0u; i < size; i++)
        {
            ((byte*)memory)[i] = 0;
        }
    }

    internal static void delete(void* pointer)
    {
        if (pointer != null)
        {
            Marshal.FreeHGlobal((IntPtr)pointer);
        }
    }

    internal static double ceil(double value) => Math.Ceiling(value);

    internal static int memcpy_s(void* destination, uint destinationSize, void* source, uint count)
    {
        if (count == 0)
        {
            return 0;
        }
        if (destination == null)
        {
            return 22;
        }
        if (source == null || destinationSize < count)
        {
            ZeroBytes(destination, destinationSize);
            return source == null ? 22 : 34;
        }
        Buffer.MemoryCopy(source, destination, destinationSize, count);
        return 0;
    }

    internal static int InterlockedDecrement(int* addend) => Interlocked.Decrement(ref *addend);

    /// <summary>Runs the destructor-and-delete routine on an object whose constructor threw.</summary>
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> destructor, void* memory)
    {
        destructor(memory);
    }

    internal static int _atexit_m(delegate*<void> function)
    {
        lock (exitQueue)
        {
            exitQueue.Add((IntPtr)function);
        }
        return 0;
    }

    /// <summary>Runs the queued exit routines, the last queued first, each once.</summary>
    internal static void _exit_callback()
    {
        while (true)
        {
            IntPtr function;
            lock (exitQueue)
            {
                if (exitQueue.Count == 0)
                {
                    return;
                }
                function = exitQueue[exitQueue.Count - 1];
                exitQueue.RemoveAt(exitQueue.Count - 1);
            }
            ((delegate*<void>)function)();
        }
    }

    internal static void _app_exit_callback() => _exit_callback();

    internal static void _cexit() => _exit_callback();
}
