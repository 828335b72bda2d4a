// Stand-in for ValviRex.RoyalVNCKit's VncConnection: a small working RFB (VNC) client over TCP.
// It speaks protocol versions 3.3, 3.7 and 3.8 with the security types None and VNC password,
// decodes Raw and CopyRect rectangles into a 32-bit BGRA framebuffer from the caller's allocator,
// takes the Cursor, DesktopSize and ExtendedDesktopSize pseudo-encodings, sends key and pointer
// events, exchanges cut text (Latin-1) both ways and asks the server for a new desktop size.
// What only an Apple server offers (its authentication, session selection, curtain mode, commands,
// file transfer and drag) answers as not supported.
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ValviRex.RoyalVNCKit;

public class VncConnection : IDisposable
{
	private const int EncodingCursor = -239;
	private const int EncodingDesktopSize = -223;
	private const int EncodingExtendedDesktopSize = -308;

	private readonly VncSettings _settings;
	private readonly IVncLogger _logger;
	private readonly VncFramebufferAllocator _allocator;
	private readonly Lock _stateGate = new();
	private readonly Lock _sendGate = new();
	private readonly ManualResetEventSlim _receiveEnded = new(initialState: true);

	private TcpClient? _client;
	private NetworkStream? _networkStream;
	private BufferedStream? _input;
	private int _receiveThreadId;
	private volatile bool _disconnectRequested;
	private bool _disposed;

	private VncPixelFormat _pixelFormat;
	private unsafe byte* _pixels;
	private int _pixelsLength;
	private VncFramebuffer? _framebuffer;
	private VncClipboard? _clipboard;
	private byte _buttonMask;
	private bool _canSetResolution;
	private VncScreen[] _screens = [];
	private uint? _selectedScreenId;

	public VncConnection(VncSettings settings, IVncLogger logger, VncFramebufferAllocator allocator)
	{
		_settings = settings;
		_logger = logger;
		_allocator = allocator;
		ColorDepth = settings.ColorDepth;
	}

	/// <summary>Takes effect with the next Connect.</summary>
	public ColorDepth ColorDepth { get; set; }

	public VncConnectionDelegate? Delegate { get; set; }

	public ConnectionStatus Status { get; private set; }

	public bool CanSelectScreen => _screens.Length > 1;

	public bool CanCycleScreens => _screens.Length > 1;

	public IEnumerable<VncScreen> Screens => _screens;

	public VncScreen? SelectedScreen => _screens.FirstOrDefault(screen => screen.IsSelected);

	/// <summary>True once the server has shown it takes desktop size requests (extended desktop size).</summary>
	public bool SupportsDynamicResolution => _canSetResolution;

	public bool IsDynamicResolutionEnabled { get; set; }

	public bool CanSetResolution => _canSetResolution && Status == ConnectionStatus.Connected;

	public bool CanDropFilesToRemote => false;

	public bool CanDropFilesFromRemote => false;

	public IEnumerable<VncFileTransfer> FileTransfers => [];

	public VncRemoteFileDrag? CurrentRemoteFileDrag => null;

	public bool CanToggleAppleCurtainMode => false;

	public bool IsAppleCurtainModeEnabled => false;

	public bool CanSendAppleMissionControlCommand => false;

	public bool CanSendAppleFrontApplicationWindowsCommand => false;

	public bool CanSendAppleShowDesktopCommand => false;

	public bool CanSendAppleLaunchpadCommand => false;

	/// <summary>Every depth can be asked for; the pixels are converted to 32-bit BGRA.</summary>
	public bool CanSetColorDepth(ColorDepth colorDepth) => Enum.IsDefined(colorDepth);

	/// <summary>
	/// Connects, authenticates and then receives on the calling thread until the connection ends;
	/// the outcome is reported through ConnectionStateChanged, not thrown.
	/// </summary>
	public void Connect()
	{
		TcpClient client;
		using (_stateGate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed || _settings.IsDisposed, this);
			if (Status != ConnectionStatus.Disconnected)
			{
				throw new InvalidOperationException("The connection is already in use.");
			}

			Status = ConnectionStatus.Connecting;
			client = new TcpClient { NoDelay = true };
			_client = client;
			_disconnectRequested = false;
			_receiveThreadId = Environment.CurrentManagedThreadId;
			_receiveEnded.Reset();
		}

