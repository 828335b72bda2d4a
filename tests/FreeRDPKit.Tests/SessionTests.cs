/*
 * Drives FRDPSession through RemoteSession and checks what comes back: the delegate's event lines,
 * the recording allocator and the pixel memory. The tests cover the connect sequence and its three
 * failure kinds, credentials given in options, each kind of input, clipboard transfer both ways,
 * resizing and zoom, disconnect, and dispose. Most follow one pattern: act on remote.Session,
 * WaitFor the expected line in emission order, then assert on session properties or on Snapshot
 * pixels.
 */
using System.Text;
using ValviRex.FreeRDPKit;

namespace FreeRDPKit.Tests;

public class SessionTests
{
    [Fact]
    public void Connect_runs_the_engine_sequence_through_the_delegate_and_the_allocator()
    {
        using var remote = new RemoteSession();

        remote.Session.Connect();

        // Each wait uses only the first word as its prefix and then checks the full text. So
        // "status Connecting" and "status Connected" are two status lines in a row, and ready
        // 256000 is 320 * 200 * 4 bytes.
        var events = new[] { "status Connecting", "certificate desk.test:3390", "authenticate Credentials", "ready 256000", "region 0 0 320 200", "status Connected", "default cursor", "cursor 16x16 1024 32", "display channel" };
        foreach (var expected in events)
            Assert.StartsWith(expected, remote.WaitFor(expected.Split(' ')[0]));

        Assert.Equal(FRDPConnectionStatus.Connected, remote.Session.Status);
        Assert.True(remote.Session.SupportsSettingRemoteDisplaySize);
        // Exactly one buffer was allocated, and it is the one PixelDataIsReady reported, sized 320
        // * 200 * 4 = 256000.
        var (pointer, size) = Assert.Single(remote.Allocator.Allocated);
        Assert.Equal((remote.Pixels, 320 * 200 * 4), (pointer, size));
        Assert.True(remote.Certificates.TryPeek(out var certificate));
        Assert.Equal(0x30, certificate[0]);
        Assert.Contains("CN=desk.test", Encoding.UTF8.GetString(certificate));
        // The title bar shows user@host: its glyphs differ from its background.
        Assert.True(remote.Snapshot().Take(320 * 18).Distinct().Count() > 1);
    }

    [Theory]
    [InlineData(null, true, "cancelled")]
    [InlineData("", true, "authentication")]
    [InlineData("secret", false, "certificate")]
    public void Connect_failures_end_disconnected_with_the_error_kind(string? answeredPassword, bool acceptCertificate, string kind)
    {
        using var remote = new RemoteSession();
        // A null Credentials makes Authenticate decline, and the other two rows give an empty
        // password or refuse the certificate; each row expects exactly one error kind.
        remote.Credentials = answeredPassword == null ? null : ("user", answeredPassword);
        remote.AcceptCertificate = acceptCertificate;

        remote.Session.Connect();
        var status = remote.WaitFor("status Disconnected");

        // The third word of "status Disconnected <code>" is the error code that FRDPError reads.
        var error = new FRDPError(uint.Parse(status.Split(' ')[2]));
        Assert.Equal(kind == "cancelled", error.IsCancelledError);
        Assert.Equal(kind == "authentication", error.IsAuthenticationError);
        Assert.Equal(kind == "certificate", error.IsCertificateDistrustedError);
        Assert.False(string.IsNullOrEmpty(error.Message));
        Assert.Equal(FRDPConnectionStatus.Disconnected, remote.Session.Status);
        Assert.Empty(remote.Allocator.Allocated);
    }

    [Fact]
    public void Options_with_credentials_connect_without_a_prompt()
    {
        using var remote = new RemoteSession(""","username":"ann","password":"pw" """);

        remote.Session.Connect();
        var skipped = new List<string>();
        // Lines are drained up to display channel, the last line of the connect sequence, so any
        // authenticate line would end up in skipped.
        while (remote.Events.TryTake(out var line, TimeSpan.FromSeconds(10)) && !line.StartsWith("display channel"))
            skipped.Add(line);

        Assert.DoesNotContain(skipped, line => line.StartsWith("authenticate"));
        Assert.Equal(FRDPConnectionStatus.Connected, remote.Session.Status);
    }

