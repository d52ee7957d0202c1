/*
 * Runs image operations through the job queue on SkiaSharp-made test images. It checks each
 * written file's format, size and name, and the job's state and note. Most tests call
 * TestFiles.RunAsync with a menu leaf id; custom resizes and the retry test build their jobs
 * directly.
 */
using Brarovia.Core.Files;
using Brarovia.Core.Jobs;
using Brarovia.Core.Media;
using Brarovia.Core.Operations;
using Brarovia.Core.Output;
using SkiaSharp;
using static Brarovia.Core.Tests.TestFiles;

namespace Brarovia.Core.Tests;

public class ImageJobTests
{
    /// <summary>
    /// SKCodec reads only the header, so format and size come back without decoding the pixels.
    /// </summary>
    static (SKEncodedImageFormat Format, int Width, int Height) Read(string path)
    {
        using var codec = SKCodec.Create(path);
        return (codec.EncodedFormat, codec.Info.Width, codec.Info.Height);
    }

    [Fact]
    public async Task Convert_writes_the_new_format_beside_the_source()
    {
        var folder = NewFolder();
        // The left half of this 40×20 image is fully transparent.
        var png = Image(folder, "logo.png", 40, 20, transparent: true);

        var jpeg = await RunAsync("convert.image.jpeg", png);
        Succeeded(jpeg);
        // JPEG results take the .jpg extension.
        Assert.Equal(Path.Combine(folder, "logo.jpg"), jpeg.OutputPath);
        Assert.Contains("filled with white", jpeg.Note);
        // Pixel (2, 10) lies in the transparent left half; JPEG has no alpha, so that pixel must
        // come out near white.
        using (var pixels = SKBitmap.Decode(jpeg.OutputPath))
            Assert.True(pixels.GetPixel(2, 10).Red > 240 && pixels.GetPixel(2, 10).Blue > 240);

        var webp = await RunAsync("convert.image.webp", png);
        Assert.Equal((SKEncodedImageFormat.Webp, 40, 20), Read(webp.OutputPath!));
        var bmp = await RunAsync("convert.image.bmp", png);
        Assert.Equal(Path.Combine(folder, "logo.bmp"), bmp.OutputPath);
        Assert.Equal((SKEncodedImageFormat.Bmp, 40, 20), Read(bmp.OutputPath!));
    }

    [Fact]
    public async Task Compress_keeps_only_a_smaller_result()
    {
        var folder = NewFolder();
        var photo = Image(folder, "photo.jpg", 300, 200, SKEncodedImageFormat.Jpeg);

        // A noisy 300×200 JPEG at quality 100 leaves room to shrink.
        var smaller = await RunAsync("compress.smaller", photo);
        Succeeded(smaller);
        Assert.Equal(Path.Combine(folder, "photo-compressed.jpg"), smaller.OutputPath);
        Assert.True(smaller.OutputBytes < smaller.SourceBytes);

        var tight = NewFolder();
        // At quality 10 there is little left to gain, so the stronger compression is skipped.
        var small = Image(tight, "small.jpg", 300, 200, SKEncodedImageFormat.Jpeg, quality: 10);
        var skipped = await RunAsync("compress.higher", small);
        Assert.Equal(JobState.Skipped, skipped.State);
        Assert.StartsWith("Already well compressed", skipped.Note);
        // Names includes hidden files, so neither an output nor a temp file stays behind.
        Assert.Equal(["small.jpg"], Names(tight));
    }

