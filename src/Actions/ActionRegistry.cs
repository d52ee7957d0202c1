/*
 * Builds a drill-down menu of batch media actions for a file selection and turns a chosen leaf
 * into one job per file. Each provider's Create makes leaves through Leaf, which runs the leaf's
 * per-item build function over the selection to count the items it applies to. Group then drops
 * children with nothing to do, unless they open a dialog, and counts each item once. BuildMenu
 * calls every provider and keeps nodes that apply to at least one item. Expand runs the chosen
 * leaf's build function again, so build functions are invoked repeatedly per item and should only
 * create the operation.
 */
using Brarovia.Core.Files;
using Brarovia.Core.Operations;
using Brarovia.Core.Settings;

namespace Brarovia.Core.Actions;

/// <summary>Which built-in dialog a node opens instead of producing jobs.</summary>
public enum ActionCommand
{
    None,
    /// <summary>
    /// Opened by DetailsAction's single node, which has no Build function.
    /// </summary>
    ShowDetails,
    /// <summary>
    /// Set on ResizeAction's custom node, which stays in its group despite having no Build
    /// function.
    /// </summary>
    CustomResize
}

/// <summary>
/// One selection-aware action source. The menu shows availability per leaf (total
/// and how many apply), the leaf carries a job-per-file recipe, and Expand turns
/// any leaf plus a selection into one operation per item.
/// </summary>
public interface IActionProvider
{
    ActionNode Create(Selection selection);
}

/// <summary>
/// The drill-down action tree. Each level offers a handful of groups; leaves are
/// multi-file jobs.
/// </summary>
public sealed class ActionRegistry
{
    /// <summary>
    /// The providers' order here is the menu's display order.
    /// </summary>
    private readonly List<IActionProvider> _providers;
    public ActionRegistry(IEnumerable<IActionProvider> providers) => _providers = providers.ToList();

    /// <summary>
    /// The saved-preset delegate is handed to CompressAction, which invokes it on every Create, so
    /// each menu build sees the current list.
    /// </summary>
    public static ActionRegistry CreateDefault(Func<IReadOnlyList<SavedVideoPreset>>? savedVideoPresets = null) => new(
    [
        new ConvertAction(),
        new CompressAction(savedVideoPresets),
        new RotateAction(),
        new ExtractAudioAction(),
        new ResizeAction(),
        new DetailsAction()
    ]);

    /// <summary>Provider groups that can apply to the selection, ordered for display.</summary>
    public IReadOnlyList<ActionNode> BuildMenu(Selection selection)
    {
        // An empty selection yields no groups, and no provider is called.
        if (selection.IsEmpty) return [];
        // OfType drops null results, which occur when Group finds no usable child, and the Where
        // filter then drops nodes that apply to no item.
        return _providers.Select(p => p.Create(selection))
                         .OfType<ActionNode>()
                         .Where(n => n.Applicable > 0)
                         .ToList();
    }

    /// <summary>
    /// One operation per item the leaf applies to, paired with the item it came
    /// from. Items the action cannot handle are left out of the jobs and reported
    /// back as skipped.
    /// </summary>
    public static (IReadOnlyList<(SelectedItem Item, Operation Operation)> Jobs,
                   IReadOnlyList<SelectedItem> Skipped)
        Expand(ActionNode leaf, Selection selection)
    {
        // Group nodes and dialog nodes such as Details or Custom have no Build function, so
        // expanding them is an error rather than an empty job list.
        if (leaf.Build is null) throw new InvalidOperationException($"Action '{leaf.Id}' does not produce jobs.");

        var jobs = new List<(SelectedItem Item, Operation Operation)>();
        var skipped = new List<SelectedItem>();
        foreach (var item in selection.Items)
        {
            // The build function runs again here, and jobs and skipped items keep the selection's
            // order.
            var operation = leaf.Build(item);
            if (operation is not null) jobs.Add((item, operation));
            else skipped.Add(item);
        }

        return (jobs, skipped);
    }

