/*
 * Contract for sending one-way, typed worker messages to the host, in awaitable and blocking
 * forms.
 */
namespace DradaVik.FreeRDP.Worker;

internal interface IEventPublisher
{
    Task PublishEventAsync(Shared.WorkerMessageType messageType, object payload, CancellationToken cancellationToken = default);

    void PublishEvent(Shared.WorkerMessageType messageType, object payload, CancellationToken cancellationToken = default);
}
