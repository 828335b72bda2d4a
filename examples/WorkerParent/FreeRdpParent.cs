/*
 * Runs a child worker process and talks to it through a Channel built on its two pipes. Requests
 * from the worker are recorded and answered by HandleRequestAsync with fixed or configurable
 * replies, and each event is appended to a list that WaitForEventAsync scans. Every event also
 * swaps in a fresh TaskCompletionSource under the lock and completes the old one, which is how
 * waiters learn the list grew. Framebuffer allocation requests are served from SharedFramebuffers,
 * so the parent can read pixels straight from shared memory. FreeRdpDemo uses this to connect one
 * session, send input, test the clipboard, resize and zoom, disconnect and report the worker's
 * exit code.
 */
using System.Security.Cryptography;
using DradaVik.FreeRDP.Shared;

namespace WorkerParent;

/// <summary>
/// The parent's side of the FreeRDP worker: starts it, answers its requests (credentials,
/// certificate, gateway, smart card, access token, framebuffers in shared memory) and keeps every
/// event it sends, so a caller can send input and wait for what comes back.
/// </summary>
public sealed class FreeRdpWorkerParent : IAsyncDisposable
{
    /// <summary>
    /// Indexed by the integer status in session and connection payloads; StatusName falls back to
    /// the number for anything outside 0 to 3.
    /// </summary>
    private static readonly string[] StatusNames = ["Disconnected", "Connecting", "Connected", "Disconnecting"];

    private readonly Action<string> _log;
    /// <summary>
    /// Guards _events, _requests and the swap of _changed, since the handlers and the callers
    /// reading these may run on different threads.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Every event received, in arrival order and never removed; an index into it (EventCount)
    /// serves as a mark for later waits.
    /// </summary>
    private readonly List<ChannelMessage> _events = [];
    private readonly List<WorkerMessageType> _requests = [];
    /// <summary>
    /// Completed and replaced on each event; RunContinuationsAsynchronously keeps a waiter's
    /// continuation from running inline inside HandleEventAsync's SetResult call.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int? _exitCode;

    public FreeRdpWorkerParent(string workerPath, Action<string> log)
    {
        _log = log;
        // Worker stderr goes to the same log with a prefix; the started process supplies the two
        // pipes the Channel reads and writes.
        Worker = WorkerProcess.Start(workerPath, line => log("worker stderr: " + line));
        // Both handlers are assigned in the initializer, before Start is called.
        Channel = new Channel(Worker.FromWorker, Worker.ToWorker)
        {
            RequestHandler = HandleRequestAsync,
            EventHandler = HandleEventAsync,
        };
        Channel.Start();
    }

    public WorkerProcess Worker { get; }

    public Channel Channel { get; }

    /// <summary>
    /// Owns the shared memory blocks handed out to the worker; entries are released when the worker
    /// asks and the rest are disposed with this object.
    /// </summary>
    public SharedFramebuffers Framebuffers { get; } = new();

    /// <summary>
    /// The answer to credential prompts; null declines them.
    /// </summary>
    public AuthenticationPromptResponse? Credentials { get; set; }

    /// <summary>
    /// Decides every VerifyCertificate request; by default every certificate is accepted and only
    /// its fingerprint is logged.
    /// </summary>
    public bool AcceptCertificate { get; set; } = true;

    /// <summary>
    /// Read under the lock so a caller can take it as a mark before sending something, then pass it
    /// as since to WaitForEventAsync to skip older events.
    /// </summary>
    public int EventCount
    {
        get
        {
            using Lock.Scope scope = _sync.EnterScope();
            return _events.Count;
        }
    }

    /// <summary>
    /// Returns a copy, so requests arriving later don't change an array a caller already holds.
    /// </summary>
    public WorkerMessageType[] RequestsReceived
    {
        get
        {
            using Lock.Scope scope = _sync.EnterScope();
            return [.. _requests];
        }
    }

    /// <summary>
    /// Only outgoing requests are logged here; SendAsync sends events without a log line.
    /// </summary>
    public Task<T?> RequestAsync<T>(WorkerMessageType messageType, object? payload = null)
    {
        _log($"-> {messageType}");
        return Channel.SendRequestAsync<T>(messageType, payload);
    }

