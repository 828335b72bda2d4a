using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValviRex.FreeRDPKit
{
#pragma warning disable CS1591
    /// <summary>
    /// The connection options for creating an FRDPConnection.
    /// An instance of FreeRDPKitConnectOptions can be used as an IFreeRDPKitConnectOptions derivative.
    /// </summary>
    public interface IFreeRDPKitConnectOptions
    {
        /// <summary>
        /// These defaults are read by the property initializers of FreeRDPKitConnectOptions.
        /// Changing one here changes the default for every new options object.
        /// </summary>
        public static ushort DefaultPort => 3389;
        public static uint DefaultScreenWidth => 1024;
        public static uint DefaultScreenHeight => 768;
        public static ushort DefaultGatewayPort => 443;
        public static ushort DefaultHyperVPort => 2179;
        public static ushort DefaultProxyPort => 8080;
        public static TimeSpan DefaultTcpAckTimeout => TimeSpan.FromSeconds(9);
        public static TimeSpan DefaultTcpConnectTimeout => TimeSpan.FromSeconds(15);
        public static double DefaultScaleFactor => 1.0;
        public static uint DefaultMaxReconnectAttempts => 3;
        public static FRDPColorDepth DefaultColorDepth => FRDPColorDepth.Bit16;
        public static FRDPTlsSecurityLevel DefaultTlsSecurityLevel => FRDPTlsSecurityLevel.Level0;
        public static FRDPTlsVersion DefaultTlsVersionMin => FRDPTlsVersion.Version10;
        /// <summary>
        /// Unspecified leaves the maximum TLS version open instead of capping it.
        /// </summary>
        public static FRDPTlsVersion DefaultTlsVersionMax => FRDPTlsVersion.Unspecified;
        public static FRDPGatewayUsageMethod DefaultGatewayUsageMethod => FRDPGatewayUsageMethod.Never;
        public static FRDPGatewayTransportType DefaultGatewayTransportType => FRDPGatewayTransportType.Automatic;
        public static FRDPAuthenticationLevel DefaultAuthenticationLevel => FRDPAuthenticationLevel.WarnIfAuthenticationFails;
        public static FRDPAuthenticationPackage DefaultAuthenticationPackage => FRDPAuthenticationPackage.Negotiate;
        public static FRDPNetworkConnectionType DefaultNetworkConnectionType => FRDPNetworkConnectionType.Autodetect;
        public static FRDPGraphicsPipelineMode DefaultGraphicsPipelineMode => FRDPGraphicsPipelineMode.ThinClient;
        public static FRDPModifierKey DefaultModifierKeyMappingShift => FRDPModifierKey.Shift;
        public static FRDPModifierKey DefaultModifierKeyMappingCtrl => FRDPModifierKey.Ctrl;
        public static FRDPModifierKey DefaultModifierKeyMappingAlt => FRDPModifierKey.Alt;
        public static FRDPModifierKey DefaultModifierKeyMappingMeta => FRDPModifierKey.Meta;
        public static FRDPProxyType DefaultProxyType => FRDPProxyType.None;
        public static FRDPPixelFormat DefaultPixelFormat => FRDPPixelFormat.Bgrx32;

        /// <summary>
        /// ConfigPath has no initializer in the class, so it is null by default and is serialized
        /// as JSON null unless it is set.
        /// </summary>
        [JsonPropertyName("configPath")] public string ConfigPath { get; }
        [JsonPropertyName("hostname")] public string Hostname { get; }
        [JsonPropertyName("port")] public ushort Port { get; }
        [JsonPropertyName("screenWidth")] public uint ScreenWidth { get; }
        [JsonPropertyName("screenHeight")] public uint ScreenHeight { get; }
        [JsonPropertyName("username")] public string Username { get; }
        [JsonPropertyName("domain")] public string Domain { get; }
        [JsonPropertyName("password")] public string Password { get; }
        [JsonPropertyName("connectToConsole")] public bool ConnectToConsole { get; }
        [JsonPropertyName("restrictedAdminMode")] public bool RestrictedAdminMode { get; }
        [JsonPropertyName("remoteCredentialGuard")] public bool RemoteCredentialGuard { get; }
        [JsonPropertyName("smartSize")] public bool SmartSize { get; }
        [JsonPropertyName("smartReconnect")] public bool SmartReconnect { get; }
        [JsonPropertyName("colorDepth")] public FRDPColorDepth ColorDepth { get; }
        [JsonPropertyName("allowWallpaper")] public bool AllowWallpaper { get; }
        [JsonPropertyName("allowAnimations")] public bool AllowAnimations { get; }
        [JsonPropertyName("fontSmoothing")] public bool FontSmoothing { get; }
        [JsonPropertyName("showWindowContentsWhileDragging")] public bool ShowWindowContentsWhileDragging { get; }
        [JsonPropertyName("showThemes")] public bool ShowThemes { get; }
        [JsonPropertyName("redirectPrinters")] public bool RedirectPrinters { get; }
        [JsonPropertyName("redirectDiskDrives")] public bool RedirectDiskDrives { get; }
        [JsonPropertyName("audioRedirectionMode")] public FRDPAudioRedirectionMode AudioRedirectionMode { get; }
        [JsonPropertyName("redirectMicrophones")] public bool RedirectMicrophones { get; }
        [JsonPropertyName("enableDesktopComposition")] public bool EnableDesktopComposition { get; }
        [JsonPropertyName("enableRemoteFX")] public bool EnableRemoteFX { get; }
        [JsonPropertyName("enableBitmapCaching")] public bool EnableBitmapCaching { get; }
        [JsonPropertyName("enableGlyphCaching")] public bool EnableGlyphCaching { get; }
        [JsonPropertyName("enableOffscreenCaching")] public bool EnableOffscreenCaching { get; }
        [JsonPropertyName("enableTLSEncryption")] public bool EnableTlsEncryption { get; }
        [JsonPropertyName("enableAADSecurity")] public bool EnableAADSecurity { get; }
        [JsonPropertyName("enableNLA")] public bool EnableNLA { get; }
        [JsonPropertyName("tlsSecurityLevel")] public FRDPTlsSecurityLevel TlsSecurityLevel { get; }
        [JsonPropertyName("minTLSVersion")] public FRDPTlsVersion TlsVersionMin { get; }
        [JsonPropertyName("maxTLSVersion")] public FRDPTlsVersion TlsVersionMax { get; }
        [JsonPropertyName("enableCompression")] public bool EnableCompression { get; }
        [JsonPropertyName("keyboardLayout")] public string KeyboardLayout { get; }
        [JsonPropertyName("redirectClipboard")] public bool RedirectClipboard { get; }
        [JsonPropertyName("gatewayUsageMethod")] public FRDPGatewayUsageMethod GatewayUsageMethod { get; }
        [JsonPropertyName("gatewayTransportType")] public FRDPGatewayTransportType GatewayTransportType { get; }
        [JsonPropertyName("gatewayHostname")] public string GatewayHostname { get; }
        [JsonPropertyName("gatewayPort")] public ushort GatewayPort { get; }
        [JsonPropertyName("gatewayUsername")] public string GatewayUsername { get; }
        [JsonPropertyName("gatewayDomain")] public string GatewayDomain { get; }
        [JsonPropertyName("gatewayPassword")] public string GatewayPassword { get; }
        [JsonPropertyName("gatewayAccessToken")] public string GatewayAccessToken { get; }
        [JsonPropertyName("redirectWindowsKey")] public bool RedirectWindowsKey { get; }
        [JsonPropertyName("startProgram")] public string StartProgram { get; }
        [JsonPropertyName("startProgramWorkDir")] public string StartProgramWorkDir { get; }
        [JsonPropertyName("maximizeShell")] public bool MaximizeShell { get; }
        [JsonPropertyName("remoteAppProgram")] public string RemoteAppProgram { get; }
        [JsonPropertyName("allowTextCursorBlinking")] public bool AllowTextCursorBlinking { get; }
        [JsonPropertyName("allowMouseCursorShadow")] public bool AllowMouseCursorShadow { get; }
        [JsonPropertyName("isHyperV")] public bool IsHyperV { get; }
        [JsonPropertyName("hyperVInstance")] public string HyperVInstance { get; }
        [JsonPropertyName("hyperVPort")] public ushort HyperVPort { get; }
        [JsonPropertyName("printersToRedirect")] public string PrintersToRedirect { get; }
        [JsonPropertyName("drivesToRedirect")] public string DrivesToRedirect { get; }
        [JsonPropertyName("authenticationLevel")] public FRDPAuthenticationLevel AuthenticationLevel { get; }
        [JsonPropertyName("authenticationPackage")] public FRDPAuthenticationPackage AuthenticationPackage { get; }
        /// <summary>
        /// A zero or negative interval is sent as 0 seconds by TimeSpanToSecondsConverter.
        /// KeepAliveInterval defaults to TimeSpan.Zero in the class, so the default sent is 0.
        /// </summary>
        [JsonPropertyName("keepAliveInterval"), JsonConverter(typeof(TimeSpanToSecondsConverter))] public TimeSpan KeepAliveInterval { get; }
        [JsonPropertyName("enableUnicodeKeyboardEvents")] public bool EnableUnicodeKeyboardEvents { get; }
        [JsonPropertyName("fullscreen")] public bool Fullscreen { get; }
        [JsonPropertyName("useMultiMon")] public bool UseMultiMon { get; }
        /// <summary>
        /// Not validated, so 0 is accepted and is the class default.
        /// </summary>
        [JsonPropertyName("screenID")] public uint ScreenID { get; }
        [JsonPropertyName("useRetinaResolution")] public bool UseRetinaResolution { get; }
        /// <summary>
        /// Neither scale factor is range-checked, so zero or negative values reach the native
        /// client unchanged.
        /// </summary>
        [JsonPropertyName("scaleFactor")] public double ScaleFactor { get; }
        [JsonPropertyName("virtualScaleFactor")] public double VirtualScaleFactor { get; }
        [JsonPropertyName("enableAutoReconnect")] public bool EnableAutoReconnect { get; }
        /// <summary>
        /// Not validated, and any uint is accepted, including 0.
        /// </summary>
        [JsonPropertyName("maxReconnectAttempts")] public uint MaxReconnectAttempts { get; }
        [JsonPropertyName("loadBalanceInfo")] public string LoadBalanceInfo { get; }
        [JsonPropertyName("redirectSmartCards")] public bool RedirectSmartCards { get; }
        [JsonPropertyName("passwordContainsSmartCardPIN")] public bool PasswordContainsSmartCardPIN { get; }
        [JsonPropertyName("authenticateWithSmartCard")] public bool AuthenticateWithSmartCard { get; }
        [JsonPropertyName("redirectWebAuthn")] public bool RedirectWebAuthn { get; }
        [JsonPropertyName("enableConvenienceKeyForwards")] public bool EnableConvenienceKeyForwards { get; }
        [JsonPropertyName("isRemoteAssistance")] public bool IsRemoteAssistance { get; }
        [JsonPropertyName("remoteAssistanceFilePath")] public string RemoteAssistanceFilePath { get; }
        [JsonPropertyName("networkConnectionType")] public FRDPNetworkConnectionType NetworkConnectionType { get; }
        [JsonPropertyName("enableGraphicsPipeline")] public bool EnableGraphicsPipeline { get; }
        [JsonPropertyName("graphicsPipelineMode")] public FRDPGraphicsPipelineMode GraphicsPipelineMode { get; }
        [JsonPropertyName("modifierKeyMappingShift")] public FRDPModifierKey ModifierKeyMappingShift { get; }
        [JsonPropertyName("modifierKeyMappingCtrl")] public FRDPModifierKey ModifierKeyMappingCtrl { get; }
        [JsonPropertyName("modifierKeyMappingAlt")] public FRDPModifierKey ModifierKeyMappingAlt { get; }
        [JsonPropertyName("modifierKeyMappingMeta")] public FRDPModifierKey ModifierKeyMappingMeta { get; }
        /// <summary>
        /// The class defaults this to Environment.MachineName, so the local machine name is sent
        /// unless it is overwritten.
        /// </summary>
        [JsonPropertyName("clientHostname")] public string ClientHostname { get; }
        [JsonPropertyName("proxyType")] public FRDPProxyType ProxyType { get; }
        [JsonPropertyName("proxyHostname")] public string ProxyHostname { get; }
        [JsonPropertyName("proxyPort")] public ushort ProxyPort { get; }
        [JsonPropertyName("proxyUsername")] public string ProxyUsername { get; }
        [JsonPropertyName("proxyPassword")] public string ProxyPassword { get; }
        [JsonPropertyName("requiresDirtyRectCallbacks")] public bool RequiresDirtyRectCallbacks { get; }
        [JsonPropertyName("enableTCPKeepAlive")] public bool EnableTcpKeepAlive { get; }
        /// <summary>
        /// Sent as whole seconds, so the default 9 seconds is written as 9.
        /// </summary>
        [JsonPropertyName("tcpACKTimeout"), JsonConverter(typeof(TimeSpanToSecondsConverter))] public TimeSpan TcpAckTimeout { get; }
        [JsonPropertyName("tcpConnectTimeout"), JsonConverter(typeof(TimeSpanToSecondsConverter))] public TimeSpan TcpConnectTimeout { get; }
        [JsonPropertyName("useSystemMainQueue")] public bool UseSystemMainQueue { get; }
        [JsonPropertyName("externalClipboardHandling")] public bool ExternalClipboardHandling { get; }
        [JsonPropertyName("pixelFormat")] public FRDPPixelFormat PixelFormat { get; }
        [JsonPropertyName("keyCodeMode")] public FRDPKeyCodeMode KeyCodeMode { get; }
        [JsonPropertyName("customDynamicVirtualChannels")] public string CustomDynamicVirtualChannels { get; }

        /// <summary>
        /// Checks the required values and enum ranges, then produces the JSON for the native
        /// client. It throws ArgumentException, ArgumentNullException or
        /// ArgumentOutOfRangeException on the first rule broken, in the order the checks appear
        /// below.
        /// </summary>
        internal static string ValidateAndConvertToJson(IFreeRDPKitConnectOptions options)
        {
            // Throws ArgumentNullException before any property is read.
            ArgumentNullException.ThrowIfNull(options);
            
            // A Remote Assistance connection is driven by its invitation file, so Hostname and
            // Port are not required here. Every other connection must name a non-blank host and a
            // non-zero port.
            if (options.IsRemoteAssistance)
                ArgumentException.ThrowIfNullOrWhiteSpace(options.RemoteAssistanceFilePath);
            else
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(options.Hostname);
                ArgumentOutOfRangeException.ThrowIfZero(options.Port);
            }

            // Screen size is checked only for a plain connection. Hyper-V and Remote Assistance
            // sessions may leave width or height at zero.
            if (options is { IsHyperV: false, IsRemoteAssistance: false })
            {
                ArgumentOutOfRangeException.ThrowIfZero(options.ScreenHeight);
                ArgumentOutOfRangeException.ThrowIfZero(options.ScreenWidth);
            }
            
            // A Hyper-V connection needs an instance name and a port in addition to the host
            // checks above, because IsHyperV does not skip them.
            if (options.IsHyperV)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(options.HyperVInstance);
                ArgumentOutOfRangeException.ThrowIfZero(options.HyperVPort);
            }
            
            // Enum properties can hold any integer cast to the enum type, so each one is checked
            // against its defined members before serialization. TlsVersionMin and TlsVersionMax
            // are not in this list, so out-of-range values for them pass through unchecked.
            EnsureOptionIsWithinEnum(options.AudioRedirectionMode);
            EnsureOptionIsWithinEnum(options.AuthenticationLevel);
            EnsureOptionIsWithinEnum(options.AuthenticationPackage);
            EnsureOptionIsWithinEnum(options.ColorDepth);
            EnsureOptionIsWithinEnum(options.GatewayTransportType);
            EnsureOptionIsWithinEnum(options.GatewayUsageMethod);
            EnsureOptionIsWithinEnum(options.GraphicsPipelineMode);
            EnsureOptionIsWithinEnum(options.KeyCodeMode);
            EnsureOptionIsWithinEnum(options.ModifierKeyMappingAlt);
            EnsureOptionIsWithinEnum(options.ModifierKeyMappingCtrl);
            EnsureOptionIsWithinEnum(options.ModifierKeyMappingMeta);
            EnsureOptionIsWithinEnum(options.ModifierKeyMappingShift);
            EnsureOptionIsWithinEnum(options.NetworkConnectionType);
            EnsureOptionIsWithinEnum(options.PixelFormat);
            EnsureOptionIsWithinEnum(options.ProxyType);
            EnsureOptionIsWithinEnum(options.TlsSecurityLevel);
            
            // Gateway host and port are needed only when a gateway may be used. With the default
            // Never, blank gateway fields are accepted.
            if (options.GatewayUsageMethod != FRDPGatewayUsageMethod.Never)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(options.GatewayHostname);
                ArgumentOutOfRangeException.ThrowIfZero(options.GatewayPort);
            }

            // Proxy host and port are needed only when a proxy type is chosen. With the default
            // None, blank proxy fields are accepted.
            if (options.ProxyType != FRDPProxyType.None)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(options.ProxyHostname);
                ArgumentOutOfRangeException.ThrowIfZero(options.ProxyPort);
            }
            
            // Serialization uses the source-generated type info for the interface type, so the
            // JSON names come from the JsonPropertyName attributes on the interface members.
            // Property names or attributes on an implementing class do not change the output.
            // Credentials such as Password, GatewayPassword, GatewayAccessToken and ProxyPassword
            // are written into this string as plain text.
            return JsonSerializer.Serialize(options, JsonConnectOptions.Default.IFreeRDPKitConnectOptions);
        }
        
        /// <summary>
        /// StackTraceHidden keeps this helper out of exception stack traces, so the trace points at
        /// the validation call site. CallerArgumentExpression fills paramName with the caller's
        /// argument text, such as "options.ProxyType", so the exception names the property that
        /// failed.
        /// </summary>
        [StackTraceHidden]
        internal static void EnsureOptionIsWithinEnum<T>(
            T value,
            [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(value))] string? paramName = null)
            where T : struct, Enum
        {
            // Enum.IsDefined matches only exact declared values. If an enum is used as flags, a
            // combination of its members would be rejected here.
            if (!Enum.IsDefined(value))
                throw new ArgumentOutOfRangeException(paramName);
        }
    }
