namespace Brarovia.Core.Operations;

/// <summary>
/// Compression driven by explicit FFmpeg options; see <see cref="AdvancedVideoOptions"/>.
/// </summary>
public sealed record VideoCompressAdvanced(AdvancedVideoOptions Options) : Operation
{
    /// <summary>
    /// Video work goes through FFmpeg, so it is queued on that lane.
    /// </summary>
    public override WorkLane Lane => WorkLane.Ffmpeg;
    public override string Verb => "Compressing";
    public override string Summary => "Compressed";
}
