/*
 * Runs one job from the source file to a committed output. ExecuteAsync checks the source, reads
 * the output options and picks a destination folder and temp path. It then writes the result into
 * the temp file through either the SkiaSharp image lane or the FFmpeg lane. The size check for
 * compress operations, the naming and the commit follow only if nothing threw. The finally block
 * always drops the temp path from the journal and tries to delete the file; a failed deletion is
 * only traced.
 */
using System.Diagnostics;
using Brarovia.Core.Files;
using Brarovia.Core.Jobs;
using Brarovia.Core.Media.Ffmpeg;
using Brarovia.Core.Media.Images;
using Brarovia.Core.Operations;
using Brarovia.Core.Output;

namespace Brarovia.Core.Media;

/// <summary>
/// Executes converter jobs: reads the source, applies the operation, writes to a
/// temp file, and commits it, refusing compress results that are not smaller.
/// </summary>
public sealed class MediaExecutor : IJobExecutor
{
    /// <summary>
    /// Both delegates are invoked on every job, so the options or FFmpeg runner available at that
    /// moment are the ones used.
    /// </summary>
    private readonly Func<OutputOptions> _outputOptions;
    private readonly Func<FfmpegRunner?> _ffmpeg;
    private readonly TempJournal? _journal;

    public MediaExecutor(Func<OutputOptions> outputOptions, Func<FfmpegRunner?> ffmpeg, TempJournal? journal = null)
    {
        _outputOptions = outputOptions;
        _ffmpeg = ffmpeg;
        _journal = journal;
    }

    public async Task<JobResult> ExecuteAsync(Job job, IProgress<double?> progress, CancellationToken ct)
    {
        // A job whose Operation is null is treated as skipped and must not reach this method.
        var op = job.Operation ?? throw new InvalidOperationException("Skipped jobs are not executed.");
        if (!File.Exists(job.SourcePath))
        {
            throw new FileNotFoundException("Source file not found.", job.SourcePath);
        }

        var options = _outputOptions();
        var folder = OutputPlanner.DestinationFolder(job.SourcePath, options);
        var temp = OutputPlanner.CreateTempPath(folder);
        // The temp path is recorded before anything is written, and the finally block removes it
        // on every outcome.
        _journal?.Add(temp);

        try
        {
            string extension;
            string suffix;
            string? note;
            if (op.Lane == WorkLane.Image)
            {
                (extension, suffix, note) = await RunImageAsync(job.SourcePath, op, temp, progress, ct).ConfigureAwait(false);
            }
            else
            {
                (extension, suffix, note) = await RunFfmpegAsync(job.SourcePath, op, temp, progress, ct).ConfigureAwait(false);
            }

            // Cancellation is checked again before the size check and the commit, so a cancelled
            // job never commits.
            ct.ThrowIfCancellationRequested();
            // This may throw NoGainException, in which case the finally block still discards the
            // temp file.
            RejectIfNotSmaller(op, job.SourcePath, temp);

            var name = OutputPlanner.PreferredName(job.SourcePath, suffix, extension, options.NamePattern);
            var final = OutputPlanner.Commit(temp, folder, name, job.SourcePath);
            return new JobResult(final, note);
        }
        finally
        {
            _journal?.Remove(temp);
            // Discard reports failure as a returned exception rather than throwing. A cleanup
            // problem is therefore only traced and never replaces the job's result or its
            // exception.
            var cleanup = OutputPlanner.Discard(temp);
            if (cleanup is not null)
            {
                Trace.TraceWarning($"Could not delete temp file {temp}: {cleanup.Message}");
            }
        }
    }

    private static async Task<(string Extension, string Suffix, string? Note)> RunImageAsync(
        string source, Operation op, string temp, IProgress<double?> progress, CancellationToken ct)
    {
        progress.Report(null); // Indeterminate: decode/encode has no usable fraction.
        // Task.Run moves the synchronous Skia decode and encode off the calling thread.
        var output = await Task.Run(() => ImageProcessor.Process(source, op, ct), ct).ConfigureAwait(false);
        using (output.Data)
        {
            // CreateNew fails if the temp file already exists, so an existing file is never
            // overwritten.
            await using var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            OutputPlanner.MarkHidden(temp);
            // A span cannot live across an await, so the SKData bytes are copied into an array for
            // WriteAsync.
            await file.WriteAsync(output.Data.AsSpan().ToArray(), ct).ConfigureAwait(false);
        }

        return (output.Format.Extension, output.Suffix, output.Note);
    }

    private async Task<(string Extension, string Suffix, string? Note)> RunFfmpegAsync(
        string source, Operation op, string temp, IProgress<double?> progress, CancellationToken ct)
    {
        var runner = _ffmpeg() ?? throw new UserFacingException(
            "Video and audio need FFmpeg, which isn't on this PC yet. Get it in one click from Settings › Media engine.");

        var probe = await runner.ProbeAsync(source, ct).ConfigureAwait(false);
        var encoders = await runner.GetEncodersAsync().ConfigureAwait(false);
        // The && short-circuits, so NVENC is only queried when an advanced video compress asks for
        // the GPU.
        var hasNvenc = op is VideoCompressAdvanced { Options.UseGpu: true }
            && await runner.HasNvencAsync().ConfigureAwait(false);
        var plan = FfmpegPlanner.Plan(op, probe, MediaFormats.FromPath(source), encoders,
            new FileInfo(source).Length, hasNvenc);

        // The probed duration is passed along to the encode together with the progress sink.
        await runner.EncodeAsync(source, temp, plan, probe.Duration, progress, ct).ConfigureAwait(false);
        OutputPlanner.MarkHidden(temp);
        return (plan.Extension, plan.Suffix, plan.Note);
    }

    private static void RejectIfNotSmaller(Operation op, string source, string temp)
    {
        // Never increase size. The compress operations are refused when they
        // do not produce a smaller file.
        var mustShrink = op
            is ImageCompress
            or VideoCompress
            or AudioCompress
            || (op is VideoCompressAdvanced { Options.Method: SizeMethod.Quality });
        if (!mustShrink)
        {
            return;
        }

        var sourceSize = new FileInfo(source).Length;
        var resultSize = new FileInfo(temp).Length;
        // An equal size also counts as no gain; 1,000,000 bytes in and 1,000,000 out is refused.
        if (resultSize >= sourceSize)
        {
            throw new NoGainException("Already well compressed: the result was not smaller, so no file was saved.");
        }
    }
}
