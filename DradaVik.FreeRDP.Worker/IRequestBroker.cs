/*
 * Contract for sending a typed worker message to the host and waiting for its typed reply, async
 * or blocking.
 */
namespace DradaVik.FreeRDP.Worker;

internal interface IRequestBroker
{
    Task<TResponse> SendRequestAsync<TResponse>(Shared.WorkerMessageType messageType, object payload, CancellationToken cancellationToken = default);

    TResponse SendRequest<TResponse>(Shared.WorkerMessageType messageType, object payload, CancellationToken cancellationToken = default);
}
