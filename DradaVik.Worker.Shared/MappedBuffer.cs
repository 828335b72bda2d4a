using System.IO.MemoryMappedFiles;

namespace DradaVik.Worker.Shared;

/// <summary>
/// Shared memory between the parent and a worker. Named memory maps do not exist on Linux, so the
/// memory is a file in the shared-memory folder (/dev/shm where it exists, else the temp folder),
/// and the mapping name is that file's name. The parent creates the buffer and deletes the file
/// when it disposes it; the worker opens it by name.
/// </summary>
public sealed unsafe class MappedBuffer : IDisposable
{
    private const string SharedMemoryDirectory = "/dev/shm";

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly string? _ownedPath;
    private int _disposed;

    private MappedBuffer(string mappingName, long size, MemoryMappedFile file, string? ownedPath)
    {
        MappingName = mappingName;
        Size = size;
        _file = file;
        _ownedPath = ownedPath;
        _view = file.CreateViewAccessor(0, size, MemoryMappedFileAccess.ReadWrite);
        byte* pointer = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
        Pointer = pointer + _view.PointerOffset;
    }

    public string MappingName { get; }

    public long Size { get; }

    public byte* Pointer { get; }

    /// <summary>
    /// Creates a new zeroed buffer of the given size under a fresh name; the caller owns the file.
    /// </summary>
    public static MappedBuffer Create(long size)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(size);
        string mappingName = $"dradavik-{Environment.ProcessId}-{Guid.NewGuid():N}";
        string path = GetPath(mappingName);
        MemoryMappedFile file = MemoryMappedFile.CreateFromFile(path, FileMode.CreateNew, null, size, MemoryMappedFileAccess.ReadWrite);
        return new MappedBuffer(mappingName, size, file, path);
    }

    /// <summary>
    /// Maps a buffer another process created; the file stays where it is on Dispose.
    /// </summary>
    public static MappedBuffer Open(string mappingName, long size)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(size);
        string path = GetPath(mappingName);
        MemoryMappedFile file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, size, MemoryMappedFileAccess.ReadWrite);
        return new MappedBuffer(mappingName, size, file, null);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _file.Dispose();
        if (_ownedPath is not null)
        {
            File.Delete(_ownedPath);
        }
    }

    private static string GetPath(string mappingName)
    {
        // A mapping name is a bare file name, so it cannot reach outside the shared-memory folder.
        if (string.IsNullOrEmpty(mappingName) || Path.GetFileName(mappingName) != mappingName)
        {
            throw new ArgumentException($"'{mappingName}' is not a valid mapping name.", nameof(mappingName));
        }

        string directory = Directory.Exists(SharedMemoryDirectory) ? SharedMemoryDirectory : Path.GetTempPath();
        return Path.Combine(directory, mappingName);
    }
}
