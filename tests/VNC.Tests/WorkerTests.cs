/*
 * Runs the VNC worker as a child process through the example parent VncDemo and checks its
 * protocol against a local Xvnc server from the XvncServer fixture. A new parent is built in
 * InitializeAsync and disposed in DisposeAsync, so each test starts and ends its own worker while
 * sharing one server. Tests send events or requests over _parent.Channel and wait for worker
 * messages with WaitForAsync and a predicate. They then confirm the effect on the remote desktop
 * through an XDisplay client opened on the server's display.
 */
using System.Diagnostics;
using DradaVik.VNC.Shared;
using WorkerParent;

namespace VNC.Tests;

/// <summary>
/// The VNC worker started as its parent starts it (the example parent's VNC driving), against a
/// local Xvnc; what reached the remote desktop is read back through an X client on its display.
/// </summary>
public sealed class WorkerTests : IClassFixture<XvncServer>, IAsyncLifetime
{
    /// <summary>
    /// The limit for each wait on the X display in the input and clipboard tests.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly XvncServer _server;
    private VncDemo _parent = null!;

    public WorkerTests(XvncServer server)
    {
        _server = server;
    }

    public Task InitializeAsync()
    {
        _parent = new VncDemo(XvncServer.Password);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _parent.DisposeAsync();
    }

