/*
 * Drives one VNC connection at a time. It forwards input and commands to that connection and turns
 * the connection's callbacks into worker events or blocking requests. PrepareConnection builds new
 * settings and a new connection, swaps them in, and releases the previous ones; Connect then
 * starts the prepared connection. Before any PrepareConnection, every forwarding call is a no-op
 * or returns false. Every callback arrives through one shared delegate object. A lifetime
 * cancellation token, cancelled first in Dispose, gates every prompt and every publish, so nothing
 * is sent once disposal begins.
 */
using ValviRex.RoyalVNCKit;
using DradaVik.VNC.Shared;

namespace DradaVik.VNC.Worker;

internal sealed class Session : IDisposable
{
    private readonly IRequestBroker _requestBroker;
    private readonly IEventPublisher _eventPublisher;
    private readonly ISessionStateMapper _sessionStateMapper;
    private readonly FramebufferAllocator _framebufferAllocator;
    /// <summary>
    /// Its token is handed to the framebuffer allocator and each clipboard bridge, and it is
    /// cancelled before anything is released in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Built once and reused for every connection; handlers take the raising connection as an
    /// argument instead of reading _connection.
    /// </summary>
    private readonly VncConnectionDelegate _delegate;

    private VncSettings? _settings;
    private VncConnection? _connection;
    private ClipboardBridge? _clipboardBridge;
    /// <summary>
    /// Set during authentication when the server asks for Apple authentication, cleared by
    /// PrepareConnection, and passed into every session state snapshot.
    /// </summary>
    private bool _isAppleRemoteDesktopSession;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can let exactly one Dispose call through.
    /// </summary>
    private int _disposed;

    public Session(
        IRequestBroker requestBroker,
        IEventPublisher eventPublisher,
        ISessionStateMapper sessionStateMapper)
    {
        _requestBroker = requestBroker;
        _eventPublisher = eventPublisher;
        _sessionStateMapper = sessionStateMapper;
        // One allocator serves every connection this session prepares, and only Dispose releases
        // it.
        _framebufferAllocator = new FramebufferAllocator(requestBroker, _lifetimeCts.Token);
        // EncryptionModeChanged and FileTransfersUpdated ignore their second argument and simply
        // republish the full session state.
        _delegate = new VncConnectionDelegate
        {
            AuthenticationRequested = HandleAuthenticationRequested,
            SessionSelectionRequested = HandleSessionSelectionRequested,
            ClipboardForRedirectionRequested = HandleClipboardRequested,
            ConnectionStateChanged = HandleConnectionStateChanged,
            CursorUpdated = HandleCursorUpdated,
            FramebufferCreated = HandleFramebufferCreated,
            FramebufferWillReplace = HandleFramebufferWillReplace,
            FramebufferResized = HandleFramebufferResized,
            FramebufferUpdated = HandleFramebufferUpdated,
            EncryptionModeChanged = (connection, _) => PublishSessionState(connection),
            AppleCommandCapabilitiesUpdated = PublishSessionState,
            UserInfoUpdated = PublishSessionState,
            RemoteFileDragStateUpdated = PublishSessionState,
            FileTransfersUpdated = (connection, _) => PublishSessionState(connection),
        };
    }

    public CancellationToken LifetimeToken => _lifetimeCts.Token;

    public void PrepareConnection(ConnectOptions options)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        var settings = new VncSettings(new ViewerSettings(options));
        var connection = new VncConnection(settings, new Logger(), _framebufferAllocator)
        {
            ColorDepth = (ColorDepth)options.ColorDepth,
            Delegate = _delegate,
        };