    /// <summary>
    /// Applicable counts the items whose build returns an operation, while Total counts all items.
    /// With three images, one already WebP, plus one video, the WebP leaf gets Applicable 2 and
    /// Total 4.
    /// </summary>
    internal static ActionNode Leaf(
        Selection selection,
        string id,
        string label,
        Func<SelectedItem, Operation?> build,
        string? description = null,
        string? technical = null,
        bool isDefault = false,
        string icon = "")
        => new()
        {
            Id = id,
            Label = label,
            Icon = icon,
            Description = description,
            Technical = technical,
            Build = build,
            IsDefault = isDefault,
            Applicable = selection.Items.Count(i => build(i) is not null),
            Total = selection.Items.Count
        };

    internal static ActionNode? Group(
        Selection selection,
        string id,
        string label,
        string icon,
        IEnumerable<ActionNode> children,
        string? description = null)
    {
        // Children with Applicable 0 are dropped unless they carry a Command, so a dialog entry
        // survives even when no build can use it.
        var kids = children.Where(c => c.Applicable > 0 || c.Command != ActionCommand.None).ToList();
        // A null group is filtered out by BuildMenu's OfType.
        if (kids.Count == 0) return null;

        // An item counts toward a group once any leaf under it can take it.
        int applicable = selection.Items.Count(i => kids.Any(k => k.Build?.Invoke(i) is not null));
        return new ActionNode
        {
            Id = id,
            Label = label,
            Icon = icon,
            Description = description,
            Children = kids,
            Applicable = applicable,
            Total = selection.Items.Count
        };
    }
}

/// <summary>
/// Offers every target format in one group, and each leaf skips items already in its target format.
/// With only PNGs selected, the PNG leaf applies to nothing and Group drops it, along with all
/// video and audio leaves.
/// </summary>
public sealed class ConvertAction : IActionProvider
{
    private static readonly MediaFormat[] ImageTargets =
        [MediaFormats.WebP, MediaFormats.Jpeg, MediaFormats.Png, MediaFormats.Bmp];
    private static readonly MediaFormat[] AudioTargets =
        [MediaFormats.Mp3, MediaFormats.M4a, MediaFormats.Wav, MediaFormats.Flac];

    public ActionNode Create(Selection s)
    {
        var children = new List<ActionNode>();

        // Each foreach iteration has its own target variable, so every lambda builds for its own
        // format.
        foreach (var target in ImageTargets)
            children.Add(ActionRegistry.Leaf(s, $"convert.image.{target.Id}", target.DisplayName,
                i => i.Kind == FileKind.Image && i.Format != target ? new ImageConvert(target) : null,
                ImageTargetNote(target)));

        // Video already in MP4 format is left out of this leaf, just as WebM video is left out of
        // the next.
        children.Add(ActionRegistry.Leaf(s, "convert.video.mp4", "MP4",
            i => i.Kind == FileKind.Video && i.Format != MediaFormats.Mp4
                ? new VideoConvert(VideoTarget.Mp4H264) : null,
            description: "Plays almost everywhere",
            technical: "H.264 + AAC; streams copied when already compatible"));

        children.Add(ActionRegistry.Leaf(s, "convert.video.webm", "WebM",
            i => i.Kind == FileKind.Video && i.Format != MediaFormats.WebM
                ? new VideoConvert(VideoTarget.WebmVp9) : null,
            description: "Open format for the web",
            technical: "VP9 + Opus"));

        foreach (var target in AudioTargets)
            children.Add(ActionRegistry.Leaf(s, $"convert.audio.{target.Id}", target.DisplayName,
                i => i.Kind == FileKind.Audio && i.Format != target ? new AudioConvert(target) : null,
                target.Lossless ? "Lossless, larger file" : "Lossy, small file"));

        return ActionRegistry.Group(s, "convert", "Convert", "convert",
            children, description: null);
    }

    /// <summary>
    /// Notes are keyed by format Id, and an unlisted Id gets an empty string.
    /// </summary>
    private static string ImageTargetNote(MediaFormat target) => target.Id switch
    {
        "webp" => "Small files, keeps transparency",
        "jpeg" => "Photos; no transparency",
        "png" => "Lossless, keeps transparency",
        "bmp" => "Uncompressed, large",
        _ => ""
    };
}

public sealed class CompressAction : IActionProvider
{
    /// <summary>Command ids for saved-preset leaves use this prefix + preset name.</summary>
    public const string SavedPresetPrefix = "compress.saved.";