    public static TheoryData<string> InputKinds => new() { "unicode", "key", "scan code", "mouse", "modifiers" };

    [Theory]
    [MemberData(nameof(InputKinds))]
    public void Input_changes_the_pixels_of_the_region_it_reports(string kind)
    {
        using var remote = new RemoteSession();
        remote.Connect();
        var before = remote.Snapshot();

        Action send = kind switch
        {
            "unicode" => () => remote.Session.SendUnicodeCharacters("é"),
            "key" => () => { remote.Session.SendKeyDown(0x41, null); remote.Session.SendKeyUp(0x41, null); },
            "scan code" => () => { remote.Session.SendScanCodeDown(0x1E, false, false); remote.Session.SendScanCodeUp(0x1E, false); },
            "mouse" => () => { remote.Session.SendMouseButtonDown(100, 100, FRDPMouseButton.Left); remote.Session.SendMouseButtonUp(100, 100, FRDPMouseButton.Left); },
            _ => () => remote.Session.SendKeyModifiers(RemoteSession.Ctrl),
        };
        send();
        var region = remote.WaitForRegion();
        var after = remote.Snapshot();

        // Turns a flat index into column index % 320 and row index / 320 on the 320-pixel-wide
        // screen; for example, index 32100 is column 100, row 100.
        bool Inside(int index) => index % 320 >= region.X && index % 320 < region.X + region.Width && index / 320 >= region.Y && index / 320 < region.Y + region.Height;
        var changed = Enumerable.Range(0, before.Length).Where(index => before[index] != after[index]).ToList();
        Assert.NotEmpty(changed);
        Assert.All(changed, index => Assert.True(Inside(index)));
    }

    [Fact]
    public void Clipboard_text_and_bitmaps_go_both_ways()
    {
        using var remote = new RemoteSession();
        remote.Connect();

        // Types ab, puts hi on the remote clipboard, then pastes and copies with Ctrl held; the
        // copied text comes back as "abhi".
        remote.Session.SendUnicodeCharacters("ab");
        remote.Session.SendStringToClipboard("hi");
        remote.Session.SendKeyModifiers(RemoteSession.Ctrl);
        remote.Session.SendKeyDown(0x56, "v");
        remote.Session.SendKeyDown(0x43, "c");
        remote.WaitFor("clipboard text");
        Assert.Equal(new[] { "abhi" }, remote.ClipboardStrings);

        // A 2x1 BMP, 24 bits, bottom-up, its row padded to 8 bytes: a red pixel then a blue one.
        var bmp = new byte[62];
        "BM"u8.CopyTo(bmp);
        // The file size of 62 is a 54-byte header plus one 8-byte row. Offset 10 says the pixels
        // start at 54, offset 14 gives a 40-byte info header, 18 and 22 hold width 2 and height 1,
        // 26 holds one plane, and 28 holds 24 bits per pixel.
        BitConverter.GetBytes(62).CopyTo(bmp, 2);
        BitConverter.GetBytes(54).CopyTo(bmp, 10);
        BitConverter.GetBytes(40).CopyTo(bmp, 14);
        BitConverter.GetBytes(2).CopyTo(bmp, 18);
        BitConverter.GetBytes(1).CopyTo(bmp, 22);
        bmp[26] = 1;
        bmp[28] = 24;
        // Pixels are stored blue, green, red, so 0,0,255 is red and 255,0,0 is blue; the last two
        // of the row's eight bytes stay zero as padding.
        new byte[] { 0, 0, 255, 255, 0, 0 }.CopyTo(bmp, 54);
        remote.Session.SendBMPImageToClipboard(bmp);
        remote.Session.SendKeyDown(0x56, "v");
        // Region lines are consumed until the 2x1 paste shows up, which skips earlier updates from
        // typing.
        while (remote.WaitForRegion() is not { Width: 2, Height: 1 } region) { }
        // Modifiers are cleared so the next key goes out without Ctrl; the screen then comes back
        // as a clipboard bitmap.
        remote.Session.SendKeyModifiers(0);
        remote.Session.SendKeyDown(0x2C, null);
        remote.WaitFor("clipboard image");

        var image = Assert.Single(remote.ClipboardImages);
        // The returned bitmap is 320 wide with a height of -200, which is top-down, so pixel index
        // i starts at byte 54 + i * 4 and matches the Snapshot index.
        Assert.Equal((320, -200), (BitConverter.ToInt32(image, 18), BitConverter.ToInt32(image, 22)));
        var pixels = remote.Snapshot();
        var redAt = Array.IndexOf(pixels, 0xFF0000u);
        Assert.Equal(0x0000FFu, pixels[redAt + 1]);
        Assert.Equal(new byte[] { 0, 0, 255 }, image.Skip(54 + redAt * 4).Take(3));
    }

