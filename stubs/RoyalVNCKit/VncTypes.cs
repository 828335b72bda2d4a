// Stand-in for ValviRex.RoyalVNCKit, the VNC client library the VNC worker calls: the settings,
// enums, callback values and the delegate the worker uses, with only the members it calls.
// Features that only an Apple VNC server offers are declared for the callers' sake and report
// themselves as not supported (see VncConnection.cs).
using System.Buffers;

namespace ValviRex.RoyalVNCKit;

/// <summary>The pixel formats the client can ask the server for; the framebuffer itself is always 32-bit BGRA.</summary>
public enum ColorDepth
{
	BitsPerPixel6,
	BitsPerPixel8,
	BitsPerPixel16,
	BitsPerPixel24,
}

public enum ConnectionStatus
{
	Disconnected,
	Connecting,
	Connected,
	Disconnecting,
}

public enum AuthenticationType
{
	/// <summary>VNC password authentication (a DES-encrypted challenge).</summary>
	Vnc,
	/// <summary>Apple Remote Desktop authentication; not supported by this client.</summary>
	Apple,
}

/// <summary>Apple servers only.</summary>
public enum AppleSessionSelection
{
	RequestConsole,
	ConnectToConsole,
	ConnectToVirtualDisplay,
}

/// <summary>Each button is sent as pointer-event button bit (1 &lt;&lt; value).</summary>
public enum MouseButton
{
	Left,
	Middle,
	Right,
}

/// <summary>An X11 keysym, sent as is in a key event.</summary>
public enum KeySymbol
{
	None = 0,
}

/// <summary>How the viewer captures local keyboard shortcuts; the protocol client does not use it.</summary>
public enum InputMode
{
	Default,
}

/// <summary>Apple servers only.</summary>
public enum AppleSessionEncryptionMode
{
	Default,
}

/// <summary>RFB encoding numbers of the rectangle encodings this client decodes.</summary>
public enum VncFrameEncodingType
{
	Raw = 0,
	CopyRect = 1,
}

/// <summary>Apple servers only.</summary>
public enum SessionMode
{
	Default,
}

public enum FileTransferDirection
{
	ToRemote,
	FromRemote,
}

public enum FileTransferStatus
{
	Pending,
	Running,
	Completed,
	Failed,
	Cancelled,
}

public interface IVncSettings
{
	string Hostname { get; }

	ushort Port { get; }

	ColorDepth ColorDepth { get; }

	bool IsClipboardRedirectionEnabled { get; }

	bool IsDebugLoggingEnabled { get; }

	bool IsShared { get; }

	VncFrameEncodingType[] FrameEncodings { get; }
}

/// <summary>A copy of the settings one connection uses.</summary>
public sealed class VncSettings : IDisposable
{
	public VncSettings(IVncSettings settings)
	{
		Hostname = settings.Hostname;
		Port = settings.Port;
		ColorDepth = settings.ColorDepth;
		IsClipboardRedirectionEnabled = settings.IsClipboardRedirectionEnabled;
		IsDebugLoggingEnabled = settings.IsDebugLoggingEnabled;
		IsShared = settings.IsShared;
		FrameEncodings = settings.FrameEncodings.ToArray();
	}

	public string Hostname { get; }

	public ushort Port { get; }

	public ColorDepth ColorDepth { get; }

	public bool IsClipboardRedirectionEnabled { get; }

	public bool IsDebugLoggingEnabled { get; }

	public bool IsShared { get; }

	public VncFrameEncodingType[] FrameEncodings { get; }

	internal bool IsDisposed { get; private set; }

	public void Dispose() => IsDisposed = true;
}

public interface IVncLogger
{
	void LogDebug(string message);

	void LogInfo(string message);

	void LogWarning(string message);

	void LogError(string message);
}

/// <summary>
/// The local clipboard as the connection sees it: the connection reads it when the owner reports a
/// local change, and writes text the server sends into it.
/// </summary>
public abstract class VncClipboard : IDisposable
{
	private Action? _localContentChanged;

	public abstract bool HasText { get; }

