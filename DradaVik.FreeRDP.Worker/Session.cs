/*
 * Connects a FreeRDPKit session to the host process in both directions. Host commands such as
 * connect, keyboard and mouse input, clipboard and display changes become calls on the current
 * FRDPSession. Session callbacks become one-way events through IEventPublisher, or blocking
 * request/reply exchanges through IRequestBroker when the session needs an answer.
 * PrepareConnection must run first: it builds the session from JSON options and the shared
 * framebuffer allocator, and wires every callback to a handler here. Per-connection flags set
 * there or by the callbacks shape later events and session-state snapshots. A lifetime token,
 * cancelled on Dispose, stops all publishing and makes the prompt handlers decline.
 */
namespace DradaVik.FreeRDP.Worker;

internal sealed class Session : IDisposable
{
    /// <summary>
    /// Called synchronously from the session callbacks that need a host decision (credentials,
    /// certificate trust, gateway consent, smart-card choice, access token), and also handed to the
    /// framebuffer allocator.
    /// </summary>
    private readonly IRequestBroker _requestBroker;
    private readonly IEventPublisher _eventPublisher;
    private readonly FramebufferAllocator _framebufferAllocator;
    /// <summary>
    /// Cancelled exactly once, in Dispose. Its token gates every publish, is passed to each broker
    /// request, and is shared with the allocator.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Swapped only with Interlocked.Exchange, in PrepareConnection and Dispose, so each old
    /// instance is taken, and then disposed, by a single caller.
    /// </summary>
    private ValviRex.FreeRDPKit.FRDPSession? _session;
    private ValviRex.FreeRDPKit.FRDPSessionDelegate? _sessionDelegate;
    /// <summary>
    /// Set from the connect request. It gates clipboard traffic in both directions: outgoing sends
    /// and incoming change events.
    /// </summary>
    private bool _redirectClipboard;
    /// <summary>
    /// Set by the display-channel callback and cleared by PrepareConnection and by any Disconnected
    /// status. It is reported in every session-state snapshot.
    /// </summary>
    private bool _isDisplayChannelInitialized;
    private bool _entraAuthenticationEnabled;
    /// <summary>
    /// True when the connection options select gateway token authentication. Together with the
    /// Entra flag, it decides which credential prompts reach the host.
    /// </summary>
    private bool _armGatewayEnabled;
    /// <summary>
    /// Set by the access-token handler when the host cancels or the request is cancelled. On the
    /// next Disconnected status it marks the disconnect as user-triggered and keeps the error from
    /// being shown.
    /// </summary>
    private bool _authenticationCancelled;
    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange can make Dispose run its body once.
    /// It is read through Volatile in IsDisposed.
    /// </summary>
    private int _disposed;

    public Session(IRequestBroker requestBroker, IEventPublisher eventPublisher)
    {
        _requestBroker = requestBroker;
        _eventPublisher = eventPublisher;
        // One allocator serves every session that PrepareConnection creates. It shares this
        // object's lifetime token and is disposed in Dispose.
        _framebufferAllocator = new FramebufferAllocator(requestBroker, _lifetimeCts.Token);
    }

    /// <summary>
    /// Lets callers tie their own work to this object; it is cancelled as soon as Dispose starts.
    /// </summary>
    public CancellationToken LifetimeToken => _lifetimeCts.Token;

    /// <summary>
    /// Must run before Connect; until then every input and display call is a no-op because _session
    /// is null. Each call resets the per-connection flags. It replaces the session and disposes
    /// the earlier one, detached from its delegate first.
    /// </summary>
    public void PrepareConnection(Shared.ConnectRequest request)
    {
        // Rejects blank options before any flag or session changes, so a failed call leaves the
        // previous connection's state intact.
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.OptionsJson);

        _redirectClipboard = request.RedirectClipboard;
        _entraAuthenticationEnabled = request.EntraAuthenticationEnabled;
        _authenticationCancelled = false;
        _isDisplayChannelInitialized = false;
        // Computed from the raw options JSON; it only affects which credential requests
        // HandleAuthenticateRequested forwards.
        _armGatewayEnabled = Shared.GatewayAuthenticationPolicy.UsesTokenAuthentication(request.OptionsJson);