    /// <summary>
    /// When this is null, no saved-preset leaves are added.
    /// </summary>
    private readonly Func<IReadOnlyList<SavedVideoPreset>>? _savedVideoPresets;

    public CompressAction(Func<IReadOnlyList<SavedVideoPreset>>? savedVideoPresets = null)
        => _savedVideoPresets = savedVideoPresets;

    public ActionNode Create(Selection s)
    {
        // A PNG-only selection gets PNG-specific choices: lossless recompress by
        // default, or a WebP copy.
        if (s.Items.Count > 0 && s.Items.All(i => i.Format == MediaFormats.Png))
        {
            // The Count check is needed because All is true for an empty list. Both build
            // functions ignore the item, since every item is known to be PNG, so each leaf's
            // Applicable equals Total.
            return ActionRegistry.Group(s, "compress", "Compress", "compress",
            [
                ActionRegistry.Leaf(
                    s,
                    "compress.png.lossless",
                    "Lossless",
                    i => new ImageCompress(QualityPreset.Higher),
                    description: "Same pixels, re-saved at maximum compression",
                    technical: "PNG · no quality loss",
                    isDefault: true),
                ActionRegistry.Leaf(
                    s,
                    "compress.png.webp",
                    "Much smaller as WebP",
                    i => new ImageConvert(MediaFormats.WebP),
                    description: "Keeps transparency; saves a .webp copy",
                    technical: "WebP quality 88")
            ]);
        }

        // The Balanced level is marked as the default.
        var children = new List<ActionNode>
        {
            Level(s, QualityPreset.Smaller, "Smaller file", "Smallest size, some visible loss", TechnicalNote(s, QualityPreset.Smaller)),
            Level(s, QualityPreset.Balanced, "Balanced", "Good quality, smaller file", TechnicalNote(s, QualityPreset.Balanced), true),
            Level(s, QualityPreset.Higher, "Higher quality", "Close to the original", TechnicalNote(s, QualityPreset.Higher))
        };

        // A preset named "Small" gets the id "compress.saved.Small" and applies only to video
        // items.
        foreach (var saved in _savedVideoPresets?.Invoke() ?? [])
        {
            children.Add(ActionRegistry.Leaf(s, SavedPresetPrefix + saved.Name, saved.Name,
                i => i.Kind == FileKind.Video ? new VideoCompressAdvanced(saved.Options) : null,
                "Saved preset", saved.Options.Describe()));
        }

        return ActionRegistry.Group(s, "compress", "Compress", "compress", children);
    }

    /// <summary>
    /// BMP images and any kind other than image, video or audio get null, so Expand reports them as
    /// skipped.
    /// </summary>
    private static Operation? Build(SelectedItem item, QualityPreset preset) => item.Kind switch
    {
        FileKind.Image when item.Format != MediaFormats.Bmp => new ImageCompress(preset),
        FileKind.Video => new VideoCompress(preset, null),
        FileKind.Audio => new AudioCompress(preset),
        _ => null
    };

    /// <summary>
    /// The note depends on the selection's CommonKind, and any other value gives no note. Higher
    /// falls to each inner default arm.
    /// </summary>
    private static string? TechnicalNote(Selection s, QualityPreset preset) => s.CommonKind switch
    {
        FileKind.Video => preset switch
        {
            QualityPreset.Smaller => "H.264 · CRF 28 · AAC 96k",
            QualityPreset.Balanced => "H.264 · CRF 23 · AAC 128k",
            _ => "H.264 · CRF 19 · AAC 192k"
        },
        FileKind.Image => preset switch
        {
            QualityPreset.Smaller => "Quality 65",
            QualityPreset.Balanced => "Quality 80",
            _ => "Quality 90"
        },
        FileKind.Audio => preset switch
        {
            QualityPreset.Smaller => "96 kbps",
            QualityPreset.Balanced => "160 kbps",
            _ => "256 kbps"
        },
        _ => null
    };

    private static ActionNode Level(
        Selection s,
        QualityPreset preset,
        string label,
        string description,
        string? technical,
        bool isDefault = false)
        => ActionRegistry.Leaf(s, $"compress.{preset.ToString().ToLowerInvariant()}", label,
            i => Build(i, preset), description, technical, isDefault);
}