    public Task SendAsync(WorkerMessageType messageType, object? payload = null)
    {
        return Channel.SendEventAsync(messageType, payload);
    }

    /// <summary>
    /// Stored events keep their payload as JSON, so each reader decodes it on demand into the type
    /// it expects.
    /// </summary>
    public T? Payload<T>(ChannelMessage message)
    {
        return Channel.DeserializePayload<T>(message.PayloadJson);
    }

    /// <summary>
    /// The first event of the type, from the given event index on, that matches; throws
    /// TimeoutException when none comes in time.
    /// </summary>
    public async Task<ChannelMessage> WaitForEventAsync(WorkerMessageType messageType, int since = 0, Func<ChannelMessage, bool>? match = null, double timeoutSeconds = 10)
    {
        // The deadline is fixed once, so wake-ups for other events don't extend the wait: with the
        // default 10 seconds, a wake at 7 seconds leaves 3.
        DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        // next survives loop passes, so events already checked are not scanned again after a
        // wake-up.
        int next = since;
        while (true)
        {
            Task changed;
            using (Lock.Scope scope = _sync.EnterScope())
            {
                for (; next < _events.Count; next++)
                {
                    if (_events[next].MessageType == messageType && (match is null || match(_events[next])))
                    {
                        return _events[next];
                    }
                }

                // Taking the current task while still holding the lock means any event added after
                // the scan completes exactly this task, so no event is missed between the scan and
                // the wait.
                changed = _changed.Task;
            }

            TimeSpan remaining = deadline - DateTime.UtcNow;
            // A non-positive remaining time throws without waiting; otherwise whichever finishes
            // first, a new event or the delay, decides between rescanning and throwing.
            if (remaining <= TimeSpan.Zero || await Task.WhenAny(changed, Task.Delay(remaining)).ConfigureAwait(false) != changed)
            {
                throw new TimeoutException($"No {messageType} event came from the worker.");
            }
        }
    }

    /// <summary>
    /// Closes the channel and the pipes, then waits for the worker to end; gives its exit code.
    /// </summary>
    public async Task<int?> CloseAsync()
    {
        // The channel is disposed before the pipes are closed; the wait for exit is capped at 10
        // seconds, and the demo reads a null result as still running.
        await Channel.DisposeAsync().ConfigureAwait(false);
        Worker.ClosePipes();
        _exitCode = await Worker.WaitForExitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        return _exitCode;
    }

    public async ValueTask DisposeAsync()
    {
        // The channel goes first and the shared framebuffers last, after the worker; when
        // CloseAsync already ran, as in the demo's await using, the channel's DisposeAsync is
        // called again here.
        await Channel.DisposeAsync().ConfigureAwait(false);
        await Worker.DisposeAsync().ConfigureAwait(false);
        Framebuffers.Dispose();
    }

    public string Describe(ChannelMessage message)
    {
        // Each arm applies only when its payload decodes to a non-null object; a null payload
        // falls through to the default arm, which prints just the message type.
        return message.MessageType switch
        {
            WorkerMessageType.SessionState when Payload<SessionState>(message) is { } state =>
                $"session state: {StatusName(state.Status)}, {state.ScreenWidth}x{state.ScreenHeight}, scale {state.DesktopScaleFactor}%/{state.DeviceScaleFactor}%, display channel {(state.IsDisplayChannelInitialized ? "ready" : "not ready")}, resize {state.SupportsSettingRemoteDisplaySize}, zoom in {state.CanZoomInRemoteDisplay}, zoom out {state.CanZoomOutRemoteDisplay}",
            WorkerMessageType.ConnectionState when Payload<ConnectionState>(message) is { } connection =>
                $"connection state: {StatusName(connection.Status)}" + (connection.DisplayErrorToUser ? $" (error: {connection.ErrorDescription})" : string.Empty) + (connection.IsUserTriggeredDisconnect ? " (user disconnect)" : string.Empty),
            WorkerMessageType.FramebufferReady when Payload<FramebufferInfo>(message) is { } framebuffer =>
                $"framebuffer ready: {framebuffer.Width}x{framebuffer.Height}, {framebuffer.BufferSize} bytes in shared memory '{framebuffer.MappingName}'",
            WorkerMessageType.FramebufferRegionUpdated when Payload<FramebufferRegion>(message) is { } region =>
                $"region updated: {region.Width}x{region.Height} at {region.X},{region.Y}",
            WorkerMessageType.CursorChanged when Payload<CursorInfo>(message) is { } cursor =>
                cursor.IsEmpty ? "cursor: default" : $"cursor: {cursor.Width}x{cursor.Height}, hotspot {cursor.HotspotX},{cursor.HotspotY}, {cursor.PixelData?.Length ?? 0} bytes of pixels",
            WorkerMessageType.LocalClipboardTextChanged when Payload<ClipboardTextData>(message) is { } text =>
                $"remote clipboard text: \"{text.Text?.Replace("\n", "\\n")}\"",
            WorkerMessageType.LocalClipboardBitmapChanged when Payload<ClipboardBitmapData>(message) is { } bitmap =>
                $"remote clipboard bitmap: {bitmap.ImageData?.Length ?? 0} bytes",
            _ => message.MessageType.ToString(),
        };
    }

