using System.Diagnostics;
using Brarovia.Core.Actions;
using Brarovia.Core.Files;
using Brarovia.Core.Jobs;
using Brarovia.Core.Media;
using Brarovia.Core.Media.Ffmpeg;
using Brarovia.Core.Operations;
using Brarovia.Core.Output;
using Brarovia.Core.Settings;
using SkiaSharp;

namespace Brarovia.Core.Tests;

/// <summary>Folders, media and job runs made for the tests, the way the program joins the parts.</summary>
static class TestFiles
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "brarovia-tests");

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The README's folder of ffmpeg.exe and ffprobe.exe links to Debian's tools.</summary>
    public static readonly Lazy<string> FfmpegFolder = new(() =>
    {
        var folder = NewFolder();
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
            File.CreateSymbolicLink(Path.Combine(folder, tool + ".exe"), "/usr/bin/" + tool);
        return folder;
    });

    public static FfmpegRunner Runner() => new(FfmpegLocator.Find(FfmpegFolder.Value)!);

    /// <summary>Makes a file with ffmpeg, e.g. from lavfi testsrc and sine.</summary>
    public static string MakeMedia(string folder, string name, string args)
    {
        var path = Path.Combine(folder, name);
        var start = new ProcessStartInfo("ffmpeg", [.. $"-v error -y {args}".Split(' '), path]) { RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    public const string Clip = "-f lavfi -i testsrc=s=640x360:d=1 -f lavfi -i sine=d=1 -shortest -pix_fmt yuv420p -c:v libx264 -crf 8 -c:a aac";

    /// <summary>A noisy image, so that encoders have something to compress; left half clear when transparent.</summary>
    public static string Image(string folder, string name, int width, int height, SKEncodedImageFormat format = SKEncodedImageFormat.Png,
        int quality = 100, bool transparent = false)
    {
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var pixels = bitmap.GetPixelSpan();
        new Random(1).NextBytes(pixels);
        for (int i = 0; i < pixels.Length; i += 4)
            pixels[i + 3] = (byte)(transparent && i / 4 % width < width / 2 ? 0 : 255);
        var path = Path.Combine(folder, name);
        using var data = bitmap.Encode(format, quality);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    public static JobQueue Queue(FfmpegRunner? ffmpeg = null, TempJournal? journal = null) =>
        new(new MediaExecutor(() => new OutputOptions(), () => ffmpeg, journal));

    /// <summary>Runs a menu leaf over the files as the example does: menu, Expand, queue.</summary>
    public static async Task<IReadOnlyList<Job>> RunAsync(string actionId, string[] files, FfmpegRunner? ffmpeg = null,
        IReadOnlyList<SavedVideoPreset>? presets = null)
    {
        var selection = new Selection([.. files.Select(SelectedItem.FromPath)]);
        var leaf = Find(ActionRegistry.CreateDefault(() => presets ?? []).BuildMenu(selection), actionId);
        var queue = Queue(ffmpeg);
        var jobs = queue.Add(ActionRegistry.Expand(leaf, selection).Jobs);
        await queue.RunQueuedAsync();
        return jobs;
    }

    public static async Task<Job> RunAsync(string actionId, string file, FfmpegRunner? ffmpeg = null) =>
        Assert.Single(await RunAsync(actionId, [file], ffmpeg));

    /// <summary>Runs an operation that no menu leaf makes, such as a custom resize.</summary>
    public static async Task<Job> RunAsync(Operation operation, string file, FfmpegRunner? ffmpeg = null)
    {
        var queue = Queue(ffmpeg);
        var job = Assert.Single(queue.Add([(SelectedItem.FromPath(file), operation)]));
        await queue.RunQueuedAsync();
        return job;
    }

    public static ActionNode Find(IEnumerable<ActionNode> nodes, string id) =>
        nodes.SelectMany(n => n.Children.Prepend(n)).Single(n => n.Id == id);

    public static void Succeeded(Job job)
    {
        Assert.True(job.State == JobState.Succeeded, $"{job.State}: {job.Error} {job.ErrorDetail} {job.Note}");
        Assert.True(File.Exists(job.OutputPath));
    }

    /// <summary>The files in a folder, hidden temp files included.</summary>
    public static string[] Names(string folder) => [.. Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal)!];
}