		string? error = null;
		bool isAuthenticationError = false;
		bool displayError = true;
		try
		{
			ChangeStatus(ConnectionStatus.Connecting, null, false, false);
			_logger.LogInfo($"Connecting to {_settings.Hostname}:{_settings.Port}");
			client.Connect(_settings.Hostname, _settings.Port);
			_networkStream = client.GetStream();
			_input = new BufferedStream(_networkStream, 65536);
			(ushort width, ushort height) = Handshake();
			CreateFramebuffer(width, height);
			Delegate?.FramebufferCreated?.Invoke(this, _framebuffer!.Value);
			SendPixelFormatAndEncodings();
			SendUpdateRequest(incremental: false);
			ReceiveMessages();
		}
		catch (VncAuthenticationException ex)
		{
			error = ex.Message;
			isAuthenticationError = true;
			displayError = !ex.IsCancelledByUser;
		}
		catch (Exception ex) when (!_disconnectRequested)
		{
			error = ex is EndOfStreamException ? "The server closed the connection." : ex.Message;
		}
		catch
		{
			// A requested disconnect closes the socket under the reader; that is no error.
		}
		finally
		{
			EndConnection(error, displayError, isAuthenticationError);
		}
	}

	public void Disconnect()
	{
		using (_stateGate.EnterScope())
		{
			if (Status is ConnectionStatus.Disconnected or ConnectionStatus.Disconnecting)
			{
				return;
			}

			_disconnectRequested = true;
		}

		ChangeStatus(ConnectionStatus.Disconnecting, null, false, false);
		_client?.Close();
	}

	public void SendKeyDown(KeySymbol keySymbol) => SendKeyEvent(keySymbol, down: true);

	public void SendKeyUp(KeySymbol keySymbol) => SendKeyEvent(keySymbol, down: false);

	public void SendMouseMove(ushort x, ushort y) => SendPointerEvent(_buttonMask, x, y);

	public void SendMouseButtonDown(ushort x, ushort y, MouseButton button)
	{
		_buttonMask |= (byte)(1 << (int)button);
		SendPointerEvent(_buttonMask, x, y);
	}

	public void SendMouseButtonUp(ushort x, ushort y, MouseButton button)
	{
		_buttonMask &= (byte)~(1 << (int)button);
		SendPointerEvent(_buttonMask, x, y);
	}

	/// <summary>One wheel click per axis that moved: buttons 4/5 for up/down, 6/7 for left/right.</summary>
	public void SendMouseScroll(ushort x, ushort y, double deltaX, double deltaY)
	{
		if (deltaY != 0)
		{
			ClickWheel(x, y, deltaY > 0 ? 3 : 4);
		}

		if (deltaX != 0)
		{
			ClickWheel(x, y, deltaX > 0 ? 5 : 6);
		}
	}

	public void SetAllScreensSelected() => SelectScreen(null);

	public void SetSelectedScreen(uint screenId)
	{
		if (_screens.Any(screen => screen.Id == screenId))
		{
			SelectScreen(screenId);
		}
	}

	public void CycleScreens()
	{
		VncScreen[] screens = _screens;
		if (screens.Length == 0)
		{
			return;
		}

		int index = Array.FindIndex(screens, screen => screen.Id == _selectedScreenId);
		SelectScreen(screens[(index + 1) % screens.Length].Id);
	}

	/// <summary>Asks the server for a single-screen desktop of the given size; the scale factor is not sent.</summary>
	public bool SetResolution(uint widthInPixels, uint heightInPixels, double scaleFactor)
	{
		if (!CanSetResolution || widthInPixels is 0 or > ushort.MaxValue || heightInPixels is 0 or > ushort.MaxValue)
		{
			return false;
		}

		uint screenId = _screens.Length > 0 ? _screens[0].Id : 0;
		byte[] message = new byte[24];
		message[0] = 251;
		BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)widthInPixels);
		BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)heightInPixels);
		message[6] = 1;
		BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(8), screenId);
		BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(16), (ushort)widthInPixels);
		BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(18), (ushort)heightInPixels);
		return Send(message);
	}

	public bool SetAppleCurtainModeEnabled(string message) => NotSupported("Curtain mode");

	public bool SetAppleCurtainModeDisabled() => NotSupported("Curtain mode");

	public bool CancelFileTransferWithIdentifier(ulong identifier) => NotSupported("File transfer");

	public bool BeginFileDragToRemote(string[] localFilePaths) => NotSupported("File drag");

	public bool CancelFileDragToRemote() => NotSupported("File drag");

	public bool CancelRemoteFileDrag(VncRemoteFileDrag remoteFileDrag) => NotSupported("File drag");

	public void DiscardRemoteFileDrag() => NotSupported("File drag");

	public void SendAppleMissionControlCommand() => NotSupported("The Mission Control command");

	public void SendAppleFrontApplicationWindowsCommand() => NotSupported("The application windows command");

	public void SendAppleShowDesktopCommand() => NotSupported("The show desktop command");

	public void SendAppleLaunchpadCommand() => NotSupported("The Launchpad command");

	/// <summary>Closes the connection and waits for its receive thread to let go of the framebuffer.</summary>
	public void Dispose()
	{
		using (_stateGate.EnterScope())
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;
			_disconnectRequested = true;
		}

		_client?.Close();
		if (Environment.CurrentManagedThreadId != _receiveThreadId)
		{
			_receiveEnded.Wait();
		}

		GC.SuppressFinalize(this);
	}

	private (ushort Width, ushort Height) Handshake()
	{
		string serverVersion = Encoding.ASCII.GetString(ReadBytes(12));
		if (!serverVersion.StartsWith("RFB 003.", StringComparison.Ordinal) || !int.TryParse(serverVersion.AsSpan(8, 3), out int serverMinor))
		{
			throw new InvalidDataException($"The server does not speak RFB 3.x ({serverVersion.TrimEnd()}).");
		}

		int minor = serverMinor >= 8 ? 8 : serverMinor == 7 ? 7 : 3;
		Write(Encoding.ASCII.GetBytes($"RFB 003.00{minor}\n"));
		_logger.LogDebug($"Server version {serverVersion.TrimEnd()}, using RFB 3.{minor}");

		int securityType;
		if (minor == 3)
		{
			securityType = (int)ReadUInt32();
			if (securityType == 0)
			{
				throw new InvalidDataException(ReadString());
			}
		}
		else
		{
			byte[] offered = ReadBytes(ReadByte());
			if (offered.Length == 0)
			{
				throw new InvalidDataException(ReadString());
			}

			securityType = offered.Contains((byte)1) ? 1 : offered.Contains((byte)2) ? 2 : 0;
			if (securityType == 0)
			{
				throw new NotSupportedException($"None of the server's security types ({string.Join(", ", offered)}) is supported; only None (1) and VNC password (2) are.");
			}

			Write([(byte)securityType]);
		}

		if (securityType == 2)
		{
			AuthenticateWithPassword();
		}
		else if (securityType != 1)
		{
			throw new NotSupportedException($"The security type {securityType} is not supported.");
		}

		if (securityType == 2 || minor == 8)
		{
			if (ReadUInt32() != 0)
			{
				throw new VncAuthenticationException(minor == 8 ? ReadString() : "Authentication failed.", false);
			}
		}

		Write([(byte)(_settings.IsShared ? 1 : 0)]);
		byte[] serverInit = ReadBytes(20);
		string name = ReadString();
		_logger.LogInfo($"Connected to \"{name}\"");
		return (BinaryPrimitives.ReadUInt16BigEndian(serverInit), BinaryPrimitives.ReadUInt16BigEndian(serverInit.AsSpan(2)));
	}

	private void AuthenticateWithPassword()
	{
		byte[] challenge = ReadBytes(16);
		AuthenticationRequest request = new(AuthenticationType.Vnc, requiresUsername: false, requiresPassword: true);
		if (Delegate?.AuthenticationRequested?.Invoke(this, request) != true)
		{
			throw new VncAuthenticationException("Authentication was cancelled.", true);
		}

		Write(VncPasswordAuthentication.EncryptChallenge(request.Password ?? string.Empty, challenge));
	}

	private void SendPixelFormatAndEncodings()
	{
		_pixelFormat = VncPixelFormat.For(ColorDepth);
		byte[] setPixelFormat = new byte[20];
		_pixelFormat.Write(setPixelFormat.AsSpan(4));
		Write(setPixelFormat);

		List<int> encodings = [];
		foreach (VncFrameEncodingType encoding in _settings.FrameEncodings)
		{
			if (!Enum.IsDefined(encoding))
			{
				_logger.LogWarning($"The frame encoding {(int)encoding} is not supported and is left out.");
			}
			else if (!encodings.Contains((int)encoding))
			{
				encodings.Add((int)encoding);
			}
		}

		encodings.AddRange([EncodingExtendedDesktopSize, EncodingDesktopSize, EncodingCursor]);
		byte[] setEncodings = new byte[4 + 4 * encodings.Count];
		setEncodings[0] = 2;
		BinaryPrimitives.WriteUInt16BigEndian(setEncodings.AsSpan(2), (ushort)encodings.Count);
		for (int index = 0; index < encodings.Count; index++)
		{
			BinaryPrimitives.WriteInt32BigEndian(setEncodings.AsSpan(4 + 4 * index), encodings[index]);
		}

		Write(setEncodings);
	}

	private void ReceiveMessages()
	{
		bool firstUpdate = true;
		while (true)
		{
			byte messageType = ReadByte();
			switch (messageType)
			{
				case 0:
					ReadFramebufferUpdate();
					if (firstUpdate)
					{
						// Connected once the first picture is in, when the server's desktop size
						// support is known too.
						firstUpdate = false;
						ChangeStatus(ConnectionStatus.Connected, null, false, false);
						StartClipboardRedirection();
					}

					SendUpdateRequest(incremental: true);
					break;
				case 1:
					byte[] header = ReadBytes(5);
					ReadBytes(6 * BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(3)));
					break;
				case 2:
					_logger.LogDebug("Bell");
					break;
				case 3:
					ReadBytes(3);
					string text = Encoding.Latin1.GetString(ReadBytes(checked((int)ReadUInt32())));
					if (_clipboard is not null)
					{
						_clipboard.CurrentText = text;
					}

					break;
				default:
					throw new InvalidDataException($"The server sent the unknown message type {messageType}.");
			}
		}
	}

	private unsafe void ReadFramebufferUpdate()
	{
		ReadBytes(1);
		int rectangles = ReadUInt16();
		for (int index = 0; index < rectangles; index++)
		{
			byte[] header = ReadBytes(12);
			ushort x = BinaryPrimitives.ReadUInt16BigEndian(header);
			ushort y = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
			ushort width = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
			ushort height = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6));
			int encoding = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8));
			switch (encoding)
			{
				case (int)VncFrameEncodingType.Raw:
					ReadRawRectangle(x, y, width, height);
					break;
				case (int)VncFrameEncodingType.CopyRect:
					ReadCopyRectangle(x, y, width, height);
					break;
				case EncodingCursor:
					ReadCursor(x, y, width, height);
					continue;
				case EncodingDesktopSize:
					ResizeFramebuffer(width, height);
					continue;
				case EncodingExtendedDesktopSize:
					ReadExtendedDesktopSize(x, y, width, height);
					continue;
				default:
					throw new InvalidDataException($"The server sent a rectangle in the unrequested encoding {encoding}.");
			}

			Delegate?.FramebufferUpdated?.Invoke(this, _framebuffer!.Value, new VncFramebufferRegion(x, y, width, height));
		}
	}

	private unsafe void ReadRawRectangle(ushort x, ushort y, ushort width, ushort height)
	{
		CheckInside(x, y, width, height);
		int stride = _framebuffer!.Value.Width * 4;
		byte[] row = ArrayPool<byte>.Shared.Rent(width * _pixelFormat.BytesPerPixel);
		try
		{
			for (int line = 0; line < height; line++)
			{
				Span<byte> source = row.AsSpan(0, width * _pixelFormat.BytesPerPixel);
				_input!.ReadExactly(source);
				_pixelFormat.ToBgra(source, new Span<byte>(_pixels + (y + line) * stride + x * 4, width * 4));
			}
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(row);
		}
	}

	private unsafe void ReadCopyRectangle(ushort x, ushort y, ushort width, ushort height)
	{
		int sourceX = ReadUInt16();
		int sourceY = ReadUInt16();
		CheckInside(x, y, width, height);
		CheckInside(sourceX, sourceY, width, height);
		int stride = _framebuffer!.Value.Width * 4;
		// Rows are copied bottom-up when the source lies above the target, so overlapping rows are
		// read before they are overwritten.
		for (int step = 0; step < height; step++)
		{
			int line = sourceY < y ? height - 1 - step : step;
			new Span<byte>(_pixels + (sourceY + line) * stride + sourceX * 4, width * 4)
				.CopyTo(new Span<byte>(_pixels + (y + line) * stride + x * 4, width * 4));
		}
	}

	private void ReadCursor(ushort hotspotX, ushort hotspotY, ushort width, ushort height)
	{
		int pixelCount = width * height;
		byte[] source = ReadBytes(pixelCount * _pixelFormat.BytesPerPixel);
		int maskStride = (width + 7) / 8;
		byte[] mask = ReadBytes(maskStride * height);
		byte[] pixels = ArrayPool<byte>.Shared.Rent(Math.Max(pixelCount * 4, 1));
		_pixelFormat.ToBgra(source, pixels.AsSpan(0, pixelCount * 4));
		for (int line = 0; line < height; line++)
		{
			for (int column = 0; column < width; column++)
			{
				bool visible = (mask[line * maskStride + column / 8] & (0x80 >> (column % 8))) != 0;
				pixels[(line * width + column) * 4 + 3] = visible ? (byte)255 : (byte)0;
			}
		}

		VncCursor cursor = new(width, height, hotspotX, hotspotY, pixels, pixelCount * 4);
		Action<VncConnection, VncCursor>? handler = Delegate?.CursorUpdated;
		if (handler is null)
		{
			cursor.Dispose();
			return;
		}

		handler(this, cursor);
	}

	private void ReadExtendedDesktopSize(ushort reason, ushort status, ushort width, ushort height)
	{
		byte[] header = ReadBytes(4);
		VncScreen[] screens = new VncScreen[header[0]];
		for (int index = 0; index < screens.Length; index++)
		{
			byte[] screen = ReadBytes(16);
			screens[index] = new VncScreen(
				BinaryPrimitives.ReadUInt32BigEndian(screen),
				BinaryPrimitives.ReadUInt16BigEndian(screen.AsSpan(4)),
				BinaryPrimitives.ReadUInt16BigEndian(screen.AsSpan(6)),
				BinaryPrimitives.ReadUInt16BigEndian(screen.AsSpan(8)),
				BinaryPrimitives.ReadUInt16BigEndian(screen.AsSpan(10)));
		}

		_canSetResolution = true;
		_screens = screens;
		SelectScreen(_selectedScreenId);
		if (reason == 1 && status != 0)
		{
			_logger.LogWarning($"The server refused the desktop size request (status {status}).");
		}

		ResizeFramebuffer(width, height);
	}

	private unsafe void CreateFramebuffer(ushort width, ushort height)
	{
		nuint size = (nuint)(width * height * 4);
		ReadOnlySpan<byte> allocation = _allocator.Allocate(size);
		if ((nuint)allocation.Length < size)
		{
			_allocator.Deallocate(allocation);
			throw new InvalidOperationException($"The framebuffer allocator returned {allocation.Length} bytes where {size} were asked for.");
		}

		_pixels = (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(allocation));
		_pixelsLength = allocation.Length;
		_framebuffer = new VncFramebuffer(width, height);
	}

	/// <summary>
	/// A size that fits the current memory keeps it (FramebufferResized); a larger one gets new
	/// memory, announced before the old memory is freed (FramebufferWillReplace).
	/// </summary>
	private unsafe void ResizeFramebuffer(ushort width, ushort height)
	{
		VncFramebuffer current = _framebuffer!.Value;
		if (width == current.Width && height == current.Height)
		{
			return;
		}

		_logger.LogInfo($"Desktop size changed to {width}x{height}");
		if (width * height * 4 <= _pixelsLength)
		{
			_framebuffer = new VncFramebuffer(width, height);
			Delegate?.FramebufferResized?.Invoke(this, _framebuffer.Value);
		}
		else
		{
			byte* oldPixels = _pixels;
			int oldLength = _pixelsLength;
			CreateFramebuffer(width, height);
			Delegate?.FramebufferWillReplace?.Invoke(this, current, _framebuffer);
			_allocator.Deallocate(new ReadOnlySpan<byte>(oldPixels, oldLength));
		}

		SendUpdateRequest(incremental: false);
	}

	private void StartClipboardRedirection()
	{
		if (!_settings.IsClipboardRedirectionEnabled)
		{
			return;
		}

		VncClipboard? clipboard = Delegate?.ClipboardForRedirectionRequested?.Invoke(this);
		if (clipboard is null)
		{
			return;
		}

		_clipboard = clipboard;
		clipboard.Attach(SendLocalClipboard);
		clipboard.StartMonitoring();
	}

	private void SendLocalClipboard()
	{
		VncClipboard? clipboard = _clipboard;
		if (clipboard is null || !clipboard.HasText)
		{
			return;
		}

		byte[] text = Encoding.Latin1.GetBytes(clipboard.CurrentText);
		byte[] message = new byte[8 + text.Length];
		message[0] = 6;
		BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)text.Length);
		text.CopyTo(message, 8);
		Send(message);
	}

	private unsafe void EndConnection(string? error, bool displayError, bool isAuthenticationError)
	{
		VncClipboard? clipboard = Interlocked.Exchange(ref _clipboard, null);
		if (clipboard is not null)
		{
			clipboard.Attach(null);
			TryCallback(clipboard.StopMonitoring);
		}

		if (_framebuffer is { } framebuffer)
		{
			TryCallback(() => Delegate?.FramebufferWillReplace?.Invoke(this, framebuffer, null));
			_framebuffer = null;
			byte* pixels = _pixels;
			int length = _pixelsLength;
			_pixels = null;
			TryCallback(() => _allocator.Deallocate(new ReadOnlySpan<byte>(pixels, length)));
		}

		_client?.Close();
		_canSetResolution = false;
		_screens = [];
		_buttonMask = 0;
		if (error is not null)
		{
			_logger.LogError(error);
		}

		_logger.LogInfo("Disconnected");
		ChangeStatus(ConnectionStatus.Disconnected, error, error is not null && displayError, isAuthenticationError);
		_receiveEnded.Set();
	}

	private void ChangeStatus(ConnectionStatus status, string? error, bool displayError, bool isAuthenticationError)
	{
		using (_stateGate.EnterScope())
		{
			Status = status;
		}

		TryCallback(() => Delegate?.ConnectionStateChanged?.Invoke(this, new VncConnectionState(status, error, displayError, isAuthenticationError)));
	}

	private void TryCallback(Action callback)
	{
		try
		{
			callback();
		}
		catch (Exception ex)
		{
			_logger.LogWarning($"A callback failed: {ex.Message}");
		}
	}

	private void SelectScreen(uint? screenId)
	{
		_selectedScreenId = screenId;
		foreach (VncScreen screen in _screens)
		{
			screen.IsSelected = screen.Id == screenId;
		}
	}

	private bool NotSupported(string feature)
	{
		_logger.LogWarning($"{feature} needs an Apple VNC server and is not supported.");
		return false;
	}

	private void CheckInside(int x, int y, int width, int height)
	{
		VncFramebuffer framebuffer = _framebuffer!.Value;
		if (x + width > framebuffer.Width || y + height > framebuffer.Height)
		{
			throw new InvalidDataException($"The rectangle {width}x{height} at {x},{y} lies outside the {framebuffer.Width}x{framebuffer.Height} framebuffer.");
		}
	}

	private void ClickWheel(ushort x, ushort y, int buttonBit)
	{
		SendPointerEvent((byte)(_buttonMask | (1 << buttonBit)), x, y);
		SendPointerEvent(_buttonMask, x, y);
	}

	private void SendKeyEvent(KeySymbol keySymbol, bool down)
	{
		byte[] message = new byte[8];
		message[0] = 4;
		message[1] = (byte)(down ? 1 : 0);
		BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)keySymbol);
		Send(message);
	}

	private void SendPointerEvent(byte buttonMask, ushort x, ushort y)
	{
		byte[] message = new byte[6];
		message[0] = 5;
		message[1] = buttonMask;
		BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), x);
		BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), y);
		Send(message);
	}

	private void SendUpdateRequest(bool incremental)
	{
		VncFramebuffer framebuffer = _framebuffer!.Value;
		byte[] message = new byte[10];
		message[0] = 3;
		message[1] = (byte)(incremental ? 1 : 0);
		BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6), framebuffer.Width);
		BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8), framebuffer.Height);
		Write(message);
	}

	/// <summary>Sends from any thread; false when there is no open connection to send on.</summary>
	private bool Send(byte[] message)
	{
		if (Status != ConnectionStatus.Connected)
		{
			return false;
		}

		try
		{
			Write(message);
			return true;
		}
		catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
		{
			_logger.LogWarning($"Sending failed: {ex.Message}");
			return false;
		}
	}

	private void Write(byte[] message)
	{
		using (_sendGate.EnterScope())
		{
			(_networkStream ?? throw new InvalidOperationException("The connection is not open.")).Write(message);
		}
	}

	private byte[] ReadBytes(int count)
	{
		byte[] buffer = new byte[count];
		_input!.ReadExactly(buffer);
		return buffer;
	}

	private byte ReadByte() => ReadBytes(1)[0];

	private ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(2));

	private uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(4));

	private string ReadString() => Encoding.UTF8.GetString(ReadBytes(checked((int)ReadUInt32())));
}

internal sealed class VncAuthenticationException(string message, bool isCancelledByUser) : Exception(message)
{
	public bool IsCancelledByUser { get; } = isCancelledByUser;
}