    private static string StatusName(int status)
    {
        // For example 2 gives "Connected", while -1 or 4 print as their digits.
        return status >= 0 && status < StatusNames.Length ? StatusNames[status] : status.ToString();
    }

    private Task<object?> HandleRequestAsync(ChannelMessage message, CancellationToken cancellationToken)
    {
        // The type is recorded before replying, so RequestsReceived also lists requests that get
        // the default empty reply.
        using (Lock.Scope scope = _sync.EnterScope())
        {
            _requests.Add(message.MessageType);
        }

        object? reply;
        switch (message.MessageType)
        {
            case WorkerMessageType.RequestAuthentication:
                AuthenticationPromptRequest? prompt = Payload<AuthenticationPromptRequest>(message);
                _log($"<- {message.MessageType}: {prompt?.AuthenticationKind} prompt (user '{prompt?.Username}'); {(Credentials is null ? "declined" : $"answered as '{Credentials.Username}'")}");
                // A null Credentials replies with Continue false, declining the prompt; otherwise
                // the same response object answers every prompt.
                reply = Credentials ?? new AuthenticationPromptResponse { Continue = false };
                break;
            case WorkerMessageType.VerifyCertificate:
                CertificateVerificationRequest? certificate = Payload<CertificateVerificationRequest>(message);
                // The SHA-256 of the certificate bytes is shown only as its first 16 hex
                // characters, 8 of the 32 bytes; a missing payload hashes an empty array.
                string fingerprint = Convert.ToHexString(SHA256.HashData(certificate?.Data ?? []))[..16];
                _log($"<- {message.MessageType}: {certificate?.Hostname}:{certificate?.Port}, {certificate?.Data.Length} bytes, SHA-256 {fingerprint}...; {(AcceptCertificate ? "accepted" : "rejected")}");
                reply = new BooleanResult { Result = AcceptCertificate };
                break;
            case WorkerMessageType.PresentGatewayMessage:
                _log($"<- {message.MessageType}: \"{Payload<GatewayMessageRequest>(message)?.Message}\"; accepted");
                // Gateway messages are always accepted, whatever they say.
                reply = new BooleanResult { Result = true };
                break;
            case WorkerMessageType.SelectSmartCardCertificate:
                SmartCardCertificateSelectionRequest? selection = Payload<SmartCardCertificateSelectionRequest>(message);
                // Index 0 when at least one certificate is offered, otherwise -1; a missing
                // payload also gives -1, because a null length compared with 0 is false.
                int index = selection?.Certificates.Length > 0 ? 0 : -1;
                _log($"<- {message.MessageType}: {selection?.Certificates.Length ?? 0} certificates; chose {index}");
                reply = new SmartCardCertificateSelectionResponse { SelectedIndex = index };
                break;
            case WorkerMessageType.RequestAccessToken:
                _log($"<- {message.MessageType}: sign-in at {Payload<AccessTokenRequest>(message)?.AuthenticationUrl}; cancelled (this parent has no browser)");
                // Access token requests always get Cancelled, so a sign-in never completes through
                // this parent.
                reply = new AccessTokenResponse { Status = AccessTokenResponseStatus.Cancelled };
                break;
            case WorkerMessageType.FramebufferAllocate:
                // A missing payload asks for 0 bytes; the reply carries the size the buffer
                // actually got, not the size that was requested.
                long size = Payload<FramebufferAllocationRequest>(message)?.Size ?? 0;
                DradaVik.Worker.Shared.MappedBuffer buffer = Framebuffers.Allocate(size);
                _log($"<- {message.MessageType}: {size} bytes; shared memory '{buffer.MappingName}' created");
                reply = new FramebufferAllocationResponse { MappingName = buffer.MappingName, Size = buffer.Size };
                break;
            case WorkerMessageType.FramebufferDeallocate:
                string mappingName = Payload<FramebufferDeallocation>(message)?.MappingName ?? string.Empty;
                // Release's result only picks the word in the log; the reply is empty either way.
                _log($"<- {message.MessageType}: '{mappingName}' {(Framebuffers.Release(mappingName) ? "freed" : "unknown")}");
                reply = Empty.Instance;
                break;
            default:
                // Any other request type gets an empty reply rather than an error.
                reply = Empty.Instance;
                break;
        }

        // Every reply is built synchronously, so the returned task is already complete.
        return Task.FromResult<object?>(reply);
    }

