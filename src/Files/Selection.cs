namespace Brarovia.Core.Files;

/// <summary>One selected file or folder.</summary>
/// <param name="Format">The known format, or null for folders and files the engine has no format for.</param>
public sealed record SelectedItem(string Path, FileKind Kind, MediaFormat? Format)
{
    // Video and audio files that no action writes still get their kind, so they can be converted.
    private static readonly string[] VideoExtensions = ["mkv", "mov", "avi", "m4v", "wmv"];
    private static readonly string[] AudioExtensions = ["ogg", "opus", "aac", "wma"];

    public static SelectedItem FromPath(string path)
    {
        if (Directory.Exists(path)) return new(path, FileKind.Folder, null);

        var format = MediaFormats.FromPath(path);
        var extension = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        var kind = format?.Kind
            ?? (VideoExtensions.Contains(extension) ? FileKind.Video
                : AudioExtensions.Contains(extension) ? FileKind.Audio
                : FileKind.Other);
        return new(path, kind, format);
    }
}

/// <summary>The files and folders an action is offered for.</summary>
public sealed record Selection(IReadOnlyList<SelectedItem> Items)
{
    public bool IsEmpty => Items.Count == 0;

    /// <summary>The kind every item shares, or null for a mixed or empty selection.</summary>
    public FileKind? CommonKind =>
        Items.Count > 0 && Items.All(i => i.Kind == Items[0].Kind) ? Items[0].Kind : null;

    public IEnumerable<SelectedItem> Files => Items.Where(i => i.Kind != FileKind.Folder);
}
