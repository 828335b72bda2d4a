/*
 * Runs a parent-side walkthrough of the VNC worker. RunAsync parses the options, StartAsync
 * launches the worker and opens the channel, ConnectAsync and DriveSessionAsync trade requests and
 * events with it, and CloseAsync ends it. Worker requests are answered in AnswerRequest and events
 * are printed in HandleEventAsync. Both then append the message to one list under a lock and
 * release a semaphore once per message, which is what WaitForAsync scans and waits on. StartAsync
 * must run first, because it sets Channel and the worker that every later call uses.
 */
using DradaVik.VNC.Shared;
using DradaVik.Worker.Shared;

namespace WorkerParent;

/// <summary>
/// Drives the VNC worker as its parent does: starts it, answers its requests (password, shared
/// framebuffer, clipboard), connects to a VNC server, sends input, a clipboard text and a
/// resolution request, then disconnects and closes the channel, printing what comes back.
/// Options: --port N (required), --host NAME (127.0.0.1), --password TEXT (none: the prompt is
/// declined), --wait SECONDS (2: how long to listen for the remote clipboard before disconnecting).
/// Every message the worker sends, request or event, is kept, so a caller can wait for one.
/// </summary>
internal sealed class VncDemo : IAsyncDisposable
{
    /// <summary>
    /// Applies to a whole WaitForAsync call, not to each pass; when it runs out the wait prints a
    /// notice and gives null instead of throwing.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Keep appends to _messages from the channel handlers while WaitForAsync copies from it, so
    /// both take this gate.
    /// </summary>
    private readonly Lock _messagesGate = new();
    private readonly List<ChannelMessage> _messages = [];
    /// <summary>
    /// Holds one count per kept message that no pass has consumed yet. Each WaitForAsync pass takes
    /// one count and then rescans, so several messages arriving together let the following passes
    /// run without blocking.
    /// </summary>
    private readonly SemaphoreSlim _messageArrived = new(0);
    private readonly string? _password;
    /// <summary>
    /// Stays null until StartAsync runs; DisposeAsync checks for that, while CloseAsync assumes it
    /// is set.
    /// </summary>
    private WorkerProcess? _worker;

    public VncDemo(string? password)
    {
        _password = password;
    }

    public Channel Channel { get; private set; } = null!;

    public SharedFramebuffers Framebuffers { get; } = new();

    /// <summary>
    /// The latest FramebufferReady payload, replaced by each new one and null before the first.
    /// ReadPixel and the resize in DriveSessionAsync take the width and height from it.
    /// </summary>
    public FramebufferInfo? Framebuffer { get; private set; }

