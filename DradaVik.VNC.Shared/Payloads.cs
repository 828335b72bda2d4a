/*
 * Payload classes for the VNC worker's messages, shaped like the FreeRDP set for hello,
 * framebuffer and allocation messages but in their own namespace, so the two sets are separate
 * types. Most payloads are small records of input or state. SessionState bundles the remote
 * session's color depth, screens, file transfers and capability flags into one snapshot that is
 * sent as a whole.
 */
namespace DradaVik.VNC.Shared;

// The payloads of the VNC worker's messages, sent as JSON.

public sealed class Empty
{
    /// <summary>
    /// The same no-data singleton as the FreeRDP one, but a separate type.
    /// </summary>
    public static Empty Instance { get; } = new();
}

public sealed class BooleanResult
{
    public bool Result { get; set; }
}

public sealed class HelloResponse
{
    public int ProtocolVersion { get; set; }

    public int WorkerProcessId { get; set; }

    public string? WorkerVersion { get; set; }
}

/// <summary>
/// The enums keep the numbers of the VNC library's enums of the same meaning, since the worker
/// casts them across.
/// </summary>
public sealed class ConnectOptions
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Hostname { get; set; } = string.Empty;

    public ushort Port { get; set; }

    public VncInputMode InputMode { get; set; }

    public VncAppleSessionEncryptionMode AppleSessionEncryptionMode { get; set; }

    /// <summary>
    /// Only ColorDepth has a non-zero default. A ConnectOptions built in code without setting it
    /// asks for 24 bits per pixel, while the other enums start at their zero value.
    /// </summary>
    public VncColorDepth ColorDepth { get; set; } = VncColorDepth.BitsPerPixel24;

    public bool IsClipboardRedirectionEnabled { get; set; }

    public bool IsDebugLoggingEnabled { get; set; }

    public bool IsScalingEnabled { get; set; }

    public bool IsShared { get; set; }

    /// <summary>
    /// An empty array by default, so the property is never null unless it is assigned or read as
    /// null.
    /// </summary>
    public VncFrameEncoding[] FrameEncodings { get; set; } = [];

    public VncSessionMode SessionMode { get; set; }

    public string? SessionPath { get; set; }
}

public sealed class CurtainMode
{
    public string? Message { get; set; }
}

public sealed class DynamicResolutionMode
{
    public bool Enabled { get; set; }
}

public sealed class ResolutionRequest
{
    /// <summary>
    /// Size in pixels with a separate double ScaleFactor, unlike the uint scale factors of the RDP
    /// request.
    /// </summary>
    public uint WidthInPixels { get; set; }

    public uint HeightInPixels { get; set; }

    public double ScaleFactor { get; set; }
}

public sealed class FileTransferIdentifier
{
    public ulong Identifier { get; set; }
}

public sealed class BeginFileDrag
{
    public string[] LocalFilePaths { get; set; } = [];
}

public sealed class RemoteFileDragIdentifier
{
    /// <summary>
    /// A uint here, while file transfer identifiers are ulong, so the two must not be converted
    /// into each other.
    /// </summary>
    public uint Identifier { get; set; }
}

public sealed class ClipboardTextSnapshot
{
    /// <summary>
    /// HasText can say the clipboard holds no text without relying on Text being null.
    /// </summary>
    public bool HasText { get; set; }

    public string? Text { get; set; }
}

/// <summary>An X11 keysym.</summary>
public sealed class KeySymbolInput
{
    public uint KeySymbol { get; set; }
}

public sealed class MouseMove
{
    /// <summary>
    /// Positions are ushort, so they range from 0 to 65535 and cannot be negative, unlike the
    /// double coordinates of the RDP payloads.
    /// </summary>
    public ushort X { get; set; }

    public ushort Y { get; set; }
}

/// <summary>Button: 0 left, 1 middle, 2 right.</summary>
public sealed class MouseButtonInfo
{
    public ushort X { get; set; }

    public ushort Y { get; set; }

    public int Button { get; set; }
}

public sealed class MouseScroll
{
    public ushort X { get; set; }

    public ushort Y { get; set; }

    public double DeltaX { get; set; }

    public double DeltaY { get; set; }
}

public sealed class ScreenSelection
{
    /// <summary>
    /// The same uint type as ScreenInfo.Id and SessionState.SelectedScreenId.
    /// </summary>
    public uint ScreenId { get; set; }
}

/// <summary>Status: 0 disconnected, 1 connecting, 2 connected, 3 disconnecting.</summary>
public sealed class ConnectionState
{
    public int Status { get; set; }

    public bool DisplayErrorToUser { get; set; }

    public string? ErrorDescription { get; set; }

    public bool IsAuthenticationError { get; set; }
}

public sealed class SessionState
{
    public int Status { get; set; }

    /// <summary>
    /// ColorDepth is a plain int here, as are the SupportedColorDepths entries, while
    /// ConnectOptions uses the VncColorDepth enum.
    /// </summary>
    public int ColorDepth { get; set; }

