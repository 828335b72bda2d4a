/*
 * Owns a native options object built from one of three sources. It can come from a JSON string,
 * from an IFreeRDPKitConnectOptions converted by ValidateAndConvertToJson, or from an existing
 * native pointer. The getters read the screen width and a copy of the JSON back from native code.
 * Dispose destroys the native object once; after that the getters throw.
 */
using System;

using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

public sealed class FRDPOptions : IDisposable
{
    bool _isDisposed;

    internal unsafe void* Instance { get; private set; }

    internal unsafe FRDPOptions(void* instance)
    {
        // This constructor takes ownership of the pointer, since Dispose destroys it.
        // FRDPSession.Options passes a native copy here.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));

        Instance = instance;
    }

    public unsafe FRDPOptions(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json, nameof(json));

        // The native result is stored without a null check. A null Instance makes the getters
        // throw ObjectDisposedException.
        Instance = frdp_options_create_with_json(json);
    }

    public unsafe FRDPOptions(IFreeRDPKitConnectOptions options)
    {
        ArgumentNullException.ThrowIfNull(options, nameof(options));

        string json = IFreeRDPKitConnectOptions.ValidateAndConvertToJson(options);

        Instance = frdp_options_create_with_json(json);
    }

    public unsafe uint ScreenWidth
    {
        get
        {
            // A null Instance is treated the same as disposal.
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            return frdp_options_screen_width_get(Instance);
        }
    }

    public unsafe string? JsonString
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed || Instance == null, this);

            return frdp_options_json_string_get_copy(Instance);
        }
    }

    public unsafe void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        if (Instance == null)
        {
            return;
        }

        frdp_options_destroy(Instance);
        Instance = null;
    }
}
