/*
 * Finds FFmpeg by checking candidate folders in priority order and taking the first one that holds
 * both ffmpeg.exe and ffprobe.exe. The order is: a configured folder, the app's ffmpeg subfolder,
 * the app folder, the Brarovia data folder, each PATH entry, and then WinGet package bin folders.
 * Candidates are produced lazily, so probing stops at the first match.
 */
namespace Brarovia.Core.Media.Ffmpeg;

public sealed record FfmpegPaths(string Ffmpeg, string Ffprobe);

/// <summary>
/// Resolves an FFmpeg installation without requiring it on PATH. Explicitly configured locations
/// outrank Brarovia's own data folder so an external installation stays without copying tools.
/// </summary>
public static class FfmpegLocator
{
    /// <summary>
    /// Returns null when no candidate has both tools.
    /// </summary>
    public static FfmpegPaths? Find(string? configuredFolder = null)
    {
        foreach (string folder in CandidateFolders(configuredFolder))
        {
            string ffmpeg = Path.Combine(folder, "ffmpeg.exe");
            string ffprobe = Path.Combine(folder, "ffprobe.exe");
            if (File.Exists(ffmpeg) && File.Exists(ffprobe)) return new FfmpegPaths(ffmpeg, ffprobe);
        }
        return null;
    }

    private static IEnumerable<string> CandidateFolders(string? configuredFolder)
    {
        // A null, empty or whitespace setting is skipped.
        if (!string.IsNullOrWhiteSpace(configuredFolder)) yield return configuredFolder;

        yield return Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        yield return AppContext.BaseDirectory;

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(local, "Brarovia", "ffmpeg");

        foreach (string entry in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // PATH entries can be quoted, so surrounding quotes are removed before probing.
            yield return entry.Trim('"');
        }

        // WinGet installs FFmpeg under a version-qualified subfolder with the real tools in bin/.
        string packages = Path.Combine(local, "Microsoft", "WinGet", "Packages");
        if (Directory.Exists(packages))
        {
            foreach (string package in SafeEnumerate(packages, "Gyan.FFmpeg*"))
            {
                // Roots are tried in descending string order, so ffmpeg-8.0 is probed before
                // ffmpeg-7.1.
                foreach (string root in SafeEnumerate(package, "ffmpeg-*").OrderDescending())
                    yield return Path.Combine(root, "bin");
            }
        }
    }

    /// <summary>
    /// An unreadable folder yields no matches instead of stopping the whole search.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(string folder, string pattern)
    {
        try { return Directory.GetDirectories(folder, pattern); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
