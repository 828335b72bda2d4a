using DradaVik.Worker.Shared;

namespace WorkerParent;

/// <summary>
/// The framebuffers the parent allocates in shared memory when a worker asks, by mapping name.
/// Common to every worker; what is left at the end is freed on Dispose.
/// </summary>
public sealed class SharedFramebuffers : IDisposable
{
    private readonly Lock _sync = new();
    private readonly Dictionary<string, MappedBuffer> _buffers = [];

    public MappedBuffer Allocate(long size)
    {
        MappedBuffer buffer = MappedBuffer.Create(size);
        using Lock.Scope scope = _sync.EnterScope();
        _buffers[buffer.MappingName] = buffer;
        return buffer;
    }

    public bool Release(string mappingName)
    {
        MappedBuffer? buffer;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            _buffers.Remove(mappingName, out buffer);
        }

        buffer?.Dispose();
        return buffer is not null;
    }

    public MappedBuffer? Find(string mappingName)
    {
        using Lock.Scope scope = _sync.EnterScope();
        return _buffers.GetValueOrDefault(mappingName);
    }

    public int Count
    {
        get
        {
            using Lock.Scope scope = _sync.EnterScope();
            return _buffers.Count;
        }
    }

    public void Dispose()
    {
        MappedBuffer[] buffers;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            buffers = [.. _buffers.Values];
            _buffers.Clear();
        }

        foreach (MappedBuffer buffer in buffers)
        {
            buffer.Dispose();
        }
    }
}
