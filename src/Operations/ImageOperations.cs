using Brarovia.Core.Files;

namespace Brarovia.Core.Operations;

/// <summary>Re-encodes an image as a different format.</summary>
public sealed record ImageConvert(MediaFormat Target) : Operation
{
    /// <summary>
    /// Images run on the image lane, not the FFmpeg lane.
    /// </summary>
    public override WorkLane Lane => WorkLane.Image;
    public override string Verb => "Converting";
    public override string Summary => $"Converted to {Target.DisplayName}";
}

/// <summary>
/// Re-encodes an image with a quality preset.
/// </summary>
public sealed record ImageCompress(QualityPreset Preset) : Operation
{
    public override WorkLane Lane => WorkLane.Image;
    public override string Verb => "Compressing";
    /// <summary>
    /// The summary names no preset, unlike conversion, which names the target format.
    /// </summary>
    public override string Summary => "Compressed";
}