        var session = new ValviRex.FreeRDPKit.FRDPSession(new ValviRex.FreeRDPKit.FRDPOptions(request.OptionsJson), _framebufferAllocator);
        var sessionDelegate = new ValviRex.FreeRDPKit.FRDPSessionDelegate
        {
            ConnectionStatusDidChange = HandleConnectionStatusDidChange,
            WillDestroyPixelData = HandlePixelDataReleased,
            PixelDataIsReady = HandlePixelDataReady,
            DidChangeScreenSize = HandleScreenSizeChanged,
            DidUpdateRegion = HandleRegionUpdated,
            Authenticate = HandleAuthenticateRequested,
            VerifyX509Certificate = HandleVerifyCertificateRequested,
            SetDefaultCursor = HandleSetDefaultCursor,
            SetCursor = HandleSetCursor,
            WillReconnect = _ => PublishSessionState(),
            DidReconnect = _ => PublishSessionState(),
            PresentGatewayMessage = HandleGatewayMessageRequested,
            SelectSmartCardCertificate = HandleSmartCardCertificateSelectionRequested,
            DidReceiveClipboardString = HandleClipboardStringReceived,
            DidReceiveClipboardBMPImage = HandleClipboardBitmapReceived,
            DidInitializeDisplayChannel = HandleDisplayChannelInitialized,
            GetAccessToken = HandleAccessTokenRequested
        };

        // The delegate is attached before the session is published into _session.
        session.Delegate = sessionDelegate;

