namespace Brarovia.Core.Media.Ffmpeg;

/// <summary>
/// Named encoders reported by the local FFmpeg build. This only reports what is available,
/// with exact names preserved.
/// </summary>
public sealed record FfmpegEncoders(IReadOnlySet<string> Names)
{
    public bool Has(string name) => Names.Contains(name);

    public static FfmpegEncoders Parse(string encodersOutput)
    {
        // Ordinal, so Has matches names exactly.
        var names = new HashSet<string>(StringComparer.Ordinal);
        string[] lines = encodersOutput.Split('\n');
        // Encoder lines follow the "------" separator that closes the legend.
        int start = Array.FindIndex(lines, l => l.TrimStart().StartsWith("---", StringComparison.Ordinal)) + 1;
        foreach (string line in lines.Skip(start))
        {
            // Real lines look like " V..... libx264          libx264 H.264 ..."; flags are a six column block.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines, legend lines and other text lack a six-character flag block.
            if (parts.Length < 2 || parts[0].Length != 6) continue;
            char type = parts[0][0];
            // Only video, audio and subtitle encoders are recorded.
            if (type != 'V' && type != 'A' && type != 'S') continue;
            names.Add(parts[1]);
        }
        return new FfmpegEncoders(names);
    }
}
