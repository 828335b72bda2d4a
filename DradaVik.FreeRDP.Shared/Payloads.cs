/*
 * Payload classes for the FreeRDP worker's messages, each a plain class with settable properties
 * so that a JSON serializer can build and read it. Inputs, session state, authentication prompts,
 * certificate checks and framebuffer sharing each have their own small type, and prompts come as
 * request and response pairs. Pixels do not travel inside these messages; the framebuffer types
 * carry only the name and size of a shared mapping and the region that changed.
 */
namespace DradaVik.FreeRDP.Shared;

// The payloads of the FreeRDP worker's messages, sent as JSON.

public sealed class Empty
{
    /// <summary>
    /// A shared instance for messages that carry no data. The class has no properties, so it
    /// serializes as an empty object.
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
/// OptionsJson holds the FreeRDPKit connect options (their camelCase keys), ready-made.
/// </summary>
public sealed class ConnectRequest
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a request built without options still
    /// carries a string.
    /// </summary>
    public string OptionsJson { get; set; } = string.Empty;

    public bool RedirectClipboard { get; set; }

    public bool EntraAuthenticationEnabled { get; set; }
}

public sealed class RemoteDisplayRequest
{
    public uint Width { get; set; }

    public uint Height { get; set; }

    public uint DesktopScaleFactor { get; set; }

    public uint DeviceScaleFactor { get; set; }
}

public sealed class KeyboardInput
{
    public ushort VirtualKey { get; set; }

    public string? Characters { get; set; }
}

public sealed class ScanCodeInput
{
    public ushort ScanCode { get; set; }

    public bool IsExtended { get; set; }

    public bool IsRepeat { get; set; }
}

public sealed class ModifierKeysInput
{
    public ulong ModifierFlags { get; set; }
}

public sealed class MouseMove
{
    /// <summary>
    /// Coordinates here are doubles, unlike the VNC payloads, which use ushort pixel positions.
    /// </summary>
    public double X { get; set; }

    public double Y { get; set; }
}

public sealed class MouseButtonInput
{
    public double X { get; set; }

    public double Y { get; set; }

    public int Button { get; set; }
}

public sealed class MouseScrollInput
{
    public double X { get; set; }

    public double Y { get; set; }

    public double DeltaX { get; set; }

    public double DeltaY { get; set; }

    public bool Precise { get; set; }
}

public sealed class ClipboardTextData
{
    public string? Text { get; set; }
}

public sealed class ClipboardBitmapData
{
    /// <summary>
    /// JSON serializers write a byte array as one Base64 string, so large images grow by about a
    /// third on the wire.
    /// </summary>
    public byte[]? ImageData { get; set; }
}

public sealed class ConnectionState
{
    public int Status { get; set; }

    public bool DisplayErrorToUser { get; set; }

    public string? ErrorDescription { get; set; }

    public bool IsAuthenticationError { get; set; }

    public bool IsUserTriggeredDisconnect { get; set; }
}

public sealed class SessionState
{
    public int Status { get; set; }

    public uint ScreenWidth { get; set; }

    public uint ScreenHeight { get; set; }

    public uint DesktopScaleFactor { get; set; }

    public uint DeviceScaleFactor { get; set; }

    public bool SupportsSettingRemoteDisplaySize { get; set; }

    public bool CanZoomInRemoteDisplay { get; set; }

    public bool CanZoomOutRemoteDisplay { get; set; }

    public bool IsDisplayChannelInitialized { get; set; }
}

/// <summary>
/// MappingName names the shared buffer (DradaVik.Worker.Shared.MappedBuffer) the pixels are in.
/// </summary>
public sealed class FramebufferInfo
{
    public string MappingName { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// BufferSize is a long so that a mapping larger than int can hold fits, while Width and Height
    /// stay int.
    /// </summary>
    public long BufferSize { get; set; }
}

public sealed class FramebufferRegion
{
    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}

public sealed class CursorInfo
{
    /// <summary>
    /// IsEmpty and PixelData are set independently; nothing here ties one to the other.
    /// </summary>
    public bool IsEmpty { get; set; }

    public byte[]? PixelData { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public int HotspotX { get; set; }

    public int HotspotY { get; set; }
}

/// <summary>
/// The numbers are explicit, so the values sent as JSON stay stable if the members are reordered.
/// </summary>
public enum FreeRdpAuthenticationKind
{
    Unknown = 0,
    Credentials = 1,
    Gateway = 2,
    SmartCard = 3,
}

public sealed class AuthenticationPromptRequest
{
    /// <summary>
    /// Unknown is 0, so a request whose kind is absent from the JSON reads as Unknown.
    /// </summary>
    public FreeRdpAuthenticationKind AuthenticationKind { get; set; }

    public bool RequiresUsername { get; set; }

    public bool RequiresPassword { get; set; }

    public string? Username { get; set; }

    public string? Domain { get; set; }

    public string? Password { get; set; }
}

public sealed class AuthenticationPromptResponse
{
    /// <summary>
    /// Defaults to false, so a response that lacks this field does not continue.
    /// </summary>
    public bool Continue { get; set; }

    public string? Username { get; set; }

    public string? Domain { get; set; }

    public string? Password { get; set; }
}

public sealed class AccessTokenRequest
{
    public int RequestType { get; set; }

    public string? AuthenticationUrl { get; set; }
}

/// <summary>
/// Succeeded is 0, the default, so a response whose status is absent from the JSON reads as a
/// success.
/// </summary>
public enum AccessTokenResponseStatus
{
    Succeeded = 0,
    Cancelled = 1,
    Failed = 2,
}

/// <summary>
/// On success RedirectUrl is the address the sign-in page redirected to, which carries the code
/// the session trades for its token.
/// </summary>
public sealed class AccessTokenResponse
{
    public AccessTokenResponseStatus Status { get; set; }

    public string? RedirectUrl { get; set; }
}

public sealed class CertificateVerificationRequest
{
    public string Hostname { get; set; } = string.Empty;

    /// <summary>
    /// A ushort, so any port from 0 to 65535 fits.
    /// </summary>
    public ushort Port { get; set; }

    /// <summary>
    /// The certificate's DER bytes.
    /// </summary>
    public byte[] Data { get; set; } = [];
}

public sealed class GatewayMessageRequest
{
    public string Message { get; set; } = string.Empty;

    public int Type { get; set; }

    public bool IsConsentMandatory { get; set; }
}

public sealed class SmartCardCertificateInfo
{
    public string? Identifier { get; set; }

    public string? ContainerName { get; set; }

    public string? CertificateReader { get; set; }

    public string? CertificateUser { get; set; }

    public string? CertificateDomain { get; set; }

    public string? CertificateSubject { get; set; }

    public string? CertificateIssuer { get; set; }

    public string? CertificateUpn { get; set; }
}

public sealed class SmartCardCertificateSelectionRequest
{
    /// <summary>
    /// Defaults to an empty array, so a request without certificates still has a non-null list.
    /// </summary>
    public SmartCardCertificateInfo[] Certificates { get; set; } = [];

    public bool ForGateway { get; set; }
}

/// <summary>
/// -1 when no certificate is chosen.
/// </summary>
public sealed class SmartCardCertificateSelectionResponse
{
    /// <summary>
    /// Starts at -1, so a response built without a choice, or read from JSON that lacks the field,
    /// means no choice rather than the first certificate.
    /// </summary>
    public int SelectedIndex { get; set; } = -1;
}

public sealed class FramebufferAllocationRequest
{
    /// <summary>
    /// Size is a long here, matching FramebufferInfo.BufferSize.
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
