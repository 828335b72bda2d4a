/*
 * Copies ConnectOptions into the IVncSettings shape that RoyalVNCKit reads. Each shared enum
 * becomes its RoyalVNCKit counterpart through a numeric cast. The cast keeps the underlying value,
 * so matching members of the two enums must share numbers. A value with no counterpart passes
 * through unchecked.
 */
using System.Linq;
using ValviRex.RoyalVNCKit;
using DradaVik.VNC.Shared;

namespace DradaVik.VNC.Worker;

internal readonly struct ViewerSettings : IVncSettings
{
    public ViewerSettings(ConnectOptions options)
    {
        Hostname = options.Hostname;
        Port = options.Port;
        InputMode = (ValviRex.RoyalVNCKit.InputMode)options.InputMode;
        AppleSessionEncryptionMode = (ValviRex.RoyalVNCKit.AppleSessionEncryptionMode)options.AppleSessionEncryptionMode;
        ColorDepth = (ValviRex.RoyalVNCKit.ColorDepth)options.ColorDepth;
        IsClipboardRedirectionEnabled = options.IsClipboardRedirectionEnabled;
        IsDebugLoggingEnabled = options.IsDebugLoggingEnabled;
        IsScalingEnabled = options.IsScalingEnabled;
        IsShared = options.IsShared;
        // ToArray copies the list once, keeping its order and casting each element in the same
        // way. Later changes to options.FrameEncodings are not seen.
        FrameEncodings = options.FrameEncodings.Select(static frameEncoding => (ValviRex.RoyalVNCKit.VncFrameEncodingType)frameEncoding).ToArray();
        SessionMode = (ValviRex.RoyalVNCKit.SessionMode)options.SessionMode;
        SessionPath = options.SessionPath;
    }

    public string Hostname { get; }

    public ushort Port { get; }

    public ValviRex.RoyalVNCKit.InputMode InputMode { get; }

    public ValviRex.RoyalVNCKit.AppleSessionEncryptionMode AppleSessionEncryptionMode { get; }

    public ValviRex.RoyalVNCKit.ColorDepth ColorDepth { get; }

    public bool IsClipboardRedirectionEnabled { get; }

    public bool IsDebugLoggingEnabled { get; }

    public bool IsScalingEnabled { get; }

    public bool IsShared { get; }

    public ValviRex.RoyalVNCKit.VncFrameEncodingType[] FrameEncodings { get; }

    public ValviRex.RoyalVNCKit.SessionMode SessionMode { get; }

    public string? SessionPath { get; }
}
