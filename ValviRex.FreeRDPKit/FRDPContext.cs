/*
 * Ties a managed object to a pointer that native code can carry. The constructor allocates a
 * GCHandle to itself and exposes it as Instance. FromPointer turns such a pointer back into the
 * object, and Dispose frees the handle. Sessions, loggers and delegates are stored in its
 * properties so static native callbacks can reach them from the pointer alone.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace ValviRex.FreeRDPKit;

internal sealed class FRDPContext : IDisposable
{
    bool _isDisposed;

    internal unsafe void* Instance { get; private set; }

    internal FRDPSession? Session { get; set; }

    internal FRDPSessionDelegate? SessionDelegate { get; set; }

    internal FRDPLogger? Logger { get; set; }

    internal FRDPLoggerDelegate? LoggerDelegate { get; set; }

    internal unsafe FRDPContext()
    {
        // A normal, unpinned handle keeps this object alive until Dispose frees it, even when no
        // managed field refers to it.
        var gcHandle = GCHandle.Alloc(this);
        var handle = GCHandle.ToIntPtr(gcHandle);
        Instance = handle.ToPointer();
    }

    internal static unsafe FRDPContext? FromPointer(void* pointer)
    {
        if (pointer == null)
        {
            return null;
        }

        var gcHandle = GCHandle.FromIntPtr((nint)pointer);

        // Returns null when the handle has no target or its target is not an FRDPContext.
        return gcHandle.IsAllocated && gcHandle.Target is FRDPContext context ? context : null;
    }

    public unsafe void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        if (Instance == null)
        {
            return;
        }

        // Clearing these references first means a callback that still resolves this context finds
        // nothing to call into.
        Session = null;
        SessionDelegate = null;
        Logger = null;
        LoggerDelegate = null;

        var gcHandle = GCHandle.FromIntPtr((nint)Instance);
        if (gcHandle.IsAllocated)
        {
            gcHandle.Free();
        }

        Instance = null;
    }
}
