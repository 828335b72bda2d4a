/*
 * Routes native log entries to a managed AddLogEntry handler. The public constructor builds a
 * context whose Logger is the shared logger. It then creates the native delegate with that
 * context's pointer and the static callback, and the context records this object as its
 * LoggerDelegate. When native code calls back, _AddLogEntry resolves the context pointer to the
 * logger and the delegate and invokes AddLogEntry.
 */
using System;

using System.Diagnostics.CodeAnalysis;

using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

public sealed class FRDPLoggerDelegate : IDisposable
{
    public delegate void AddLogEntryHandler(FRDPLogger logger, string message, FRDPLogSeverity severity);

    bool _isDisposed;

    readonly FRDPContext _context;

    public AddLogEntryHandler? AddLogEntry;

    internal unsafe void* Instance { get; private set; }

    private unsafe FRDPLoggerDelegate(FRDPContext context, void* instance)
    {
        _context = context;

        // This check runs after _context is set but before the context records this object, so a
        // null native result leaves the context's LoggerDelegate unset.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));

        Instance = instance;

        context.LoggerDelegate = this;
    }

    /// <summary>
    /// The native delegate receives the context's GCHandle pointer, which _AddLogEntry resolves
    /// from its context argument.
    /// </summary>
    private unsafe FRDPLoggerDelegate(FRDPContext context) : this(context, frdp_logger_delegate_create(context.Instance, _AddLogEntryHandler))
    { }

    public FRDPLoggerDelegate() : this(new FRDPContext { Logger = FRDPLogger.Shared }) { }

    public unsafe void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        // The native delegate is destroyed before the context, so no callback can read the
        // context's handle after it is freed.
        if (Instance != null)
        {
            frdp_logger_delegate_destroy(Instance);
            Instance = null;
        }

        _context.Dispose();
    }

    static unsafe bool TryGetLoggerAndDelegate(void* context, [NotNullWhen(returnValue: true)] out FRDPLogger? logger, [NotNullWhen(returnValue: true)] out FRDPLoggerDelegate? loggerDelegate)
    {
        var frdpContext = FRDPContext.FromPointer(context);

        if (frdpContext == null)
        {
            logger = null;
            loggerDelegate = null;
            return false;
        }

        logger = frdpContext.Logger;
        loggerDelegate = frdpContext.LoggerDelegate;

        // Both must be set. A context whose references were cleared by its Dispose yields false,
        // which turns the callback into a no-op.
        return logger != null && loggerDelegate != null;
    }

    unsafe static void _AddLogEntry(void* logger, void* context, string message, int severity)
    {
        if (!TryGetLoggerAndDelegate(context, out var frdpLogger, out var loggerDelegate))
        {
            return;
        }

        // The int severity is cast to the enum unchecked. A null AddLogEntry means the entry is
        // dropped.
        loggerDelegate.AddLogEntry?.Invoke(frdpLogger, message, (FRDPLogSeverity)severity);
    }

    /// <summary>
    /// Held in a static field so the delegate handed to native code stays reachable and is never
    /// collected while native code may call it.
    /// </summary>
    static readonly unsafe AddLogEntryDelegate? _AddLogEntryHandler = _AddLogEntry;
}
