/*
 * Fetches a pinned FFmpeg zip, checks it, and installs ffmpeg.exe, ffprobe.exe and the top-level
 * LICENSE into one target folder. InstallAsync streams the download to a uniquely named file
 * beside the target; DownloadVerifiedAsync counts bytes and hashes them as they arrive. The
 * checked zip is then unpacked flat into a unique staging folder, which replaces the target folder
 * once both executables are present. The finally block deletes the download and any leftover
 * staging folder whether the install succeeds, fails or is cancelled; cleanup failures are logged.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Brarovia.Core.Diagnostics;
using Brarovia.Core.Jobs;

namespace Brarovia.Core.Media.Ffmpeg;

/// <summary>
/// Installs the pinned FFmpeg package into Brarovia's user data folder. The artifact is verified by
/// byte length and SHA-256 before a single executable is entered, and extraction happens into a
/// sibling staging folder renamed only on success: concurrent callers converge on a validated folder,
/// and a cancelled or failed install leaves no sentinel that could be mistaken for readiness.
/// </summary>
public static class FfmpegInstaller
{
    /// <summary>
    /// Size and digest must match the file at the URL exactly, since DownloadVerifiedAsync rejects
    /// any other length or SHA-256.
    /// </summary>
    public static readonly FfmpegPackage Pinned = new(
        "9.0.2",
        "https://github.com/GyanD/codexffmpeg/releases/download/9.0.2/ffmpeg-9.0.2-essentials_build.zip",
        114_768_076,
        "60f467265b1e312373dbcd92200c2618a74850f98d3d078e94296bb3fa2047ba");

    /// <summary>
    /// This is the same LocalApplicationData\Brarovia\ffmpeg path that FfmpegLocator probes, so
    /// Find sees an install made here.
    /// </summary>
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brarovia", "ffmpeg");

    private static readonly string[] Keep = ["ffmpeg.exe", "ffprobe.exe", "LICENSE"];

    public static async Task<FfmpegPaths> InstallAsync(
        FfmpegPackage package, string folder, HttpClient http,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Download and staging sit in the target's parent folder so the final Directory.Move stays
        // on one volume. The ! assumes folder is not a drive root.
        string parent = Path.GetDirectoryName(Path.GetFullPath(folder))!;
        Directory.CreateDirectory(parent);
        // A fresh GUID per call keeps concurrent installs from sharing a download or staging folder.
        var download = Path.Combine(parent, $"ffmpeg-{package.Version}-{Guid.NewGuid():N}.download");
        var staging = Path.Combine(parent, $"ffmpeg-{Guid.NewGuid():N}.staging");

        try
        {
            await DownloadVerifiedAsync(package, download, http, progress, ct).ConfigureAwait(false);
            // Cancellation is checked again before extraction starts.
            ct.ThrowIfCancellationRequested();

            Directory.CreateDirectory(staging);
            using (var archive = ZipFile.OpenRead(download))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Any entry under a bin folder named ffmpeg.exe, ffprobe.exe or LICENSE, in
                    // any letter case, is taken. A LICENSE file with at most one slash is also
                    // taken, e.g. "ffmpeg-x/LICENSE".
                    bool wanted = entry.FullName.Contains("/bin/", StringComparison.Ordinal)
                        && Keep.Contains(entry.Name, StringComparer.OrdinalIgnoreCase);
                    bool license = entry.Name.Equals("LICENSE", StringComparison.OrdinalIgnoreCase)
                        && entry.FullName.Count(c => c == '/') <= 1;
                    if (!wanted && !license) continue;
                    // Only entry.Name is used, so folders are flattened; overwrite lets a later
                    // entry with the same name replace an earlier one.
                    entry.ExtractToFile(Path.Combine(staging, entry.Name), overwrite: true);
                }
            }

            var ffmpeg = Path.Combine(staging, "ffmpeg.exe");
            var ffprobe = Path.Combine(staging, "ffprobe.exe");
            if (!File.Exists(ffmpeg) || !File.Exists(ffprobe))
            {
                throw new UserFacingException("The FFmpeg download did not contain ffmpeg.exe and ffprobe.exe.");
            }

            // Directory.Move needs the destination to be absent. The catch swallows the
            // IOException only when ffmpeg.exe already exists there; otherwise it rethrows.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            try { Directory.Move(staging, folder); }
            // A concurrent install that moved first has already left a validated folder there.
            catch (IOException) when (File.Exists(Path.Combine(folder, "ffmpeg.exe"))) { }
            return new FfmpegPaths(Path.Combine(folder, "ffmpeg.exe"), Path.Combine(folder, "ffprobe.exe"));
        }
        finally
        {
            // This also runs after success; by then a moved staging folder no longer exists.
            TryDelete(download);
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log.Warn($"Could not remove {staging}: {e.Message}");
                }
            }
        }
    }

    private static async Task DownloadVerifiedAsync(
        FfmpegPackage package, string target, HttpClient http,
        IProgress<double>? progress, CancellationToken ct)
    {
        using HttpResponseMessage response = await http.GetAsync(
            package.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Any status outside 2xx becomes a user message that includes the numeric code.
        if (!response.IsSuccessStatusCode)
        {
            throw new UserFacingException(
                $"The FFmpeg download failed ({(int)response.StatusCode}). Check your connection and try again.");
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        byte[] buffer = new byte[64 * 1024];
        await using (Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, true))
        {
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                // The limit is checked on each chunk, so an oversized response stops as soon as it
                // passes package.Size. Progress is a fraction: 57,384,038 of 114,768,076 bytes
                // reports 0.5.
                if (received > package.Size)
                {
                    throw new UserFacingException("The FFmpeg download was larger than expected, so it was discarded.");
                }
                progress?.Report((double)received / package.Size);
            }
        }

        string digest = Convert.ToHexStringLower(hash.GetHashAndReset());
        // A short stream gets through the loop but fails here. The lowercase hex digest is
        // compared case-insensitively, so an uppercase pinned hash also matches.
        if (received != package.Size
            || !string.Equals(digest, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new UserFacingException(
                "The FFmpeg download didn't match its published checksum, so it was discarded. Try again.",
                $"expected {package.Size} bytes sha256 {package.Sha256}, got {received} bytes sha256 {digest}");
        }
    }

    /// <summary>
    /// A missing file is a no-op. Only IO and access errors are logged; any other exception
    /// propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not remove {path}: {e.Message}");
        }
    }
}