	public abstract string CurrentText { get; set; }

	public abstract void StartMonitoring();

	public abstract void StopMonitoring();

	/// <summary>Called by the owner when the local clipboard changed; the connection then sends it.</summary>
	protected void NotifyLocalContentDidChange() => Volatile.Read(ref _localContentChanged)?.Invoke();

	internal void Attach(Action? localContentChanged) => Volatile.Write(ref _localContentChanged, localContentChanged);

	/// <summary>Detaches the clipboard from its connection; later local changes are not sent.</summary>
	public void Dispose()
	{
		Volatile.Write(ref _localContentChanged, null);
		GC.SuppressFinalize(this);
	}
}

/// <summary>
/// Provides the framebuffer memory. The memory must stay in place (unmanaged or pinned) until it is
/// deallocated, since the connection writes pixels into it from its receive thread.
/// </summary>
public abstract class VncFramebufferAllocator
{
	protected abstract ReadOnlySpan<byte> AllocatePixelData(nuint size);

	protected abstract void DeallocatePixelData(ReadOnlySpan<byte> allocation);

	internal ReadOnlySpan<byte> Allocate(nuint size) => AllocatePixelData(size);

	internal void Deallocate(ReadOnlySpan<byte> allocation) => DeallocatePixelData(allocation);
}

/// <summary>The framebuffer's size; its pixels (32-bit BGRA, no row padding) lie in the allocator's memory.</summary>
public readonly struct VncFramebuffer
{
	internal VncFramebuffer(ushort width, ushort height)
	{
		Width = width;
		Height = height;
	}

	public ushort Width { get; }

	public ushort Height { get; }
}

public readonly struct VncFramebufferRegion
{
	internal VncFramebufferRegion(ushort x, ushort y, ushort width, ushort height)
	{
		X = x;
		Y = y;
		Width = width;
		Height = height;
	}

	public ushort X { get; }

	public ushort Y { get; }

	public ushort Width { get; }

	public ushort Height { get; }
}

/// <summary>A cursor image in 32-bit BGRA with alpha from the server's mask; the receiver disposes it.</summary>
public sealed class VncCursor : IDisposable
{
	private byte[]? _pixels;
	private readonly int _length;

	internal VncCursor(ushort width, ushort height, ushort hotspotX, ushort hotspotY, byte[] pixels, int length)
	{
		Width = width;
		Height = height;
		HotspotX = hotspotX;
		HotspotY = hotspotY;
		_pixels = pixels;
		_length = length;
	}

	public bool IsEmpty => Width == 0 || Height == 0;

	public ushort Width { get; }

	public ushort Height { get; }

	public ushort HotspotX { get; }

	public ushort HotspotY { get; }

	public ReadOnlySpan<byte> PixelData
	{
		get
		{
			ObjectDisposedException.ThrowIf(_pixels is null, this);
			return _pixels.AsSpan(0, _length);
		}
	}

	/// <summary>RFB servers send no high-resolution cursor.</summary>
	public bool HasPixelData2x => false;

	public ReadOnlySpan<byte> PixelData2x => ReadOnlySpan<byte>.Empty;

	public void Dispose()
	{
		byte[]? pixels = Interlocked.Exchange(ref _pixels, null);
		if (pixels is not null)
		{
			ArrayPool<byte>.Shared.Return(pixels);
		}
	}
}

public sealed class VncConnectionState
{
	internal VncConnectionState(ConnectionStatus status, string? errorDescription, bool displayErrorToUser, bool isAuthenticationError)
	{
		Status = status;
		ErrorDescription = errorDescription;
		DisplayErrorToUser = displayErrorToUser;
		IsAuthenticationError = isAuthenticationError;
	}

	public ConnectionStatus Status { get; }

	public bool DisplayErrorToUser { get; }

	public string? ErrorDescription { get; }

	public bool IsAuthenticationError { get; }
}