    [Fact]
    public async Task Resize_scales_by_preset_or_custom_spec_and_skips_what_fits()
    {
        var folder = NewFolder();
        var large = Image(folder, "large.png", 2000, 1000);
        var small = Image(folder, "small.png", 400, 300);

        var half = await RunAsync("resize.image.50", small);
        // 50% of 400×300 is 200×150, and the suffix carries the new size.
        Assert.Equal(Path.Combine(folder, "small-200x150.png"), half.OutputPath);
        Assert.Equal((SKEncodedImageFormat.Png, 200, 150), Read(half.OutputPath!));
        // A 1920 limit on 2000×1000 scales by 0.96, giving 1920×960.
        Assert.Equal((SKEncodedImageFormat.Png, 1920, 960), Read((await RunAsync("resize.image.1920", large)).OutputPath!));
        // Both sides shrink from 400×300, so the exact size is allowed even though the aspect
        // ratio changes.
        var exact = await RunAsync(new ImageResize(new ResizeSpec(ResizeMode.Exact, Width: 300, Height: 100)), small);
        Assert.Equal((SKEncodedImageFormat.Png, 300, 100), Read(exact.OutputPath!));

        // 400×300 already fits within 1920, so the job is skipped.
        var within = await RunAsync("resize.image.1920", small);
        Assert.Equal(JobState.Skipped, within.State);
    }

    [Fact]
    public async Task Rotate_swaps_width_and_height_and_a_second_run_keeps_the_first()
    {
        var folder = NewFolder();
        var photo = Image(folder, "photo.png", 60, 20);

        var first = await RunAsync("rotate.90", photo);
        var second = await RunAsync("rotate.90", photo);

        Assert.Equal((SKEncodedImageFormat.Png, 20, 60), Read(first.OutputPath!));
        Assert.Equal(Path.Combine(folder, "photo-rotated.png"), first.OutputPath);
        // The first name is taken, so the second result gets the numbered form that
        // OutputPlanner.Commit produces, and the first file is kept.
        Assert.Equal(Path.Combine(folder, "photo-rotated (2).png"), second.OutputPath);
        Assert.True(File.Exists(first.OutputPath));
    }

    [Fact]
    public async Task A_failed_job_can_be_retried_and_a_queued_one_cancelled()
    {
        var folder = NewFolder();
        var photo = Image(folder, "photo.png", 30, 30);
        var other = Image(folder, "other.png", 30, 30);
        // The journal lives in its own folder so that Names(folder) below sees only the images.
        var journal = Path.Combine(NewFolder(), "journal.txt");
        var queue = Queue(journal: new TempJournal(journal));
        var jobs = queue.Add([(SelectedItem.FromPath(photo), new ImageRotate(180)), (SelectedItem.FromPath(other), new ImageRotate(180))]);
        var kept = File.ReadAllBytes(photo);
        // Deleted after the jobs are queued so the first run fails; the bytes are kept to restore
        // the file for the retry.
        File.Delete(photo);

        // A job that is still queued can be canceled before the run starts.
        Assert.True(queue.Cancel(jobs[1]));
        await queue.RunQueuedAsync();

        Assert.Equal((JobState.Failed, "The file was moved or deleted before it could be processed."), (jobs[0].State, jobs[0].Error));
        // Attempt 0 shows that the canceled job never started.
        Assert.Equal((JobState.Canceled, 0), (jobs[1].State, jobs[1].Attempt));
        File.WriteAllBytes(photo, kept);
        await queue.RetryAsync(jobs[0]);
        Succeeded(jobs[0]);
        // The retry counts as attempt 2 and clears the earlier error.
        Assert.Equal((2, null), (jobs[0].Attempt, jobs[0].Error));
        Assert.Equal(["other.png", "photo-rotated.png", "photo.png"], Names(folder));
        // ReadAllLines needs the journal file to exist, so temp paths were written to it and each
        // one was removed again.
        Assert.Empty(File.ReadAllLines(journal));
    }

    [Fact]
    public async Task Details_of_an_image()
    {
        var path = Image(NewFolder(), "photo.png", 400, 300);

        var rows = await FileDetails.ReadAsync(SelectedItem.FromPath(path), null, CancellationToken.None);

        Assert.Equal(["Type", "Size", "Modified", "Dimensions", "Megapixels"], rows.Select(r => r.Label));
        Assert.Equal(("PNG", "400 × 300"), (rows[0].Value, rows[3].Value));
        // 400×300 is 0.12 megapixels, shown as 0.1; formatting the expected value the same way
        // matches the current culture's decimal separator.
        Assert.Equal(0.1.ToString("0.0"), rows[4].Value);
    }
}
