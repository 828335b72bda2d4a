/*
 * Exposes the framebuffer's current mapped buffer, or null when none is allocated.
 */
using DradaVik.Worker.Shared;

namespace DradaVik.FreeRDP.Worker;

internal interface IFramebufferAllocationTracker : IDisposable
{
    MappedBuffer? CurrentAllocation { get; }
}
