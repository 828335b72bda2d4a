/*
 * Numeric enums shared by the session API and the native engine: connection state, logging, input,
 * authentication, gateway, TLS, display, network, proxy, audio and key options. A value read from
 * native code is cast without a range check. A number that matches no member therefore still flows
 * through as an unnamed value.
 */
namespace ValviRex.FreeRDPKit;

// The numeric values cross the native boundary (as options JSON numbers, callback arguments and
// return values), so the native engine uses the same numbers.

public enum FRDPConnectionStatus
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting = 3
}

/// <summary>
/// Levels rise with severity, and Off holds the highest number.
/// </summary>
public enum FRDPLogSeverity
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warn = 3,
    Error = 4,
    Fatal = 5,
    Off = 6
}

public enum FRDPMouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2
}

public enum FRDPAuthenticationKind
{
    Credentials = 0,
    Gateway = 1,
    SmartCard = 2
}

/// <summary>
/// No member has the value 0, so a 0 from native code is an unnamed FRDPGatewayMessageType.
/// </summary>
public enum FRDPGatewayMessageType
{
    Consent = 1,
    Service = 2
}

public enum FRDPAccessTokenRequestType
{
    Aad = 0,
    Avd = 1
}

/// <summary>
/// Each value equals its bits per pixel.
/// </summary>
public enum FRDPColorDepth
{
    Bit8 = 8,
    Bit15 = 15,
    Bit16 = 16,
    Bit24 = 24,
    Bit32 = 32
}

public enum FRDPTlsSecurityLevel
{
    Level0 = 0,
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4,
    Level5 = 5
}

/// <summary>
/// The values are the TLS protocol version numbers: 0x0301 for TLS 1.0 through 0x0304 for TLS 1.3.
/// Unspecified is 0.
/// </summary>
public enum FRDPTlsVersion
{
    Unspecified = 0,
    Version10 = 0x0301,
    Version11 = 0x0302,
    Version12 = 0x0303,
    Version13 = 0x0304
}

public enum FRDPGatewayUsageMethod
{
    Never = 0,
    Always = 1,
    Detect = 2
}

public enum FRDPGatewayTransportType
{
    Automatic = 0,
    Http = 1,
    Rpc = 2
}

public enum FRDPAuthenticationLevel
{
    ConnectIfAuthenticationFails = 0,
    DoNotConnectIfAuthenticationFails = 1,
    WarnIfAuthenticationFails = 2
}

public enum FRDPAuthenticationPackage
{
    Negotiate = 0,
    Kerberos = 1,
    Ntlm = 2
}

/// <summary>
/// Numbering starts at 1, so 0 matches no member.
/// </summary>
public enum FRDPNetworkConnectionType
{
    Modem = 1,
    BroadbandLow = 2,
    Satellite = 3,
    BroadbandHigh = 4,
    Wan = 5,
    Lan = 6,
    Autodetect = 7
}

public enum FRDPGraphicsPipelineMode
{
    ThinClient = 0,
    SmallCache = 1
}

/// <summary>
/// These are plain identifiers, not bit flags. For example, 3 is Alt, not Shift together with Ctrl,
/// so keys cannot be combined with '|'.
/// </summary>
public enum FRDPModifierKey
{
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Alt = 3,
    Meta = 4
}

public enum FRDPProxyType
{
    None = 0,
    Http = 1,
    Socks5 = 2
}

public enum FRDPPixelFormat
{
    Bgrx32 = 0,
    Rgbx32 = 1
}

public enum FRDPAudioRedirectionMode
{
    BringToThisComputer = 0,
    LeaveAtRemoteComputer = 1,
    DoNotPlay = 2
}

public enum FRDPKeyCodeMode
{
    WindowsVirtualKey = 0
}
