using System;
using System.Threading;

namespace ValviRex.Core.Patterns;

/// <summary>
/// Provides a HACK to support lower frameworks down to NET Standard 2.0 compliance.
/// <para><see cref="Timer"/> could not invoke an action directly.</para>
/// </summary>
internal class Scheduler : Disposable, IScheduler
{
    private readonly Action action;
    private readonly Timer timer;

    /// <summary>
    /// Initializes a new instance of the <see cref="Scheduler"/> class.
    /// </summary>
    /// <param name="action">The action that will be excuted on a separate <see cref="Thread"/>.</param>
    public Scheduler(Action action)
    {
        timer = new Timer(OnTimer);
        this.action = action;
    }

    #region IScheduler

    /// <inheritdoc cref="IScheduler.Schedule(int)"/>
    public void Schedule(int timeout)
    {
        if (timeout > 0)
        {
            // A positive timeout fires the action once on a thread-pool thread; a second call
            // before it fires replaces the pending due time instead of adding another run.
            timer.Change(timeout, Timeout.Infinite);
        }
        else
        {
            // Any pending run is cancelled first, so a zero or negative timeout runs the action
            // exactly once, synchronously on the calling thread.
            timer.Change(Timeout.Infinite, Timeout.Infinite);

            // Execute synchronously
            OnTimer(this);
        }
    }

    #endregion IScheduler

    /// <summary>
    /// Releases unmanaged and optionally managed resources.
    /// </summary>
    protected override void OnDispose() => timer.Dispose();

    /// <summary>
    /// Invokes the scheduled action.
    /// </summary>
    /// <param name="state">The timer state.</param>
    private void OnTimer(object state) => action();
}
