namespace Brarovia.Core.Output;

/// <summary>
/// Names and places results. A job writes a hidden temp file in the destination folder and
/// commits it by a rename on the same volume, so a half-written result never shows under its
/// real name and no existing file is ever overwritten.
/// </summary>
public static class OutputPlanner
{
    /// <summary>The configured folder, created when missing, else the source's own folder.</summary>
    public static string DestinationFolder(string source, OutputOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Folder))
            return Path.GetDirectoryName(Path.GetFullPath(source))!;
        return Directory.CreateDirectory(options.Folder).FullName;
    }

    /// <summary>
    /// A new temp path in <paramref name="folder"/>; the file is not created. The leading dot hides
    /// it on Linux and macOS; <see cref="MarkHidden"/> hides it on Windows.
    /// </summary>
    public static string CreateTempPath(string folder) =>
        Path.Combine(folder, $".brarovia-{Guid.NewGuid():N}.tmp");

    public static void MarkHidden(string path) =>
        File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);

    /// <summary>
    /// The result's file name: the source's name through <paramref name="pattern"/> with the suffix,
    /// or the plain name when there is no suffix, then the new extension (no dot).
    /// </summary>
    public static string PreferredName(string source, string? suffix, string extension, string pattern)
    {
        var name = Path.GetFileNameWithoutExtension(source);
        var stem = string.IsNullOrEmpty(suffix) ? name : pattern.Replace("{name}", name).Replace("{suffix}", suffix);
        return $"{stem}.{extension}";
    }

    /// <summary>
    /// Moves the temp file to <paramref name="name"/> in <paramref name="folder"/>. A name that is
    /// taken, the source's included, gets " (2)", " (3)" … instead. Returns the final path.
    /// </summary>
    public static string Commit(string temp, string folder, string name, string source)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (int n = 1; ; n++)
        {
            var candidate = Path.Combine(folder, n == 1 ? name : $"{stem} ({n}){extension}");
            // The source's own name stays off limits even if the source went away during the job.
            if (Path.Exists(candidate) || Path.GetFullPath(candidate) == Path.GetFullPath(source)) continue;
            try
            {
                File.Move(temp, candidate, overwrite: false);
            }
            catch (IOException) when (Path.Exists(candidate))
            {
                // Another job took the name between the check and the move.
                continue;
            }
            File.SetAttributes(candidate, File.GetAttributes(candidate) & ~FileAttributes.Hidden);
            return candidate;
        }
    }

    /// <summary>Deletes the temp file if it is there. Returns what stopped the delete, or null.</summary>
    public static Exception? Discard(string temp)
    {
        try
        {
            File.Delete(temp);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return e;
        }
    }
}