/// <summary>Asked of the delegate when the server wants credentials; the handler fills them in and returns true to go on.</summary>
public sealed class AuthenticationRequest
{
	internal AuthenticationRequest(AuthenticationType authenticationType, bool requiresUsername, bool requiresPassword)
	{
		AuthenticationType = authenticationType;
		RequiresUsername = requiresUsername;
		RequiresPassword = requiresPassword;
	}

	public AuthenticationType AuthenticationType { get; }

	public bool RequiresUsername { get; }

	public bool RequiresPassword { get; }

	public string? Username { get; set; }

	public string? Password { get; set; }
}

/// <summary>Apple servers only; this client never asks for it.</summary>
public sealed class AppleSessionSelectionRequest
{
	internal AppleSessionSelectionRequest()
	{
	}

	public bool CanRequestConsole { get; init; }

	public bool CanConnectToConsole { get; init; }

	public bool CanConnectToVirtualDisplay { get; init; }

	public string? ConsoleUser { get; init; }

	public AppleSessionSelection? Selection { get; set; }
}

/// <summary>A screen of the remote desktop, as the server lists it in an extended desktop size update.</summary>
public sealed class VncScreen
{
	internal VncScreen(uint id, ushort x, ushort y, ushort width, ushort height)
	{
		Id = id;
		X = x;
		Y = y;
		Width = width;
		Height = height;
	}

	public uint Id { get; }

	public ushort X { get; }

	public ushort Y { get; }

	public ushort Width { get; }

	public ushort Height { get; }

	public double ScaleFactor => 1.0;

	public bool IsSelected { get; internal set; }
}

/// <summary>Apple servers only; the list is always empty here.</summary>
public sealed class VncFileTransfer
{
	internal VncFileTransfer()
	{
	}

	public ulong Identifier { get; init; }

	public string? DisplayName { get; init; }

	public FileTransferDirection Direction { get; init; }

	public FileTransferStatus Status { get; init; }

	public double Progress { get; init; }

	public ulong TotalBytes { get; init; }

	public ulong TransferredBytes { get; init; }

	public bool CanCancel { get; init; }

	public string? FailureReason { get; init; }

	public string? LocalPath { get; init; }

	public string? RemotePath { get; init; }

	public bool IsDirectory { get; init; }

	public int CompletedItemCount { get; init; }

	public int TotalItemCount { get; init; }
}

/// <summary>Apple servers only; never present here.</summary>
public sealed class VncRemoteFileDrag
{
	internal VncRemoteFileDrag(uint identifier, string[] fileUrls)
	{
		Identifier = identifier;
		FileUrls = fileUrls;
	}

	public uint Identifier { get; }

	public string[] FileUrls { get; }
}

/// <summary>The connection's callbacks; all run on the connection's receive thread.</summary>
public sealed class VncConnectionDelegate
{
	public Func<VncConnection, AuthenticationRequest, bool>? AuthenticationRequested { get; set; }

	public Func<VncConnection, AppleSessionSelectionRequest, bool>? SessionSelectionRequested { get; set; }

	public Func<VncConnection, VncClipboard?>? ClipboardForRedirectionRequested { get; set; }

	public Action<VncConnection, VncConnectionState>? ConnectionStateChanged { get; set; }

	public Action<VncConnection, VncCursor>? CursorUpdated { get; set; }

	public Action<VncConnection, VncFramebuffer>? FramebufferCreated { get; set; }

	public Action<VncConnection, VncFramebuffer, VncFramebuffer?>? FramebufferWillReplace { get; set; }

	public Action<VncConnection, VncFramebuffer>? FramebufferResized { get; set; }

	public Action<VncConnection, VncFramebuffer, VncFramebufferRegion>? FramebufferUpdated { get; set; }

	public Action<VncConnection, bool>? EncryptionModeChanged { get; set; }

	public Action<VncConnection>? AppleCommandCapabilitiesUpdated { get; set; }

	public Action<VncConnection>? UserInfoUpdated { get; set; }

	public Action<VncConnection>? RemoteFileDragStateUpdated { get; set; }

	public Action<VncConnection, IReadOnlyList<VncFileTransfer>>? FileTransfersUpdated { get; set; }
}
