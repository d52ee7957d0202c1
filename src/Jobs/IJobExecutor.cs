namespace Brarovia.Core.Jobs;

/// <summary>Runs one job, reporting progress and honouring cancellation.</summary>
public interface IJobExecutor
{
    /// <summary>
    /// A null progress value means the progress is unknown at that moment.
    /// </summary>
    Task<JobResult> ExecuteAsync(Job job, IProgress<double?> progress, CancellationToken cancellationToken);
}

/// <summary>Job execution states.</summary>
public enum JobState
{
    /// <summary>
    /// Queued is the default value, so an unset state reads as queued.
    /// </summary>
    Queued,
    Running,
    Succeeded,
    Failed,
    Canceled,
    Skipped
}
