/*
 * Runs the real worker executable through the example FreeRdpWorkerParent, which starts it as a
 * separate process and answers its requests. Every test except the start-up one talks to the
 * worker only through requests, sent input and received events. It waits for events by type, and
 * often by content, after a count taken before the action. ConnectAsync is the common path: it
 * connects with fixed 640 by 400 options and credentials, and it returns only once the session is
 * connected and its display channel is ready. Each parent is disposed with await using so its
 * worker process does not outlive the test.
 */
using System.Diagnostics;
using DradaVik.FreeRDP.Shared;
using WorkerParent;

// Each test starts worker processes with inheritable pipe handles; run one at a time so no worker
// inherits another's pipe ends.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeRDP.Worker.Tests;

/// <summary>
/// The worker's jobs, run as its parent runs them: the example parent starts the worker beside the
/// tests, which runs the stand-in engine.
/// </summary>
public sealed class WorkerSessionTests
{
    /// <summary>
    /// Passed as a virtual-key value in KeyboardInput, held down around the key tapped by
    /// ControlKeyAsync.
    /// </summary>
    private const ushort VirtualKeyControl = 0x11;
    /// <summary>
    /// Disconnected and Connected are compared with ConnectionState.Status.
    /// </summary>
    private const int Disconnected = 0;
    private const int Connected = 2;

    private static readonly string WorkerPath = WorkerProcess.BesideParent("DradaVik.FreeRDP.Worker");

