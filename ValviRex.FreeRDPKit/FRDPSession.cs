/*
 * Wraps a native RDP session. Each constructor creates a new FRDPContext, passes its handle
 * pointer to native session creation, and then stores this session in that context so callbacks
 * can find it. Every public member except Dispose first throws ObjectDisposedException if the
 * session is disposed or native creation returned null. It then forwards to the matching native
 * call, converting bools to bytes and enums to integers. An optional FRDPPixelDataAllocator is
 * registered in a static map keyed by the native allocator pointer, which _DestroyPixelData uses
 * to route native frees back to managed code.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

public sealed partial class FRDPSession : IDisposable
{
    /// <summary>
    /// Native allocator pointer. It is null when no managed allocator was given, and it is the key
    /// into PixelDataAllocators.
    /// </summary>
    unsafe void* _pixelDataAllocator;

    bool _isDisposed;

    /// <summary>
    /// Native session pointer, null after Dispose or when native creation returned null.
    /// </summary>
    unsafe void* Instance { get; set; }

    public unsafe FRDPSession(FRDPOptions options)
    {
        ArgumentNullException.ThrowIfNull(options, nameof(options));

        // The new context is reachable afterwards only through the native session, so Context must
        // read it back from there to set Session. If creation returned null, Context throws
        // ObjectDisposedException from inside this constructor.
        Instance = frdp_session_create(options.Instance, new FRDPContext().Instance);
        Context!.Session = this;
    }

    public unsafe FRDPSession(FRDPOptions options, FRDPPixelDataAllocator pixelDataAllocator)
    {
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        ArgumentNullException.ThrowIfNull(pixelDataAllocator, nameof(pixelDataAllocator));

        // The allocator is created and registered before the session, so its map entry exists
        // before the native session can use it.
        _pixelDataAllocator = frdp_pixel_data_allocator_create(_AllocatePixelDataHandler, _DestroyPixelDataHandler);
        // The key is the native allocator pointer, which is exactly what _DestroyPixelData
        // receives as its allocator argument.
        PixelDataAllocators.TryAdd((nuint)_pixelDataAllocator, pixelDataAllocator);

        Instance = frdp_session_create_with_pixel_data_allocator(options.Instance, new FRDPContext().Instance, _pixelDataAllocator);
        Context!.Session = this;
    }

    unsafe FRDPContext? Context
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            void* contextPointer = frdp_session_context_get(Instance);

            // A pointer whose GCHandle no longer targets an FRDPContext yields null.
            return contextPointer == null ? null : FRDPContext.FromPointer(contextPointer);
        }
    }

    public unsafe FRDPOptions? Options
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            // Each read returns a new FRDPOptions that owns a native copy, and disposing it
            // destroys only that copy. A null copy makes that constructor throw
            // ArgumentNullException.
            return new FRDPOptions(frdp_session_options_get_copy(Instance));
        }
    }

    public unsafe FRDPConnectionStatus Status
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            // The native int status is cast to the enum without a range check.
            return (FRDPConnectionStatus)frdp_session_status_get(Instance);
        }
    }

    public unsafe uint ScreenWidth
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            return frdp_session_screen_width_get(Instance);
        }
    }

    public unsafe uint ScreenHeight
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            return frdp_session_screen_height_get(Instance);
        }
    }

    public unsafe uint DesktopScaleFactor
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            return frdp_session_desktop_scale_factor_get(Instance);
        }
    }

    public unsafe uint DeviceScaleFactor
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            return frdp_session_device_scale_factor_get(Instance);
        }
    }

    public unsafe bool SupportsSettingRemoteDisplaySize
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            // Any nonzero native value maps to true. The two zoom capability properties below work
            // the same way.
            return frdp_session_supports_setting_remote_display_size_get(Instance) != 0;
        }
    }

    public unsafe bool CanZoomInRemoteDisplay
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            return frdp_session_can_zoom_in_remote_display_get(Instance) != 0;
        }
    }

    public unsafe bool CanZoomOutRemoteDisplay
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            return frdp_session_can_zoom_out_remote_display_get(Instance) != 0;
        }
    }

    public unsafe void ZoomInRemoteDisplay()
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_zoom_in_remote_display(Instance);
    }

    public unsafe void ZoomOutRemoteDisplay()
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_zoom_out_remote_display(Instance);
    }

    public unsafe void SetRemoteDisplay(uint width, uint height, uint desktopScaleFactor, uint deviceScaleFactor)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        // All four values are passed on unchanged, with no managed validation.
        frdp_session_set_remote_display(Instance, width, height, desktopScaleFactor, deviceScaleFactor);
    }

    public unsafe void ToggleRemoteAssistanceControl()
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_toggle_remote_assistance_control(Instance);
    }

    public unsafe FRDPSessionDelegate? Delegate
    {
        set
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            // The context keeps a managed reference to the delegate, so the delegate stays alive
            // while the context does and native code holds its pointer.
            void* sessionDelegatePointer = value == null ? null : value.Instance;

            var context = Context;

            if (context != null)
            {
                // With no context, the managed reference is not recorded, but the native delegate
                // is still set.
                context.SessionDelegate = value;
            }

            frdp_session_delegate_set(Instance, sessionDelegatePointer);
        }
    }

    public unsafe void Connect()
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_connect(Instance);
    }

    public unsafe void Disconnect()
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_disconnect(Instance);
    }

    public unsafe void SendKeyDown(ushort keycode, string? characters)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_keydown_send(Instance, keycode, characters);
    }

    public unsafe void SendKeyUp(ushort keycode, string? characters)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_keyup_send(Instance, keycode, characters);
    }

    public unsafe void SendScanCodeDown(ushort scanCode, bool isExtended)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        // This overload always sends the repeat flag as 0. The three-argument overload below lets
        // the caller choose it.
        frdp_session_scan_code_down_send(Instance, scanCode, (byte)(isExtended ? 1 : 0), 0);
    }

    public unsafe void SendScanCodeDown(ushort scanCode, bool isExtended, bool isRepeat)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_scan_code_down_send(Instance, scanCode, (byte)(isExtended ? 1 : 0), (byte)(isRepeat ? 1 : 0));
    }

    public unsafe void SendScanCodeUp(ushort scanCode, bool isExtended)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_scan_code_up_send(Instance, scanCode, (byte)(isExtended ? 1 : 0));
    }

    public unsafe void SendKeyModifiers(ulong modifierFlags)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_keymodifiers_send(Instance, modifierFlags);
    }

    public unsafe void SendUnicodeCharacters(string? characters)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_unicode_characters_send(Instance, characters);
    }

    public unsafe void SendMouseButtonDown(double x, double y, FRDPMouseButton button)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        // Coordinates are passed on as given, and the button is sent as its uint enum value.
        frdp_session_mouse_button_down_send(Instance, x, y, (uint)button);
    }

    public unsafe void SendMouseButtonUp(double x, double y, FRDPMouseButton button)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_mouse_button_up_send(Instance, x, y, (uint)button);
    }

    public unsafe void SendMouseMove(double x, double y)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_mouse_move_send(Instance, x, y);
    }

    public unsafe void SendMouseScroll(double locationX, double locationY, double scrollWheelDeltaX, double scrollWheelDeltaY, bool preciseScrollWheelData)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        byte boolValue = (byte)(preciseScrollWheelData ? 1 : 0);

        frdp_session_mouse_scroll_send(Instance, locationX, locationY, scrollWheelDeltaX, scrollWheelDeltaY, boolValue);
    }

    public unsafe void SendStringToClipboard(string? @string)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        frdp_session_send_string_to_clipboard(Instance, @string);
    }

    public unsafe void SendBMPImageToClipboard(byte[] imageData)
    {
        ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

        int length = imageData.Length;

        // An empty array sends nothing.
        if (length <= 0)
        {
            return;
        }

        // The bytes are copied into unmanaged memory for the native call and freed in finally,
        // whether or not the call throws. The buffer is therefore valid only for the duration of
        // the call.
        void* pointer = NativeMemory.Alloc((nuint)length);

        if (pointer == null)
        {
            return;
        }

        try
        {
            Marshal.Copy(imageData, 0, (nint)pointer, length);
            frdp_session_send_bmp_image_to_clipboard(Instance, pointer, (uint)length);
        }
        finally
        {
            NativeMemory.Free(pointer);
        }
    }

    public unsafe void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // Context is read while _isDisposed is still false, because its getter throws once the
        // flag is set.
        var context = Context;

        _isDisposed = true;

        if (Instance != null)
        {
            frdp_session_destroy(Instance);
            Instance = null;
        }

        // Freed after the native session, so no callback made while it is destroyed reads a freed
        // context handle.
        context?.Dispose();

        if (_pixelDataAllocator != null)
        {
            // The allocator is unregistered and destroyed only after the session that uses it, so
            // the pixel data the session frees while it is destroyed reaches the managed allocator.
            PixelDataAllocators.TryRemove((nuint)_pixelDataAllocator, out _);

            frdp_pixel_data_allocator_destroy(_pixelDataAllocator);
            _pixelDataAllocator = null;
        }
    }

    /// <summary>
    /// Static because native callbacks find their managed allocator only by pointer. A
    /// ConcurrentDictionary lets lookups and updates run without extra locking.
    /// </summary>
    static readonly ConcurrentDictionary<nuint, FRDPPixelDataAllocator> PixelDataAllocators = new();

    /// <summary>
    /// Called for native pixel frees. It looks up the managed allocator by the native allocator
    /// pointer and hands it a span over the freed bytes. An unknown or already-removed allocator
    /// makes the call a no-op.
    /// </summary>
    internal static unsafe void _DestroyPixelData(void* allocator, void* allocation, nuint size)
    {

        if (!PixelDataAllocators.TryGetValue((nuint)allocator, out var pixelDataAllocator))
        {
            return;
        }

        // checked makes a size above int.MaxValue throw OverflowException instead of wrapping. For
        // example, a size of 4096 gives a 4096-byte span starting at allocation.
        var span = new ReadOnlySpan<byte>(allocation, checked((int)size));

        pixelDataAllocator.Deallocate(span);
    }
}