        var previousSession = Interlocked.Exchange(ref _session, session);
        var previousDelegate = Interlocked.Exchange(ref _sessionDelegate, sessionDelegate);
        // The old session is detached from its delegate, then the delegate is disposed before the
        // session itself.
        if (previousSession is not null)
            previousSession.Delegate = null;
        previousDelegate?.Dispose();
        previousSession?.Dispose();
    }

    /// <summary>
    /// Describes whatever session is current. Before PrepareConnection this is a bare Disconnected
    /// state, and nothing is sent if disposed or either token is cancelled.
    /// </summary>
    public Task PublishInitialSessionStateAsync(CancellationToken cancellationToken)
    {
        return PublishEventAsync(Shared.WorkerMessageType.SessionState, BuildSessionState(_session), cancellationToken);
    }

    public void Connect()
    {
        _session?.Connect();
    }

    public void Disconnect()
    {
        _session?.Disconnect();
    }

    /// <summary>
    /// Used when Connect throws. It publishes a synthetic Disconnected state carrying the exception
    /// message and flagged for display, then a fresh snapshot. It returns silently if disposed or
    /// cancelled.
    /// </summary>
    public async Task ReportConnectFailureAsync(Exception exception, CancellationToken cancellationToken)
    {
        if (IsDisposed || cancellationToken.IsCancellationRequested)
            return;

        await PublishEventAsync(Shared.WorkerMessageType.ConnectionState, new Shared.ConnectionState
        {
            Status = (int)ValviRex.FreeRDPKit.FRDPConnectionStatus.Disconnected,
            DisplayErrorToUser = true,
            ErrorDescription = exception.Message,
            IsAuthenticationError = false,
            IsUserTriggeredDisconnect = false
        }, cancellationToken).ConfigureAwait(false);

        await PublishEventAsync(Shared.WorkerMessageType.SessionState, BuildSessionState(_session), cancellationToken).ConfigureAwait(false);
    }

    public void SendKeyDown(ushort virtualKey, string? characters)
    {
        _session?.SendKeyDown(virtualKey, characters);
    }

    public void SendKeyUp(ushort virtualKey, string? characters)
    {
        _session?.SendKeyUp(virtualKey, characters);
    }

    public void SendScanCodeDown(ushort scanCode, bool isExtended, bool isRepeat)
    {
        _session?.SendScanCodeDown(scanCode, isExtended, isRepeat);
    }

    public void SendScanCodeUp(ushort scanCode, bool isExtended)
    {
        _session?.SendScanCodeUp(scanCode, isExtended);
    }

    public void SendModifierKeys(ulong modifierFlags)
    {
        _session?.SendKeyModifiers(modifierFlags);
    }

    /// <summary>
    /// Null or empty text is dropped instead of being sent.
    /// </summary>
    public void SendUnicodeText(string? text)
    {
        if (!string.IsNullOrEmpty(text))
            _session?.SendUnicodeCharacters(text);
    }

    public void SendMouseMove(double x, double y)
    {
        _session?.SendMouseMove(x, y);
    }

    public void SendMouseButtonDown(double x, double y, ValviRex.FreeRDPKit.FRDPMouseButton button)
    {
        _session?.SendMouseButtonDown(x, y, button);
    }

    public void SendMouseButtonUp(double x, double y, ValviRex.FreeRDPKit.FRDPMouseButton button)
    {
        _session?.SendMouseButtonUp(x, y, button);
    }

    public void SendMouseScroll(double x, double y, double deltaX, double deltaY, bool precise)
    {
        _session?.SendMouseScroll(x, y, deltaX, deltaY, precise);
    }

    public void SendClipboardText(string? text)
    {
        // Only sent when the connect request enabled redirection. Null text is sent as an empty
        // string.
        if (_redirectClipboard)
            _session?.SendStringToClipboard(text ?? string.Empty);
    }

    public void SendClipboardBitmap(byte[]? imageData)
    {
        // Null or zero-length images are dropped as well.
        if (_redirectClipboard && imageData != null && imageData.Length > 0)
            _session?.SendBMPImageToClipboard(imageData);
    }

    /// <summary>
    /// Returns false when there is no session, the session reports no support, or the call throws
    /// ObjectDisposedException or InvalidOperationException. On success it publishes a new snapshot
    /// so the host sees the changed size and scale.
    /// </summary>
    public bool SetRemoteDisplay(Shared.RemoteDisplayRequest request)
    {
        if (_session is null || !_session.SupportsSettingRemoteDisplaySize)
            return false;

        try
        {
            _session.SetRemoteDisplay(
                request.Width,
                request.Height,
                request.DesktopScaleFactor,
                request.DeviceScaleFactor);
            PublishSessionState();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same contract as SetRemoteDisplay: false when zooming in is not currently possible or the
    /// call throws one of the two handled exceptions.
    /// </summary>
    public bool ZoomInRemoteDisplay()
    {
        if (_session is null || !_session.CanZoomInRemoteDisplay)
            return false;

        try
        {
            _session.ZoomInRemoteDisplay();
            PublishSessionState();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Mirrors ZoomInRemoteDisplay for the zoom-out direction.
    /// </summary>
    public bool ZoomOutRemoteDisplay()
    {
        if (_session is null || !_session.CanZoomOutRemoteDisplay)
            return false;

        try
        {
            _session.ZoomOutRemoteDisplay();
            PublishSessionState();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // The first caller sets the flag to 1 and proceeds; any later or concurrent caller sees 1
        // and returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first makes IsDisposed-independent checks on LifetimeToken stop publishing
        // and prompts decline while teardown continues.
        _lifetimeCts.Cancel();

        var session = Interlocked.Exchange(ref _session, null);
        var sessionDelegate = Interlocked.Exchange(ref _sessionDelegate, null);

        // Any exception from clearing the delegate is swallowed so the remaining disposals still
        // run.
        try
        {
            if (session is not null)
                session.Delegate = null;
        }
        catch
        {
        }

        sessionDelegate?.Dispose();
        session?.Dispose();
        // The allocator outlives each session built with it, so it is disposed only after the last
        // session.
        _framebufferAllocator.Dispose();
        _lifetimeCts.Dispose();
    }

    private bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Answers the session's credential prompt; returning false declines it. The call blocks on a
    /// host round-trip. The gateway policy first decides, from the Entra and token-gateway flags
    /// and the mapped kind, whether the host is asked at all.
    /// </summary>
    private bool HandleAuthenticateRequested(
        ValviRex.FreeRDPKit.FRDPSession session,
        ValviRex.FreeRDPKit.FRDPAuthenticationKind authenticationKind,
        ref string? username,
        ref string? domain,
        ref string? password)
    {
        if (LifetimeToken.IsCancellationRequested)
            return false;

        var requestAuthenticationKind = MapAuthenticationKind(authenticationKind);
        if (!Shared.GatewayAuthenticationPolicy.ShouldForwardCredentialRequest(
                _entraAuthenticationEnabled,
                _armGatewayEnabled,
                requestAuthenticationKind))
            return false;
        // Smart-card prompts don't ask for a username, while a password is always requested. The
        // session's current values are sent so the host can prefill them.
        var request = new Shared.AuthenticationPromptRequest
        {
            AuthenticationKind = requestAuthenticationKind,
            RequiresUsername = authenticationKind != ValviRex.FreeRDPKit.FRDPAuthenticationKind.SmartCard,
            RequiresPassword = true,
            Username = username,
            Domain = domain,
            Password = password
        };

        var response = _requestBroker.SendRequest<Shared.AuthenticationPromptResponse>(Shared.WorkerMessageType.RequestAuthentication, request, LifetimeToken);
        // A missing reply or Continue == false declines the prompt and leaves the ref values
        // unchanged.
        if (response is null || !response.Continue)
            return false;

        // After acceptance, null fields become empty strings, so the session never receives null
        // credentials.
        username = response.Username ?? string.Empty;
        domain = response.Domain ?? string.Empty;
        password = response.Password ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Each exit resolves the request through exactly one call, Fail or ProvideRedirectUrl.
    /// Requests fail outright unless Entra is enabled, the request type is supported and the
    /// lifetime token is not cancelled.
    /// </summary>
    private void HandleAccessTokenRequested(
        ValviRex.FreeRDPKit.FRDPSession session,
        ValviRex.FreeRDPKit.FRDPAccessTokenRequest request)
    {
        if (!_entraAuthenticationEnabled ||
            !Shared.AccessTokenRequestPolicy.IsSupported((int)request.RequestType) ||
            LifetimeToken.IsCancellationRequested)
        {
            request.Fail();
            return;
        }

        Shared.AccessTokenResponse? response;
        try
        {
            // Blocks until the host replies or LifetimeToken is cancelled.
            response = _requestBroker.SendRequest<Shared.AccessTokenResponse>(
                Shared.WorkerMessageType.RequestAccessToken,
                new Shared.AccessTokenRequest
                {
                    RequestType = (int)request.RequestType,
                    AuthenticationUrl = request.GetAuthenticationUrl(true)
                },
                LifetimeToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled round-trip counts as a user cancel, so the Disconnected status that
            // follows is reported as user-triggered with no error shown. Other exceptions only
            // fail the request.
            _authenticationCancelled = true;
            request.Fail();
            return;
        }
        catch
        {
            request.Fail();
            return;
        }

        // Recomputed on every reply. A later non-cancelled reply clears an earlier cancel.
        _authenticationCancelled = response?.Status == Shared.AccessTokenResponseStatus.Cancelled;
        // Only a redirect URL that passes validation is handed to the session; anything else fails
        // the request.
        if (Shared.AccessTokenResponseValidation.TryGetRedirectUrl(response, out var redirectUrl))
        {
            request.ProvideRedirectUrl(redirectUrl);
            return;
        }

        request.Fail();
    }

    /// <summary>
    /// Any kind not listed maps to Unknown, and that value is what the forwarding policy receives.
    /// </summary>
    private static Shared.FreeRdpAuthenticationKind MapAuthenticationKind(ValviRex.FreeRDPKit.FRDPAuthenticationKind authenticationKind)
    {
        return authenticationKind switch
        {
            ValviRex.FreeRDPKit.FRDPAuthenticationKind.Credentials => Shared.FreeRdpAuthenticationKind.Credentials,
            ValviRex.FreeRDPKit.FRDPAuthenticationKind.Gateway => Shared.FreeRdpAuthenticationKind.Gateway,
            ValviRex.FreeRDPKit.FRDPAuthenticationKind.SmartCard => Shared.FreeRdpAuthenticationKind.SmartCard,
            _ => Shared.FreeRdpAuthenticationKind.Unknown
        };
    }

    /// <summary>
    /// Returns false, meaning the certificate is not accepted, when cancelled or when the host
    /// gives no reply.
    /// </summary>
    private bool HandleVerifyCertificateRequested(ValviRex.FreeRDPKit.FRDPSession session, string hostname, ushort port, nint data, uint dataSize)
    {
        if (LifetimeToken.IsCancellationRequested)
            return false;

        // The native bytes are copied into a managed array for the request payload. A zero pointer
        // or zero size sends an empty array, and the checked cast throws for sizes above
        // int.MaxValue.
        var certificateData = Array.Empty<byte>();
        if (data != 0 && dataSize > 0)
        {
            certificateData = new byte[dataSize];
            System.Runtime.InteropServices.Marshal.Copy(data, certificateData, 0, checked((int)dataSize));
        }

        var request = new Shared.CertificateVerificationRequest
        {
            Hostname = hostname,
            Port = port,
            Data = certificateData
        };

        var response = _requestBroker.SendRequest<Shared.BooleanResult>(Shared.WorkerMessageType.VerifyCertificate, request, LifetimeToken);
        return response?.Result ?? false;
    }

    private bool HandleGatewayMessageRequested(ValviRex.FreeRDPKit.FRDPSession session, string message, ValviRex.FreeRDPKit.FRDPGatewayMessageType type, bool isConsentMandatory)
    {
        var request = new Shared.GatewayMessageRequest
        {
            Message = message,
            Type = (int)type,
            IsConsentMandatory = isConsentMandatory
        };

        // A missing reply counts as false.
        var response = _requestBroker.SendRequest<Shared.BooleanResult>(Shared.WorkerMessageType.PresentGatewayMessage, request, LifetimeToken);
        return response?.Result ?? false;
    }

    /// <summary>
    /// Returns the host's chosen index, or -1 when cancelled or when there is no reply.
    /// </summary>
    private int HandleSmartCardCertificateSelectionRequested(ValviRex.FreeRDPKit.FRDPSession session, System.Collections.Immutable.ImmutableArray<ValviRex.FreeRDPKit.FRDPSmartCardCertificate> certificates, bool forGateway)
    {
        if (LifetimeToken.IsCancellationRequested)
            return -1;

        // IsDefaultOrEmpty also covers a default ImmutableArray, which would throw if enumerated
        // with Select.
        var payload = new Shared.SmartCardCertificateSelectionRequest
        {
            Certificates = certificates.IsDefaultOrEmpty
                ? Array.Empty<Shared.SmartCardCertificateInfo>()
                : certificates.Select(certificate => new Shared.SmartCardCertificateInfo
                {
                    Identifier = certificate.Identifier,
                    ContainerName = certificate.ContainerName,
                    CertificateReader = certificate.CertificateReader,
                    CertificateUser = certificate.CertificateUser,
                    CertificateDomain = certificate.CertificateDomain,
                    CertificateSubject = certificate.CertificateSubject,
                    CertificateIssuer = certificate.CertificateIssuer,
                    CertificateUpn = certificate.CertificateUpn
                }).ToArray(),
            ForGateway = forGateway
        };

        var response = _requestBroker.SendRequest<Shared.SmartCardCertificateSelectionResponse>(Shared.WorkerMessageType.SelectSmartCardCertificate, payload, LifetimeToken);
        return response?.SelectedIndex ?? -1;
    }

    /// <summary>
    /// Logs every transition and clears the display-channel flag on Disconnected. It then publishes
    /// the connection state followed by a snapshot.
    /// </summary>
    private void HandleConnectionStatusDidChange(ValviRex.FreeRDPKit.FRDPSession session, ValviRex.FreeRDPKit.FRDPConnectionStatus newStatus, uint errorCode)
    {
        Diagnostics.FreeRdpNativeLogging.Report("INFO", $"Connection state={newStatus}; errorCode={errorCode}");

        if (newStatus == ValviRex.FreeRDPKit.FRDPConnectionStatus.Disconnected)
            _isDisplayChannelInitialized = false;

        var rawError = new ValviRex.FreeRDPKit.FRDPError(errorCode);
        var isUserInitiatedAuthenticationCancellation = newStatus == ValviRex.FreeRDPKit.FRDPConnectionStatus.Disconnected &&
            _authenticationCancelled;

        // An error is shown only for a Disconnected status with a nonzero code that is neither a
        // cancel nor a user-triggered disconnect, and only if no auth cancel came first. For
        // example, Disconnected with code 0 is not shown. The description falls back to the error
        // name when no message exists.
        PublishEvent(Shared.WorkerMessageType.ConnectionState, new Shared.ConnectionState
        {
            Status = (int)newStatus,
            DisplayErrorToUser = !isUserInitiatedAuthenticationCancellation &&
                                 newStatus == ValviRex.FreeRDPKit.FRDPConnectionStatus.Disconnected &&
                                 rawError.Code != 0 &&
                                 !rawError.IsCancelledError &&
                                 !rawError.IsUserTriggeredDisconnectError,
            ErrorDescription = rawError.Message ?? rawError.Name,
            IsAuthenticationError = !isUserInitiatedAuthenticationCancellation && rawError.IsAuthenticationError,
            IsUserTriggeredDisconnect = isUserInitiatedAuthenticationCancellation || rawError.IsUserTriggeredDisconnectError
        });

        PublishSessionState();
    }

    /// <summary>
    /// Only a signal; the pointer and size are not used.
    /// </summary>
    private void HandlePixelDataReleased(ValviRex.FreeRDPKit.FRDPSession session, nint pixelData, nuint size)
    {
        PublishEvent(Shared.WorkerMessageType.FramebufferReleased, Shared.Empty.Instance);
    }

    private void HandlePixelDataReady(ValviRex.FreeRDPKit.FRDPSession session, nint pixelData, nuint size)
    {
        PublishFramebufferReady(session);
    }

    /// <summary>
    /// The snapshot goes out first, then framebuffer info carrying the new dimensions.
    /// </summary>
    private void HandleScreenSizeChanged(ValviRex.FreeRDPKit.FRDPSession session, uint screenWidth, uint screenHeight)
    {
        PublishSessionState();
        PublishFramebufferReady(session);
    }

    private void HandleRegionUpdated(ValviRex.FreeRDPKit.FRDPSession session, double x, double y, double width, double height)
    {
        // Rounds outward so fractional regions are fully covered, and clamps negatives to 0: the
        // size runs to the rounded-up far edge. For example x=2.5, width=3 gives X=2, Width=4.
        // Values beyond int throw.
        PublishEvent(Shared.WorkerMessageType.FramebufferRegionUpdated, new Shared.FramebufferRegion
        {
            X = checked((int)Math.Max(0, Math.Floor(x))),
            Y = checked((int)Math.Max(0, Math.Floor(y))),
            Width = checked((int)Math.Max(0, Math.Ceiling(x + width) - Math.Max(0, Math.Floor(x)))),
            Height = checked((int)Math.Max(0, Math.Ceiling(y + height) - Math.Max(0, Math.Floor(y))))
        });
    }

    /// <summary>
    /// Sends nothing until the allocator holds an allocation. It pairs the allocation's mapping
    /// name and size with the session's current dimensions.
    /// </summary>
    private void PublishFramebufferReady(ValviRex.FreeRDPKit.FRDPSession session)
    {
        var framebuffer = _framebufferAllocator.CurrentAllocation;
        if (framebuffer is null || LifetimeToken.IsCancellationRequested)
            return;

        // Failed queries give 0. The checked casts throw above int.MaxValue.
        var width = checked((int)SafeSessionQuery(session, currentSession => currentSession.ScreenWidth, 0u));
        var height = checked((int)SafeSessionQuery(session, currentSession => currentSession.ScreenHeight, 0u));

        var info = new Shared.FramebufferInfo
        {
            MappingName = framebuffer.MappingName,
            Width = width,
            Height = height,
            BufferSize = framebuffer.Size
        };

        PublishEvent(Shared.WorkerMessageType.FramebufferReady, info);
    }

    private void HandleSetDefaultCursor(ValviRex.FreeRDPKit.FRDPSession session)
    {
        PublishEvent(Shared.WorkerMessageType.CursorChanged, new Shared.CursorInfo { IsEmpty = true });
    }

    /// <summary>
    /// Only 32-bit pixels with four 8-bit samples, including an alpha sample that comes last, are
    /// forwarded. Anything else, or missing data, publishes an empty cursor.
    /// </summary>
    private void HandleSetCursor(
        ValviRex.FreeRDPKit.FRDPSession session,
        long identifier,
        nint imageData,
        int imageDataSize,
        double pixelsWidth,
        double pixelsHeight,
        double imageWidth,
        double imageHeight,
        long bitsPerSample,
        long samplesPerPixel,
        long bytesPerRow,
        long bitsPerPixel,
        byte hasAlpha,
        byte alphaLast,
        double hotspotX,
        double hotspotY)
    {
        if (imageData == 0 ||
            imageDataSize <= 0 ||
            bitsPerPixel != 32 ||
            bitsPerSample != 8 ||
            samplesPerPixel != 4 ||
            hasAlpha == 0 ||
            alphaLast == 0)
        {
            PublishEvent(Shared.WorkerMessageType.CursorChanged, new Shared.CursorInfo { IsEmpty = true });
            return;
        }

        var pixelData = new byte[imageDataSize];
        // The native cursor bytes are copied so the event owns its own array.
        System.Runtime.InteropServices.Marshal.Copy(imageData, pixelData, 0, imageDataSize);

        // The casts truncate toward zero, so a width of 32.7 becomes 32. Values outside int throw.
        PublishEvent(Shared.WorkerMessageType.CursorChanged, new Shared.CursorInfo
        {
            IsEmpty = false,
            PixelData = pixelData,
            Width = checked((int)pixelsWidth),
            Height = checked((int)pixelsHeight),
            HotspotX = checked((int)hotspotX),
            HotspotY = checked((int)hotspotY)
        });
    }

    private void HandleClipboardStringReceived(ValviRex.FreeRDPKit.FRDPSession session, string value)
    {
        // Remote clipboard text reaches the host only when redirection is enabled.
        if (_redirectClipboard)
            PublishEvent(Shared.WorkerMessageType.LocalClipboardTextChanged, new Shared.ClipboardTextData { Text = value });
    }

    private void HandleClipboardBitmapReceived(ValviRex.FreeRDPKit.FRDPSession session, byte[] imageData)
    {
        if (_redirectClipboard)
            PublishEvent(Shared.WorkerMessageType.LocalClipboardBitmapChanged, new Shared.ClipboardBitmapData { ImageData = imageData });
    }

    private void HandleDisplayChannelInitialized(ValviRex.FreeRDPKit.FRDPSession session)
    {
        // The flag is set before the snapshot so that the snapshot already reports the channel as
        // ready.
        _isDisplayChannelInitialized = true;
        PublishSessionState();
        PublishFramebufferReady(session);
    }

    private void PublishSessionState()
    {
        // Reads _session at call time rather than the session that raised the callback.
        PublishEvent(Shared.WorkerMessageType.SessionState, BuildSessionState(_session));
    }

    /// <summary>
    /// With no session, only Status is set, to Disconnected. Otherwise each property is read
    /// separately, so a single failing read yields its fallback: 0 for size, 100 for scale, false
    /// for capabilities.
    /// </summary>
    private Shared.SessionState BuildSessionState(ValviRex.FreeRDPKit.FRDPSession? session)
    {
        if (session is null)
        {
            return new Shared.SessionState
            {
                Status = (int)ValviRex.FreeRDPKit.FRDPConnectionStatus.Disconnected
            };
        }

        return new Shared.SessionState
        {
            Status = (int)SafeSessionQuery(session, currentSession => currentSession.Status, ValviRex.FreeRDPKit.FRDPConnectionStatus.Disconnected),
            ScreenWidth = SafeSessionQuery(session, currentSession => currentSession.ScreenWidth, 0u),
            ScreenHeight = SafeSessionQuery(session, currentSession => currentSession.ScreenHeight, 0u),
            DesktopScaleFactor = SafeSessionQuery(session, currentSession => currentSession.DesktopScaleFactor, 100u),
            DeviceScaleFactor = SafeSessionQuery(session, currentSession => currentSession.DeviceScaleFactor, 100u),
            SupportsSettingRemoteDisplaySize = SafeSessionQuery(session, currentSession => currentSession.SupportsSettingRemoteDisplaySize, false),
            CanZoomInRemoteDisplay = SafeSessionQuery(session, currentSession => currentSession.CanZoomInRemoteDisplay, false),
            CanZoomOutRemoteDisplay = SafeSessionQuery(session, currentSession => currentSession.CanZoomOutRemoteDisplay, false),
            IsDisplayChannelInitialized = _isDisplayChannelInitialized
        };
    }

    private Task PublishEventAsync(Shared.WorkerMessageType messageType, object payload, CancellationToken cancellationToken)
    {
        // Returns a completed task instead of sending if disposed or if either the caller's token
        // or the lifetime token is cancelled. The caller's token is what gets forwarded.
        if (IsDisposed || cancellationToken.IsCancellationRequested || LifetimeToken.IsCancellationRequested)
            return Task.CompletedTask;

        return _eventPublisher.PublishEventAsync(messageType, payload, cancellationToken);
    }

    private void PublishEvent(Shared.WorkerMessageType messageType, object payload)
    {
        // The blocking form, used by callbacks, always forwards LifetimeToken.
        if (IsDisposed || LifetimeToken.IsCancellationRequested)
            return;

        _eventPublisher.PublishEvent(messageType, payload, LifetimeToken);
    }

    /// <summary>
    /// Only ObjectDisposedException and InvalidOperationException map to the fallback; any other
    /// exception propagates to the caller.
    /// </summary>
    private static T SafeSessionQuery<T>(ValviRex.FreeRDPKit.FRDPSession session, Func<ValviRex.FreeRDPKit.FRDPSession, T> query, T fallback)
    {
        try
        {
            return query(session);
        }
        catch (ObjectDisposedException)
        {
            return fallback;
        }
        catch (InvalidOperationException)
        {
            return fallback;
        }
    }
}