    [Fact]
    public void Remote_display_is_resized_and_zoomed()
    {
        using var remote = new RemoteSession();
        remote.Connect();

        remote.Session.SetRemoteDisplay(640, 480, 100, 200);
        // The old 256000-byte buffer is released before the size changes, and then a buffer of 640
        // * 480 * 4 = 1228800 bytes is handed out.
        remote.WaitFor("release 256000");
        remote.WaitFor("size 640x480");
        remote.WaitFor("ready 1228800");
        Assert.Equal((640u, 480u, 200u), (remote.Session.ScreenWidth, remote.Session.ScreenHeight, remote.Session.DeviceScaleFactor));
        Assert.Equal(remote.Allocator.Allocated.First().Pointer, Assert.Single(remote.Allocator.Deallocated).Pointer);

        // Before any zoom-in, CanZoomOutRemoteDisplay is false. Zooming in moves
        // DesktopScaleFactor to 125 and zooming out brings it back to 100, and each step is
        // reported as a size line at an unchanged 640x480.
        Assert.False(remote.Session.CanZoomOutRemoteDisplay);
        remote.Session.ZoomInRemoteDisplay();
        remote.WaitFor("size 640x480");
        Assert.Equal(125u, remote.Session.DesktopScaleFactor);
        Assert.True(remote.Session.CanZoomOutRemoteDisplay);
        remote.Session.ZoomOutRemoteDisplay();
        remote.WaitFor("size 640x480");
        Assert.Equal(100u, remote.Session.DesktopScaleFactor);
    }

    [Fact]
    public void Disconnect_releases_the_pixel_data_and_reports_a_user_disconnect()
    {
        using var remote = new RemoteSession();
        remote.Connect();

        // A user disconnect goes to Disconnecting, releases the 256000-byte buffer, and then
        // reports Disconnected with an error marked as user-triggered.
        remote.Session.Disconnect();
        remote.WaitFor("status Disconnecting");
        remote.WaitFor("release 256000");
        var status = remote.WaitFor("status Disconnected");

        Assert.True(new FRDPError(uint.Parse(status.Split(' ')[2])).IsUserTriggeredDisconnectError);
        Assert.Equal(FRDPConnectionStatus.Disconnected, remote.Session.Status);
        Assert.Equal(remote.Allocator.Allocated, remote.Allocator.Deallocated);
    }

    [Fact]
    public void Dispose_of_a_connected_session_returns_its_pixel_data_to_the_allocator()
    {
        // Without using, Session is disposed while still connected and before the delegate, which
        // is the reverse of RemoteSession.Dispose.
        var remote = new RemoteSession();
        remote.Connect();

        remote.Session.Dispose();
        remote.Delegate.Dispose();

        Assert.Equal(remote.Allocator.Allocated, remote.Allocator.Deallocated);
    }

    [Fact]
    public void Allocator_callbacks_outlive_a_garbage_collection()
    {
        using var remote = new RemoteSession();
        // Three rounds of collection and finalizers run before the connect, so the allocator
        // callbacks the engine calls must still be reachable afterwards.
        for (int round = 0; round < 3; round++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        remote.Connect();

        Assert.Single(remote.Allocator.Allocated);
    }
}