#pragma warning restore CS1591

    /// <summary>
    /// The connection options for creating an FRDPConnection
    /// </summary>
    public sealed class FreeRDPKitConnectOptions : IFreeRDPKitConnectOptions
    {
        /// <summary>
        /// Sets ExternalClipboardHandling to false on Apple platforms
        /// </summary>
        public FreeRDPKitConnectOptions()
        {
            // Apple platforms get ExternalClipboardHandling set to false, and all others get true.
            // This is a constructor default only, and a caller can still override it afterwards.
            var isApplePlatform = OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() ||
                                  OperatingSystem.IsIOS() || OperatingSystem.IsTvOS();
            ExternalClipboardHandling = !isApplePlatform;
        }
        
        /// <summary>
        /// Path of the configuration.
        /// </summary>
        public string ConfigPath { set; get; }

        /// <summary>
        /// Hostname or IP address of the target server.
        /// </summary>
        public string Hostname { set; get; } = "";
        
        /// <summary>
        /// TCP port of the target server.
        /// </summary>
        public ushort Port { set; get; } = IFreeRDPKitConnectOptions.DefaultPort;
        
        /// <summary>
        /// Width of the requested desktop.
        /// </summary>
        public uint ScreenWidth { set; get; } = IFreeRDPKitConnectOptions.DefaultScreenWidth;
        
        /// <summary>
        /// Height of the requested desktop.
        /// </summary>
        public uint ScreenHeight { set; get; } = IFreeRDPKitConnectOptions.DefaultScreenHeight;
        
        /// <summary>
        ///  Username for authentication.
        /// </summary>
        public string Username { set; get; } = "";
        
        /// <summary>
        /// Domain of the user.
        /// </summary>
        public string Domain { set; get; } = "";
        
        /// <summary>
        /// Password for authentication.
        /// </summary>
        public string Password { set; get; } = "";

        /// <summary>
        /// Connect to the "console" session (mstsc "/admin" or "/console").
        /// </summary>
        public bool ConnectToConsole { set; get; }

        /// <summary>
        /// Enables the "Restricted Administration mode", which means a password won't be stored on the server.
        /// </summary>
        public bool RestrictedAdminMode { set; get; }

        /// <summary>
        /// Enables Remote Credential Guard.
        /// </summary>
        public bool RemoteCredentialGuard { set; get; }

        /// <summary>
        /// Enables smart sizing of the remote desktop.
        /// </summary>
        public bool SmartSize { set; get; }

        /// <summary>
        /// Smart auto-reconnect is enabled, which will adjust the screen size to match the window
        /// whenever the connection is re-established. This provides a seamless experience when reconnecting.
        /// </summary>
        public bool SmartReconnect { set; get; }

        /// <summary>
        /// Color depth for the session.
        /// </summary>
        public FRDPColorDepth ColorDepth { set; get; } = IFreeRDPKitConnectOptions.DefaultColorDepth;

        /// <summary>
        /// Enables wallpaper.
        /// </summary>
        public bool AllowWallpaper { set; get; } = true;

        /// <summary>
        /// Enable menu window animations.
        /// </summary>
        public bool AllowAnimations { set; get; } = true;

        /// <summary>
        /// Enables font smoothing, known as ClearType in Windows.
        /// </summary>
        public bool FontSmoothing { set; get; } = true;

        /// <summary>
        /// Enables window contents while dragging.
        /// </summary>
        public bool ShowWindowContentsWhileDragging { set; get; } = true;

        /// <summary>
        /// Enables themes.
        /// </summary>
        public bool ShowThemes { set; get; } = true;

        /// <summary>
        /// Ask server to redirect printer.
        /// </summary>
        public bool RedirectPrinters { set; get; }

        /// <summary>
        /// Ask server to redirect disk drives.
        /// </summary>
        public bool RedirectDiskDrives { set; get; }

        /// <summary>
        /// Audio output redirection mode.
        /// </summary>
        public FRDPAudioRedirectionMode AudioRedirectionMode { set; get; } = FRDPAudioRedirectionMode.LeaveAtRemoteComputer;

        /// <summary>
        /// Ask server to redirect microphones.
        /// </summary>
        public bool RedirectMicrophones { set; get; }

        /// <summary>
        /// Enables desktop composition.
        /// </summary>
        public bool EnableDesktopComposition { set; get; } = true;

        /// <summary>
        ///  Enable RFX - aka "RemoteFX".
        /// </summary>
        public bool EnableRemoteFX { set; get; }

        /// <summary>
        /// Enables bitmap caching - "caches bitmaps locally to decrease data transfer volume"
        /// </summary>
        public bool EnableBitmapCaching { set; get; } = true;

        /// <summary>
        /// Enable glyph caching - "cache frequently used terminal text images to decrease data"
        /// </summary>
        public bool EnableGlyphCaching { set; get; }

        /// <summary>
        /// Enable offscreen caches.
        /// </summary>
        public bool EnableOffscreenCaching { set; get; } = true;

        /// <summary>
        /// Enable TLS security.
        /// </summary>
        public bool EnableTlsEncryption { set; get; } = true;

        /// <summary>
        /// Enable AAD security, used for connecting to Azure AD-joined computers.
        /// </summary>
        public bool EnableAADSecurity { set; get; }

        /// <summary>
        /// Enable NLA security.
        /// </summary>
        public bool EnableNLA { set; get; } = true;

        /// <summary>
        /// Security level in TLS handshake for low-level security tweaks.
        /// </summary>
        public FRDPTlsSecurityLevel TlsSecurityLevel { set; get; } = IFreeRDPKitConnectOptions.DefaultTlsSecurityLevel;

        /// <summary>
        /// TLS minimum protocol version.
        /// </summary>
        public FRDPTlsVersion TlsVersionMin { set; get; } = IFreeRDPKitConnectOptions.DefaultTlsVersionMin;

        /// <summary>
        /// TLS max protocol version.
        /// </summary>
        public FRDPTlsVersion TlsVersionMax { set; get; } = IFreeRDPKitConnectOptions.DefaultTlsVersionMax;

        /// <summary>
        /// Enable network transport compression.
        /// </summary>
        public bool EnableCompression { set; get; } = true;

        /// <summary>
        /// Set keyboard layout of target server (us, fr, de, …).
        /// </summary>
        public string KeyboardLayout { set; get; } = "";

        /// <summary>
        /// Enables/disables clipboard redirection.
        /// </summary>
        public bool RedirectClipboard { set; get; } = true;

        /// <summary>
        /// Gateway usage mode.
        /// </summary>
        public FRDPGatewayUsageMethod GatewayUsageMethod { set; get; } = IFreeRDPKitConnectOptions.DefaultGatewayUsageMethod;

        /// <summary>
        /// Gateway transport type (http, rpc, …).
        /// </summary>
        public FRDPGatewayTransportType GatewayTransportType { set; get; } = IFreeRDPKitConnectOptions.DefaultGatewayTransportType;

        /// <summary>
        /// Hostname of gateway server.
        /// </summary>
        public string GatewayHostname { set; get; } = "";

        /// <summary>
        /// TCP port of gateway server.
        /// </summary>
        public ushort GatewayPort { set; get; } = IFreeRDPKitConnectOptions.DefaultGatewayPort;

        /// <summary>
        /// Username for authentication to gateway.
        /// </summary>
        public string GatewayUsername { set; get; } = "";

        /// <summary>
        /// Domain for authentication to gateway.
        /// </summary>
        public string GatewayDomain { set; get; } = "";

        /// <summary>
        /// Password for authentication to gateway.
        /// </summary>
        public string GatewayPassword { set; get; } = "";

        /// <summary>
        /// Access token for gateway.
        /// </summary>
        public string GatewayAccessToken { set; get; } = "";

        /// <summary>
        /// Enables/disables Windows key forwarding.
        /// </summary>
        public bool RedirectWindowsKey { set; get; } = true;

        /// <summary>
        /// Program to start after connecting (not always reliable).
        /// </summary>
        public string StartProgram { set; get; } = "";

        /// <summary>
        /// Working directory of server's startProgram.
        /// </summary>
        public string StartProgramWorkDir { set; get; } = "";

        /// <summary>
        /// Maximize remote shell app.
        /// </summary>
        public bool MaximizeShell { set; get; }

        /// <summary>
        /// If the server supports the "RemoteApp" protocol extensions, names the "RemoteApp" to start instead of a full remote desktop
        /// </summary>
        public string RemoteAppProgram { set; get; } = "";
        
        /// <summary>
        /// Enables allowTextCursorBlinking
        /// </summary>
        public bool AllowTextCursorBlinking { set; get; } = true;
        
        /// <summary>
        /// Enables allowMouseCursorShadows
        /// </summary>
        public bool AllowMouseCursorShadow { set; get; } = true;

        /// <summary>
        /// Connect to a Hyper-V instance.
        /// </summary>
        public bool IsHyperV { set; get; }

        /// <summary>
        /// The Hyper-V instance to connect to.
        /// </summary>
        public string HyperVInstance { set; get; } = "";

        /// <summary>
        /// The HyperV PORT to connect through.
        /// </summary>
        public ushort HyperVPort { set; get; } = IFreeRDPKitConnectOptions.DefaultHyperVPort;
        
        /// <summary>
        /// Printers to redirect.
        /// </summary>
        public string PrintersToRedirect { set; get; } = "";

        /// <summary>
        /// Disk drives to redirect.
        /// </summary>
        public string DrivesToRedirect { set; get; } = "";

        /// <summary>
        /// Authentication handling level.
        /// </summary>
        public FRDPAuthenticationLevel AuthenticationLevel { set; get; } = IFreeRDPKitConnectOptions.DefaultAuthenticationLevel;

        /// <summary>
        /// Authentication package handling. Use an authentication package for login authentication.
        /// </summary>
        public FRDPAuthenticationPackage AuthenticationPackage { set; get; } = IFreeRDPKitConnectOptions.DefaultAuthenticationPackage;

        /// <summary>
        /// Timeout after which we send an rdp keep alive over the TCP network
        /// </summary>
        public TimeSpan KeepAliveInterval { set; get; }

        /// <summary>
        /// Enables unicode keyboard events.
        /// </summary>
        public bool EnableUnicodeKeyboardEvents { set; get; }
        
        /// <summary>
        /// Forces native window into fullscreen mode.
        /// </summary>
        public bool Fullscreen { set; get; }
        
        /// <summary>
        /// Handles multiple monitors (Windows only).
        /// </summary>
        public bool UseMultiMon { set; get; }
        
        /// <summary>
        /// Screen number on the server to connect to.
        /// </summary>
        public uint ScreenID { set; get; }
        
        /// <summary>
        /// Enables retina support, doubling the screen resolution.
        /// </summary>
        public bool UseRetinaResolution { set; get; }
        
        /// <summary>
        /// Sets the scale factor for the screen size.
        /// </summary>
        public double ScaleFactor { set; get; } = IFreeRDPKitConnectOptions.DefaultScaleFactor;
        
        /// <summary>
        /// Sets the scale factor for the virtual screen vs actual screen size.
        /// </summary>
        public double VirtualScaleFactor { set; get; } = IFreeRDPKitConnectOptions.DefaultScaleFactor;

        /// <summary>
        /// Enables auto-reconnect after a network disconnect.
        /// </summary>
        public bool EnableAutoReconnect { set; get; }
        
        /// <summary>
        /// Sets the maximum amount of reconnect retries.
        /// </summary>
        public uint MaxReconnectAttempts { set; get; } = IFreeRDPKitConnectOptions.DefaultMaxReconnectAttempts;
        
        /// <summary>
        /// Sets the load balance info.
        /// </summary>
        public string LoadBalanceInfo { set; get; } = "";

        /// <summary>
        /// Enables or disables smart card redirection.
        /// </summary>
        public bool RedirectSmartCards { set; get; }

        /// <summary>
        /// The password is a smart card pin.
        /// </summary>
        public bool PasswordContainsSmartCardPIN { set; get; }

        /// <summary>
        /// Authenticate the user with smart card logon.
        /// </summary>
        public bool AuthenticateWithSmartCard { set; get; }

        /// <summary>
        ///  Enables or disables WebAuthn redirection.
        /// </summary>
        public bool RedirectWebAuthn { set; get; }

        /// <summary>
        /// Enables convenience key forwards.
        /// </summary>
        public bool EnableConvenienceKeyForwards { set; get; } = true;

        /// <summary>
        /// Enables connection to a Windows client in "Remote Assistance" mode.
        /// </summary>
        public bool IsRemoteAssistance { set; get; }

        /// <summary>
        /// Path to a Remote Assistance invitation file.
        /// This option is required to connect with Windows client in "Remote Assistance" mode.
        /// </summary>
        public string RemoteAssistanceFilePath { set; get; } = "";

        /// <summary>
        /// A custom network connection type to use when connecting to the server.
        /// </summary>
        public FRDPNetworkConnectionType NetworkConnectionType { set; get; } = IFreeRDPKitConnectOptions.DefaultNetworkConnectionType;

        /// <summary>
        /// Enables graphics pipeline.
        /// </summary>
        public bool EnableGraphicsPipeline { set; get; }
        
        /// <summary>
        /// Graphics pipeline mode.
        /// </summary>
        public FRDPGraphicsPipelineMode GraphicsPipelineMode { set; get; } = IFreeRDPKitConnectOptions.DefaultGraphicsPipelineMode;
        
        /// <summary>
        /// Modifier key mapping to "Shift".
        /// </summary>
        public FRDPModifierKey ModifierKeyMappingShift { set; get; } = IFreeRDPKitConnectOptions.DefaultModifierKeyMappingShift;

        /// <summary>
        /// Modifier key mapping to "Ctrl".
        /// </summary>
        public FRDPModifierKey ModifierKeyMappingCtrl { set; get; } = IFreeRDPKitConnectOptions.DefaultModifierKeyMappingCtrl;

        /// <summary>
        /// Modifier key mapping to "Alt".
        /// </summary>
        public FRDPModifierKey ModifierKeyMappingAlt { set; get; } = IFreeRDPKitConnectOptions.DefaultModifierKeyMappingAlt;

        /// <summary>
        /// Modifier key mapping to "Meta".
        /// </summary>
        public FRDPModifierKey ModifierKeyMappingMeta { set; get; } = IFreeRDPKitConnectOptions.DefaultModifierKeyMappingMeta;

        /// <summary>
        /// Overwrite hostname used for the local client.
        /// </summary>
        public string ClientHostname { set; get; } = Environment.MachineName;

        /// <summary>
        /// The proxy server type.
        /// </summary>
        public FRDPProxyType ProxyType { set; get; } = IFreeRDPKitConnectOptions.DefaultProxyType;

        /// <summary>
        /// Proxy server hostname.
        /// </summary>
        public string ProxyHostname { set; get; } = "";

        /// <summary>
        /// Proxy server port.
        /// </summary>
        public ushort ProxyPort { set; get; } = IFreeRDPKitConnectOptions.DefaultProxyPort;

        /// <summary>
        /// Proxy server username (empty if proxy does not require authentication).
        /// </summary>
        public string ProxyUsername { set; get; } = "";

        /// <summary>
        /// Proxy server password (empty if proxy does not require authentication).
        /// </summary>
        public string ProxyPassword { set; get; } = "";

        /// <summary>
        /// Choose if dirty rects must be calculated on each client-side bitmap update
        /// To not calculate dirty rectangles, you need also to provide an update rectangles callback
        /// </summary>
        public bool RequiresDirtyRectCallbacks { set; get; } = true;
        
        /// <summary>
        /// Enables the tcp keep alive
        /// </summary>
        public bool EnableTcpKeepAlive { set; get; } = true;
        
        /// <summary>
        /// Sets the TCP ACK timeout
        /// </summary>
        public TimeSpan TcpAckTimeout { set; get; } = IFreeRDPKitConnectOptions.DefaultTcpAckTimeout;
        
        /// <summary>
        /// Sets the TCP connect timeout
        /// </summary>
        public TimeSpan TcpConnectTimeout { set; get; } = IFreeRDPKitConnectOptions.DefaultTcpConnectTimeout;

        /// <summary>
        /// Determines if we maintain our own internal message queue and runloop
        /// or use the main message queue and runloop of the system
        /// </summary>
        public bool UseSystemMainQueue { set; get; }
        
        /// <summary>
        /// Whether or not to overwrite the clipboard with current local clipboard on connection connect
        /// Generally this should always be true, except on Apple platforms where it needs to be false
        /// </summary>
        public bool ExternalClipboardHandling { set; get; }
        
        /// <summary>
        /// Sets the pixel format for frames
        /// </summary>
        public FRDPPixelFormat PixelFormat { set; get; } = IFreeRDPKitConnectOptions.DefaultPixelFormat;
        
        /// <summary>
        /// The key code mode used for the connection
        /// </summary>
        public FRDPKeyCodeMode KeyCodeMode { set; get; } = FRDPKeyCodeMode.WindowsVirtualKey;
        
        /// <summary>
        /// Custom drdynvc channels
        /// </summary>
        public string CustomDynamicVirtualChannels { get; set; } = "";
    }

#pragma warning disable CS1591
    /// <summary>
    /// Serializes a TimeSpan as an integer count of seconds instead of the default "hh:mm:ss"
    /// string. It applies only to properties marked with it: KeepAliveInterval, TcpAckTimeout and
    /// TcpConnectTimeout.
    /// </summary>
    internal sealed class TimeSpanToSecondsConverter : JsonConverter<TimeSpan>
    {
        public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Reading is never needed because the options only travel outward to the native client
            // as JSON; any attempt to deserialize a TimeSpan through this converter fails here.
            throw new NotSupportedException();
        }

        public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options)
        {
            // Writes whole seconds, dropping any fraction, and clamps zero or negative spans to 0
            // so the native side never sees a negative number. For example 9.8 seconds becomes 9,
            // and TimeSpan.Zero or a negative span becomes 0. The cast to uint means a span above
            // uint.MaxValue seconds does not fit, so callers should keep these intervals to
            // realistic sizes.
            writer.WriteNumberValue(value <= TimeSpan.Zero ? 0 : (uint)Math.Truncate(value.TotalSeconds));
        }
    }
#pragma warning restore CS1591
}
