/*
 * Declares the calls into and out of the native engine: delegate types the engine calls back into,
 * the layout of the smart card certificate record, and extern functions grouped by area. Native
 * objects come back as opaque void* handles. Options, logger delegates, pixel data allocators,
 * session delegates and sessions each have a create function here paired with a destroy function,
 * so the managed caller owns each handle until it calls the matching destroy. Sessions are built
 * from an options handle and a caller-chosen context pointer, and they report back through the
 * callbacks bundled into a session delegate.
 */
using System.Runtime.InteropServices;

namespace ValviRex.FreeRDPKit;

/// <summary>
/// The native engine's C API. Strings cross as UTF-8; a string returned by a *_get_copy function is
/// allocated natively with malloc and freed by the marshaller after the copy. Flags cross as bytes
/// or ints, non-zero meaning true.
/// </summary>
internal static unsafe class FreeRDPKit
{
    /// <summary>
    /// Every extern below binds to this one library name; the runtime's native library probing adds
    /// the platform's file prefix and extension.
    /// </summary>
    internal const string LibraryName = "FreeRDPKit";

    // Callbacks the native library calls. Every session callback gets the session's context pointer
    // first, from which FRDPContext recovers the session and its delegate.

    internal delegate void AddLogEntryDelegate(void* logger, void* context, [MarshalAs(UnmanagedType.LPUTF8Str)] string message, int severity);

    /// <summary>
    /// Returns the block the engine writes pixels into for a request of size bytes; the engine
    /// later passes the same pointer and size to DestroyPixelDataDelegate, so the two callbacks
    /// must agree on how the block was obtained.
    /// </summary>
    internal delegate void* AllocatePixelDataDelegate(void* allocator, nuint size);

    internal delegate void DestroyPixelDataDelegate(void* allocator, void* allocation, nuint size);

    /// <summary>
    /// newStatus is a raw integer of the same kind frdp_session_status_get returns; errorCode has
    /// the uint type that the frdp_error_* queries below take.
    /// </summary>
    internal delegate void ConnectionStatusDidChangeDelegate(void* context, int newStatus, uint errorCode);

    /// <summary>
    /// One shape serves both willDestroyPixelData and pixelDataIsReady in
    /// frdp_session_delegate_create; the pointer and size describe a block of pixel data.
    /// </summary>
    internal delegate void PixelDataDelegate(void* context, void* pixelData, nuint size);

    internal delegate void ScreenSizeDelegate(void* context, uint width, uint height);

    /// <summary>
    /// The region's position and size arrive as doubles, not integers.
    /// </summary>
    internal delegate void RegionDelegate(void* context, double x, double y, double width, double height);

    /// <summary>
    /// The three strings are in/out: each points to a malloc'd UTF-8 string or null, and a new value
    /// replaces the old one, which is freed.
    /// </summary>
    internal delegate byte AuthenticateDelegate(void* context, int authenticationKind, byte** username, byte** domain, byte** password);

    /// <summary>
    /// The hostname is already marshalled to a managed string, while the certificate arrives as a
    /// raw pointer and byte count.
    /// </summary>
    internal delegate byte VerifyX509CertificateDelegate(void* context, [MarshalAs(UnmanagedType.LPUTF8Str)] string hostname, ushort port, void* data, uint dataSize);

    /// <summary>
    /// One shape serves setDefaultCursor, willReconnect, didReconnect and
    /// didInitializeDisplayChannel, which carry nothing but the context.
    /// </summary>
    internal delegate void SessionEventDelegate(void* context);

    /// <summary>
    /// A cursor arrives as raw image bytes plus geometry: sizes and hotspot as doubles, sample
    /// layout as longs, and two byte flags for whether there is alpha and whether it comes last in
    /// each pixel.
    /// </summary>
    internal delegate void SetCursorDelegate(void* context, long identifier, void* imageData, int imageDataSize, double pixelsWidth, double pixelsHeight, double imageWidth, double imageHeight, long bitsPerSample, long samplesPerPixel, long bytesPerRow, long bitsPerPixel, byte hasAlpha, byte alphaLast, double hotspotX, double hotspotY);

    internal delegate byte PresentGatewayMessageDelegate(void* context, [MarshalAs(UnmanagedType.LPUTF8Str)] string message, int type, byte isConsentMandatory);

    /// <summary>
    /// certificates points to count consecutive frdp_smart_card_certificate records, each of which
    /// FRDPSmartCardCertificate can copy; forGateway is a byte flag.
    /// </summary>
    internal delegate int SelectSmartCardCertificateDelegate(void* context, frdp_smart_card_certificate* certificates, uint count, byte forGateway);

