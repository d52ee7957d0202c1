using Brarovia.Core.Files;
using Brarovia.Core.Operations;

namespace Brarovia.Core.Jobs;

/// <summary>
/// Creates the jobs for an expanded action and runs them through an <see cref="IJobExecutor"/>,
/// keeping each job's state, progress and result.
/// </summary>
public sealed class JobQueue(IJobExecutor executor)
{
    private readonly List<Job> _jobs = [];
    private readonly Lock _gate = new();

    public IReadOnlyList<Job> Jobs
    {
        get { lock (_gate) return [.. _jobs]; }
    }

    /// <summary>One queued job per pair that <c>ActionRegistry.Expand</c> returned, as one batch.</summary>
    public IReadOnlyList<Job> Add(IEnumerable<(SelectedItem Item, Operation Operation)> jobs)
    {
        var batchId = Guid.NewGuid();
        List<Job> created = [.. jobs.Select(j => new Job(batchId, j.Item.Path, j.Operation))];
        lock (_gate) _jobs.AddRange(created);
        return created;
    }

    /// <summary>Runs every queued job, one after another in the order they were added.</summary>
    public async Task RunQueuedAsync()
    {
        foreach (var job in Jobs)
            await RunAsync(job).ConfigureAwait(false);
    }

    /// <summary>Runs one job if it is still queued, and ends it in exactly one final state.</summary>
    public async Task RunAsync(Job job)
    {
        using var cancellation = new CancellationTokenSource();
        lock (_gate)
        {
            // A job cancelled while queued is never started.
            if (job.State != JobState.Queued) return;
            job.Cancellation = cancellation;
            job.State = JobState.Running;
        }
        job.Attempt++;
        job.StartedAt = DateTimeOffset.Now;

        try
        {
            var result = await executor.ExecuteAsync(job, new JobProgress(job), cancellation.Token).ConfigureAwait(false);
            job.OutputPath = result.OutputPath;
            job.OutputBytes = Job.TryGetSize(result.OutputPath);
            job.Note = result.Note;
            job.State = JobState.Succeeded;
        }
        catch (NoGainException e)
        {
            job.Note = e.Message;
            job.State = JobState.Skipped;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            job.State = JobState.Canceled;
        }
        catch (Exception e)
        {
            (job.Error, job.ErrorDetail) = ErrorMessages.Describe(e);
            job.State = JobState.Failed;
        }
        finally
        {
            lock (_gate) job.Cancellation = null;
            job.Progress = null;
            job.FinishedAt = DateTimeOffset.Now;
        }
    }

    /// <summary>Cancels a queued job at once, or asks a running one to stop. False when it cannot be cancelled.</summary>
    public bool Cancel(Job job)
    {
        lock (_gate)
        {
            if (!job.CanCancel) return false;
            if (job.State == JobState.Queued)
            {
                job.State = JobState.Canceled;
                job.FinishedAt = DateTimeOffset.Now;
            }
            else
            {
                job.Cancellation?.Cancel();
            }
            return true;
        }
    }

    /// <summary>Queues a failed or cancelled job again, clearing its last result, and runs it.</summary>
    public Task RetryAsync(Job job)
    {
        lock (_gate)
        {
            if (!job.CanRetry) return Task.CompletedTask;
            job.State = JobState.Queued;
            job.Error = job.ErrorDetail = job.Note = job.OutputPath = null;
            job.OutputBytes = null;
            job.StartedAt = job.FinishedAt = null;
        }
        return RunAsync(job);
    }

    /// <summary>Sets the job's progress on the reporting thread, so no report lands after the job ends.</summary>
    private sealed class JobProgress(Job job) : IProgress<double?>
    {
        public void Report(double? value) => job.Progress = value;
    }
}
