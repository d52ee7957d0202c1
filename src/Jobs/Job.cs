/*
 * Models one unit of work: a Job pairs a source file with an operation, takes a process-wide
 * sequential id and records the source size when it is built. Its state, progress, error, output
 * and timing properties are set from inside the assembly as the job runs. JobResult carries what a
 * finished run produced, and ErrorMessages.Describe passes a UserFacingException's message and
 * detail through unchanged.
 */
using Brarovia.Core.Operations;

namespace Brarovia.Core.Jobs;

/// <summary>What a finished job produced.</summary>
public sealed record JobResult(string OutputPath, string? Note = null);

/// <summary>A failure with wording chosen for someone who never asked for one.</summary>
public sealed class UserFacingException : Exception
{
    public UserFacingException(string message, string? detail = null, Exception? inner = null)
        : base(message, inner) => Detail = detail;

    public string? Detail { get; }
}

/// <summary>The output came out bigger than the input.</summary>
public sealed class NoGainException(string message) : Exception(message);

/// <summary>One unit of work.</summary>
public sealed class Job
{
    static int _nextId;

    internal Job(Guid batchId, string sourcePath, Operation operation)
    {
        // The counter is static and incremented atomically, so ids start at 1 and stay unique
        // across threads and batches until the process restarts.
        Id = Interlocked.Increment(ref _nextId);
        BatchId = batchId;
        SourcePath = sourcePath;
        Operation = operation;
        // The size is read only once, so later changes to the file are not reflected, and a
        // missing or unreadable file gives null.
        SourceBytes = TryGetSize(sourcePath);
    }

    public int Id { get; }
    public Guid BatchId { get; }
    public string SourcePath { get; }
    public string SourceName => Path.GetFileName(SourcePath);
    public Operation Operation { get; }

    public JobState State { get; internal set; }

    /// <summary>0..1 while Running, null when indeterminate or not running.</summary>
    public double? Progress { get; internal set; }

    public string? Error { get; internal set; }
    public string? ErrorDetail { get; internal set; }

    /// <summary>A non-fatal note on a successful job, e.g. "metadata retained".</summary>
    public string? Note { get; internal set; }

    public string? OutputPath { get; internal set; }

    public long? SourceBytes { get; }
    public long? OutputBytes { get; internal set; }

    public DateTimeOffset? StartedAt { get; internal set; }
    public DateTimeOffset? FinishedAt { get; internal set; }

    public int Attempt { get; internal set; }

    internal CancellationTokenSource? Cancellation { get; set; }

    public bool IsFinished => State is JobState.Succeeded or JobState.Skipped or JobState.Failed or JobState.Canceled;
    /// <summary>
    /// Skipped counts as finished but cannot be retried.
    /// </summary>
    public bool CanRetry => State is JobState.Failed or JobState.Canceled;
    public bool CanCancel => State is JobState.Queued or JobState.Running;

    public static long? TryGetSize(string path)
    {
        // Only IO, access, argument and not-supported errors become null; any other exception
        // reaches the caller.
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
