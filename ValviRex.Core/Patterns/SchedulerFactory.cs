namespace ValviRex.Core.Patterns;

/// <summary>
/// Represents a default <see cref="ISchedulerFactory"/> implementation.
/// </summary>
internal sealed class SchedulerFactory : ISchedulerFactory
{
    #region ISchedulerFactory

    /// <inheritdoc cref="ISchedulerFactory.Create(System.Action)"/>
    public IScheduler Create(System.Action action) => new Scheduler(action);

    #endregion 	ISchedulerFactory
}
