/*
 * Runs the worker. The constructor routes the channel's requests and events to a MessageRouter and
 * watches for channel closure. RunAsync starts the channel, waits until closure or disposal
 * signals _shutdown, and then disposes. ConnectAsync keeps one current Session: it swaps in a new
 * one, disposes the old one, and starts the connect in the background. The session and
 * connect-task fields are only touched under _sessionGate, and _shutdownCts is linked into every
 * connect's token.
 */
using DradaVik.VNC.Shared;
using DradaVik.Worker.Shared;

namespace DradaVik.VNC.Worker;

internal sealed class Host : IAsyncDisposable
{
    private readonly Channel _channel;
    private readonly ChannelBroker _channelBroker;
    /// <summary>
    /// With asynchronous continuations, TrySetResult from HandleChannelClosed or DisposeAsync does
    /// not run RunAsync's remaining code, including its DisposeAsync call, inline on the signalling
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource _shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _shutdownCts = new();
    private readonly Lock _sessionGate = new();
    private readonly ISessionStateMapper _sessionStateMapper = new SessionStateMapper();

    private Session? _session;
    /// <summary>
    /// Records which session _activeConnectTask belongs to, so a connect that finishes for a
    /// replaced session does not clear the newer session's task.
    /// </summary>
    private Session? _activeConnectSession;
    private Task? _activeConnectTask;
    /// <summary>
    /// Holds 0 until DisposeAsync first runs and 1 after that. Interlocked.Exchange lets only the
    /// first caller dispose.
    /// </summary>
    private int _disposed;

    public Host(Channel channel)
    {
        _channel = channel;
        _channelBroker = new ChannelBroker(channel);
        // The handlers are installed here, before RunAsync calls Start, so the first message
        // already has a handler.
        MessageRouter router = new(channel, this);
        _channel.RequestHandler = router.HandleRequestAsync;
        _channel.EventHandler = router.HandleEventAsync;
        _channel.Closed += HandleChannelClosed;
    }

    public async Task<int> RunAsync()
    {
        try
        {
            _channel.Start();
            await _shutdown.Task.ConfigureAwait(false);
            return 0;
        }
        finally
        {
            await DisposeAsync().ConfigureAwait(false);
        }
    }

    public Task ConnectAsync(ConnectOptions options, CancellationToken cancellationToken)
    {
        Session session = new(_channelBroker, _channelBroker, _sessionStateMapper);
        session.PrepareConnection(options);
        // The swap happens under the lock and the old session is disposed outside it. Once the
        // swap is done, GetSession returns only the new session.
        ReplaceSession(session)?.Dispose();
        Task connectTask = RunConnectAsync(session, cancellationToken);
        SetActiveConnectTask(session, connectTask);
        // The caller awaits the initial state publish, not the connect. The connect runs on in the
        // background and reports its own failure.
        return session.PublishInitialSessionStateAsync(cancellationToken);
    }

    public Session? GetSession()
    {
        using Lock.Scope scope = _sessionGate.EnterScope();
        return _session;
    }

    public void DisconnectSession()
    {
        GetSession()?.Disconnect();
    }

    public async ValueTask DisposeAsync()
    {
        // RunAsync's finally also calls this method, so after an external DisposeAsync that second
        // call returns here.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _channel.Closed -= HandleChannelClosed;
        _shutdownCts.Cancel();
        // Releases RunAsync if it is still waiting on _shutdown.
        _shutdown.TrySetResult();

        Session? session;
        Task? connectTask;
        // Fields are snapshotted and cleared under the lock, and the lock is released before
        // awaiting. That lets the connect task's ClearActiveConnectTask take the same lock and
        // finish.
        using (Lock.Scope scope = _sessionGate.EnterScope())
        {
            session = _session;
            _session = null;
            _activeConnectSession = null;
            connectTask = _activeConnectTask;
            _activeConnectTask = null;
        }

        session?.Dispose();
        // Any exception from the connect task is ignored, so disposal always reaches
        // _shutdownCts.Dispose.
        if (connectTask is not null)
        {
            try
            {
                await connectTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // Disposed only after the connect task is awaited, because that task's linked source still
        // refers to this token.
        _shutdownCts.Dispose();
    }

    /// <summary>
    /// The linked token fires on host shutdown, on the caller's cancellation or at the end of the
    /// session's lifetime.
    /// </summary>
    private async Task RunConnectAsync(Session session, CancellationToken cancellationToken)
    {
        using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            [
                _shutdownCts.Token,
                cancellationToken,
                session.LifetimeToken,
            ]);

        // An OperationCanceledException counts as a normal end only while a linked token is
        // cancelled. Otherwise it takes the failure path like any other exception.
        try
        {
            // The token only stops Connect from being scheduled. A Connect that is already running
            // goes on to completion.
            await Task.Run(session.Connect, linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (linkedCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            await session.ReportConnectFailureAsync(ex, linkedCts.Token).ConfigureAwait(false);
            // Clears the session only if no later ConnectAsync has replaced it, so an old failed
            // connect cannot evict a newer session.
            RemoveSessionIfCurrent(session)?.Dispose();
        }
        finally
        {
            ClearActiveConnectTask(session);
        }
    }

    private void HandleChannelClosed(Exception? _)
    {
        _shutdown.TrySetResult();
    }

    private Session? ReplaceSession(Session session)
    {
        using Lock.Scope scope = _sessionGate.EnterScope();
        Session? previous = _session;
        _session = session;
        return previous;
    }

    /// <summary>
    /// Compares by reference, so only the exact session passed in is removed. Otherwise it returns
    /// null and nothing is disposed.
    /// </summary>
    private Session? RemoveSessionIfCurrent(Session session)
    {
        using Lock.Scope scope = _sessionGate.EnterScope();
        if (!ReferenceEquals(_session, session))
        {
            return null;
        }

        _session = null;
        return session;
    }

    private void SetActiveConnectTask(Session session, Task connectTask)
    {
        using (Lock.Scope scope = _sessionGate.EnterScope())
        {
            _activeConnectSession = session;
            _activeConnectTask = connectTask;
        }

        connectTask.FireAndForget();
    }

    /// <summary>
    /// Leaves the fields alone when a newer connect has already replaced them.
    /// </summary>
    private void ClearActiveConnectTask(Session session)
    {
        using Lock.Scope scope = _sessionGate.EnterScope();
        if (!ReferenceEquals(_activeConnectSession, session))
        {
            return;
        }

        _activeConnectSession = null;
        _activeConnectTask = null;
    }
}
