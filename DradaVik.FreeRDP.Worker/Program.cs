/*
 * Entry point of the worker process. It checks two shared DLLs, then parses pipe handles from the
 * arguments. It opens the two anonymous pipes, wraps them in a Channel, and returns the exit code
 * of Host.RunAsync. A failed file check exits with 3 and bad arguments exit with 2.
 */
using System.IO.Pipes;
using DradaVik.FreeRDP.Shared;
using DradaVik.Worker.Shared;

namespace DradaVik.FreeRDP.Worker;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            // Any exception from the check is printed to standard error and ends the process
            // before any pipe is opened.
            WorkerSignatureValidator.EnsureTrustedValviRexFiles(
                AppContext.BaseDirectory,
                "DradaVik.FreeRDP.Shared.dll",
                "DradaVik.Worker.Shared.dll");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }

        if (!WorkerBootstrapArguments.TryParse(args, out var bootstrap))
        {
            return 2;
        }

        // await using disposes in reverse order: host first, then the channel, the pipes and
        // diagnostics last.
        await using var diagnostics = new DiagnosticOutput();
        await using var sendPipe = new AnonymousPipeClientStream(PipeDirection.Out, bootstrap.SendPipeHandle);
        await using var receivePipe = new AnonymousPipeClientStream(PipeDirection.In, bootstrap.ReceivePipeHandle);
        await using var channel = new Channel(receivePipe, sendPipe);
        await using var host = new Host(channel);

        return await host.RunAsync().ConfigureAwait(false);
    }
}
