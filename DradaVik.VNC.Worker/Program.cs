/*
 * Checks two shared libraries in the app's base directory, then parses pipe handles from the
 * arguments, wraps the two anonymous pipes in a channel, and returns the exit code from the host's
 * run loop.
 */
namespace DradaVik.VNC.Worker;

using System.IO.Pipes;
using System.Threading.Tasks;
using DradaVik.VNC.Shared;
using DradaVik.Worker.Shared;

internal static class Program
{
	public static async Task<int> Main(string[] args)
	{
		try
		{
			WorkerSignatureValidator.EnsureTrustedValviRexFiles(AppContext.BaseDirectory, "DradaVik.VNC.Shared.dll", "DradaVik.Worker.Shared.dll");
		}
		catch (Exception ex)
		{
			// If the check throws, only its message goes to stderr, and the process exits with
			// code 3 before any pipe is opened.
			Console.Error.WriteLine(ex.Message);
			return 3;
		}

		if (!WorkerBootstrapArguments.TryParse(args, out WorkerBootstrapArguments bootstrap))
		{
			// Exit code 2 means the arguments could not be parsed, and nothing is written.
			return 2;
		}

		await using var sendPipe = new AnonymousPipeClientStream(PipeDirection.Out, bootstrap.SendPipeHandle);
		await using var receivePipe = new AnonymousPipeClientStream(PipeDirection.In, bootstrap.ReceivePipeHandle);
		// The channel takes the receive pipe first. Disposal runs in reverse order: the host, then
		// the channel, then the pipes.
		await using var channel = new DradaVik.VNC.Shared.Channel(receivePipe, sendPipe);
		await using var host = new Host(channel);
		return await host.RunAsync().ConfigureAwait(continueOnCapturedContext: false);
	}
}
