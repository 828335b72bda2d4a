/*
 * Wraps one FRDPSession for the tests. It builds options for a fixed host and port at 320x200,
 * attaches a RecordingAllocator for the pixel buffers, and sets a delegate whose callbacks each
 * add one line of text to Events. Tests then block in WaitFor until a line with a given prefix
 * arrives. Lines before that one are consumed and dropped, so the waits must follow the order in
 * which the engine emits events. Prompts are answered from Credentials and AcceptCertificate,
 * which a test may change before connecting. Pixels holds the address from the latest
 * PixelDataIsReady, and Snapshot reads it.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ValviRex.FreeRDPKit;

// The native engine keeps one shared logger, which the logger test changes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeRDPKit.Tests;

/// <summary>
/// Hands out native memory and records what it gave and what came back.
/// </summary>
sealed class RecordingAllocator : FRDPPixelDataAllocator
{
    public readonly ConcurrentQueue<(nint Pointer, int Size)> Allocated = new();
    public readonly ConcurrentQueue<(nint Pointer, int Size)> Deallocated = new();

    /// <summary>
    /// Zero-filled memory is handed to the engine as a span. Its address and byte count are queued
    /// so tests can compare them with Deallocated and with Pixels.
    /// </summary>
    protected override unsafe ReadOnlySpan<byte> AllocatePixelData(nuint size)
    {
        void* pointer = NativeMemory.AllocZeroed(size);
        Allocated.Enqueue(((nint)pointer, (int)size));
        return new ReadOnlySpan<byte>(pointer, (int)size);
    }

    protected override unsafe void DeallocatePixelData(ReadOnlySpan<byte> allocation)
    {
        // Pinning the span gives the address of its first byte, the same pointer AllocatePixelData
        // recorded, so matching Allocated and Deallocated entries compare equal.
        fixed (byte* pointer = allocation)
        {
            Deallocated.Enqueue(((nint)pointer, allocation.Length));
        }
    }
}

/// <summary>
/// A session on the stand-in engine with a delegate that records every callback as a line of text,
/// answers the prompts as told, and keeps the latest pixel data.
/// </summary>
sealed class RemoteSession : IDisposable
{
    public const ulong Ctrl = 1ul << 18;

    public readonly RecordingAllocator Allocator = new();
    public readonly FRDPSession Session;
    public readonly FRDPSessionDelegate Delegate;
    public readonly BlockingCollection<string> Events = new();
    public readonly ConcurrentQueue<byte[]> Certificates = new();
    public readonly ConcurrentQueue<string> ClipboardStrings = new();
    public readonly ConcurrentQueue<byte[]> ClipboardImages = new();
    public bool AcceptCertificate = true;
    public (string User, string Password)? Credentials = ("user", "secret");
    public nint Pixels;

    public RemoteSession(string options = "")
    {
        // The raw literal splices options in just before the closing brace, so a non-empty value
        // must start with a comma, as in ,"username":"ann".
        using var frdpOptions = new FRDPOptions($$"""{"hostname":"desk.test","port":3390,"screenWidth":320,"screenHeight":200{{options}}}""");
        Session = new FRDPSession(frdpOptions, Allocator);
        Delegate = new FRDPSessionDelegate
        {
            ConnectionStatusDidChange = (_, status, error) => Add($"status {status} {error}"),
            WillDestroyPixelData = (_, pixels, size) => Add($"release {size}"),
            PixelDataIsReady = (_, pixels, size) => { Pixels = pixels; Add($"ready {size}"); },
            DidChangeScreenSize = (_, width, height) => Add($"size {width}x{height}"),
            DidUpdateRegion = (_, x, y, width, height) => Add($"region {x} {y} {width} {height}"),
            Authenticate = Authenticate,
            VerifyX509Certificate = (_, hostname, port, data, size) =>
            {
                // The certificate bytes are copied out before the callback returns, and the
                // returned value decides whether the connect goes on.
                var certificate = new byte[size];
                Marshal.Copy(data, certificate, 0, (int)size);
                Certificates.Enqueue(certificate);
                Add($"certificate {hostname}:{port}");
                return AcceptCertificate;
            },
            SetDefaultCursor = _ => Add("default cursor"),
            SetCursor = (_, id, image, size, width, height, _, _, bitsPerSample, samples, _, bitsPerPixel, hasAlpha, alphaLast, _, _) =>
                Add($"cursor {width}x{height} {size} {bitsPerPixel}"),
            DidReceiveClipboardString = (_, value) => { ClipboardStrings.Enqueue(value); Add("clipboard text"); },
            DidReceiveClipboardBMPImage = (_, image) => { ClipboardImages.Enqueue(image); Add("clipboard image"); },
            DidInitializeDisplayChannel = _ => Add("display channel"),
        };
        Session.Delegate = Delegate;
    }

    bool Authenticate(FRDPSession session, FRDPAuthenticationKind kind, ref string? username, ref string? domain, ref string? password)
    {
        Add($"authenticate {kind} {username}");
        // When Credentials is null the prompt is declined by returning false; otherwise the tuple
        // fills in username and password.
        if (Credentials is not var (user, secret))
            return false;
        username = user;
        password = secret;
        return true;
    }

    void Add(string line) => Events.Add(line);

    /// <summary>
    /// Waits for an event starting with the prefix, skipping others, and returns it.
    /// </summary>
    public string WaitFor(string prefix)
    {
        var skipped = new List<string>();
        // Each line is waited for at most 10 seconds. Lines that don't match are thrown away, and
        // the timeout message lists them to show what came instead.
        while (Events.TryTake(out var line, TimeSpan.FromSeconds(10)))
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal))
                return line;
            skipped.Add(line);
        }
        throw new TimeoutException($"No '{prefix}' event; got: {string.Join(" | ", skipped)}");
    }

    public void Connect()
    {
        Session.Connect();
        WaitFor("display channel");
    }

    /// <summary>
    /// Waits for the next region update and returns it as (x, y, width, height).
    /// </summary>
    public (int X, int Y, int Width, int Height) WaitForRegion()
    {
        // The line "region 0 0 320 200" splits into the word and four numbers; Skip(1) drops the
        // word, which gives (0, 0, 320, 200).
        var parts = WaitFor("region ").Split(' ').Skip(1).Select(int.Parse).ToArray();
        return (parts[0], parts[1], parts[2], parts[3]);
    }

    public uint[] Snapshot()
    {
        // One 32-bit value per pixel is read from Pixels, so a PixelDataIsReady must have come
        // first. The mask keeps the low 24 bits, where the tests find red as 0xFF0000.
        var copy = new int[Session.ScreenWidth * Session.ScreenHeight];
        Marshal.Copy(Pixels, copy, 0, copy.Length);
        return copy.Select(pixel => (uint)pixel & 0xFFFFFF).ToArray();
    }

    public void Dispose()
    {
        // The delegate is detached before it is disposed, so the session stops calling it before
        // it goes away.
        Session.Delegate = null;
        Delegate.Dispose();
        Session.Dispose();
    }
}
