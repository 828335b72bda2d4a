using System.Diagnostics;
using System.IO.Pipes;
using DradaVik.Worker.Shared;

namespace WorkerParent;

/// <summary>
/// A started worker: its process and the parent's ends of the two anonymous pipes the worker was
/// given (FromWorker to read what the worker sends, ToWorker to write to it). The worker's stderr
/// is drained line by line into ErrorLine. Common to every worker.
/// </summary>
public sealed class WorkerProcess : IAsyncDisposable
{
    private readonly AnonymousPipeServerStream _fromWorker;
    private readonly AnonymousPipeServerStream _toWorker;

    private WorkerProcess(Process process, AnonymousPipeServerStream fromWorker, AnonymousPipeServerStream toWorker)
    {
        Process = process;
        _fromWorker = fromWorker;
        _toWorker = toWorker;
    }

    public Process Process { get; }

    public Stream FromWorker => _fromWorker;

    public Stream ToWorker => _toWorker;

    /// <summary>
    /// The worker executable of that name beside this program.
    /// </summary>
    public static string BesideParent(string workerName)
    {
        return Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? workerName + ".exe" : workerName);
    }

    public static WorkerProcess Start(string executablePath, Action<string> errorLine)
    {
        AnonymousPipeServerStream fromWorker = new(PipeDirection.In, HandleInheritability.Inheritable);
        AnonymousPipeServerStream toWorker = new(PipeDirection.Out, HandleInheritability.Inheritable);
        ProcessStartInfo startInfo = new(executablePath)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        WorkerBootstrapArguments arguments = new(fromWorker.GetClientHandleAsString(), toWorker.GetClientHandleAsString());
        foreach (string argument in arguments.ToArguments())
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process process = new() { StartInfo = startInfo };
        process.ErrorDataReceived += (_, line) =>
        {
            if (line.Data is not null)
            {
                errorLine(line.Data);
            }
        };
        process.Start();
        process.BeginErrorReadLine();
        // The worker holds its own copies now; closing ours lets each side see the other's close.
        fromWorker.DisposeLocalCopyOfClientHandle();
        toWorker.DisposeLocalCopyOfClientHandle();
        return new WorkerProcess(process, fromWorker, toWorker);
    }

    /// <summary>
    /// Closes the parent's pipe ends, which tells the worker the channel is gone.
    /// </summary>
    public void ClosePipes()
    {
        _toWorker.Dispose();
        _fromWorker.Dispose();
    }

    /// <summary>
    /// The worker's exit code, or null if it is still running after the timeout.
    /// </summary>
    public async Task<int?> WaitForExitAsync(TimeSpan timeout)
    {
        using CancellationTokenSource timeoutCts = new(timeout);
        try
        {
            await Process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            return Process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        ClosePipes();
        if (await WaitForExitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false) is null)
        {
            Process.Kill(entireProcessTree: true);
            await Process.WaitForExitAsync().ConfigureAwait(false);
        }

        Process.Dispose();
    }
}
