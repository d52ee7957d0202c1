using System.Globalization;
using System.Text.Json;

namespace Brarovia.Core.Media.Ffmpeg;

/// <summary>One stream from ffprobe's JSON output. Only the fields we present or base decisions on are modeled.</summary>
/// <param name="Type">video, audio, subtitle, attachment or data — the ffprobe <c>codec_type</c> values.</param>
/// <param name="Codec">Short codec name ("h264", "aac"), or null when ffprobe omits it.</param>
/// <param name="Width">Video width in pixels, or null when ffprobe omits it.</param>
/// <param name="Height">Video height in pixels, or null when ffprobe omits it.</param>
/// <param name="BitRate">Stream bitrate in bits per second, or null.</param>
/// <param name="SampleRate">Audio sample rate in Hz, or null.</param>
/// <param name="Channels">Audio channel count, or null.</param>
/// <param name="FrameRate">Average frame rate in frames per second, preferring avg_frame_rate over r_frame_rate. Null when neither gives a positive, parseable rate.</param>
public sealed record StreamInfo(
    string Type,
    string? Codec,
    int? Width,
    int? Height,
    long? BitRate,
    int? SampleRate,
    int? Channels,
    double? FrameRate);

public sealed record ProbeInfo(
    string? FormatName,
    TimeSpan? Duration,
    long? BitRate,
    IReadOnlyList<StreamInfo> Streams)
{
    /// <summary>
    /// Requires a positive width so streams without dimensions are not chosen as the video stream.
    /// </summary>
    public StreamInfo? Video => Streams.FirstOrDefault(s => s.Type == "video" && s.Width is > 0);
    public StreamInfo? Audio => Streams.FirstOrDefault(s => s.Type == "audio");

    // Strict decode is intentional: a corrupt probe must throw.
    public static ProbeInfo Parse(string json)
    {
        // JsonDocument is disposed at the end of Parse, so every value is copied into the records
        // before returning.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        string? format = null;
        TimeSpan? duration = null;
        long? bitRate = null;
        if (root.TryGetProperty("format", out var fmt))
        {
            format = Str(fmt, "format_name");
            // A duration of zero or below is treated as unknown rather than as an empty file.
            if (Dbl(fmt, "duration") is { } seconds && seconds > 0)
                duration = TimeSpan.FromSeconds(seconds);
            bitRate = Long(fmt, "bit_rate");
        }

        var streams = new List<StreamInfo>();
        if (root.TryGetProperty("streams", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in arr.EnumerateArray())
            {
                // Streams whose disposition says attached_pic (cover art) are reported as attachments.
                var attached = s.TryGetProperty("disposition", out var d)
                               && d.TryGetProperty("attached_pic", out var a)
                               && a.GetInt32() == 1;
                // Streams with no codec_type get "unknown" instead of null, because Type is
                // non-nullable.
                var type = attached ? "attachment" : Str(s, "codec_type") ?? "unknown";
                streams.Add(new StreamInfo(
                    type,
                    Str(s, "codec_name"),
                    Int(s, "width"),
                    Int(s, "height"),
                    Long(s, "bit_rate"),
                    Int(s, "sample_rate"),
                    Int(s, "channels"),
                    Rate(Str(s, "avg_frame_rate")) ?? Rate(Str(s, "r_frame_rate"))));
            }
        }

        return new ProbeInfo(format, duration, bitRate, streams);
    }

    static double? Rate(string? text)
    {
        var parts = text?.Split('/');
        // Only "num/den" with both parts positive counts. "0/0", which ffprobe emits for unknown
        // rates, gives null so the caller falls back to r_frame_rate. "30000/1001" gives about
        // 29.97.
        return parts is { Length: 2 }
               && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
               && num > 0 && den > 0 ? num / den : null;
    }

    static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// ffprobe writes most numbers as JSON strings, so a string value is tried first and a raw JSON
    /// number second. Anything else, or text that does not parse, gives null.
    /// </summary>
    static double? Dbl(JsonElement e, string name) =>
        double.TryParse(Str(e, name) ?? (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetRawText() : null),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Goes through double so values such as "128000.000" still parse. The fraction is truncated.
    /// </summary>
    static long? Long(JsonElement e, string name) => Dbl(e, name) is { } d ? (long)d : null;

    static int? Int(JsonElement e, string name) => Dbl(e, name) is { } d ? (int)d : null;
}
