using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

public sealed partial class FRDPSession
{
    /// <summary>
    /// Hands native code the first byte of the span the managed allocator returns. With no allocator
    /// registered under the pointer, or when the allocator throws, native code gets null.
    /// </summary>
    internal static unsafe void* _AllocatePixelData(void* allocator, nuint size)
    {
        if (!PixelDataAllocators.TryGetValue((nuint)allocator, out var pixelDataAllocator))
        {
            return null;
        }

        try
        {
            var span = pixelDataAllocator.Allocate(size);

            return span.IsEmpty ? null : Unsafe.AsPointer(ref MemoryMarshal.GetReference(span));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Held in static fields so the delegates marshalled to native code are never collected while
    /// a native allocator can still call them.
    /// </summary>
    static readonly unsafe AllocatePixelDataDelegate _AllocatePixelDataHandler = _AllocatePixelData;

    static readonly unsafe DestroyPixelDataDelegate _DestroyPixelDataHandler = _DestroyPixelData;
}