    [Fact]
    public void StartChecks_ExitWith2OnBadArgumentsAnd3OnAMissingCompanionFile()
    {
        // Arguments the worker cannot use make it exit with code 2.
        Assert.Equal(2, RunWorker(WorkerProcess.BesideParent("DradaVik.VNC.Worker"), "--send-pipe", "x"));

        DirectoryInfo copy = Directory.CreateTempSubdirectory("vnc-worker-");
        try
        {
            // The worker and its sibling files are copied into a temporary folder and one
            // companion DLL is removed, so the start check must notice the gap and exit with 3.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "DradaVik.*"))
            {
                File.Copy(file, Path.Combine(copy.FullName, Path.GetFileName(file)));
            }

            File.Delete(Path.Combine(copy.FullName, "DradaVik.VNC.Shared.dll"));
            Assert.Equal(3, RunWorker(Path.Combine(copy.FullName, "DradaVik.VNC.Worker")));
        }
        finally
        {
            // The copy is removed even when an assertion fails.
            copy.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task Hello_AnswersProtocolVersion4WithTheWorkersProcessId()
    {
        HelloResponse? hello = await _parent.StartAsync();

        // The worker answers Hello with protocol version 4 and its own process id, which belongs
        // to a separate process whose name starts with DradaVik.VNC.
        Assert.Equal(4, hello?.ProtocolVersion);
        Assert.NotEqual(Environment.ProcessId, hello?.WorkerProcessId);
        Assert.StartsWith("DradaVik.VNC", Process.GetProcessById(hello!.WorkerProcessId).ProcessName, StringComparison.Ordinal);
    }

    [Fact]
    public async Task Connect_AsksTheParentForThePasswordAndConnects()
    {
        await _parent.StartAsync();
        ConnectionState? state = await _parent.ConnectAsync("127.0.0.1", _server.Port);

        // Status 2 is what a connected session reports in these tests; the password prompt arrives
        // as its own request, which the parent answers.
        Assert.Equal(2, state?.Status);
        AuthenticationPromptRequest? prompt = await _parent.WaitForAsync<AuthenticationPromptRequest>(WorkerMessageType.AuthenticationRequest, _ => true);
        Assert.Equal(0, prompt?.AuthenticationType);
        Assert.True(prompt?.RequiresPassword);
        SessionState? session = await _parent.WaitForAsync<SessionState>(WorkerMessageType.SessionStateChanged, s => s.Status == 2);
        Assert.True(session?.CanSetResolution);
        Assert.Single(session!.Screens);
    }

    [Fact]
    public async Task Connect_WithAWrongPassword_EndsWithAnAuthenticationError()
    {
        // This test uses its own parent with the wrong password, disposed by its own using apart
        // from _parent.
        await using VncDemo parent = new("not-the-password");
        await parent.StartAsync();
        ConnectionState? state = await parent.ConnectAsync("127.0.0.1", _server.Port);

        // Wrong credentials end at status 0, with the error flagged as an authentication error to
        // be shown to the user.
        Assert.Equal(0, state?.Status);
        Assert.True(state?.IsAuthenticationError);
        Assert.True(state?.DisplayErrorToUser);
        Assert.False(string.IsNullOrEmpty(state?.ErrorDescription));
    }

    [Fact]
    public async Task Framebuffer_LiesInTheParentsSharedMemoryAndShowsTheRemoteScreen()
    {
        using (XDisplay display = new(_server.Display))
        {
            // The background is set before connecting, so the first frames already carry the
            // colour.
            display.SetRootBackground(0x3366CC);
        }

        await ConnectAsync();
        FramebufferInfo? framebuffer = await _parent.WaitForAsync<FramebufferInfo>(WorkerMessageType.FramebufferReady, _ => true);
        // The worker's buffer is found by name among the parent's shared memory mappings, and it
        // holds at least 4 bytes per pixel.
        Assert.NotNull(_parent.Framebuffers.Find(framebuffer!.MappingName));
        Assert.True(framebuffer.BufferSize >= (long)framebuffer.Width * framebuffer.Height * 4);

        // The wait ends on an update that reaches the bottom-right corner once the pixel there
        // reads #3366CC.
        FramebufferRegion corner = new() { X = framebuffer.Width - 1, Y = framebuffer.Height - 1 };
        FramebufferRegion? update = await _parent.WaitForAsync<FramebufferRegion>(
            WorkerMessageType.FramebufferUpdated,
            region => region.X + region.Width == framebuffer.Width && region.Y + region.Height == framebuffer.Height && _parent.ReadPixel(corner) == "#3366CC");
        Assert.NotNull(update);
    }

    [Fact]
    public async Task Cursor_ARemoteCursorChangeReachesTheParentAsAnImage()
    {
        await ConnectAsync();
        using XDisplay display = new(_server.Display);
        display.SetRootCursor(68);
        // A pointer move over the remote screen follows the cursor change, and the wait ignores
        // empty cursor messages.
        await _parent.Channel.SendEventAsync(WorkerMessageType.MouseMove, new MouseMove { X = 50, Y = 60 });

        CursorInfo? cursor = await _parent.WaitForAsync<CursorInfo>(WorkerMessageType.CursorUpdated, c => !c.IsEmpty);
        Assert.NotNull(cursor);
        // Cursor pixels take 4 bytes each, and at least one pixel has 255 in its fourth byte.
        Assert.Equal(cursor.Width * cursor.Height * 4, cursor.PixelData?.Length);
        Assert.Contains(cursor.PixelData!.Where((_, index) => index % 4 == 3), alpha => alpha == 255);
    }

    [Fact]
    public async Task Input_KeysAndPointerButtonsReachTheRemoteDesktop()
    {
        await ConnectAsync();
        using XDisplay display = new(_server.Display);
        display.OpenInputWindow();

        await _parent.Channel.SendEventAsync(WorkerMessageType.MouseMove, new MouseMove { X = 30, Y = 40 });
        await _parent.Channel.SendEventAsync(WorkerMessageType.MouseButtonDown, new MouseButtonInfo { X = 30, Y = 40, Button = 2 });
        await _parent.Channel.SendEventAsync(WorkerMessageType.MouseButtonUp, new MouseButtonInfo { X = 30, Y = 40, Button = 2 });
        // The parent's button 2 arrives on the X display as button 3, at the position that was
        // sent.
        Assert.Equal((3u, 30, 40), display.WaitForButtonPress(Timeout));

        await _parent.Channel.SendEventAsync(WorkerMessageType.MouseScroll, new MouseScroll { X = 30, Y = 40, DeltaY = -1 });
        // A scroll with DeltaY -1 reaches the display as a press of button 5.
        Assert.Equal(5u, display.WaitForButtonPress(Timeout)?.Button);

        await _parent.Channel.SendEventAsync(WorkerMessageType.KeyDown, new KeySymbolInput { KeySymbol = 0x62 });
        await _parent.Channel.SendEventAsync(WorkerMessageType.KeyUp, new KeySymbolInput { KeySymbol = 0x62 });
        // The key symbol reaches the X input window unchanged.
        Assert.Equal(0x62ul, display.WaitForKeyPress(Timeout));
    }

    [Fact]
    public async Task Clipboard_TextGoesFromTheParentToTheRemoteDesktopAndBack()
    {
        await ConnectAsync();
        // Text is sent only after the worker has asked the parent to monitor its clipboard.
        await _parent.WaitForAsync<ClipboardMonitoring>(WorkerMessageType.ClipboardSetMonitoring, monitoring => monitoring.Enabled);

        await _parent.Channel.SendEventAsync(WorkerMessageType.ClipboardTextChanged, new ClipboardTextSnapshot { HasText = true, Text = "from the parent" });
        using (XDisplay reader = new(_server.Display))
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            // Polls every 100 ms until the X clipboard shows the text or Timeout passes; the
            // assert after the loop reports the last value.
            while (reader.ReadClipboard() != "from the parent" && elapsed.Elapsed < Timeout)
            {
                Thread.Sleep(100);
            }

            Assert.Equal("from the parent", reader.ReadClipboard());
        }

        using CancellationTokenSource stop = new();
        // An X client owns the clipboard on a background task until it is cancelled, and the
        // worker has to pick up that text and pass it to the parent.
        Task owner = Task.Run(() =>
        {
            using XDisplay display = new(_server.Display);
            display.ServeClipboard("from the remote desktop", stop.Token);
        });
        ClipboardText? text = await _parent.WaitForAsync<ClipboardText>(WorkerMessageType.ClipboardSetText, t => t.Text == "from the remote desktop");
        stop.Cancel();
        await owner;
        Assert.NotNull(text);
    }

    [Fact]
    public async Task ResolutionSet_ResizesTheRemoteDesktopAndReplacesTheFramebuffer()
    {
        await ConnectAsync();
        FramebufferInfo? first = await _parent.WaitForAsync<FramebufferInfo>(WorkerMessageType.FramebufferReady, _ => true);
        // The new size is 64 pixels wider and 48 pixels taller than the first framebuffer.
        uint width = (uint)first!.Width + 64;
        uint height = (uint)first.Height + 48;

        BooleanResult? result = await _parent.Channel.SendRequestAsync<BooleanResult>(WorkerMessageType.ResolutionSet, new ResolutionRequest { WidthInPixels = width, HeightInPixels = height, ScaleFactor = 1 });

        Assert.True(result?.Result);
        // A buffer of the new size arrives, then the first one is deallocated by its mapping name,
        // which the parent no longer holds.
        FramebufferInfo? resized = await _parent.WaitForAsync<FramebufferInfo>(WorkerMessageType.FramebufferReady, info => info.Width == width && info.Height == height);
        Assert.NotNull(resized);
        Assert.NotNull(await _parent.WaitForAsync<FramebufferDeallocation>(WorkerMessageType.FramebufferDeallocate, d => d.MappingName == first.MappingName));
        Assert.Null(_parent.Framebuffers.Find(first.MappingName));
    }

    [Fact]
    public async Task Disconnect_EndsTheSessionWithoutAnErrorAndReleasesTheFramebuffer()
    {
        await ConnectAsync();

        // The disconnect ends with status 0 and no error; the framebuffer is then released and
        // deallocated, leaving the parent with no mappings.
        await _parent.Channel.SendRequestAsync<Empty>(WorkerMessageType.Disconnect, null);

        ConnectionState? state = await _parent.WaitForAsync<ConnectionState>(WorkerMessageType.ConnectionStateChanged, s => s.Status == 0);
        Assert.NotNull(state);
        Assert.Null(state.ErrorDescription);
        Assert.NotNull(await _parent.WaitForAsync<Empty>(WorkerMessageType.FramebufferReleased, _ => true));
        Assert.NotNull(await _parent.WaitForAsync<FramebufferDeallocation>(WorkerMessageType.FramebufferDeallocate, _ => true));
        Assert.Equal(0, _parent.Framebuffers.Count);
    }

    [Fact]
    public async Task ClosingTheChannel_DuringASession_EndsTheWorkerWithExitCode0()
    {
        await ConnectAsync();

        // Closing the channel in the middle of a session makes the worker exit with code 0.
        Assert.Equal(0, await _parent.CloseAsync());
    }

    private async Task ConnectAsync()
    {
        await _parent.StartAsync();
        Assert.Equal(2, (await _parent.ConnectAsync("127.0.0.1", _server.Port))?.Status);
    }

    private static int RunWorker(string path, params string[] arguments)
    {
        using Process process = Process.Start(path, arguments);
        // The worker must exit within 30 seconds, and its exit code is returned for the caller to
        // check.
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(30)));
        return process.ExitCode;
    }
}
