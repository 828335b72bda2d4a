using DradaVik.FreeRDP.Shared;
using DradaVik.Worker.Shared;

namespace DradaVik.FreeRDP.Worker;

/// <summary>
/// Adapts the channel to the request and event interfaces that sessions use, with blocking and
/// fire-and-forget variants for the native engine's synchronous callbacks.
/// </summary>
internal sealed class ChannelBroker : IRequestBroker, IEventPublisher
{
    private readonly Channel _channel;

    public ChannelBroker(Channel channel)
    {
        _channel = channel;
    }

    public Task<TResponse?> SendRequestAsync<TResponse>(WorkerMessageType messageType, object? payload, CancellationToken cancellationToken = default)
    {
        return _channel.SendRequestAsync<TResponse>(messageType, payload, cancellationToken);
    }

    public TResponse? SendRequest<TResponse>(WorkerMessageType messageType, object? payload, CancellationToken cancellationToken = default)
    {
        // Blocks the calling thread until the parent answers; ConfigureAwait(false) keeps the wait
        // off any captured context.
        return SendRequestAsync<TResponse>(messageType, payload, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public Task PublishEventAsync(WorkerMessageType messageType, object? payload, CancellationToken cancellationToken = default)
    {
        return _channel.SendEventAsync(messageType, payload, cancellationToken);
    }

    public void PublishEvent(WorkerMessageType messageType, object? payload, CancellationToken cancellationToken = default)
    {
        // Not awaited; the call returns before the event is sent.
        PublishEventAsync(messageType, payload, cancellationToken).FireAndForget();
    }
}
