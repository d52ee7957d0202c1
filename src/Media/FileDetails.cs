/*
 * Builds label/value rows describing a file. Type, size and modified time come from the file
 * system. Images then add dimensions and megapixels. Video and audio add duration, stream and
 * bitrate details from an FFmpeg probe. FormatBytes turns byte counts into 1024-based units.
 */
using System.Globalization;
using Brarovia.Core.Media.Ffmpeg;
using Brarovia.Core.Media.Images;
using Brarovia.Core.Files;

namespace Brarovia.Core.Media;

public static class FileDetails
{
    /// <summary>Gathers display rows for a loaded file (type, size, dimensions / duration …).</summary>
    public static async Task<IReadOnlyList<(string Label, string Value)>> ReadAsync(SelectedItem item, FfmpegRunner? ffmpeg, CancellationToken ct)
    {
        List<(string, string)> rows = [];
        FileInfo info = new(item.Path);
        // With no known format, the extension is used, so ".png" becomes "PNG".
        rows.Add(("Type", item.Format?.DisplayName ?? info.Extension.TrimStart('.').ToUpperInvariant()));
        rows.Add(("Size", FormatBytes(info.Length)));
        rows.Add(("Modified", info.LastWriteTime.ToString("g", CultureInfo.CurrentCulture)));

        if (item.Kind is FileKind.Image)
        {
            (int w, int h) = await Task.Run(() => ImageProcessor.ReadSize(item.Path), ct).ConfigureAwait(false);
            rows.Add(("Dimensions", $"{w} × {h}"));
            // For example, 4000 × 3000 gives "12.0".
            rows.Add(("Megapixels", ((double)w * h / 1_000_000).ToString("0.0", CultureInfo.CurrentCulture)));
        }
        else if (item.Kind is FileKind.Video or FileKind.Audio)
        {
            if (ffmpeg is null)
            {
                rows.Add(("Media", "FFmpeg not found"));
                // Without FFmpeg, media files get only the basic rows plus this notice.
                return rows;
            }
            ProbeInfo probe = await ffmpeg.ProbeAsync(item.Path, ct).ConfigureAwait(false);
            if (probe.Duration is { } d)
                rows.Add(("Duration", d.TotalHours >= 1 ? d.ToString(@"h\:mm\:ss") : d.ToString(@"m\:ss")));
            if (probe.Video is { } v)
                rows.Add(("Video", $"{v.Codec?.ToUpperInvariant()} · {v.Width}×{v.Height}"));
            if (probe.Audio is { } a)
            {
                // Six channels gives "6 ch"; a missing count yields an empty part, which the join
                // below drops.
                string ch = a.Channels switch { 1 => "mono", 2 => "stereo", { } n => $"{n} ch", _ => "" };
                // A rate of 44100 gives "44.1 kHz", and 48000 gives "48 kHz".
                string rate = a.SampleRate is { } sr ? $"{sr / 1000.0:0.#} kHz" : "";
                rows.Add(("Audio", string.Join(" · ", new[] { a.Codec?.ToUpperInvariant(), rate, ch, a.BitRate is { } b ? $"{b / 1000} kbps" : null }.Where(s => !string.IsNullOrEmpty(s)))));
            }
            if (probe.BitRate is { } overall)
                rows.Add(("Bitrate", $"{overall / 1000:N0} kbps"));
        }
        return rows;
    }

    public static string FormatBytes(long bytes)
    {
        const long k = 1024, m = k * k, g = m * k;
        // Thresholds are binary, so 1536 gives "1.5 KB" and 1023 stays "1023 B".
        return bytes switch
        {
            >= g => $"{bytes / (double)g:0.##} GB",
            >= m => $"{bytes / (double)m:0.#} MB",
            >= k => $"{bytes / (double)k:0.#} KB",
            _ => $"{bytes} B",
        };
    }
}