    private Task HandleEventAsync(ChannelMessage message, CancellationToken cancellationToken)
    {
        // Logging runs before the lock is taken, so Describe's payload decoding happens outside
        // it.
        _log("<- " + Describe(message));
        TaskCompletionSource changed;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            // Append and swap happen together under the lock, the same lock WaitForEventAsync
            // holds while it reads _changed.
            _events.Add(message);
            changed = _changed;
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Completed outside the lock; waiters resume on other threads and rescan from their own
        // index.
        changed.SetResult();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Drives one session through the FreeRDP worker and prints what comes back:
/// WorkerParent freerdp [--worker PATH] [--host NAME] [--user NAME] [--password TEXT].
/// </summary>
public static class FreeRdpDemo
{
    /// <summary>
    /// Virtual-key code of the Control key, pressed around a letter tap by ControlKeyAsync.
    /// </summary>
    private const ushort VirtualKeyControl = 0x11;
    /// <summary>
    /// Bit 17 of the modifier flags, value 131072, sent as the modifier state while H is tapped.
    /// </summary>
    private const ulong LocalShiftFlag = 1ul << 17;

    public static async Task<int> RunAsync(string[] args)
    {
        Dictionary<string, string> options = [];
        // Arguments are read as name-value pairs: "--host h1 --user u1" gives host=h1 and user=u1;
        // leading dashes are stripped, a trailing name with no value is ignored, and a repeated
        // name keeps its last value.
        for (int index = 0; index + 1 < args.Length; index += 2)
        {
            options[args[index].TrimStart('-')] = args[index + 1];
        }

        string workerPath = options.GetValueOrDefault("worker") ?? WorkerProcess.BesideParent("DradaVik.FreeRDP.Worker");
        string host = options.GetValueOrDefault("host") ?? "desktop.example.test";
        // await using disposes the parent on every return, the early failure return included.
        await using FreeRdpWorkerParent parent = new(workerPath, Console.WriteLine)
        {
            Credentials = new AuthenticationPromptResponse
            {
                Continue = true,
                Username = options.GetValueOrDefault("user") ?? "demo",
                Domain = "EXAMPLE",
                Password = options.GetValueOrDefault("password") ?? "demo-password",
            },
        };

        // The handshake comes first, before any session request.
        HelloResponse? hello = await parent.RequestAsync<HelloResponse>(WorkerMessageType.Hello).ConfigureAwait(false);
        Console.WriteLine($"hello: protocol {hello?.ProtocolVersion}, worker process {hello?.WorkerProcessId}, version {hello?.WorkerVersion}");

        // The $$ raw string makes single braces literal JSON and {{host}} an interpolation, so the
        // host text goes between the quotes exactly as given.
        string optionsJson = $$"""{"hostname":"{{host}}","port":3389,"screenWidth":640,"screenHeight":400,"redirectClipboard":true}""";
        await parent.RequestAsync<Empty>(WorkerMessageType.Connect, new ConnectRequest { OptionsJson = optionsJson, RedirectClipboard = true }).ConfigureAwait(false);
        // Status 0 or 2 ends the wait, so a failed attempt that ends Disconnected returns at once
        // instead of running out the 10-second timeout; only 2, Connected, goes on.
        ChannelMessage connected = await parent.WaitForEventAsync(WorkerMessageType.ConnectionState, match: message => parent.Payload<ConnectionState>(message)?.Status is 0 or 2).ConfigureAwait(false);
        if (parent.Payload<ConnectionState>(connected)?.Status != 2)
        {
            Console.WriteLine("the session did not connect");
            return 1;
        }

        // The first FramebufferReady after connecting names the shared memory that Checksum hashes
        // before and after input.
        ChannelMessage ready = await parent.WaitForEventAsync(WorkerMessageType.FramebufferReady).ConfigureAwait(false);
        // Input waits until a SessionState reports the display channel ready.
        await parent.WaitForEventAsync(WorkerMessageType.SessionState, match: message => parent.Payload<SessionState>(message)?.IsDisplayChannelInitialized == true).ConfigureAwait(false);
        FramebufferInfo framebuffer = parent.Payload<FramebufferInfo>(ready)!;
        string before = Checksum(parent, framebuffer);

        Console.WriteLine("-- keyboard, scan-code, modifier, unicode and mouse input");
        // Shift travels as modifier state rather than as a key: flags set, H tapped, then flags
        // cleared to 0.
        await parent.SendAsync(WorkerMessageType.ModifierKeys, new ModifierKeysInput { ModifierFlags = LocalShiftFlag }).ConfigureAwait(false);
        await TapKeyAsync(parent, 'H').ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.ModifierKeys, new ModifierKeysInput { ModifierFlags = 0 }).ConfigureAwait(false);
        // The same scan code goes down then up, as a single tap.
        await parent.SendAsync(WorkerMessageType.ScanCodeDown, new ScanCodeInput { ScanCode = 0x17 }).ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.ScanCodeUp, new ScanCodeInput { ScanCode = 0x17 }).ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.UnicodeText, new ClipboardTextData { Text = ", ça va? " }).ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.MouseMove, new MouseMove { X = 300, Y = 300 }).ConfigureAwait(false);
        // Press at 300,300, move to 320.5,304 and release there: a drag with fractional
        // coordinates.
        await parent.SendAsync(WorkerMessageType.MouseButtonDown, new MouseButtonInput { X = 300, Y = 300, Button = 0 }).ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.MouseMove, new MouseMove { X = 320.5, Y = 304 }).ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.MouseButtonUp, new MouseButtonInput { X = 320.5, Y = 304, Button = 0 }).ConfigureAwait(false);
        // Scrolls one step each way, so the net scroll is zero.
        await parent.SendAsync(WorkerMessageType.MouseScroll, new MouseScrollInput { X = 300, Y = 300, DeltaY = -1 }).ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.MouseScroll, new MouseScrollInput { X = 300, Y = 300, DeltaY = 1 }).ConfigureAwait(false);

        Console.WriteLine("-- clipboard: parent text pasted remotely (Ctrl+V), remote text copied back (Ctrl+C)");
        await parent.SendAsync(WorkerMessageType.ClipboardTextChanged, new ClipboardTextData { Text = "from the parent" }).ConfigureAwait(false);
        // The worker hands clipboard data to the session off its event loop; the paste waits a moment.
        await Task.Delay(500).ConfigureAwait(false);
        await ControlKeyAsync(parent, 'V').ConfigureAwait(false);
        // The mark is taken after the paste and before the copy, so only a clipboard event that
        // arrives after this point satisfies the wait below.
        int mark = parent.EventCount;
        await ControlKeyAsync(parent, 'C').ConfigureAwait(false);
        await parent.WaitForEventAsync(WorkerMessageType.LocalClipboardTextChanged, mark).ConfigureAwait(false);
        // Uses the same framebuffer as before the input, and shows "(gone)" if its mapping was
        // freed meanwhile.
        Console.WriteLine($"framebuffer checksum: {before} before input, {Checksum(parent, framebuffer)} after");

        Console.WriteLine("-- remote display size and zoom");
        // Each step takes a fresh mark before its request, so an earlier matching event, such as
        // the first FramebufferReady, can't satisfy its wait.
        mark = parent.EventCount;
        BooleanResult? resized = await parent.RequestAsync<BooleanResult>(WorkerMessageType.SetRemoteDisplay, new RemoteDisplayRequest { Width = 800, Height = 500, DesktopScaleFactor = 100, DeviceScaleFactor = 100 }).ConfigureAwait(false);
        Console.WriteLine($"set remote display 800x500: {resized?.Result}");
        // Waits for a new framebuffer 800 pixels wide, the width just requested.
        await parent.WaitForEventAsync(WorkerMessageType.FramebufferReady, mark, message => parent.Payload<FramebufferInfo>(message)?.Width == 800).ConfigureAwait(false);
        mark = parent.EventCount;
        BooleanResult? zoomedIn = await parent.RequestAsync<BooleanResult>(WorkerMessageType.ZoomInRemoteDisplay).ConfigureAwait(false);
        Console.WriteLine($"zoom in: {zoomedIn?.Result}");
        // Zoom in is confirmed by a SessionState with DesktopScaleFactor above 100, and zoom out
        // by one back at exactly 100, the value the resize set.
        await parent.WaitForEventAsync(WorkerMessageType.SessionState, mark, message => parent.Payload<SessionState>(message)?.DesktopScaleFactor > 100).ConfigureAwait(false);
        mark = parent.EventCount;
        BooleanResult? zoomedOut = await parent.RequestAsync<BooleanResult>(WorkerMessageType.ZoomOutRemoteDisplay).ConfigureAwait(false);
        Console.WriteLine($"zoom out: {zoomedOut?.Result}");
        await parent.WaitForEventAsync(WorkerMessageType.SessionState, mark, message => parent.Payload<SessionState>(message)?.DesktopScaleFactor == 100).ConfigureAwait(false);

        Console.WriteLine("-- disconnect");
        mark = parent.EventCount;
        await parent.RequestAsync<Empty>(WorkerMessageType.DisconnectSession).ConfigureAwait(false);
        // Disconnect is confirmed by a later ConnectionState with status 0.
        await parent.WaitForEventAsync(WorkerMessageType.ConnectionState, mark, message => parent.Payload<ConnectionState>(message)?.Status == 0).ConfigureAwait(false);

        int? exitCode = await parent.CloseAsync().ConfigureAwait(false);
        Console.WriteLine($"channel closed; worker exit code {exitCode?.ToString() ?? "(still running)"}; shared buffers left {parent.Framebuffers.Count}");
        // Success needs an exit code of exactly 0; a null code, from a worker still running,
        // counts as failure.
        return exitCode == 0 ? 0 : 1;
    }

    private static async Task TapKeyAsync(FreeRdpWorkerParent parent, char key)
    {
        // Key down then key up with the same virtual key gives one tap.
        await parent.SendAsync(WorkerMessageType.KeyDown, new KeyboardInput { VirtualKey = key }).ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.KeyUp, new KeyboardInput { VirtualKey = key }).ConfigureAwait(false);
    }

    private static async Task ControlKeyAsync(FreeRdpWorkerParent parent, char key)
    {
        // Control down, letter down, letter up, Control up, so the letter is pressed while Control
        // is held.
        await parent.SendAsync(WorkerMessageType.KeyDown, new KeyboardInput { VirtualKey = VirtualKeyControl }).ConfigureAwait(false);
        await TapKeyAsync(parent, key).ConfigureAwait(false);
        await parent.SendAsync(WorkerMessageType.KeyUp, new KeyboardInput { VirtualKey = VirtualKeyControl }).ConfigureAwait(false);
    }

    /// <summary>
    /// A short hash of the framebuffer's pixels, read straight from the shared memory.
    /// </summary>
    private static unsafe string Checksum(FreeRdpWorkerParent parent, FramebufferInfo framebuffer)
    {
        DradaVik.Worker.Shared.MappedBuffer? buffer = parent.Framebuffers.Find(framebuffer.MappingName);
        // Find returns null when the mapping is unknown, which gives "(gone)"; the checked cast
        // throws OverflowException for a mapping over int.MaxValue bytes, and the hash is cut to
        // 12 hex characters, 6 bytes.
        return buffer is null ? "(gone)" : Convert.ToHexString(SHA256.HashData(new ReadOnlySpan<byte>(buffer.Pointer, checked((int)buffer.Size))))[..12];
    }
}