    [Fact]
    public async Task StartRefusesBadArgumentsWithTwoAndAMissingCompanionFileWithThree()
    {
        // An incomplete or unparsable argument list makes the worker exit with code 2.
        Assert.Equal(2, await RunWorkerAsync(WorkerPath, "--send-pipe", "x"));

        // A private copy of the output folder lets the test remove a file without touching the
        // build output.
        string copy = Path.Combine(Path.GetTempPath(), "freerdp-worker-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copy);
        try
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            }

            File.Delete(Path.Combine(copy, "DradaVik.FreeRDP.Shared.dll"));
            // Without DradaVik.FreeRDP.Shared.dll beside it, the copied worker exits with code 3.
            Assert.Equal(3, await RunWorkerAsync(Path.Combine(copy, Path.GetFileName(WorkerPath)), "--send-pipe", "1", "--receive-pipe", "0"));
        }
        finally
        {
            Directory.Delete(copy, recursive: true);
        }
    }

    [Fact]
    public async Task HelloAnswersProtocolThreeFromTheWorkerProcess()
    {
        await using FreeRdpWorkerParent parent = new(WorkerPath, _ => { });

        HelloResponse? hello = await parent.RequestAsync<HelloResponse>(WorkerMessageType.Hello);

        Assert.Equal(3, hello?.ProtocolVersion);
        // The reported ID must match the process the parent started, showing the answer came from
        // that worker.
        Assert.Equal(parent.Worker.Process.Id, hello?.WorkerProcessId);
    }

    [Fact]
    public async Task ConnectAsksTheParentAndDrawsIntoSharedMemory()
    {
        await using FreeRdpWorkerParent parent = await ConnectAsync();

        // The order is fixed: certificate check, then credentials, then the framebuffer request.
        Assert.Equal(
            [WorkerMessageType.VerifyCertificate, WorkerMessageType.RequestAuthentication, WorkerMessageType.FramebufferAllocate],
            parent.RequestsReceived);
        FramebufferInfo framebuffer = parent.Payload<FramebufferInfo>(await parent.WaitForEventAsync(WorkerMessageType.FramebufferReady))!;
        // 640 × 400 pixels × 4 bytes = 1,024,000 bytes.
        Assert.Equal((640, 400, 640L * 400 * 4), (framebuffer.Width, framebuffer.Height, framebuffer.BufferSize));
        // The worker must already have drawn into the shared memory the parent mapped.
        Assert.True(CountNonZero(parent, framebuffer) > 0);
        FramebufferRegion region = parent.Payload<FramebufferRegion>(await parent.WaitForEventAsync(WorkerMessageType.FramebufferRegionUpdated))!;
        Assert.Equal((0, 0, 640, 400), (region.X, region.Y, region.Width, region.Height));
        // Empty cursor events are skipped; the first non-empty cursor must be 16 × 16 × 4 = 1024
        // bytes.
        CursorInfo cursor = parent.Payload<CursorInfo>(await parent.WaitForEventAsync(WorkerMessageType.CursorChanged, match: message => parent.Payload<CursorInfo>(message)?.IsEmpty == false))!;
        Assert.Equal(16 * 16 * 4, cursor.PixelData?.Length);
    }

    /// <summary>
    /// A refused certificate shows an error to the user; a missing credentials answer ends without
    /// one.
    /// </summary>
    [Theory]
    [InlineData(false, true, true)]
    [InlineData(true, false, false)]
    public async Task ARefusedPromptEndsTheConnection(bool acceptCertificate, bool answerCredentials, bool errorShown)
    {
        await using FreeRdpWorkerParent parent = new(WorkerPath, _ => { })
        {
            AcceptCertificate = acceptCertificate,
            Credentials = answerCredentials ? Credentials() : null,
        };

        await parent.RequestAsync<Empty>(WorkerMessageType.Connect, Request());

        ConnectionState state = parent.Payload<ConnectionState>(await parent.WaitForEventAsync(WorkerMessageType.ConnectionState, match: message => parent.Payload<ConnectionState>(message)?.Status == Disconnected))!;
        Assert.Equal(errorShown, state.DisplayErrorToUser);
        // Neither refusal gets as far as allocating a framebuffer.
        Assert.DoesNotContain(WorkerMessageType.FramebufferAllocate, parent.RequestsReceived);
    }

    [Fact]
    public async Task AnEntraSignInTheParentCancelsEndsAsAUserDisconnectWithoutACredentialPrompt()
    {
        await using FreeRdpWorkerParent parent = new(WorkerPath, _ => { }) { Credentials = Credentials() };

        await parent.RequestAsync<Empty>(WorkerMessageType.Connect, new ConnectRequest
        {
            OptionsJson = """{"hostname":"desktop.example.test","enableAADSecurity":true}""",
            EntraAuthenticationEnabled = true,
        });

        ConnectionState state = parent.Payload<ConnectionState>(await parent.WaitForEventAsync(WorkerMessageType.ConnectionState, match: message => parent.Payload<ConnectionState>(message)?.Status == Disconnected))!;
        Assert.Equal((true, false, false), (state.IsUserTriggeredDisconnect, state.DisplayErrorToUser, state.IsAuthenticationError));
        // The credentials set on the parent are never requested: only the certificate check and
        // the access-token request reach it.
        Assert.Equal([WorkerMessageType.VerifyCertificate, WorkerMessageType.RequestAccessToken], parent.RequestsReceived);
    }

    [Fact]
    public async Task KeyboardScanCodeModifierUnicodeAndMouseInputReachTheSession()
    {
        await using FreeRdpWorkerParent parent = await ConnectAsync();

        await parent.SendAsync(WorkerMessageType.ModifierKeys, new ModifierKeysInput { ModifierFlags = 1ul << 17 });
        await TapKeyAsync(parent, 'H');
        await parent.SendAsync(WorkerMessageType.ModifierKeys, new ModifierKeysInput { ModifierFlags = 0 });
        await parent.SendAsync(WorkerMessageType.ScanCodeDown, new ScanCodeInput { ScanCode = 0x17 });
        await parent.SendAsync(WorkerMessageType.ScanCodeUp, new ScanCodeInput { ScanCode = 0x17 });
        await parent.SendAsync(WorkerMessageType.UnicodeText, new ClipboardTextData { Text = " ça" });
        // The mark is taken before the click so only redraws caused by the click are considered.
        int mark = parent.EventCount;
        await parent.SendAsync(WorkerMessageType.MouseButtonDown, new MouseButtonInput { X = 300, Y = 300, Button = 1 });
        await parent.SendAsync(WorkerMessageType.MouseButtonUp, new MouseButtonInput { X = 300, Y = 300, Button = 1 });

        // The copied text must hold, in order, what the modifier tap, the scan code and the
        // Unicode text typed.
        Assert.Equal("Hi ça", await CopyRemoteTextAsync(parent));
        // The redraw for a click at (300, 300) is expected to start at (298, 298) with a width of
        // 5.
        await parent.WaitForEventAsync(WorkerMessageType.FramebufferRegionUpdated, mark, message => parent.Payload<FramebufferRegion>(message) is { X: 298, Y: 298, Width: 5 });
    }

    [Fact]
    public async Task ClipboardTextAndBitmapsGoBothWays()
    {
        await using FreeRdpWorkerParent parent = await ConnectAsync();

        // The worker hands clipboard data to the session off its event loop, so input sent at once
        // may overtake it; the paste waits a moment.
        await parent.SendAsync(WorkerMessageType.ClipboardTextChanged, new ClipboardTextData { Text = "from the parent" });
        await Task.Delay(500);
        await ControlKeyAsync(parent, 'V');
        Assert.Equal("from the parent", await CopyRemoteTextAsync(parent));

        int mark = parent.EventCount;
        // Once tapped, the worker is expected to send the whole screen as a bitmap to the parent's
        // clipboard.
        await TapKeyAsync(parent, (char)0x2C);
        byte[] screen = parent.Payload<ClipboardBitmapData>(await parent.WaitForEventAsync(WorkerMessageType.LocalClipboardBitmapChanged, mark))!.ImageData!;
        Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(screen, 0, 2));
        // A 54-byte header plus 640 × 400 × 4 pixel bytes, 1,024,054 bytes in all.
        Assert.Equal(54 + 640 * 400 * 4, screen.Length);

        mark = parent.EventCount;
        await parent.SendAsync(WorkerMessageType.ClipboardBitmapChanged, new ClipboardBitmapData { ImageData = SmallBitmap(7, 3) });
        // Same wait as before the text paste, for the bitmap.
        await Task.Delay(500);
        await ControlKeyAsync(parent, 'V');
        // The pasted 7 × 3 bitmap shows up as a redrawn region of the same size.
        await parent.WaitForEventAsync(WorkerMessageType.FramebufferRegionUpdated, mark, message => parent.Payload<FramebufferRegion>(message) is { Width: 7, Height: 3 });
    }

    [Fact]
    public async Task RemoteDisplaySizeAndZoomChangeTheSession()
    {
        await using FreeRdpWorkerParent parent = new(WorkerPath, _ => { });
        // Before any connection, zooming in is refused rather than throwing.
        Assert.False((await parent.RequestAsync<BooleanResult>(WorkerMessageType.ZoomInRemoteDisplay))?.Result);
        await using FreeRdpWorkerParent connected = await ConnectAsync();
        string first = connected.Payload<FramebufferInfo>(await connected.WaitForEventAsync(WorkerMessageType.FramebufferReady))!.MappingName;

        int mark = connected.EventCount;
        // The framebuffer is replaced at 800 × 500, 1,600,000 bytes, and the old mapping is
        // released.
        BooleanResult? resized = await connected.RequestAsync<BooleanResult>(WorkerMessageType.SetRemoteDisplay, new RemoteDisplayRequest { Width = 800, Height = 500, DesktopScaleFactor = 100, DeviceScaleFactor = 100 });
        Assert.True(resized?.Result);
        FramebufferInfo framebuffer = connected.Payload<FramebufferInfo>(await connected.WaitForEventAsync(WorkerMessageType.FramebufferReady, mark, message => connected.Payload<FramebufferInfo>(message)?.Width == 800))!;
        Assert.Equal((500, 800L * 500 * 4), (framebuffer.Height, framebuffer.BufferSize));
        // The first mapping name no longer resolves once the new framebuffer is ready.
        Assert.Null(connected.Framebuffers.Find(first));

        mark = connected.EventCount;
        Assert.True((await connected.RequestAsync<BooleanResult>(WorkerMessageType.ZoomInRemoteDisplay))?.Result);
        // Zooming in moves the desktop scale from 100 to 125 and allows zooming out; zooming out
        // returns to 100, where zooming out is no longer offered.
        await connected.WaitForEventAsync(WorkerMessageType.SessionState, mark, message => connected.Payload<SessionState>(message) is { DesktopScaleFactor: 125, CanZoomOutRemoteDisplay: true });
        mark = connected.EventCount;
        Assert.True((await connected.RequestAsync<BooleanResult>(WorkerMessageType.ZoomOutRemoteDisplay))?.Result);
        await connected.WaitForEventAsync(WorkerMessageType.SessionState, mark, message => connected.Payload<SessionState>(message) is { DesktopScaleFactor: 100, CanZoomOutRemoteDisplay: false });
    }

    [Fact]
    public async Task DisconnectSessionEndsTheSessionAndFreesItsFramebuffer()
    {
        await using FreeRdpWorkerParent parent = await ConnectAsync();
        int mark = parent.EventCount;

        await parent.RequestAsync<Empty>(WorkerMessageType.DisconnectSession);

        ConnectionState state = parent.Payload<ConnectionState>(await parent.WaitForEventAsync(WorkerMessageType.ConnectionState, mark, message => parent.Payload<ConnectionState>(message)?.Status == Disconnected))!;
        Assert.True(state.IsUserTriggeredDisconnect);
        Assert.False(state.DisplayErrorToUser);
        // The framebuffer is released both as an event and through a FramebufferDeallocate request
        // to the parent.
        await parent.WaitForEventAsync(WorkerMessageType.FramebufferReleased, mark);
        Assert.Contains(WorkerMessageType.FramebufferDeallocate, parent.RequestsReceived);
    }

    [Fact]
    public async Task TheWorkerExitsWithZeroWhenTheParentClosesTheChannel()
    {
        await using FreeRdpWorkerParent parent = await ConnectAsync();

        // Closing the channel from the parent side must make the worker exit cleanly with code 0.
        Assert.Equal(0, await parent.CloseAsync());
    }

    private static async Task<FreeRdpWorkerParent> ConnectAsync()
    {
        FreeRdpWorkerParent parent = new(WorkerPath, _ => { }) { Credentials = Credentials() };
        await parent.RequestAsync<Empty>(WorkerMessageType.Connect, Request());
        // Waiting for either state lets a failed connection end the wait and fail the assertion
        // below.
        ConnectionState state = parent.Payload<ConnectionState>(await parent.WaitForEventAsync(WorkerMessageType.ConnectionState, match: message => parent.Payload<ConnectionState>(message)?.Status is Connected or Disconnected))!;
        Assert.Equal(Connected, state.Status);
        // Input and display requests wait until the display channel is initialized, so later tests
        // start from a ready session.
        await parent.WaitForEventAsync(WorkerMessageType.SessionState, match: message => parent.Payload<SessionState>(message)?.IsDisplayChannelInitialized == true);
        return parent;
    }

    /// <summary>
    /// The size here, 640 by 400, is what the framebuffer and screen-bitmap sizes asserted above
    /// are computed from.
    /// </summary>
    private static ConnectRequest Request()
    {
        return new ConnectRequest
        {
            OptionsJson = """{"hostname":"desktop.example.test","screenWidth":640,"screenHeight":400,"redirectClipboard":true}""",
            RedirectClipboard = true,
        };
    }

    private static AuthenticationPromptResponse Credentials()
    {
        return new AuthenticationPromptResponse { Continue = true, Username = "user", Domain = "EXAMPLE", Password = "secret" };
    }

    /// <summary>
    /// Presses Ctrl+C in the session and returns the text of the next clipboard event received
    /// after the mark.
    /// </summary>
    private static async Task<string?> CopyRemoteTextAsync(FreeRdpWorkerParent parent)
    {
        int mark = parent.EventCount;
        await ControlKeyAsync(parent, 'C');
        return parent.Payload<ClipboardTextData>(await parent.WaitForEventAsync(WorkerMessageType.LocalClipboardTextChanged, mark))?.Text;
    }

    private static async Task TapKeyAsync(FreeRdpWorkerParent parent, char key)
    {
        await parent.SendAsync(WorkerMessageType.KeyDown, new KeyboardInput { VirtualKey = key });
        await parent.SendAsync(WorkerMessageType.KeyUp, new KeyboardInput { VirtualKey = key });
    }

    /// <summary>
    /// Control goes down before the tapped key and up after it, so the key arrives as a chord.
    /// </summary>
    private static async Task ControlKeyAsync(FreeRdpWorkerParent parent, char key)
    {
        await parent.SendAsync(WorkerMessageType.KeyDown, new KeyboardInput { VirtualKey = VirtualKeyControl });
        await TapKeyAsync(parent, key);
        await parent.SendAsync(WorkerMessageType.KeyUp, new KeyboardInput { VirtualKey = VirtualKeyControl });
    }

    private static unsafe int CountNonZero(FreeRdpWorkerParent parent, FramebufferInfo framebuffer)
    {
        DradaVik.Worker.Shared.MappedBuffer buffer = parent.Framebuffers.Find(framebuffer.MappingName)!;
        // The checked cast throws OverflowException if the mapping is larger than a span can
        // address.
        ReadOnlySpan<byte> pixels = new(buffer.Pointer, checked((int)buffer.Size));
        // Non-zero bytes are the length minus the count of zero bytes.
        return pixels.Length - pixels.Count((byte)0);
    }

    /// <summary>
    /// A 32-bit top-down BMP of the given size, all red.
    /// </summary>
    private static byte[] SmallBitmap(int width, int height)
    {
        // 54 = 14-byte file header + 40-byte info header; e.g. 7 × 3 gives 54 + 84 = 138 bytes.
        byte[] bitmap = new byte[54 + width * height * 4];
        bitmap[0] = (byte)'B';
        bitmap[1] = (byte)'M';
        // BMP fields: total file size at offset 2, pixel-data offset at 10, info-header size at
        // 14, width at 18.
        BitConverter.TryWriteBytes(bitmap.AsSpan(2), bitmap.Length);
        BitConverter.TryWriteBytes(bitmap.AsSpan(10), 54);
        BitConverter.TryWriteBytes(bitmap.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bitmap.AsSpan(18), width);
        // A negative height marks rows stored top to bottom; then one plane and 32 bits per pixel.
        BitConverter.TryWriteBytes(bitmap.AsSpan(22), -height);
        BitConverter.TryWriteBytes(bitmap.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(bitmap.AsSpan(28), (short)32);
        for (int offset = 54; offset < bitmap.Length; offset += 4)
        {
            // Pixels are stored blue, green, red, alpha, so offset + 2 is red; the other bytes
            // stay 0.
            bitmap[offset + 2] = 0xFF;
        }

        return bitmap;
    }

    private static async Task<int> RunWorkerAsync(string path, params string[] arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo(path, arguments) { RedirectStandardError = true })!;
        // Reading stderr to the end before waiting keeps a full pipe from blocking the child's
        // exit.
        await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}