    public static async Task<int> RunAsync(string[] args)
    {
        // Arguments are read as name/value pairs: a trailing name without a value is dropped, and
        // a repeated name keeps its last value, so "--port 5900 --port 5901" gives 5901.
        Dictionary<string, string> options = [];
        for (int index = 0; index + 1 < args.Length; index += 2)
        {
            options[args[index]] = args[index + 1];
        }

        // A missing port, or one outside the ushort range such as 70000, prints the usage line and
        // exits with code 2.
        if (!options.TryGetValue("--port", out string? portText) || !ushort.TryParse(portText, out ushort port))
        {
            Console.Error.WriteLine("Usage: WorkerParent vnc --port N [--host NAME] [--password TEXT] [--wait SECONDS]");
            return 2;
        }

        await using VncDemo demo = new(options.GetValueOrDefault("--password"));
        HelloResponse? hello = await demo.StartAsync().ConfigureAwait(false);
        Console.WriteLine($"Hello: protocol {hello?.ProtocolVersion}, worker process {hello?.WorkerProcessId}, version {hello?.WorkerVersion}");
        ConnectionState? state = await demo.ConnectAsync(options.GetValueOrDefault("--host", "127.0.0.1"), port).ConfigureAwait(false);
        // Status 2 is the connected state, the one ConnectAsync waits for. A null from a timeout,
        // or status 0, skips the session and goes straight to closing.
        if (state?.Status == 2)
        {
            // --wait is parsed with the invariant culture, so "0.5" means half a second on any
            // locale; text that is not a number makes double.Parse throw.
            await demo.DriveSessionAsync(double.Parse(options.GetValueOrDefault("--wait", "2"), System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(false);
        }

        int? exitCode = await demo.CloseAsync().ConfigureAwait(false);
        Console.WriteLine($"Worker exited with code {exitCode?.ToString() ?? "(still running)"}");
        // Exit code 0 needs both a connected session and a worker that exited with 0. A worker
        // still running after CloseAsync gives a null exit code, which yields 1.
        return state?.Status == 2 && exitCode == 0 ? 0 : 1;
    }

    /// <summary>Starts the worker beside this program, opens the channel and says Hello.</summary>
    public Task<HelloResponse?> StartAsync()
    {
        // Each stderr line from the worker is prefixed so it can be told apart from the demo's own
        // output.
        _worker = WorkerProcess.Start(WorkerProcess.BesideParent("DradaVik.VNC.Worker"), line => Console.WriteLine($"worker stderr: {line}"));
        // Both handlers end in Keep, and every WaitForAsync call depends on that.
        Channel = new Channel(_worker.FromWorker, _worker.ToWorker)
        {
            RequestHandler = HandleRequestAsync,
            EventHandler = HandleEventAsync,
        };
        Channel.Closed += _ => Console.WriteLine("Channel closed");
        Channel.Start();
        return Channel.SendRequestAsync<HelloResponse>(WorkerMessageType.Hello, null);
    }

    /// <summary>Sends Connect and waits until the session is connected (status 2) or has ended (0).</summary>
    public async Task<ConnectionState?> ConnectAsync(string host, ushort port)
    {
        // The reply to Connect carries nothing; the outcome of the connection arrives later as
        // ConnectionStateChanged events.
        await Channel.SendRequestAsync<Empty>(WorkerMessageType.Connect, new ConnectOptions
        {
            Hostname = host,
            Port = port,
            ColorDepth = VncColorDepth.BitsPerPixel24,
            FrameEncodings = [VncFrameEncoding.CopyRect, VncFrameEncoding.Raw],
            IsClipboardRedirectionEnabled = true,
            IsShared = true,
        }).ConfigureAwait(false);
        Console.WriteLine($"Connect sent to {host}:{port}");
        // Status 0 ends the wait as well as 2, so a failed connect returns at once instead of
        // running into the 15-second timeout.
        return await WaitForAsync<ConnectionState>(WorkerMessageType.ConnectionStateChanged, state => state.Status is 0 or 2).ConfigureAwait(false);
    }

    /// <summary>Closes the channel and the pipes, which ends the worker; gives its exit code.</summary>
    public async Task<int?> CloseAsync()
    {
        // The channel is disposed before the pipes are closed, and the exit wait is capped at 10
        // seconds. A null from that wait is reported by RunAsync as "still running".
        await Channel.DisposeAsync().ConfigureAwait(false);
        _worker!.ClosePipes();
        return await _worker.WaitForExitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The null check lets the demo be disposed even when StartAsync was never called.
        if (_worker is not null)
        {
            await _worker.DisposeAsync().ConfigureAwait(false);
        }

        Framebuffers.Dispose();
    }

    private async Task DriveSessionAsync(double waitSeconds)
    {
        // Input is sent only after the first FramebufferUpdated, whatever its region. If that wait
        // times out it gives null, and the sequence goes on anyway.
        await WaitForAsync<FramebufferRegion>(WorkerMessageType.FramebufferUpdated, _ => true).ConfigureAwait(false);

        Console.WriteLine("Sending pointer moves, a click, a scroll and the key 'a'");
        // All pointer events use point (10, 20). Button 0 down and then up is one click, DeltaY 1
        // is one scroll step, and 0x61 is the key symbol for 'a' announced above.
        await SendEventAsync(WorkerMessageType.MouseMove, new MouseMove { X = 10, Y = 20 }).ConfigureAwait(false);
        await SendEventAsync(WorkerMessageType.MouseButtonDown, new MouseButtonInfo { X = 10, Y = 20, Button = 0 }).ConfigureAwait(false);
        await SendEventAsync(WorkerMessageType.MouseButtonUp, new MouseButtonInfo { X = 10, Y = 20, Button = 0 }).ConfigureAwait(false);
        await SendEventAsync(WorkerMessageType.MouseScroll, new MouseScroll { X = 10, Y = 20, DeltaY = 1 }).ConfigureAwait(false);
        await SendEventAsync(WorkerMessageType.KeyDown, new KeySymbolInput { KeySymbol = 0x61 }).ConfigureAwait(false);
        await SendEventAsync(WorkerMessageType.KeyUp, new KeySymbolInput { KeySymbol = 0x61 }).ConfigureAwait(false);

        Console.WriteLine("Sending the local clipboard text \"hello from the parent\"");
        // Sent as an event, so nothing waits for a reply.
        await SendEventAsync(WorkerMessageType.ClipboardTextChanged, new ClipboardTextSnapshot { HasText = true, Text = "hello from the parent" }).ConfigureAwait(false);

        // The requested size is the current framebuffer grown by 64x48, so 1024x768 becomes
        // 1088x816. Before any FramebufferReady has arrived, it falls back to 800x600.
        int width = Framebuffer is null ? 800 : Framebuffer.Width + 64;
        int height = Framebuffer is null ? 600 : Framebuffer.Height + 48;
        BooleanResult? resized = await Channel.SendRequestAsync<BooleanResult>(WorkerMessageType.ResolutionSet, new ResolutionRequest { WidthInPixels = (uint)width, HeightInPixels = (uint)height, ScaleFactor = 1 }).ConfigureAwait(false);
        Console.WriteLine($"ResolutionSet {width}x{height}: {resized?.Result}");
        // Only a true answer waits, and only for a FramebufferReady of exactly the requested size;
        // earlier FramebufferReady messages with the old size fail the predicate.
        if (resized?.Result == true)
        {
            await WaitForAsync<FramebufferInfo>(WorkerMessageType.FramebufferReady, info => info.Width == width && info.Height == height).ConfigureAwait(false);
        }

        Console.WriteLine($"Listening {waitSeconds} s for the remote clipboard");
        // A plain delay rather than a wait. ClipboardSetText requests that arrive in the meantime
        // are printed by AnswerRequest.
        await Task.Delay(TimeSpan.FromSeconds(waitSeconds)).ConfigureAwait(false);

        await Channel.SendRequestAsync<Empty>(WorkerMessageType.Disconnect, null).ConfigureAwait(false);
        Console.WriteLine("Disconnect sent");
        // WaitForAsync scans every kept message, so any earlier ConnectionStateChanged with status
        // 0 would also end this wait at once.
        await WaitForAsync<ConnectionState>(WorkerMessageType.ConnectionStateChanged, s => s.Status == 0).ConfigureAwait(false);
    }

    private Task SendEventAsync(WorkerMessageType messageType, object payload) => Channel.SendEventAsync(messageType, payload);

    private Task<object?> HandleRequestAsync(ChannelMessage message, CancellationToken cancellationToken)
    {
        // Kept once answered, so whoever waits on the request sees its effect (e.g. a freed buffer).
        Task<object?> reply = AnswerRequest(message);
        Keep(message);
        return reply;
    }

    /// <summary>
    /// Every branch returns an already completed task. The type of the reply object depends on the
    /// message type.
    /// </summary>
    private Task<object?> AnswerRequest(ChannelMessage message)
    {
        switch (message.MessageType)
        {
            case WorkerMessageType.AuthenticationRequest:
                AuthenticationPromptRequest? prompt = Channel.DeserializePayload<AuthenticationPromptRequest>(message.PayloadJson);
                Console.WriteLine($"AuthenticationRequest: type {prompt?.AuthenticationType}, password required {prompt?.RequiresPassword}; answering {(_password is null ? "cancel" : "with the password")}");
                // Continue is true only when a password was given, and that password is passed on
                // unchanged.
                return Task.FromResult<object?>(new AuthenticationPromptResponse { Continue = _password is not null, Password = _password });
            case WorkerMessageType.FramebufferAllocate:
                FramebufferAllocationRequest? allocation = Channel.DeserializePayload<FramebufferAllocationRequest>(message.PayloadJson);
                // A missing payload asks for 0 bytes. The mapping name and the size of the buffer
                // actually returned are what go back to the worker.
                MappedBuffer buffer = Framebuffers.Allocate(allocation?.Size ?? 0);
                Console.WriteLine($"FramebufferAllocate {buffer.Size} bytes: {buffer.MappingName}");
                return Task.FromResult<object?>(new FramebufferAllocationResponse { MappingName = buffer.MappingName, Size = buffer.Size });
            case WorkerMessageType.FramebufferDeallocate:
                FramebufferDeallocation? deallocation = Channel.DeserializePayload<FramebufferDeallocation>(message.PayloadJson);
                // A missing name is released as an empty string; the printed value is whatever
                // Release returns.
                Console.WriteLine($"FramebufferDeallocate {deallocation?.MappingName}: {Framebuffers.Release(deallocation?.MappingName ?? string.Empty)}");
                return Task.FromResult<object?>(Empty.Instance);
            case WorkerMessageType.ClipboardSetText:
                Console.WriteLine($"ClipboardSetText (remote clipboard): \"{Channel.DeserializePayload<ClipboardText>(message.PayloadJson)?.Text}\"");
                return Task.FromResult<object?>(Empty.Instance);
            case WorkerMessageType.ClipboardSetMonitoring:
                Console.WriteLine($"ClipboardSetMonitoring: {Channel.DeserializePayload<ClipboardMonitoring>(message.PayloadJson)?.Enabled}");
                return Task.FromResult<object?>(Empty.Instance);
            default:
                Console.WriteLine($"{message.MessageType}: declined");
                // Every other request type gets the same answer, a SessionSelectionResponse with
                // Continue false.
                return Task.FromResult<object?>(new SessionSelectionResponse { Continue = false });
        }
    }

    /// <summary>
    /// Prints each event and then keeps it. FramebufferReady sets Framebuffer before Keep, so a
    /// waiter that sees that message also sees the new value.
    /// </summary>
    private Task HandleEventAsync(ChannelMessage message, CancellationToken cancellationToken)
    {
        switch (message.MessageType)
        {
            case WorkerMessageType.ConnectionStateChanged:
                ConnectionState? state = Channel.DeserializePayload<ConnectionState>(message.PayloadJson);
                Console.WriteLine($"ConnectionStateChanged: status {state?.Status}, error \"{state?.ErrorDescription}\", authentication error {state?.IsAuthenticationError}, shown {state?.DisplayErrorToUser}");
                break;
            case WorkerMessageType.SessionStateChanged:
                SessionState? session = Channel.DeserializePayload<SessionState>(message.PayloadJson);
                // Screens print as id:WxH separated by commas; a null session prints none.
                Console.WriteLine($"SessionStateChanged: status {session?.Status}, colour depth {session?.ColorDepth}, can set resolution {session?.CanSetResolution}, screens {string.Join(", ", session?.Screens.Select(s => $"{s.Id}:{s.Width}x{s.Height}") ?? [])}");
                break;
            case WorkerMessageType.FramebufferReady:
                Framebuffer = Channel.DeserializePayload<FramebufferInfo>(message.PayloadJson);
                Console.WriteLine($"FramebufferReady: {Framebuffer?.Width}x{Framebuffer?.Height} in {Framebuffer?.MappingName} ({Framebuffer?.BufferSize} bytes)");
                break;
            case WorkerMessageType.FramebufferUpdated:
                FramebufferRegion? region = Channel.DeserializePayload<FramebufferRegion>(message.PayloadJson);
                Console.WriteLine($"FramebufferUpdated: {region?.Width}x{region?.Height} at {region?.X},{region?.Y}, first pixel {ReadPixel(region)}");
                break;
            case WorkerMessageType.CursorUpdated:
                CursorInfo? cursor = Channel.DeserializePayload<CursorInfo>(message.PayloadJson);
                Console.WriteLine($"CursorUpdated: {cursor?.Width}x{cursor?.Height}, hotspot {cursor?.HotspotX},{cursor?.HotspotY}, empty {cursor?.IsEmpty}, {cursor?.PixelData?.Length ?? 0} pixel bytes");
                break;
            default:
                Console.WriteLine($"{message.MessageType}");
                break;
        }

        // Keep comes after the handling, the same order as in HandleRequestAsync.
        Keep(message);
        return Task.CompletedTask;
    }

    private void Keep(ChannelMessage message)
    {
        lock (_messagesGate)
        {
            _messages.Add(message);
        }

        // The release happens after the lock is left and the message added, so a woken waiter
        // always finds the message in the list.
        _messageArrived.Release();
    }

    /// <summary>The region's top-left pixel as #RRGGBB, read from the shared framebuffer.</summary>
    public unsafe string ReadPixel(FramebufferRegion? region)
    {
        // Framebuffer is read once into a local, so the buffer lookup and the offset below both
        // use the same dimensions even if a FramebufferReady replaces it meanwhile.
        FramebufferInfo? framebuffer = Framebuffer;
        // A mapping name that Framebuffers does not know counts as no framebuffer.
        MappedBuffer? buffer = framebuffer is null ? null : Framebuffers.Find(framebuffer.MappingName);
        if (region is null || buffer is null)
        {
            return "(no framebuffer)";
        }

        // Pixels are 4 bytes each, in rows of Width pixels with no padding: a region at (3, 2) in
        // an 800-wide buffer starts at (2*800+3)*4 = 6412. The long cast keeps the product from
        // overflowing int.
        byte* pixel = buffer.Pointer + ((long)region.Y * framebuffer!.Width + region.X) * 4;
        // Index 2 is printed first and index 0 last, so the bytes stored in the order B, G, R come
        // out as #RRGGBB.
        return $"#{pixel[2]:X2}{pixel[1]:X2}{pixel[0]:X2}";
    }

    /// <summary>Waits for a message of that type from the worker, received at any time, whose payload matches.</summary>
    public async Task<T?> WaitForAsync<T>(WorkerMessageType messageType, Func<T, bool> predicate)
        where T : class
    {
        using CancellationTokenSource timeoutCts = new(Timeout);
        // Counts the messages this call has already examined. It starts at 0, so messages kept
        // before the call count too.
        int seen = 0;
        while (true)
        {
            ChannelMessage[] messages;
            lock (_messagesGate)
            {
                // Only the unseen tail is copied under the lock; deserialization and the predicate
                // then run outside it.
                messages = _messages.Skip(seen).ToArray();
            }

            seen += messages.Length;
            foreach (ChannelMessage message in messages)
            {
                // A payload that deserializes to null skips the message.
                if (message.MessageType == messageType && Channel.DeserializePayload<T>(message.PayloadJson) is { } payload && predicate(payload))
                {
                    return payload;
                }
            }

            try
            {
                // The token comes from one source created for the whole call, so the 15 seconds
                // add up across every pass.
                await _messageArrived.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine($"Timed out waiting for {messageType}");
                // On timeout this returns null rather than throwing; callers print or compare the
                // null and carry on.
                return null;
            }
        }
    }
}
