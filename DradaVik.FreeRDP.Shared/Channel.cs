using DradaVik.Worker.Shared;

namespace DradaVik.FreeRDP.Shared;

/// <summary>
/// The FreeRDP worker's channel: the shared framing with this protocol's message types. The worker
/// builds it as (receive, send) over its pipes; the parent builds it the same way over its own
/// ends.
/// </summary>
public sealed class Channel : MessageChannel<WorkerMessageType, ChannelMessage>
{
    public Channel(Stream receiveStream, Stream sendStream)
        : base(receiveStream, sendStream)
    {
    }

    protected override ChannelMessage CreateMessage(WorkerMessageType messageType, string? payloadJson)
    {
        return new ChannelMessage
        {
            MessageType = messageType,
            PayloadJson = payloadJson,
        };
    }
}

public sealed class ChannelMessage
{
    public WorkerMessageType MessageType { get; init; }

    public string? PayloadJson { get; init; }
}
