namespace DradaVik.VNC.Shared;

/// <summary>
/// Every message between the parent and the VNC worker. The numbers go over the wire, so members
/// keep their values.
/// </summary>
public enum WorkerMessageType
{
    // Requests from the parent (Disconnect is also taken as an event).
    Hello = 1,
    Connect = 2,
    Disconnect = 3,
    AppleCurtainEnable = 4,
    AppleCurtainDisable = 5,
    DynamicResolutionSet = 6,
    ResolutionSet = 7,
    FileTransferCancel = 8,
    FileDragToRemoteBegin = 9,
    FileDragToRemoteCancel = 10,
    RemoteFileDragCancel = 11,

    // Events from the parent.
    ClipboardChanged = 20,
    ClipboardTextChanged = 21,
    KeyDown = 22,
    KeyUp = 23,
    MouseMove = 24,
    MouseButtonDown = 25,
    MouseButtonUp = 26,
    MouseScroll = 27,
    SelectAllScreens = 28,
    SelectScreen = 29,
    SelectNextScreen = 30,
    AppleMissionControl = 31,
    AppleApplicationWindows = 32,
    AppleShowDesktop = 33,
    AppleLaunchpad = 34,
    RemoteFileDragDiscard = 35,

    // Events from the worker.
    SessionStateChanged = 50,
    ConnectionStateChanged = 51,
    FramebufferReady = 52,
    FramebufferReleased = 53,
    FramebufferUpdated = 54,
    CursorUpdated = 55,

    // Requests from the worker.
    AuthenticationRequest = 70,
    SessionSelectionRequest = 71,
    FramebufferAllocate = 72,
    FramebufferDeallocate = 73,
    ClipboardSetText = 74,
    ClipboardSetMonitoring = 75,
}
