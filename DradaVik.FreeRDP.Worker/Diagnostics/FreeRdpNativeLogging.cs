namespace DradaVik.FreeRDP.Worker.Diagnostics;

/// <summary>
/// Writes the engine's log lines and the worker's own notes to stderr; stdout stays free, and the
/// parent reads stderr for diagnostics.
/// </summary>
internal static class FreeRdpNativeLogging
{
    private static readonly Lock Gate = new();

    public static void Report(string level, string message)
    {
        using Lock.Scope scope = Gate.EnterScope();
        Console.Error.WriteLine($"[FreeRDP {level}] {message}");
    }
}
