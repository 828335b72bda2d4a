using ValviRex.FreeRDPKit;

namespace DradaVik.FreeRDP.Worker;

/// <summary>
/// Routes the engine's shared logger to stderr for the worker's lifetime; disposal detaches it
/// before the delegate is freed.
/// </summary>
internal sealed class DiagnosticOutput : IAsyncDisposable
{
    private readonly FRDPLoggerDelegate _loggerDelegate;

    public DiagnosticOutput()
    {
        _loggerDelegate = new FRDPLoggerDelegate
        {
            AddLogEntry = (_, message, severity) => Diagnostics.FreeRdpNativeLogging.Report(severity.ToString().ToUpperInvariant(), message),
        };
        FRDPLogger.Shared.Delegate = _loggerDelegate;
    }

    public ValueTask DisposeAsync()
    {
        FRDPLogger.Shared.Delegate = null;
        _loggerDelegate.Dispose();
        return ValueTask.CompletedTask;
    }
}
