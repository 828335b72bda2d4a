/*
 * Connects one native session delegate to managed handlers. The constructor passes static handler
 * functions to the native library and keeps the returned handle in Instance. When the engine calls
 * back, each static handler finds the session and this delegate through the context pointer, then
 * calls the public member of the same name. Arguments are converted first: native strings, buffers
 * and certificate arrays become managed values. Results go back as bytes or ints, with a fixed
 * fallback when no member is set or the member throws. Dispose destroys the native delegate once.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

/// <summary>
/// Receives a session's native callbacks and hands them to the members set on it. The native
/// delegate holds static handlers; each handler finds the session and this delegate through the
/// session's FRDPContext, where FRDPSession.Delegate stores them.
/// </summary>
public sealed class FRDPSessionDelegate : IDisposable
{
    public delegate void ConnectionStatusDidChangeHandler(FRDPSession session, FRDPConnectionStatus newStatus, uint errorCode);

    public delegate void PixelDataHandler(FRDPSession session, nint pixelData, nuint size);

    public delegate void DidChangeScreenSizeHandler(FRDPSession session, uint screenWidth, uint screenHeight);

    public delegate void DidUpdateRegionHandler(FRDPSession session, double x, double y, double width, double height);

    /// <summary>
    /// The ref parameters carry the credentials the engine already holds. A handler can change them
    /// and returns true to accept.
    /// </summary>
    public delegate bool AuthenticateHandler(FRDPSession session, FRDPAuthenticationKind authenticationKind, ref string? username, ref string? domain, ref string? password);

    /// <summary>
    /// Returning false, having no handler, or throwing all report 0 to the engine.
    /// </summary>
    public delegate bool VerifyX509CertificateHandler(FRDPSession session, string hostname, ushort port, nint data, uint dataSize);

    public delegate void SessionEventHandler(FRDPSession session);

    public delegate void SetCursorHandler(FRDPSession session, long identifier, nint imageData, int imageDataSize, double pixelsWidth, double pixelsHeight, double imageWidth, double imageHeight, long bitsPerSample, long samplesPerPixel, long bytesPerRow, long bitsPerPixel, byte hasAlpha, byte alphaLast, double hotspotX, double hotspotY);

    public delegate bool PresentGatewayMessageHandler(FRDPSession session, string message, FRDPGatewayMessageType type, bool isConsentMandatory);

    public delegate int SelectSmartCardCertificateHandler(FRDPSession session, ImmutableArray<FRDPSmartCardCertificate> certificates, bool forGateway);

    public delegate void DidReceiveClipboardStringHandler(FRDPSession session, string value);

    public delegate void DidReceiveClipboardBMPImageHandler(FRDPSession session, byte[] imageData);

    public delegate void GetAccessTokenHandler(FRDPSession session, FRDPAccessTokenRequest request);

    /// <summary>
    /// Makes Dispose run only once. The flag is set before the null check, so a second call always
    /// returns early.
    /// </summary>
    bool _isDisposed;

    /// <summary>
    /// Members are read when each callback arrives, so they can be set or changed at any time. A
    /// null member makes its callback do nothing, or return the fallback value.
    /// </summary>
    public ConnectionStatusDidChangeHandler? ConnectionStatusDidChange;

    public PixelDataHandler? WillDestroyPixelData;

    public PixelDataHandler? PixelDataIsReady;

    public DidChangeScreenSizeHandler? DidChangeScreenSize;

    public DidUpdateRegionHandler? DidUpdateRegion;

    public AuthenticateHandler? Authenticate;

    public VerifyX509CertificateHandler? VerifyX509Certificate;

    public SessionEventHandler? SetDefaultCursor;

    public SetCursorHandler? SetCursor;

    public SessionEventHandler? WillReconnect;

    public SessionEventHandler? DidReconnect;

    public PresentGatewayMessageHandler? PresentGatewayMessage;

    public SelectSmartCardCertificateHandler? SelectSmartCardCertificate;

    public DidReceiveClipboardStringHandler? DidReceiveClipboardString;

    public DidReceiveClipboardBMPImageHandler? DidReceiveClipboardBMPImage;

    public SessionEventHandler? DidInitializeDisplayChannel;

    public GetAccessTokenHandler? GetAccessToken;

    /// <summary>
    /// Native handle for this delegate, null after Dispose.
    /// </summary>
    internal unsafe void* Instance { get; private set; }

    public unsafe FRDPSessionDelegate()
    {
        // The 17 handlers are passed by position, so their order must match the native function's
        // parameter list. Swapping two of them would route callbacks to the wrong members.
        Instance = frdp_session_delegate_create(
            _ConnectionStatusDidChangeHandler,
            _WillDestroyPixelDataHandler,
            _PixelDataIsReadyHandler,
            _DidChangeScreenSizeHandler,
            _DidUpdateRegionHandler,
            _AuthenticateHandler,
            _VerifyX509CertificateHandler,
            _SetDefaultCursorHandler,
            _SetCursorHandler,
            _WillReconnectHandler,
            _DidReconnectHandler,
            _PresentGatewayMessageHandler,
            _SelectSmartCardCertificateHandler,
            _DidReceiveClipboardStringHandler,
            _DidReceiveClipboardBMPImageHandler,
            _DidInitializeDisplayChannelHandler,
            _GetAccessTokenHandler);

        if (Instance == null)
        {
            throw new InvalidOperationException("The native session delegate could not be created.");
        }
    }

    public unsafe void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        if (Instance == null)
        {
            return;
        }

        frdp_session_delegate_destroy(Instance);
        // Clearing the handle shows later readers of Instance that the native object is gone.
        Instance = null;
    }

    /// <summary>
    /// Runs a member for the session behind the native context. A callback whose session is gone
    /// returns the fallback, and so does one that throws: an exception cannot cross into native code.
    /// </summary>
    static unsafe T Invoke<T>(void* context, Func<FRDPSession, FRDPSessionDelegate, T> callback, T fallback)
    {
        // With no session or no delegate behind the context, the callback is skipped. For example,
        // _VerifyX509Certificate then reports 0.
        if (!TryGetSessionAndDelegate(context, out var session, out var sessionDelegate))
        {
            return fallback;
        }

        try
        {
            return callback(session, sessionDelegate);
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// The action is wrapped to return true, with false as the fallback. The result is discarded,
    /// so void callbacks quietly do nothing on failure.
    /// </summary>
    static unsafe void Invoke(void* context, Action<FRDPSession, FRDPSessionDelegate> callback) => Invoke(context, (session, sessionDelegate) =>
    {
        callback(session, sessionDelegate);
        return true;
    }, false);

    static unsafe bool TryGetSessionAndDelegate(void* context, [NotNullWhen(returnValue: true)] out FRDPSession? session, [NotNullWhen(returnValue: true)] out FRDPSessionDelegate? sessionDelegate)
    {
        // Both lookups use ?., so a context with no FRDPContext yields false instead of throwing.
        var frdpContext = FRDPContext.FromPointer(context);

        session = frdpContext?.Session;
        sessionDelegate = frdpContext?.SessionDelegate;

        return session != null && sessionDelegate != null;
    }

    unsafe static void _ConnectionStatusDidChange(void* context, int newStatus, uint errorCode) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.ConnectionStatusDidChange?.Invoke(session, (FRDPConnectionStatus)newStatus, errorCode));

    unsafe static void _WillDestroyPixelData(void* context, void* pixelData, nuint size) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.WillDestroyPixelData?.Invoke(session, (nint)pixelData, size));

    unsafe static void _PixelDataIsReady(void* context, void* pixelData, nuint size) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.PixelDataIsReady?.Invoke(session, (nint)pixelData, size));

    unsafe static void _DidChangeScreenSize(void* context, uint width, uint height) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.DidChangeScreenSize?.Invoke(session, width, height));

    unsafe static void _DidUpdateRegion(void* context, double x, double y, double width, double height) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.DidUpdateRegion?.Invoke(session, x, y, width, height));

    /// <summary>
    /// The native strings are read before the call; when the member accepts, each is replaced by a
    /// new native copy of the member's value and the old one is freed.
    /// </summary>
    unsafe static byte _Authenticate(void* context, int authenticationKind, byte** username, byte** domain, byte** password)
    {
        // A null native pointer reads as a null string.
        string? usernameValue = Marshal.PtrToStringUTF8((nint)(*username));
        string? domainValue = Marshal.PtrToStringUTF8((nint)(*domain));
        string? passwordValue = Marshal.PtrToStringUTF8((nint)(*password));

        bool accepted = Invoke(context, (session, sessionDelegate) =>
            sessionDelegate.Authenticate?.Invoke(session, (FRDPAuthenticationKind)authenticationKind, ref usernameValue, ref domainValue, ref passwordValue) ?? false, false);

        // On refusal the native strings are left untouched, and nothing is freed or replaced.
        if (!accepted)
        {
            return 0;
        }

        ReplaceNativeString(username, usernameValue);
        ReplaceNativeString(domain, domainValue);
        ReplaceNativeString(password, passwordValue);

        return 1;
    }

    static unsafe void ReplaceNativeString(byte** target, string? value)
    {
        // The old buffer is released with FreeCoTaskMem, so it must have come from the CoTaskMem
        // allocator. The new buffer then belongs to the native side. A null value stores a null
        // pointer.
        Marshal.FreeCoTaskMem((nint)(*target));
        *target = (byte*)Marshal.StringToCoTaskMemUTF8(value);
    }

    unsafe static byte _VerifyX509Certificate(void* context, string hostname, ushort port, void* data, uint dataSize) =>
        (byte)(Invoke(context, (session, sessionDelegate) => sessionDelegate.VerifyX509Certificate?.Invoke(session, hostname, port, (nint)data, dataSize) ?? false, false) ? 1 : 0);

    unsafe static void _SetDefaultCursor(void* context) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.SetDefaultCursor?.Invoke(session));

    unsafe static void _SetCursor(void* context, long identifier, void* imageData, int imageDataSize, double pixelsWidth, double pixelsHeight, double imageWidth, double imageHeight, long bitsPerSample, long samplesPerPixel, long bytesPerRow, long bitsPerPixel, byte hasAlpha, byte alphaLast, double hotspotX, double hotspotY) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.SetCursor?.Invoke(session, identifier, (nint)imageData, imageDataSize, pixelsWidth, pixelsHeight, imageWidth, imageHeight, bitsPerSample, samplesPerPixel, bytesPerRow, bitsPerPixel, hasAlpha, alphaLast, hotspotX, hotspotY));

    unsafe static void _WillReconnect(void* context) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.WillReconnect?.Invoke(session));

    unsafe static void _DidReconnect(void* context) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.DidReconnect?.Invoke(session));

    unsafe static byte _PresentGatewayMessage(void* context, string message, int type, byte isConsentMandatory) =>
        (byte)(Invoke(context, (session, sessionDelegate) => sessionDelegate.PresentGatewayMessage?.Invoke(session, message, (FRDPGatewayMessageType)type, isConsentMandatory != 0) ?? false, false) ? 1 : 0);

    /// <summary>
    /// The certificates are copied out of native memory before the member runs; -1 means none was
    /// chosen.
    /// </summary>
    unsafe static int _SelectSmartCardCertificate(void* context, frdp_smart_card_certificate* certificates, uint count, byte forGateway)
    {
        // The builder's capacity is exactly count, and the loop adds exactly count items.
        // MoveToImmutable requires exactly that; it throws if Count differs from Capacity.
        var builder = ImmutableArray.CreateBuilder<FRDPSmartCardCertificate>((int)count);

        for (uint index = 0; index < count; index++)
        {
            // Pointer arithmetic moves by the size of one native certificate record, so index 2
            // reads the third record.
            builder.Add(new FRDPSmartCardCertificate(certificates + index));
        }

        var certificateArray = builder.MoveToImmutable();

        // The handler's return value goes to the engine unchanged, and -1 is also the answer when
        // no handler is set or it throws.
        return Invoke(context, (session, sessionDelegate) => sessionDelegate.SelectSmartCardCertificate?.Invoke(session, certificateArray, forGateway != 0) ?? -1, -1);
    }

    unsafe static void _DidReceiveClipboardString(void* context, string value) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.DidReceiveClipboardString?.Invoke(session, value));

    /// <summary>
    /// The image is copied, since the native buffer is valid only during the call.
    /// </summary>
    unsafe static void _DidReceiveClipboardBMPImage(void* context, void* data, uint dataSize)
    {
        // The checked cast throws OverflowException for sizes above int.MaxValue, rather than
        // wrapping to a negative length.
        var imageData = new ReadOnlySpan<byte>(data, checked((int)dataSize)).ToArray();

        Invoke(context, (session, sessionDelegate) => sessionDelegate.DidReceiveClipboardBMPImage?.Invoke(session, imageData));
    }

    unsafe static void _DidInitializeDisplayChannel(void* context) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.DidInitializeDisplayChannel?.Invoke(session));

    unsafe static void _GetAccessToken(void* context, void* request) =>
        Invoke(context, (session, sessionDelegate) => sessionDelegate.GetAccessToken?.Invoke(session, new FRDPAccessTokenRequest((nint)request)));

    // Held in static fields so the delegates marshalled to native code are never collected while
    // the library can still call them.
    static readonly unsafe ConnectionStatusDidChangeDelegate _ConnectionStatusDidChangeHandler = _ConnectionStatusDidChange;
    static readonly unsafe PixelDataDelegate _WillDestroyPixelDataHandler = _WillDestroyPixelData;
    static readonly unsafe PixelDataDelegate _PixelDataIsReadyHandler = _PixelDataIsReady;
    static readonly unsafe ScreenSizeDelegate _DidChangeScreenSizeHandler = _DidChangeScreenSize;
    static readonly unsafe RegionDelegate _DidUpdateRegionHandler = _DidUpdateRegion;
    static readonly unsafe AuthenticateDelegate _AuthenticateHandler = _Authenticate;
    static readonly unsafe VerifyX509CertificateDelegate _VerifyX509CertificateHandler = _VerifyX509Certificate;
    static readonly unsafe SessionEventDelegate _SetDefaultCursorHandler = _SetDefaultCursor;
    static readonly unsafe SetCursorDelegate _SetCursorHandler = _SetCursor;
    static readonly unsafe SessionEventDelegate _WillReconnectHandler = _WillReconnect;
    static readonly unsafe SessionEventDelegate _DidReconnectHandler = _DidReconnect;
    static readonly unsafe PresentGatewayMessageDelegate _PresentGatewayMessageHandler = _PresentGatewayMessage;
    static readonly unsafe SelectSmartCardCertificateDelegate _SelectSmartCardCertificateHandler = _SelectSmartCardCertificate;
    static readonly unsafe ClipboardStringDelegate _DidReceiveClipboardStringHandler = _DidReceiveClipboardString;
    static readonly unsafe ClipboardBMPImageDelegate _DidReceiveClipboardBMPImageHandler = _DidReceiveClipboardBMPImage;
    static readonly unsafe SessionEventDelegate _DidInitializeDisplayChannelHandler = _DidInitializeDisplayChannel;
    static readonly unsafe GetAccessTokenDelegate _GetAccessTokenHandler = _GetAccessToken;
}
