using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValviRex.FreeRDPKit;
using DradaVik.FreeRDP.Shared;
using DradaVik.Worker.Shared;

namespace DradaVik.FreeRDP.Worker;

/// <summary>
/// Framebuffers live in shared memory that the parent creates; each buffer is keyed by its mapped
/// base address so it can be found again when the engine frees it.
/// </summary>
internal sealed class FramebufferAllocator : FRDPPixelDataAllocator, IFramebufferAllocationTracker
{
    private readonly Lock _sync = new();
    private readonly IRequestBroker _requestBroker;
    private readonly CancellationToken _cancellationToken;
    private readonly Dictionary<nint, MappedBuffer> _buffers = [];
    private MappedBuffer? _currentAllocation;
    private int _disposed;

    public FramebufferAllocator(IRequestBroker requestBroker, CancellationToken cancellationToken)
    {
        _requestBroker = requestBroker;
        _cancellationToken = cancellationToken;
    }

    public MappedBuffer? CurrentAllocation
    {
        get
        {
            using Lock.Scope scope = _sync.EnterScope();
            return _currentAllocation;
        }
    }

    protected override unsafe ReadOnlySpan<byte> AllocatePixelData(nuint size)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        // Checked conversion: sizes that do not fit in a long throw rather than wrap.
        FramebufferAllocationResponse response = _requestBroker.SendRequest<FramebufferAllocationResponse>(
            WorkerMessageType.FramebufferAllocate,
            new FramebufferAllocationRequest
            {
                Size = checked((long)size),
            },
            _cancellationToken) ?? throw new InvalidOperationException("The framebuffer allocation request did not return a mapping.");

        // The engine writes the whole requested size, so a smaller mapping is refused.
        if (response.Size < checked((long)size))
        {
            throw new InvalidOperationException($"The framebuffer mapping holds {response.Size} bytes, {size} were requested.");
        }

        MappedBuffer buffer = MappedBuffer.Open(response.MappingName, response.Size);

        using (Lock.Scope scope = _sync.EnterScope())
        {
            _buffers[(nint)buffer.Pointer] = buffer;
            _currentAllocation = buffer;
        }

        // The span uses the size the parent returned, not the requested size; sizes over
        // int.MaxValue throw.
        return new ReadOnlySpan<byte>(buffer.Pointer, checked((int)response.Size));
    }

    protected override unsafe void DeallocatePixelData(ReadOnlySpan<byte> allocation)
    {
        // An empty span has no address to look up.
        if (allocation.Length == 0)
        {
            return;
        }

        // The span's first byte is the mapping's base address, which matches the dictionary key.
        MappedBuffer? buffer = TakeBuffer(Unsafe.AsPointer(ref MemoryMarshal.GetReference(allocation)));
        if (buffer is null)
        {
            return;
        }

        ReleaseBuffer(buffer, notifyHost: true);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        MappedBuffer[] buffers;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            // Copied under the lock and released outside it, so blocking requests to the parent
            // never run while the lock is held.
            buffers = _buffers.Values.ToArray();
            _buffers.Clear();
            _currentAllocation = null;
        }

        foreach (MappedBuffer buffer in buffers)
        {
            ReleaseBuffer(buffer, notifyHost: true);
        }
    }

    private bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    private unsafe MappedBuffer? TakeBuffer(void* pointer)
    {
        using Lock.Scope scope = _sync.EnterScope();
        if (!_buffers.Remove((nint)pointer, out MappedBuffer? buffer))
        {
            return null;
        }

        if (ReferenceEquals(_currentAllocation, buffer))
        {
            // Falls back to the most recently added remaining buffer, if any.
            _currentAllocation = _buffers.Count > 0 ? _buffers.Values.Last() : null;
        }

        return buffer;
    }

    private void ReleaseBuffer(MappedBuffer buffer, bool notifyHost)
    {
        try
        {
            // Once the session token is cancelled, the parent is not asked to free the mapping;
            // the local view is still closed.
            if (notifyHost && !_cancellationToken.IsCancellationRequested)
            {
                _ = _requestBroker.SendRequest<Empty>(
                    WorkerMessageType.FramebufferDeallocate,
                    new FramebufferDeallocation
                    {
                        MappingName = buffer.MappingName,
                    },
                    _cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // Always closes the local mapping, even if telling the parent failed.
            buffer.Dispose();
        }
    }
}