/// <summary>
/// Image and video presets share one group, and each leaf applies to only one kind. A mixed
/// selection therefore keeps both 50% and 1080p as defaults.
/// </summary>
public sealed class ResizeAction : IActionProvider
{
    public ActionNode Create(Selection s)
    {
        var children = new List<ActionNode>
        {
            Preset(s, "50", "50%", ResizeSpec.ByPercent(50), isDefault: true),
            Preset(s, "25", "25%", ResizeSpec.ByPercent(25)),
            Preset(s, "1920", "Max 1920 px", ResizeSpec.FitWithin(1920, 1920)),
            Preset(s, "1280", "Max 1280 px", ResizeSpec.FitWithin(1280, 1280)),
            VideoPreset(s, 1080, isDefault: true),
            VideoPreset(s, 720),
            VideoPreset(s, 480)
        };

        // The custom node is added only when an image is selected. It survives Group through its
        // Command, but it does not count toward the group's Applicable because it has no Build.
        if (s.Items.Any(i => i.Kind == FileKind.Image))
        {
            children.Add(new ActionNode
            {
                Id = "resize.custom",
                Label = "Custom…",
                Description = "Width, height or percentage",
                Command = ActionCommand.CustomResize,
                Applicable = s.Items.Count(i => i.Kind == FileKind.Image),
                Total = s.Items.Count
            });
        }

        return ActionRegistry.Group(s, "resize", "Resize", "resize", children);
    }

    private static ActionNode Preset(Selection s, string id, string label, ResizeSpec spec, bool isDefault = false)
        => ActionRegistry.Leaf(s, $"resize.image.{id}", label,
            i => i.Kind == FileKind.Image ? new ImageResize(spec) : null,
            description: spec.ShrinkOnly ? "Never enlarges" : null, isDefault: isDefault);

    private static ActionNode VideoPreset(Selection s, int height, bool isDefault = false)
        => ActionRegistry.Leaf(s, $"resize.video.{height}", $"{height}p",
            i => i.Kind == FileKind.Video ? new VideoResize(height) : null,
            description: "Keeps the aspect ratio, never enlarges", isDefault: isDefault);
}

public sealed class RotateAction : IActionProvider
{
    public ActionNode Create(Selection s)
    {
        return ActionRegistry.Group(s, "rotate", "Rotate", "rotate",
        [
            Leaf(s, 90, "90° right", isDefault: true),
            Leaf(s, 270, "90° left"),
            Leaf(s, 180, "180°")
        ]);
    }

    private static ActionNode Leaf(Selection s, int degrees, string label, bool isDefault = false)
        => ActionRegistry.Leaf(s, $"rotate.{degrees}", label,
            i => i.Kind == FileKind.Image ? new ImageRotate(degrees) : null,
            isDefault: isDefault);
}

public sealed class ExtractAudioAction : IActionProvider
{
    public ActionNode Create(Selection s)
    {
        return ActionRegistry.Group(s, "extract", "Extract audio", "audio",
        [
            Leaf(s, AudioTarget.Mp3, "MP3", "Plays everywhere",
                "Re-encoded · 192 kbps", isDefault: true),
            Leaf(s, AudioTarget.Original, "Original", "Exact copy of the audio track",
                "Stream copy, no quality loss"),
            Leaf(s, AudioTarget.Wav, "WAV", "Uncompressed for editing", "PCM 16-bit")
        ]);
    }

    private static ActionNode Leaf(Selection s, AudioTarget target, string label, string description,
        string? technical, bool isDefault = false)
        => ActionRegistry.Leaf(s, $"extract.{target.ToString().ToLowerInvariant()}", label,
            i => i.Kind == FileKind.Video ? new ExtractAudio(target) : null,
            description, technical, isDefault);
}

/// <summary>A single entry that opens the details view for the selection.</summary>
public sealed class DetailsAction : IActionProvider
{
    /// <summary>
    /// This node bypasses Group, so BuildMenu keeps it only when at least one entry in Files has a
    /// non-null Format. Applicable is counted over Files, while Total is counted over Items.
    /// </summary>
    public ActionNode Create(Selection s) => new()
    {
        Id = "details",
        Label = "Details",
        Icon = "info",
        Description = "Size, dimensions, codecs",
        Command = ActionCommand.ShowDetails,
        Applicable = s.Files.Count(f => f.Format is not null),
        Total = s.Items.Count
    };
}
