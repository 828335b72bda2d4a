namespace DradaVik.FreeRDP.Shared;

/// <summary>
/// Every message between the parent and the FreeRDP worker. The numbers go over the wire, so
/// members keep their values.
/// </summary>
public enum WorkerMessageType
{
    // Requests from the parent.
    Hello = 1,
    Connect = 2,
    DisconnectSession = 3,
    SetRemoteDisplay = 4,
    ZoomInRemoteDisplay = 5,
    ZoomOutRemoteDisplay = 6,

    // Events from the parent.
    KeyDown = 20,
    KeyUp = 21,
    ScanCodeDown = 22,
    ScanCodeUp = 23,
    UnicodeText = 24,
    ModifierKeys = 25,
    MouseMove = 26,
    MouseButtonDown = 27,
    MouseButtonUp = 28,
    MouseScroll = 29,
    ClipboardTextChanged = 30,
    ClipboardBitmapChanged = 31,

    // Events from the worker.
    SessionState = 50,
    ConnectionState = 51,
    FramebufferReady = 52,
    FramebufferReleased = 53,
    FramebufferRegionUpdated = 54,
    CursorChanged = 55,
    LocalClipboardTextChanged = 56,
    LocalClipboardBitmapChanged = 57,

    // Requests from the worker.
    RequestAuthentication = 70,
    RequestAccessToken = 71,
    VerifyCertificate = 72,
    PresentGatewayMessage = 73,
    SelectSmartCardCertificate = 74,
    FramebufferAllocate = 75,
    FramebufferDeallocate = 76,
}