    public int[] SupportedColorDepths { get; set; } = [];

    public bool CanSelectScreen { get; set; }

    public bool CanCycleScreens { get; set; }

    public ScreenInfo[] Screens { get; set; } = [];

    /// <summary>
    /// Nullable, so having no selected screen is distinct from the screen with id 0.
    /// </summary>
    public uint? SelectedScreenId { get; set; }

    public bool SupportsDynamicResolution { get; set; }

    public bool IsDynamicResolutionEnabled { get; set; }

    public bool CanSetResolution { get; set; }

    public bool CanDropFilesToRemote { get; set; }

    public bool CanDropFilesFromRemote { get; set; }

    public bool IsAppleRemoteDesktopSession { get; set; }

    public FileTransferInfo[] FileTransfers { get; set; } = [];

    /// <summary>
    /// Nullable and left null by default.
    /// </summary>
    public RemoteFileDrag? CurrentRemoteFileDrag { get; set; }

    public bool CanToggleAppleCurtainMode { get; set; }

    public bool IsAppleCurtainModeEnabled { get; set; }

    public bool CanSendAppleMissionControlCommand { get; set; }

    public bool CanSendAppleFrontApplicationWindowsCommand { get; set; }

    public bool CanSendAppleShowDesktopCommand { get; set; }

    public bool CanSendAppleLaunchpadCommand { get; set; }
}

public sealed class ScreenInfo
{
    public uint Id { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public double ScaleFactor { get; set; }

    public bool IsSelected { get; set; }
}

public sealed class FileTransferInfo
{
    public ulong Identifier { get; set; }

    public string? DisplayName { get; set; }

    public int Direction { get; set; }

    public int Status { get; set; }

    /// <summary>
    /// Progress is carried next to the byte counts, and nothing here keeps the two consistent.
    /// </summary>
    public double Progress { get; set; }

    public ulong TotalBytes { get; set; }

    public ulong TransferredBytes { get; set; }

    public bool CanCancel { get; set; }

    public string? FailureReason { get; set; }

    public string? LocalPath { get; set; }

    public string? RemotePath { get; set; }

    public bool IsDirectory { get; set; }

    public int CompletedItemCount { get; set; }

    public int TotalItemCount { get; set; }
}

public sealed class RemoteFileDrag
{
    public uint Identifier { get; set; }

    /// <summary>
    /// An empty array by default, never null unless it is assigned or read as null.
    /// </summary>
    public string[] FileUrls { get; set; } = [];
}

/// <summary>Pixels are 32-bit BGRA rows of Width pixels, from the start of the mapping.</summary>
public sealed class FramebufferInfo
{
    public string MappingName { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }

    public long BufferSize { get; set; }
}

public sealed class FramebufferRegion
{
    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}

/// <summary>PixelData is 32-bit BGRA, Width by Height, null for an empty cursor.</summary>
public sealed class CursorInfo
{
    public bool IsEmpty { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public int HotspotX { get; set; }

    public int HotspotY { get; set; }

    public byte[]? PixelData { get; set; }

    /// <summary>
    /// A second pixel array next to PixelData; like PixelData, it may be null.
    /// </summary>
    public byte[]? PixelDataHighDpi { get; set; }
}

/// <summary>AuthenticationType: 0 VNC password, 1 Apple.</summary>
public sealed class AuthenticationPromptRequest
{
    public int AuthenticationType { get; set; }

    public bool RequiresUsername { get; set; }

    public bool RequiresPassword { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }
}

public sealed class AuthenticationPromptResponse
{
    public bool Continue { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }
}

public sealed class SessionSelectionRequest
{
    public bool CanRequestConsole { get; set; }

    public bool CanConnectToConsole { get; set; }

    public bool CanConnectToVirtualDisplay { get; set; }

    public string? ConsoleUser { get; set; }

    /// <summary>
    /// Nullable in both the request and the response, so having no choice is distinct from choice
    /// 0.
    /// </summary>
    public int? Selection { get; set; }
}

public sealed class SessionSelectionResponse
{
    public bool Continue { get; set; }

    public int? Selection { get; set; }
}

public sealed class ClipboardText
{
    /// <summary>
    /// Unlike ClipboardTextSnapshot, Text here is non-nullable and defaults to an empty string.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}

public sealed class ClipboardMonitoring
{
    public bool Enabled { get; set; }
}

public sealed class FramebufferAllocationRequest
{
    /// <summary>
    /// A long byte count, matching FramebufferInfo.BufferSize.
    /// </summary>
    public long Size { get; set; }
}

public sealed class FramebufferAllocationResponse
{
    public string MappingName { get; set; } = string.Empty;

    public long Size { get; set; }
}

public sealed class FramebufferDeallocation
{
    public string MappingName { get; set; } = string.Empty;
}
