/*
 * Defines the seams the worker session depends on. A broker carries request/response exchanges in
 * async and blocking forms, and a publisher sends one-way events keyed by WorkerMessageType. A
 * tracker exposes the current framebuffer allocation, and a mapper turns a live connection into a
 * SessionState snapshot.
 */
using DradaVik.VNC.Shared;

namespace DradaVik.VNC.Worker;

internal interface IRequestBroker
{
    Task<TResponse> SendRequestAsync<TResponse>(
        WorkerMessageType messageType,
        object payload,
        CancellationToken cancellationToken = default);

    TResponse SendRequest<TResponse>(
        WorkerMessageType messageType,
        object payload,
        CancellationToken cancellationToken = default);
}

internal interface IEventPublisher
{
    Task PublishEventAsync(
        WorkerMessageType messageType,
        object payload,
        CancellationToken cancellationToken = default);

    void PublishEvent(
        WorkerMessageType messageType,
        object payload,
        CancellationToken cancellationToken = default);
}

internal interface IFramebufferAllocationTracker : IDisposable
{
    /// <summary>
    /// Nullable: Session skips publishing FramebufferReady while this is null.
    /// </summary>
    DradaVik.Worker.Shared.MappedBuffer? CurrentAllocation { get; }
}

internal interface ISessionStateMapper
{
    SessionState Build(ValviRex.RoyalVNCKit.VncConnection connection, bool isAppleRemoteDesktopSession);
}
