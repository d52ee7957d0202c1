// The library's example: shows the action menu for some files, their details, or runs an action over them.
// dotnet run --project examples/Brarovia.Example -- [--ffmpeg FOLDER] menu|details|ACTION-ID FILE…
using Brarovia.Core.Actions;
using Brarovia.Core.Files;
using Brarovia.Core.Jobs;
using Brarovia.Core.Media;
using Brarovia.Core.Media.Ffmpeg;
using Brarovia.Core.Output;

string? ffmpegFolder = null;
if (args.Length >= 2 && args[0] == "--ffmpeg")
{
    ffmpegFolder = args[1];
    args = args[2..];
}
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: [--ffmpeg FOLDER] menu|details|ACTION-ID FILE…");
    return 2;
}

var selection = new Selection([.. args[1..].Select(SelectedItem.FromPath)]);
var ffmpeg = FfmpegLocator.Find(ffmpegFolder) is { } paths ? new FfmpegRunner(paths) : null;
var menu = ActionRegistry.CreateDefault().BuildMenu(selection);

switch (args[0])
{
    case "menu":
        PrintTree(menu, "");
        return 0;

    case "details":
        foreach (var item in selection.Files)
        {
            Console.WriteLine(item.Path);
            foreach (var (label, value) in await FileDetails.ReadAsync(item, ffmpeg, CancellationToken.None).ConfigureAwait(false))
                Console.WriteLine($"  {label}: {value}");
        }
        return 0;
}

var node = Flatten(menu).FirstOrDefault(n => n.Id == args[0]);
if (node is null)
{
    Console.Error.WriteLine($"No action '{args[0]}' for these files; 'menu' lists them.");
    return 2;
}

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
    if (job.Error is not null) Console.WriteLine($"  {job.Error} ({job.ErrorDetail})");
}
foreach (var item in skipped)
    Console.WriteLine($"Not applicable: {item.Path}");
return queue.Jobs.Any(j => j.State == JobState.Failed) ? 1 : 0;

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

static IEnumerable<ActionNode> Flatten(IEnumerable<ActionNode> nodes) =>
    nodes.SelectMany(n => Flatten(n.Children).Prepend(n));
