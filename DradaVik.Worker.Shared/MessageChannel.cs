using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace DradaVik.Worker.Shared;

/// <summary>
/// The message framing under both protocols' Channel classes, used alike by the worker and by its
/// parent. Each frame is a little-endian int32 length followed by a kind byte, an int64 request
/// id, the int32 message type and the payload as UTF-8 JSON (no bytes for a null payload).
/// The reader never waits for a handler: replies are matched as they arrive, each incoming request
/// runs on the thread pool, and incoming events run one after another, in order, on their own
/// loop. So a handler may itself send a request and block until its reply comes.
/// </summary>
public abstract class MessageChannel<TMessageType, TMessage> : IAsyncDisposable
    where TMessageType : struct, Enum
{
    private const int HeaderLength = 1 + sizeof(long) + sizeof(int);
    private const int MaximumFrameLength = 512 * 1024 * 1024;

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly Stream _receiveStream;
    private readonly Stream _sendStream;
    private readonly Lock _sendGate = new();
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly ConcurrentDictionary<long, TaskCompletionSource<Frame>> _pendingRequests = new();
    private readonly System.Threading.Channels.Channel<Frame> _incomingEvents = System.Threading.Channels.Channel.CreateUnbounded<Frame>(new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    private long _nextRequestId;
    private int _started;
    private int _closed;

    protected MessageChannel(Stream receiveStream, Stream sendStream)
    {
        _receiveStream = receiveStream;
        _sendStream = sendStream;
    }

    public Func<TMessage, CancellationToken, Task<object?>>? RequestHandler { get; set; }

    public Func<TMessage, CancellationToken, Task>? EventHandler { get; set; }

    /// <summary>
    /// Raised once, when the other side closes its end (null) or reading fails (the error).
    /// </summary>
    public event Action<Exception?>? Closed;

    private enum FrameKind : byte
    {
        Request = 1,
        Response = 2,
        Error = 3,
        Event = 4,
    }

    private readonly record struct Frame(FrameKind Kind, long Id, int MessageType, string? PayloadJson);

    protected abstract TMessage CreateMessage(TMessageType messageType, string? payloadJson);

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        _ = Task.Run(ReadLoopAsync);
        _ = Task.Run(DispatchEventsAsync);
    }

    /// <summary>
    /// Sends a request and waits for its reply. A reply the other side's handler failed with throws
    /// InvalidOperationException with its message; a closed channel throws IOException.
    /// </summary>
    public async Task<TResponse?> SendRequestAsync<TResponse>(TMessageType messageType, object? payload, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        long id = Interlocked.Increment(ref _nextRequestId);
        TaskCompletionSource<Frame> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingRequests[id] = reply;
        if (Volatile.Read(ref _closed) != 0)
        {
            _pendingRequests.TryRemove(id, out _);
            throw new IOException("The channel is closed.");
        }

        using CancellationTokenRegistration registration = cancellationToken.Register(() =>
        {
            if (_pendingRequests.TryRemove(id, out TaskCompletionSource<Frame>? pending))
            {
                pending.TrySetCanceled(cancellationToken);
            }
        });

        try
        {
            Write(FrameKind.Request, id, ToInt32(messageType), Serialize(payload));
        }
        catch
        {
            _pendingRequests.TryRemove(id, out _);
            throw;
        }

        Frame response = await reply.Task.ConfigureAwait(false);
        if (response.Kind == FrameKind.Error)
        {
            throw new InvalidOperationException(response.PayloadJson ?? $"The request {messageType} failed.");
        }

        return DeserializePayload<TResponse>(response.PayloadJson);
    }

    /// <summary>
    /// Events are written in the order the calls are made; no reply is expected.
    /// </summary>
    public Task SendEventAsync(TMessageType messageType, object? payload, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled(cancellationToken);
        }

        try
        {
            Write(FrameKind.Event, 0, ToInt32(messageType), Serialize(payload));
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    public T? DeserializePayload<T>(string? payloadJson)
    {
        return string.IsNullOrEmpty(payloadJson) ? default : JsonSerializer.Deserialize<T>(payloadJson, SerializerOptions);
    }

    /// <summary>
    /// Stops dispatching and fails pending requests; the streams belong to the caller and stay
    /// open.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (!_lifetimeCts.IsCancellationRequested)
        {
            _lifetimeCts.Cancel();
        }

        MarkClosed(null);
        return ValueTask.CompletedTask;
    }

    private async Task ReadLoopAsync()
    {
        Exception? error = null;
        try
        {
            while (true)
            {
                Frame? frame = await ReadFrameAsync(_lifetimeCts.Token).ConfigureAwait(false);
                if (frame is null)
                {
                    break;
                }

                Dispatch(frame.Value);
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            error = ex;
        }

        MarkClosed(error);
    }

    private void Dispatch(Frame frame)
    {
        switch (frame.Kind)
        {
            case FrameKind.Response:
            case FrameKind.Error:
                if (_pendingRequests.TryRemove(frame.Id, out TaskCompletionSource<Frame>? pending))
                {
                    pending.TrySetResult(frame);
                }

                break;
            case FrameKind.Request:
                _ = Task.Run(() => HandleRequestAsync(frame));
                break;
            case FrameKind.Event:
                _incomingEvents.Writer.TryWrite(frame);
                break;
            default:
                throw new InvalidDataException($"Unknown frame kind {(byte)frame.Kind}.");
        }
    }

    private async Task HandleRequestAsync(Frame frame)
    {
        FrameKind kind = FrameKind.Response;
        string? payloadJson;
        try
        {
            Func<TMessage, CancellationToken, Task<object?>>? handler = RequestHandler;
            object? result = handler is null
                ? null
                : await handler(CreateMessage(FromInt32(frame.MessageType), frame.PayloadJson), _lifetimeCts.Token).ConfigureAwait(false);
            payloadJson = Serialize(result);
        }
        catch (Exception ex)
        {
            // The requester gets the error instead of waiting for a reply that never comes.
            kind = FrameKind.Error;
            payloadJson = ex.Message;
        }

        try
        {
            Write(kind, frame.Id, frame.MessageType, payloadJson);
        }
        catch
        {
            // The channel closed meanwhile; nobody is left to answer.
        }
    }

    private async Task DispatchEventsAsync()
    {
        await foreach (Frame frame in _incomingEvents.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            Func<TMessage, CancellationToken, Task>? handler = EventHandler;
            if (handler is null || _lifetimeCts.IsCancellationRequested)
            {
                continue;
            }

            try
            {
                await handler(CreateMessage(FromInt32(frame.MessageType), frame.PayloadJson), _lifetimeCts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Events have no reply; a failing handler must not stop the ones after it.
            }
        }
    }

    private void MarkClosed(Exception? error)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        _incomingEvents.Writer.TryComplete();
        foreach (long id in _pendingRequests.Keys)
        {
            if (_pendingRequests.TryRemove(id, out TaskCompletionSource<Frame>? pending))
            {
                pending.TrySetException(new IOException("The channel is closed.", error));
            }
        }

        Closed?.Invoke(error);
    }

    private void Write(FrameKind kind, long id, int messageType, string? payloadJson)
    {
        int payloadLength = payloadJson is null ? 0 : Encoding.UTF8.GetByteCount(payloadJson);
        byte[] buffer = new byte[sizeof(int) + HeaderLength + payloadLength];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, HeaderLength + payloadLength);
        buffer[4] = (byte)kind;
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(5), id);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(13), messageType);
        if (payloadJson is not null)
        {
            Encoding.UTF8.GetBytes(payloadJson, buffer.AsSpan(sizeof(int) + HeaderLength));
        }

        if (Volatile.Read(ref _closed) != 0)
        {
            throw new IOException("The channel is closed.");
        }

        // One writer at a time, so frames never interleave and calls keep their order.
        using Lock.Scope scope = _sendGate.EnterScope();
        _sendStream.Write(buffer);
        _sendStream.Flush();
    }

    private async Task<Frame?> ReadFrameAsync(CancellationToken cancellationToken)
    {
        byte[] lengthBuffer = new byte[sizeof(int)];
        int read = await _receiveStream.ReadAtLeastAsync(lengthBuffer, lengthBuffer.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }

        if (read < lengthBuffer.Length)
        {
            throw new EndOfStreamException("The channel ended inside a frame.");
        }

        int length = BinaryPrimitives.ReadInt32LittleEndian(lengthBuffer);
        if (length < HeaderLength || length > MaximumFrameLength)
        {
            throw new InvalidDataException($"Invalid frame length {length}.");
        }

        byte[] body = new byte[length];
        await _receiveStream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        string? payloadJson = length == HeaderLength ? null : Encoding.UTF8.GetString(body, HeaderLength, length - HeaderLength);
        return new Frame(
            (FrameKind)body[0],
            BinaryPrimitives.ReadInt64LittleEndian(body.AsSpan(1)),
            BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(9)),
            payloadJson);
    }

    private static string? Serialize(object? payload)
    {
        return payload is null ? null : JsonSerializer.Serialize(payload, payload.GetType(), SerializerOptions);
    }

    private static int ToInt32(TMessageType messageType)
    {
        return Convert.ToInt32(messageType, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static TMessageType FromInt32(int messageType)
    {
        return (TMessageType)Enum.ToObject(typeof(TMessageType), messageType);
    }
}
