/*
 * Base class for supplying pixel buffers to a session. Subclasses implement allocation and
 * release, and FRDPSession's native pixel callbacks reach them through the internal wrappers; for
 * example, _DestroyPixelData calls Deallocate.
 */
using System;

namespace ValviRex.FreeRDPKit;

public abstract class FRDPPixelDataAllocator
{
    protected abstract ReadOnlySpan<byte> AllocatePixelData(nuint size);

    protected abstract void DeallocatePixelData(ReadOnlySpan<byte> allocation);

    internal ReadOnlySpan<byte> Allocate(nuint size) => AllocatePixelData(size);

    internal void Deallocate(ReadOnlySpan<byte> allocation) => DeallocatePixelData(allocation);
}
