/*
 * Joins a worker Channel and a parent Channel inside one process with two anonymous pipes, one for
 * each direction. Each test sets its request and event handlers before calling Start on both
 * channels. The first test checks that a request handler can block on a request of its own while
 * events still arrive in the order they were sent. The second checks that a thrown handler error
 * reaches the caller, and that losing the pipe fails requests still waiting. DisposeAsync closes
 * the channels before the pipes under them.
 */
using System.IO.Pipes;
using DradaVik.FreeRDP.Shared;

namespace FreeRDP.Worker.Tests;

/// <summary>
/// The framing both sides talk through, as a worker channel and a parent channel joined by two
/// pipes in this process.
/// </summary>
public sealed class ChannelTests : IAsyncDisposable
{
    /// <summary>
    /// The server ends write; each client end made from a server's handle reads what that server
    /// writes.
    /// </summary>
    private readonly AnonymousPipeServerStream _workerToParent = new(PipeDirection.Out);
    private readonly AnonymousPipeServerStream _parentToWorker = new(PipeDirection.Out);
    private readonly AnonymousPipeClientStream _parentReceive;
    private readonly AnonymousPipeClientStream _workerReceive;
    private readonly Channel _worker;
    private readonly Channel _parent;

    public ChannelTests()
    {
        _parentReceive = new AnonymousPipeClientStream(PipeDirection.In, _workerToParent.ClientSafePipeHandle);
        _workerReceive = new AnonymousPipeClientStream(PipeDirection.In, _parentToWorker.ClientSafePipeHandle);
        // The worker reads what the parent writes and writes what the parent reads.
        _worker = new Channel(_workerReceive, _workerToParent);
        _parent = new Channel(_parentReceive, _parentToWorker);
    }

    [Fact]
    public async Task AHandlerCanBlockOnItsOwnRequestWhileEventsKeepTheirOrder()
    {
        List<string?> received = [];
        TaskCompletionSource allReceived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Answers true only for VerifyCertificate, so the final reply is true only if the worker's
        // nested request got its answer.
        _parent.RequestHandler = (message, _) => Task.FromResult<object?>(new BooleanResult { Result = message.MessageType == WorkerMessageType.VerifyCertificate });
        _parent.EventHandler = (message, _) =>
        {
            received.Add(_parent.DeserializePayload<ClipboardTextData>(message.PayloadJson)?.Text);
            // Fifty is the number of events the worker sends below.
            if (received.Count == 50)
            {
                allReceived.SetResult();
            }

            return Task.CompletedTask;
        };
        // As the worker does from engine callbacks inside a handler: a blocking request to the parent.
        _worker.RequestHandler = (_, _) => Task.FromResult<object?>(
            _worker.SendRequestAsync<BooleanResult>(WorkerMessageType.VerifyCertificate, null).GetAwaiter().GetResult());
        _worker.Start();
        _parent.Start();

        // Passes only if the worker's channel delivers the VerifyCertificate answer while the
        // worker's handler is still blocked waiting for it; the ten-second limit turns a stall
        // into a failure.
        BooleanResult? reply = await _parent.SendRequestAsync<BooleanResult>(WorkerMessageType.SetRemoteDisplay, null).WaitAsync(TimeSpan.FromSeconds(10));
        for (int index = 0; index < 50; index++)
        {
            // The send tasks are not awaited, so the assertion on order depends on the channel
            // keeping them in call order.
            _ = _worker.SendEventAsync(WorkerMessageType.LocalClipboardTextChanged, new ClipboardTextData { Text = index.ToString() });
        }

        await allReceived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(reply?.Result);
        Assert.Equal(Enumerable.Range(0, 50).Select(index => index.ToString()), received);
    }

    [Fact]
    public async Task AFailingHandlerAnswersWithItsErrorAndAClosedChannelFailsWaitingRequests()
    {
        // Connect throws synchronously; every other request gets a task that never completes and
        // so is never answered.
        _worker.RequestHandler = (message, _) => message.MessageType == WorkerMessageType.Connect
            ? throw new InvalidOperationException("no payload")
            : new TaskCompletionSource<object?>().Task;
        TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _parent.Closed += _ => closed.TrySetResult();
        _worker.Start();
        _parent.Start();

        // The handler's exception type and message come back to the caller.
        InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() => _parent.SendRequestAsync<Empty>(WorkerMessageType.Connect, null));
        Assert.Equal("no payload", error.Message);

        Task<Empty?> unanswered = _parent.SendRequestAsync<Empty>(WorkerMessageType.Hello, null);
        // Closing the worker's write end ends the parent's reader, which raises Closed.
        _workerToParent.Dispose();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The request left waiting fails with an IOException instead of hanging.
        await Assert.ThrowsAsync<IOException>(() => unanswered);
    }

    public async ValueTask DisposeAsync()
    {
        await _worker.DisposeAsync();
        await _parent.DisposeAsync();
        _workerToParent.Dispose();
        _parentToWorker.Dispose();
        _parentReceive.Dispose();
        _workerReceive.Dispose();
    }
}
