namespace Brarovia.Core.Operations;

/// <summary>Re-encode a video to MP4 or WebM.</summary>
public sealed record VideoConvert(VideoTarget Target) : Operation
{
    public override WorkLane Lane => WorkLane.Ffmpeg;

    public override string Verb => "Converting";

    /// <summary>
    /// Any target other than MP4 is reported as WebM, so adding a new target needs another branch
    /// here.
    /// </summary>
    public override string Summary => Target == VideoTarget.Mp4H264 ? "Converted to MP4" : "Converted to WebM";
}

/// <summary>Compress a video at a <see cref="QualityPreset"/>, optionally capping the height.</summary>
public sealed record VideoCompress(QualityPreset Preset, int? MaxHeight = null) : Operation
{
    public override WorkLane Lane => WorkLane.Ffmpeg;

    public override string Verb => "Compressing";

    /// <summary>
    /// The summary says only "Compressed" and shows neither the preset nor the height cap.
    /// </summary>
    public override string Summary => "Compressed";
}

/// <summary>Resize a video to a maximum height.</summary>
public sealed record VideoResize(int MaxHeight) : Operation
{
    public override WorkLane Lane => WorkLane.Ffmpeg;

    public override string Verb => "Resizing";

    /// <summary>
    /// A height of 720 reads "Resized to 720p".
    /// </summary>
    public override string Summary => $"Resized to {MaxHeight}p";
}
