namespace DradaVik.Worker.Shared;

public static class TaskFireAndForgetExtensions
{
    /// <summary>
    /// Lets a task run on without being awaited; a fault is observed and dropped, so it never
    /// surfaces as an unobserved task exception.
    /// </summary>
    public static void FireAndForget(this Task task)
    {
        if (task.IsCompleted)
        {
            _ = task.Exception;
            return;
        }

        _ = task.ContinueWith(
            static completed => _ = completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
