namespace Brarovia.Core.Operations;

/// <summary>
/// Explicit encoder choices for <see cref="VideoCompressAdvanced"/>; which size field counts
/// depends on <see cref="Method"/>.
/// </summary>
/// <param name="Crf">The constant quality for <see cref="SizeMethod.Quality"/>; lower is better.</param>
/// <param name="TargetMegabytes">The output size for <see cref="SizeMethod.TargetSize"/>, in MB of 1024 × 1024 bytes as the details view shows sizes.</param>
/// <param name="Percent">The output size for <see cref="SizeMethod.Percent"/>, as a percentage of the source's.</param>
/// <param name="MaxHeight">A height the video is scaled down to when taller; null keeps it.</param>
/// <param name="AudioKbps">The bitrate when <see cref="Audio"/> is <see cref="AudioMode.Encode"/>.</param>
/// <param name="UseGpu">Encode with NVENC where the PC has it, else on the CPU.</param>
public sealed record AdvancedVideoOptions(
    VideoCodec Codec = VideoCodec.H264,
    VideoContainer Container = VideoContainer.Mp4,
    EncoderSpeed Speed = EncoderSpeed.Medium,
    SizeMethod Method = SizeMethod.Quality,
    int Crf = 23,
    double TargetMegabytes = 25,
    int Percent = 50,
    int? MaxHeight = null,
    AudioMode Audio = AudioMode.Encode,
    int AudioKbps = 128,
    bool UseGpu = false)
{
    /// <summary>The short technical line under a saved preset, e.g. "H.265 · CRF 26 · MKV".</summary>
    public string Describe()
    {
        string codec = Codec switch
        {
            VideoCodec.H264 => "H.264",
            VideoCodec.H265 => "H.265",
            VideoCodec.Av1 => "AV1",
            _ => "VP9"
        };
        string size = Method switch
        {
            SizeMethod.Quality => $"CRF {Crf}",
            SizeMethod.TargetSize => $"{TargetMegabytes:0.#} MB",
            _ => $"{Percent}%"
        };
        string container = Container == VideoContainer.WebM ? "WebM" : Container.ToString().ToUpperInvariant();
        var line = $"{codec} · {size} · {container}";
        return UseGpu ? line + " · GPU" : line;
    }
}