        // Each field is exchanged on its own, and the returned previous values are released below.
        var previousSettings = Interlocked.Exchange(ref _settings, settings);
        var previousConnection = Interlocked.Exchange(ref _connection, connection);
        // A bridge exists only when redirection is enabled; otherwise the field is null, so
        // HandleClipboardRequested hands the connection null and the clipboard methods do nothing.
        var previousClipboardBridge = Interlocked.Exchange(ref _clipboardBridge, options.IsClipboardRedirectionEnabled
            ? new ClipboardBridge(_requestBroker, LifetimeToken)
            : null);
        // An earlier connection is released as Dispose releases it, detached from the shared
        // delegate first so it raises no more callbacks.
        if (previousConnection is not null)
            previousConnection.Delegate = null;
        // Release order matches Dispose: bridge, then connection, then the settings the connection
        // was built from.
        previousClipboardBridge?.Dispose();
        previousConnection?.Dispose();
        previousSettings?.Dispose();
        // The new connection has not authenticated yet, so the flag from any earlier session is
        // cleared.
        _isAppleRemoteDesktopSession = false;
    }

    /// <summary>
    /// Returns an already completed task when no connection has been prepared.
    /// </summary>
    public Task PublishInitialSessionStateAsync(CancellationToken cancellationToken)
    {
        var connection = _connection;
        if (connection is null)
            return Task.CompletedTask;

        return PublishEventAsync(
            WorkerMessageType.SessionStateChanged,
            _sessionStateMapper.Build(connection, _isAppleRemoteDesktopSession),
            cancellationToken);
    }

    public void Connect() => _connection?.Connect();

    /// <summary>
    /// Reports the exception as a Disconnected state shown to the user, never as an authentication
    /// error, and follows it with a fresh session state snapshot. Nothing is sent if the session is
    /// disposed or the token is already cancelled.
    /// </summary>
    public async Task ReportConnectFailureAsync(Exception exception, CancellationToken cancellationToken)
    {
        if (IsDisposed || cancellationToken.IsCancellationRequested)
            return;

        await PublishEventAsync(
            WorkerMessageType.ConnectionStateChanged,
            new ConnectionState
            {
                Status = (int)ConnectionStatus.Disconnected,
                DisplayErrorToUser = true,
                ErrorDescription = exception.Message,
                IsAuthenticationError = false,
            },
            cancellationToken).ConfigureAwait(false);

        var connection = _connection;
        if (connection is not null)
        {
            await PublishEventAsync(
                WorkerMessageType.SessionStateChanged,
                _sessionStateMapper.Build(connection, _isAppleRemoteDesktopSession),
                cancellationToken).ConfigureAwait(false);
        }
    }

    public void Disconnect() => _connection?.Disconnect();

    public void NotifyLocalClipboardChanged() => _clipboardBridge?.NotifyLocalClipboardChanged();

    public void UpdateLocalClipboardText(ClipboardTextSnapshot snapshot) => _clipboardBridge?.UpdateLocalText(snapshot);

    public void SendKeyDown(KeySymbol keySymbol) => _connection?.SendKeyDown(keySymbol);

    public void SendKeyUp(KeySymbol keySymbol) => _connection?.SendKeyUp(keySymbol);

    public void SendMouseMove(ushort x, ushort y) => _connection?.SendMouseMove(x, y);

    public void SendMouseButtonDown(ushort x, ushort y, MouseButton button) => _connection?.SendMouseButtonDown(x, y, button);

    public void SendMouseButtonUp(ushort x, ushort y, MouseButton button) => _connection?.SendMouseButtonUp(x, y, button);

    public void SendMouseScroll(ushort x, ushort y, double deltaX, double deltaY) => _connection?.SendMouseScroll(x, y, deltaX, deltaY);

    public void SelectAllScreens() => _connection?.SetAllScreensSelected();

    public void SelectScreen(uint screenId) => _connection?.SetSelectedScreen(screenId);

    public void CycleScreens()
    {
        var connection = _connection;
        // The connection is read once into a local so the capability check and the call act on the
        // same instance.
        if (connection is not null && connection.CanCycleScreens)
            connection.CycleScreens();
    }

    /// <summary>
    /// Returns false only when no connection exists; true means the property was set, not that the
    /// server applied it.
    /// </summary>
    public bool SetDynamicResolutionEnabled(bool enabled)
    {
        var connection = _connection;
        if (connection is null)
            return false;

        connection.IsDynamicResolutionEnabled = enabled;
        return true;
    }

    /// <summary>
    /// Like the calls below, this yields false when no connection has been prepared.
    /// </summary>
    public bool SetResolution(uint widthInPixels, uint heightInPixels, double scaleFactor)
        => _connection?.SetResolution(widthInPixels, heightInPixels, scaleFactor) ?? false;

    public bool EnableAppleCurtainMode(string message)
        => _connection?.SetAppleCurtainModeEnabled(message) ?? false;

    public bool DisableAppleCurtainMode()
        => _connection?.SetAppleCurtainModeDisabled() ?? false;

    public bool CancelFileTransfer(ulong identifier)
        => _connection?.CancelFileTransferWithIdentifier(identifier) ?? false;

    public bool BeginFileDragToRemote(string[] localFilePaths)
        => _connection?.BeginFileDragToRemote(localFilePaths) ?? false;

    public bool CancelFileDragToRemote()
        => _connection?.CancelFileDragToRemote() ?? false;

    /// <summary>
    /// Cancels only when the identifier matches the drag currently in progress; a stale or unknown
    /// identifier returns false. The null-forgiving operator rests on the drag being non-null only
    /// when the connection was.
    /// </summary>
    public bool CancelRemoteFileDrag(uint identifier)
    {
        var connection = _connection;
        var remoteFileDrag = connection?.CurrentRemoteFileDrag;
        if (remoteFileDrag is null || remoteFileDrag.Identifier != identifier)
            return false;

        return connection!.CancelRemoteFileDrag(remoteFileDrag);
    }

    public void DiscardRemoteFileDrag() => _connection?.DiscardRemoteFileDrag();

    public void SendAppleMissionControlCommand() => _connection?.SendAppleMissionControlCommand();

    public void SendAppleFrontApplicationWindowsCommand() => _connection?.SendAppleFrontApplicationWindowsCommand();

    public void SendAppleShowDesktopCommand() => _connection?.SendAppleShowDesktopCommand();

    public void SendAppleLaunchpadCommand() => _connection?.SendAppleLaunchpadCommand();

    public void Dispose()
    {
        // Only the first caller proceeds past this point, so later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first makes any callback still running on another thread stop publishing
        // before its resources are released.
        _lifetimeCts.Cancel();

        // Fields are nulled so every forwarding method becomes a no-op from here on.
        var connection = Interlocked.Exchange(ref _connection, null);
        var settings = Interlocked.Exchange(ref _settings, null);
        var clipboardBridge = Interlocked.Exchange(ref _clipboardBridge, null);

        try
        {
            // Detaching the delegate before disposing the connection stops it from raising
            // callbacks into a half-released session.
            if (connection is not null)
                connection.Delegate = null;
        }
        catch
        {
            // Disposal is idempotent and best-effort.
        }

        clipboardBridge?.Dispose();

        try
        {
            connection?.Dispose();
        }
        catch
        {
            // Disposal is idempotent and best-effort.
        }

        // The allocator is released only after the connection that used it.
        _framebufferAllocator.Dispose();
        settings?.Dispose();
        _lifetimeCts.Dispose();
    }

    private bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Runs inside the connection's callback and blocks on the broker until the user answers.
    /// Returning false rejects authentication. Fields are written back only when they are required,
    /// so if RequiresUsername is true and the response carries a null Username, the username
    /// becomes an empty string.
    /// </summary>
    private bool HandleAuthenticationRequested(VncConnection _, AuthenticationRequest request)
    {
        if (LifetimeToken.IsCancellationRequested)
            return false;

        // Set before the prompt, so the flag holds even when the user declines.
        _isAppleRemoteDesktopSession = request.AuthenticationType == AuthenticationType.Apple;

        var response = _requestBroker.SendRequest<AuthenticationPromptResponse>(
            WorkerMessageType.AuthenticationRequest,
            new AuthenticationPromptRequest
            {
                AuthenticationType = (int)request.AuthenticationType,
                RequiresUsername = request.RequiresUsername,
                RequiresPassword = request.RequiresPassword,
                Username = request.Username,
                Password = request.Password,
            },
            LifetimeToken);

        if (response is null || !response.Continue)
            return false;

        if (request.RequiresUsername)
            request.Username = response.Username ?? string.Empty;

        if (request.RequiresPassword)
            request.Password = response.Password ?? string.Empty;

        return true;
    }

    /// <summary>
    /// The selection crosses the boundary as an int and is cast back to AppleSessionSelection. A
    /// cancelled prompt or a missing selection rejects the request.
    /// </summary>
    private bool HandleSessionSelectionRequested(
        VncConnection _,
        AppleSessionSelectionRequest request)
    {
        if (LifetimeToken.IsCancellationRequested)
            return false;

        var response = _requestBroker.SendRequest<SessionSelectionResponse>(
            WorkerMessageType.SessionSelectionRequest,
            new SessionSelectionRequest
            {
                CanRequestConsole = request.CanRequestConsole,
                CanConnectToConsole = request.CanConnectToConsole,
                CanConnectToVirtualDisplay = request.CanConnectToVirtualDisplay,
                ConsoleUser = request.ConsoleUser,
                Selection = request.Selection is null ? null : (int)request.Selection.Value,
            },
            LifetimeToken);

        if (response is null || !response.Continue || response.Selection is null)
            return false;

        request.Selection = (AppleSessionSelection)response.Selection.Value;
        return true;
    }

    /// <summary>
    /// Returns null when clipboard redirection is disabled for the current connection.
    /// </summary>
    private VncClipboard? HandleClipboardRequested(VncConnection _)
    {
        return _clipboardBridge;
    }

    private void HandleConnectionStateChanged(VncConnection connection, VncConnectionState state)
    {
        PublishEvent(
            WorkerMessageType.ConnectionStateChanged,
            new ConnectionState
            {
                Status = (int)state.Status,
                DisplayErrorToUser = state.DisplayErrorToUser,
                ErrorDescription = state.ErrorDescription,
                IsAuthenticationError = state.IsAuthenticationError,
            });

        PublishSessionState(connection);
    }

    private void HandleFramebufferCreated(VncConnection _, VncFramebuffer framebuffer)
    {
        PublishFramebufferReady(framebuffer);
    }

    private void HandleFramebufferWillReplace(
        VncConnection connection,
        VncFramebuffer currentFramebuffer,
        VncFramebuffer? newFramebuffer)
    {
        // A null replacement means the framebuffer is going away without a successor, so only a
        // release event is sent.
        if (newFramebuffer is null)
        {
            PublishEvent(WorkerMessageType.FramebufferReleased, Empty.Instance);
            return;
        }

        PublishFramebufferReady(newFramebuffer.Value);
    }

    private void HandleFramebufferResized(VncConnection _, VncFramebuffer framebuffer)
    {
        PublishFramebufferReady(framebuffer);
    }

    /// <summary>
    /// Only the changed region is published, with its coordinates converted to int.
    /// </summary>
    private void HandleFramebufferUpdated(VncConnection connection, VncFramebuffer _, VncFramebufferRegion region)
    {
        PublishEvent(
            WorkerMessageType.FramebufferUpdated,
            new FramebufferRegion
            {
                X = (int)region.X,
                Y = (int)region.Y,
                Width = (int)region.Width,
                Height = (int)region.Height,
            });
    }

    /// <summary>
    /// The event pairs the framebuffer's dimensions with the allocation's mapping name and size.
    /// Nothing is sent while no allocation exists or after disposal has begun.
    /// </summary>
    private void PublishFramebufferReady(VncFramebuffer framebuffer)
    {
        var allocation = _framebufferAllocator.CurrentAllocation;
        if (allocation is null || LifetimeToken.IsCancellationRequested)
            return;

        PublishEvent(
            WorkerMessageType.FramebufferReady,
            new FramebufferInfo
            {
                MappingName = allocation.MappingName,
                Width = (int)framebuffer.Width,
                Height = (int)framebuffer.Height,
                BufferSize = allocation.Size,
            });
    }

    private void HandleCursorUpdated(VncConnection _, VncCursor cursor)
    {
        // Disposes the cursor when the handler returns, including on the early return below, so
        // pixel data must be copied out with ToArray before then.
        using var _owner = cursor;

        if (LifetimeToken.IsCancellationRequested)
            return;

        PublishEvent(
            WorkerMessageType.CursorUpdated,
            new CursorInfo
            {
                IsEmpty = cursor.IsEmpty,
                Width = (int)cursor.Width,
                Height = (int)cursor.Height,
                HotspotX = (int)cursor.HotspotX,
                HotspotY = (int)cursor.HotspotY,
                PixelData = cursor.IsEmpty ? null : cursor.PixelData.ToArray(),
                PixelDataHighDpi = cursor.IsEmpty || !cursor.HasPixelData2x ? null : cursor.PixelData2x.ToArray(),
            });
    }

    private void PublishSessionState(VncConnection connection)
    {
        if (LifetimeToken.IsCancellationRequested)
            return;

        PublishEvent(
            WorkerMessageType.SessionStateChanged,
            _sessionStateMapper.Build(connection, _isAppleRemoteDesktopSession));
    }

    /// <summary>
    /// Checks both the caller's token and the lifetime token, and returns a completed task instead
    /// of publishing when either is cancelled.
    /// </summary>
    private Task PublishEventAsync(
        WorkerMessageType messageType,
        object payload,
        CancellationToken cancellationToken)
    {
        if (IsDisposed || cancellationToken.IsCancellationRequested || LifetimeToken.IsCancellationRequested)
            return Task.CompletedTask;

        return _eventPublisher.PublishEventAsync(messageType, payload, cancellationToken);
    }

    /// <summary>
    /// Used from connection callbacks, which carry no token of their own, so the lifetime token is
    /// passed to the publisher.
    /// </summary>
    private void PublishEvent(WorkerMessageType messageType, object payload)
    {
        if (IsDisposed || LifetimeToken.IsCancellationRequested)
            return;

        _eventPublisher.PublishEvent(messageType, payload, LifetimeToken);
    }
}
