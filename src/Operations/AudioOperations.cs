using Brarovia.Core.Files;

namespace Brarovia.Core.Operations;

/// <summary>Extract a video's audio track (as-is, or re-encoded).</summary>
public sealed record ExtractAudio(AudioTarget Target) : Operation
{
    public override WorkLane Lane => WorkLane.Ffmpeg;

    public override string Verb => "Extracting audio from";

    /// <summary>
    /// Re-encoded targets show the enum name in capitals, so the enum names double as display text.
    /// </summary>
    public override string Summary =>
        Target == AudioTarget.Original ? "Audio extracted (no re-encode)" : "Audio extracted to " + Target.ToString().ToUpperInvariant();
}

/// <summary>A sound converted to another audio <see cref="MediaFormat"/>.</summary>
public sealed record AudioConvert(MediaFormat Target) : Operation
{
    public override WorkLane Lane => WorkLane.Ffmpeg;

    public override string Verb => "Converting";

    public override string Summary => "Converted to " + Target.DisplayName;
}

/// <summary>A sound compressed at a <see cref="QualityPreset"/>.</summary>
public sealed record AudioCompress(QualityPreset Preset) : Operation
{
    /// <summary>
    /// Like AudioConvert and ExtractAudio, this uses the FFmpeg lane, not a separate audio lane.
    /// </summary>
    public override WorkLane Lane => WorkLane.Ffmpeg;

    public override string Verb => "Compressing";

    public override string Summary => "Compressed";
}
