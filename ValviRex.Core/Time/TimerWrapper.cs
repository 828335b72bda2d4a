using Timer = System.Timers.Timer;

namespace ValviRex.Core.Time;

/// <summary>
/// A simple wrapper around <see cref="Timer"/> that disposes of the encapsulated <see cref="Timer"/>'s resources.
/// </summary>
internal sealed class TimerWrapper : Patterns.Disposable, ITimer
{
    /// <summary>
    /// The timer is created once per wrapper and released only by OnDispose, so every subscription
    /// lives as long as this wrapper.
    /// </summary>
    private readonly Timer timer = new Timer();

    #region ITimer

    /// <inheritdoc cref="ITimer.Elapsed"/>
    public event System.Timers.ElapsedEventHandler Elapsed
    {
        add => timer.Elapsed += value;
        remove => timer.Elapsed -= value;
    }

    /// <inheritdoc cref="ITimer.Start(double)"/>
    public void Start(double interval)
    {
        // The interval must be set before Start because System.Timers.Timer rejects values of zero
        // or below with an exception, so a non-positive interval never starts the timer.
        timer.Interval = interval;
        timer.Start();
    }

    /// <inheritdoc cref="ITimer.Stop()"/>
    public void Stop() => timer.Stop();

    #endregion ITimer

    /// <summary>
    /// Releases unmanaged and optionally managed resources.
    /// <para>
    /// Override this method to add additional clean-up code that disposes of <b>derived</b> object's own managed
    /// resources and unmanaged resources.
    /// </para>
    /// </summary>
    protected override void OnDispose() => timer?.Dispose();
}
