namespace Brarovia.Core.Files;

public enum FileKind
{
    /// <summary>
    /// Other is the default value of the enum.
    /// </summary>
    Other,
    Folder,
    Image,
    Video,
    Audio
}

/// <summary>Where a selection came from.</summary>
public enum SelectionSource
{
    ExplorerWindow,
    Desktop,
    CommandLine
}
