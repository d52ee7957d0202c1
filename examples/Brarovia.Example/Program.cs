// The library's example: shows the action menu for some files, their details, or runs an action over them.
// dotnet run --project examples/Brarovia.Example -- [--ffmpeg FOLDER] menu|details|ACTION-ID FILE…
// dotnet run --project examples/Brarovia.Example -- [--ffmpeg FOLDER] resize.custom WIDTHxHEIGHT|PERCENT% FILE…
using System.Globalization;
using Brarovia.Core.Actions;
using Brarovia.Core.Files;
using Brarovia.Core.Jobs;
using Brarovia.Core.Media;
using Brarovia.Core.Media.Ffmpeg;
using Brarovia.Core.Operations;
using Brarovia.Core.Output;

string? ffmpegFolder = null;
// The --ffmpeg option is recognised only as the first two arguments; dropping them keeps the
// action at args[0] for everything below.
if (args.Length >= 2 && args[0] == "--ffmpeg")
{
    ffmpegFolder = args[1];
    args = args[2..];
}
// Custom… asks the launcher's size dialog for the size; here SIZE, before the files, answers it.
var customResize = args.Length > 0 && args[0] == "resize.custom";
// A size is parsed only when at least one file follows it, so "resize.custom 50%" with no file
// still falls through to the usage text.
var customSize = customResize && args.Length >= 3 ? ParseSize(args[1]) : null;
if (args.Length < 2 || customResize && customSize is null)
{
    Console.Error.WriteLine("usage: [--ffmpeg FOLDER] menu|details|ACTION-ID FILE…");
    Console.Error.WriteLine("       [--ffmpeg FOLDER] resize.custom WIDTHxHEIGHT|PERCENT% FILE…");
    return 2;
}

// For resize.custom the size sits at args[1], so the files start at index 2.
var selection = new Selection([.. args[(customResize ? 2 : 1)..].Select(SelectedItem.FromPath)]);
// When FFmpeg is not found the runner stays null; image work still runs, and details and media
// jobs report the missing FFmpeg themselves.
var ffmpeg = FfmpegLocator.Find(ffmpegFolder) is { } paths ? new FfmpegRunner(paths) : null;
var menu = ActionRegistry.CreateDefault().BuildMenu(selection);

switch (args[0])
{
    case "menu":
        PrintTree(menu, "");
        return 0;

    case "details":
        var failed = false;
        foreach (var item in selection.Files)
        {
            Console.WriteLine(item.Path);
            try
            {
                foreach (var (label, value) in await FileDetails.ReadAsync(item, ffmpeg, CancellationToken.None).ConfigureAwait(false))
                    Console.WriteLine($"  {label}: {value}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"  {ErrorMessages.Describe(e).Message}");
                failed = true;
            }
        }
        // Every file is still listed after a failure; the exit code only records that one failed.
        return failed ? 1 : 0;
}

// Ids are looked up at every depth, so a leaf such as "rotate.90" can be named directly.
var node = Flatten(menu).FirstOrDefault(n => n.Id == args[0]);
if (node is null)
{
    Console.Error.WriteLine($"No action '{args[0]}' for these files; 'menu' lists them.");
    return 2;
}

// The command node carries no Build; the dialog's answer gives it one for the images.
if (node.Command == ActionCommand.CustomResize)
    node = node with { Build = i => i.Kind == FileKind.Image ? new ImageResize(customSize!) : null };
var (jobs, skipped) = ActionRegistry.Expand(node, selection);
// The journal sits beside FFmpeg's install folder, in the app's local data folder.
var journal = new TempJournal(Path.Combine(Path.GetDirectoryName(FfmpegInstaller.DefaultFolder)!, "temp-files.txt"));
var queue = new JobQueue(new MediaExecutor(() => new OutputOptions(), () => ffmpeg, journal));
queue.Add(jobs);
await queue.RunQueuedAsync().ConfigureAwait(false);

foreach (var job in queue.Jobs)
{
    Console.WriteLine($"{job.State}: {job.SourcePath}");
    if (job.OutputPath is not null) Console.WriteLine($"  -> {job.OutputPath} ({job.OutputBytes} bytes)");
    if (job.Note is not null) Console.WriteLine($"  {job.Note}");
    if (job.Error is not null)
        Console.WriteLine(string.IsNullOrEmpty(job.ErrorDetail) ? $"  {job.Error}" : $"  {job.Error} ({job.ErrorDetail})");
}
foreach (var item in skipped)
    Console.WriteLine($"Not applicable: {item.Path}");
// Only failed jobs make the exit code 1; skipped and canceled ones do not.
return queue.Jobs.Any(j => j.State == JobState.Failed) ? 1 : 0;

static ResizeSpec? ParseSize(string size)
{
    // "50%" becomes ByPercent(50) and "1280x720" an exact 1280×720; anything else, such as "50x",
    // gives null and the usage text.
    if (size.EndsWith('%'))
        return double.TryParse(size[..^1], CultureInfo.InvariantCulture, out var percent) ? ResizeSpec.ByPercent(percent) : null;
    var parts = size.Split('x');
    return parts.Length == 2 && int.TryParse(parts[0], out var width) && int.TryParse(parts[1], out var height)
        ? new ResizeSpec(ResizeMode.Exact, Width: width, Height: height)
        : null;
}

static void PrintTree(IEnumerable<ActionNode> nodes, string indent)
{
    foreach (var n in nodes)
    {
        Console.WriteLine($"{indent}{n.Id}  {n.Label}  ({n.Applicable} of {n.Total}){(n.IsDefault ? " default" : "")}");
        if (n.Description is not null) Console.WriteLine($"{indent}    {n.Description}");
        if (n.Technical is not null) Console.WriteLine($"{indent}    {n.Technical}");
        PrintTree(n.Children, indent + "  ");
    }
}

// Depth first, each node before its children.
static IEnumerable<ActionNode> Flatten(IEnumerable<ActionNode> nodes) =>
    nodes.SelectMany(n => Flatten(n.Children).Prepend(n));