    internal delegate void ClipboardStringDelegate(void* context, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// The bitmap arrives as a pointer and a byte count rather than a managed array.
    /// </summary>
    internal delegate void ClipboardBMPImageDelegate(void* context, void* data, uint dataSize);

    /// <summary>
    /// request is an opaque handle read and answered with the frdp_access_token_request_* functions
    /// below.
    /// </summary>
    internal delegate void GetAccessTokenDelegate(void* context, void* request);

    /// <summary>
    /// Sequential layout keeps the eight pointers in declaration order, so the field order must
    /// match the native record exactly; each pointer is a null-terminated UTF-8 string or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct frdp_smart_card_certificate
    {
        internal byte* identifier;
        internal byte* container_name;
        internal byte* reader;
        internal byte* user;
        internal byte* domain;
        internal byte* subject;
        internal byte* issuer;
        internal byte* upn;
    }

    // Library information and errors.

    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_info_version_get_copy();

    /// <summary>
    /// Like the version, the build configuration comes back as a fresh string copy.
    /// </summary>
    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_info_build_config_get_copy();

    /// <summary>
    /// A byte flag; the caller compares it with zero.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern byte frdp_info_is_debug_get();

    /// <summary>
    /// The error queries take a uint code, the type ConnectionStatusDidChangeDelegate delivers as
    /// errorCode.
    /// </summary>
    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_error_category_get_copy(uint code);

    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_error_name_get_copy(uint code);

    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_error_message_get_copy(uint code);

    /// <summary>
    /// The five is_*_error_get checks each return a byte flag for one classification of the code.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern byte frdp_error_is_cancelled_error_get(uint code);

    [DllImport(LibraryName)]
    internal static extern byte frdp_error_is_certificate_distrusted_error_get(uint code);

    [DllImport(LibraryName)]
    internal static extern byte frdp_error_is_authentication_error_get(uint code);

    [DllImport(LibraryName)]
    internal static extern byte frdp_error_is_potential_security_negotiation_error_get(uint code);

    [DllImport(LibraryName)]
    internal static extern byte frdp_error_is_user_triggered_disconnect_error_get(uint code);

    // Access token requests.

    [DllImport(LibraryName)]
    internal static extern FRDPAccessTokenRequestType frdp_access_token_request_type_get(void* request);

    /// <summary>
    /// The URL comes back as a fresh copy; enableWebAuthn is a byte flag passed through unchanged.
    /// </summary>
    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_access_token_request_authentication_url_get_copy(void* request, byte enableWebAuthn);

    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_access_token_request_scope_get_copy(void* request);

    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_access_token_request_req_cnf_get_copy(void* request);

    /// <summary>
    /// A redirect URL is handed back as a UTF-8 string for the request.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_access_token_request_provide_redirect_url(void* request, [MarshalAs(UnmanagedType.LPUTF8Str)] string redirectUrl);

    /// <summary>
    /// Completes the request with a token, where frdp_access_token_request_fail below ends it
    /// without one.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_access_token_request_succeed_with_token(void* request, [MarshalAs(UnmanagedType.LPUTF8Str)] string token);

    [DllImport(LibraryName)]
    internal static extern void frdp_access_token_request_fail(void* request);

    // Logging.

    [DllImport(LibraryName)]
    internal static extern void* frdp_logger_shared_get();

    /// <summary>
    /// The log level crosses as a plain int in both the getter and the setter.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern int frdp_logger_log_level_get(void* logger);

    [DllImport(LibraryName)]
    internal static extern void frdp_logger_log_level_set(void* logger, int logLevel);

    /// <summary>
    /// Attaches a handle made by frdp_logger_delegate_create to a logger such as the shared one;
    /// the context given at creation comes back as the second argument of AddLogEntryDelegate.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_logger_delegate_set(void* logger, void* loggerDelegate);

    /// <summary>
    /// addLogEntry may be null, which crosses as a null function pointer.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void* frdp_logger_delegate_create(void* context, AddLogEntryDelegate? addLogEntry);

    [DllImport(LibraryName)]
    internal static extern void frdp_logger_delegate_destroy(void* loggerDelegate);

    // Options.

    [DllImport(LibraryName)]
    internal static extern void* frdp_options_create_with_json([MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    /// <summary>
    /// Reads one value back from an options handle without a round trip through JSON.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern uint frdp_options_screen_width_get(void* options);

    /// <summary>
    /// Serialises an options handle back to JSON as a fresh string copy.
    /// </summary>
    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    internal static extern string? frdp_options_json_string_get_copy(void* options);

    /// <summary>
    /// Releases a handle made by frdp_options_create_with_json.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_options_destroy(void* options);

    // Pixel data allocators and session delegates.

    [DllImport(LibraryName)]
    internal static extern void* frdp_pixel_data_allocator_create(AllocatePixelDataDelegate allocate, DestroyPixelDataDelegate destroy);

    /// <summary>
    /// Releases a handle made by frdp_pixel_data_allocator_create.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_pixel_data_allocator_destroy(void* allocator);

    /// <summary>
    /// The delegates are passed positionally in the native parameter order; PixelDataDelegate
    /// appears twice and SessionEventDelegate four times, so swapping two arguments of the same
    /// type still compiles but wires the wrong callback. The marshaller does not keep these
    /// delegate instances alive after the call, so the caller must hold references for as long as
    /// the engine may call them.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void* frdp_session_delegate_create(
        ConnectionStatusDidChangeDelegate connectionStatusDidChange,
        PixelDataDelegate willDestroyPixelData,
        PixelDataDelegate pixelDataIsReady,
        ScreenSizeDelegate didChangeScreenSize,
        RegionDelegate didUpdateRegion,
        AuthenticateDelegate authenticate,
        VerifyX509CertificateDelegate verifyX509Certificate,
        SessionEventDelegate setDefaultCursor,
        SetCursorDelegate setCursor,
        SessionEventDelegate willReconnect,
        SessionEventDelegate didReconnect,
        PresentGatewayMessageDelegate presentGatewayMessage,
        SelectSmartCardCertificateDelegate selectSmartCardCertificate,
        ClipboardStringDelegate didReceiveClipboardString,
        ClipboardBMPImageDelegate didReceiveClipboardBMPImage,
        SessionEventDelegate didInitializeDisplayChannel,
        GetAccessTokenDelegate getAccessToken);

    /// <summary>
    /// Releases a handle made by frdp_session_delegate_create.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_delegate_destroy(void* sessionDelegate);

    // Sessions.

    [DllImport(LibraryName)]
    internal static extern void* frdp_session_create(void* options, void* context);

    /// <summary>
    /// Like frdp_session_create, but also takes a handle from frdp_pixel_data_allocator_create.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void* frdp_session_create_with_pixel_data_allocator(void* options, void* context, void* allocator);

    /// <summary>
    /// Gives back the context pointer passed at creation, the value every session callback receives
    /// first.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void* frdp_session_context_get(void* session);

    /// <summary>
    /// Returns an options handle, not a string, despite the _get_copy suffix.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void* frdp_session_options_get_copy(void* session);

    /// <summary>
    /// The status is the same raw integer kind as newStatus in ConnectionStatusDidChangeDelegate.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern int frdp_session_status_get(void* session);

    [DllImport(LibraryName)]
    internal static extern uint frdp_session_screen_width_get(void* session);

    [DllImport(LibraryName)]
    internal static extern uint frdp_session_screen_height_get(void* session);

    /// <summary>
    /// Both scale factors are unsigned integers, read separately.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern uint frdp_session_desktop_scale_factor_get(void* session);

    [DllImport(LibraryName)]
    internal static extern uint frdp_session_device_scale_factor_get(void* session);

    /// <summary>
    /// This and the two zoom queries below return byte flags for what the session can do now.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern byte frdp_session_supports_setting_remote_display_size_get(void* session);

    [DllImport(LibraryName)]
    internal static extern byte frdp_session_can_zoom_in_remote_display_get(void* session);

    [DllImport(LibraryName)]
    internal static extern byte frdp_session_can_zoom_out_remote_display_get(void* session);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_zoom_in_remote_display(void* session);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_zoom_out_remote_display(void* session);

    /// <summary>
    /// Width, height and both scale factors are always sent together.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_set_remote_display(void* session, uint width, uint height, uint desktopScaleFactor, uint deviceScaleFactor);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_toggle_remote_assistance_control(void* session);

    /// <summary>
    /// Attaches a handle from frdp_session_delegate_create to a session.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_delegate_set(void* session, void* sessionDelegate);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_connect(void* session);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_disconnect(void* session);

    /// <summary>
    /// Releases a handle made by frdp_session_create or
    /// frdp_session_create_with_pixel_data_allocator.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_destroy(void* session);

    // Input and clipboard.

    [DllImport(LibraryName)]
    internal static extern void frdp_session_keydown_send(void* session, ushort keycode, [MarshalAs(UnmanagedType.LPUTF8Str)] string? characters);

    /// <summary>
    /// characters may be null for both key calls, which crosses as a null pointer.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_keyup_send(void* session, ushort keycode, [MarshalAs(UnmanagedType.LPUTF8Str)] string? characters);

    /// <summary>
    /// The scan code calls carry byte flags instead: extended and repeat on the way down, only
    /// extended on the way up.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_scan_code_down_send(void* session, ushort scanCode, byte isExtended, byte isRepeat);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_scan_code_up_send(void* session, ushort scanCode, byte isExtended);

    /// <summary>
    /// All modifier state is sent at once as one 64-bit flag word.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_keymodifiers_send(void* session, ulong modifierFlags);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_unicode_characters_send(void* session, [MarshalAs(UnmanagedType.LPUTF8Str)] string? characters);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_mouse_button_down_send(void* session, double x, double y, uint button);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_mouse_button_up_send(void* session, double x, double y, uint button);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_mouse_move_send(void* session, double x, double y);

    /// <summary>
    /// Scroll deltas are doubles, and precise is a byte flag.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_mouse_scroll_send(void* session, double x, double y, double deltaX, double deltaY, byte precise);

    [DllImport(LibraryName)]
    internal static extern void frdp_session_send_string_to_clipboard(void* session, [MarshalAs(UnmanagedType.LPUTF8Str)] string? value);

    /// <summary>
    /// The image crosses as a raw pointer and a byte length.
    /// </summary>
    [DllImport(LibraryName)]
    internal static extern void frdp_session_send_bmp_image_to_clipboard(void* session, void* data, uint length);
}
