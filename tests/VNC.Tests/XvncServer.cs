/*
 * Starts a throwaway Xvnc server for tests and exposes its port and display name only once it
 * accepts TCP connections. The constructor writes the password file that vncpasswd produces into a
 * temp directory, reserves a port, starts Xvnc, reads the display number it reports, then polls
 * the port. Dispose kills the process and deletes the directory, and the constructor calls it
 * itself when startup fails.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VNC.Tests;

/// <summary>
/// A local Xvnc (Debian's tigervnc-standalone-server) on a free display and a free port, bound to
/// 127.0.0.1, asking for a VNC password; stopped by its process id.
/// </summary>
public sealed class XvncServer : IDisposable
{
    public const string Password = "vnc-tests";

    private readonly Process _process;
    private readonly DirectoryInfo _directory;

    public XvncServer()
    {
        _directory = Directory.CreateTempSubdirectory("vnc-tests-");
        string passwordFile = Path.Combine(_directory.FullName, "passwd");
        File.WriteAllBytes(passwordFile, RunVncPasswd());

        // Binding to port 0 lets the OS pick a free port; stopping the listener releases it so
        // Xvnc can bind it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // -displayfd 1: Xvnc picks a free display number and writes it to its standard output.
        ProcessStartInfo startInfo = new("Xvnc")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string argument in new[] { "-displayfd", "1", "-geometry", "320x200", "-depth", "24", "-rfbport", Port.ToString(), "-localhost", "-interface", "127.0.0.1", "-SecurityTypes", "VncAuth", "-rfbauth", passwordFile })
        {
            startInfo.ArgumentList.Add(argument);
        }

        _process = Process.Start(startInfo)!;
        // Standard error is read in the background and discarded, so its pipe buffer never fills
        // up and stalls Xvnc.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        Task<string?> displayLine = _process.StandardOutput.ReadLineAsync();
        // A null line means standard output closed before Xvnc reported a display, so the process
        // has ended.
        if (!displayLine.Wait(TimeSpan.FromSeconds(20)) || displayLine.Result is null)
        {
            Dispose();
            throw new InvalidOperationException("Xvnc did not start.");
        }

        // A reported "1" becomes ":1".
        Display = ":" + displayLine.Result.Trim();
        WaitForPort();
    }

    public ushort Port { get; }

    /// <summary>The X display name, such as ":1".</summary>
    public string Display { get; }

    public void Dispose()
    {
        try
        {
            // Kill throws InvalidOperationException when the process has already exited; that
            // exception is swallowed so the temp directory is still deleted.
            _process.Kill();
            _process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }

        _process.Dispose();
        _directory.Delete(recursive: true);
    }

    private static byte[] RunVncPasswd()
    {
        ProcessStartInfo startInfo = new("vncpasswd", "-f")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        using Process process = Process.Start(startInfo)!;
        process.StandardInput.WriteLine(Password);
        // Closing standard input ends vncpasswd's input so that it writes its output and exits.
        process.StandardInput.Close();
        using MemoryStream output = new();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        return output.ToArray();
    }

    private void WaitForPort()
    {
        Stopwatch elapsed = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using TcpClient client = new();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (elapsed.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(100);
            }
        }
    }
}
