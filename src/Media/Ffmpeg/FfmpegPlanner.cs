using Brarovia.Core.Files;
using Brarovia.Core.Jobs;
using Brarovia.Core.Operations;

namespace Brarovia.Core.Media.Ffmpeg;

/// <summary>
/// Turns a video or audio operation into FFmpeg arguments, keeping the promises of the menu's
/// technical notes: streams are copied where that loses nothing, and sizes never grow silently.
/// </summary>
public static class FfmpegPlanner
{
    /// <summary>
    /// The "?" makes the audio map optional, so a video without sound still converts instead of
    /// failing.
    /// </summary>
    private static readonly string[] VideoMaps = ["-map", "0:v:0", "-map", "0:a:0?"];

    public static FfmpegPlan Plan(Operation op, ProbeInfo probe, MediaFormat? sourceFormat,
        FfmpegEncoders encoders, long sourceBytes, bool hasNvenc) => op switch
    {
        VideoConvert { Target: VideoTarget.Mp4H264 } => ConvertToMp4(probe, encoders),
        VideoConvert => new(
            [.. VideoMaps, "-c:v", Need(encoders, "libvpx-vp9"), "-crf", "32", "-b:v", "0",
             "-c:a", Need(encoders, "libopus"), "-b:a", "128k"],
            "webm", "webm", ""),
        VideoCompress c => new(
            [.. VideoMaps, .. X264(encoders, c.Preset switch { QualityPreset.Smaller => 28, QualityPreset.Balanced => 23, _ => 19 }),
             .. Scale(c.MaxHeight),
             "-c:a", Need(encoders, "aac"), "-b:a", c.Preset switch { QualityPreset.Smaller => "96k", QualityPreset.Balanced => "128k", _ => "192k" }],
            "mp4", "mp4", "compressed"),
        VideoResize r => Resize(r, probe, encoders),
        ExtractAudio e => Extract(e, probe, encoders),
        AudioConvert a => AudioTo(a.Target, probe, encoders, 192, ""),
        AudioCompress a => Compress(a, probe, sourceFormat, encoders),
        VideoCompressAdvanced a => Advanced(a.Options, probe, encoders, sourceBytes, hasNvenc),
        _ => throw new ArgumentException($"{op.GetType().Name} is not a video or audio operation.", nameof(op))
    };

    private static FfmpegPlan ConvertToMp4(ProbeInfo probe, FfmpegEncoders encoders)
    {
        // A file without video, or with an unknown codec, is re-encoded.
        bool copyVideo = probe.Video?.Codec == "h264";
        // This flag only chooses the note; Mp4Audio decides the arguments, and a missing track is
        // simply not mapped.
        bool copyAudio = probe.Audio is null || probe.Audio.Codec == "aac";
        return new(
            [.. VideoMaps, .. copyVideo ? ["-c:v", "copy"] : X264(encoders, 23), .. Mp4Audio(probe, encoders)],
            "mp4", "mp4", "",
            Note: copyVideo && copyAudio ? "The streams were copied without re-encoding, so no quality was lost." : null);
    }

    private static FfmpegPlan Resize(VideoResize r, ProbeInfo probe, FfmpegEncoders encoders)
    {
        // An unknown height is resized anyway. NoGainException turns the job into a skip that
        // carries this message.
        if (probe.Video?.Height is { } height && height <= r.MaxHeight)
            throw new NoGainException($"Already {height}p; resizing would not make it smaller.");
        return new([.. VideoMaps, .. X264(encoders, 20), .. Scale(r.MaxHeight), .. Mp4Audio(probe, encoders)],
            "mp4", "mp4", $"{r.MaxHeight}p");
    }

    private static FfmpegPlan Extract(ExtractAudio e, ProbeInfo probe, FfmpegEncoders encoders)
    {
        if (e.Target == AudioTarget.Mp3) return AudioTo(MediaFormats.Mp3, probe, encoders, 192, "audio");
        if (e.Target == AudioTarget.Wav) return AudioTo(MediaFormats.Wav, probe, encoders, 0, "audio");

        // A copied track keeps its codec, so it goes into the container that codec belongs in.
        var codec = RequireAudio(probe).Codec ?? "";
        // The ipod muxer writes the MP4 variant that .m4a players expect.
        var (extension, muxer) = codec switch
        {
            "aac" => ("m4a", "ipod"),
            "mp3" => ("mp3", "mp3"),
            "opus" => ("opus", "ogg"),
            "vorbis" => ("ogg", "ogg"),
            "flac" => ("flac", "flac"),
            _ when codec.StartsWith("pcm_", StringComparison.Ordinal) => ("wav", "wav"),
            _ => ("mka", "matroska")
        };
        return new(["-map", "0:a:0", "-c:a", "copy"], muxer, extension, "audio");
    }

    private static FfmpegPlan Compress(AudioCompress a, ProbeInfo probe, MediaFormat? sourceFormat, FfmpegEncoders encoders)
    {
        int kbps = a.Preset switch { QualityPreset.Smaller => 96, QualityPreset.Balanced => 160, _ => 256 };
        // MP3 stays MP3; every other source becomes AAC, which keeps more quality per bit.
        if (sourceFormat == MediaFormats.Mp3) return AudioTo(MediaFormats.Mp3, probe, encoders, kbps, "compressed");
        return AudioTo(MediaFormats.M4a, probe, encoders, kbps, "compressed") with
        {
            Note = "Saved as AAC in .m4a, which keeps the quality at a smaller size."
        };
    }

    /// <summary>The audio track alone, encoded as <paramref name="target"/>; the bitrate counts for lossy targets.</summary>
    private static FfmpegPlan AudioTo(MediaFormat target, ProbeInfo probe, FfmpegEncoders encoders, int kbps, string suffix)
    {
        // Checked first, so a silent file reports that it has no audio instead of naming an
        // encoder.
        RequireAudio(probe);
        var (codec, muxer) = target.Id switch
        {
            "mp3" => ("libmp3lame", "mp3"),
            "m4a" => ("aac", "ipod"),
            "wav" => ("pcm_s16le", "wav"),
            "flac" => ("flac", "flac"),
            _ => throw new ArgumentException($"{target.DisplayName} is not an audio format.", nameof(target))
        };
        // Lossless targets take no bitrate, so a kbps of 0 passed for them is never used.
        string[] bitrate = target.Lossless ? [] : ["-b:a", $"{kbps}k"];
        return new(["-map", "0:a:0", "-c:a", Need(encoders, codec), .. bitrate], muxer, target.Extension, suffix);
    }

    private static FfmpegPlan Advanced(AdvancedVideoOptions o, ProbeInfo probe, FfmpegEncoders encoders, long sourceBytes, bool hasNvenc)
    {
        var cpuEncoder = o.Codec switch
        {
            VideoCodec.H264 => "libx264",
            VideoCodec.H265 => "libx265",
            VideoCodec.Av1 => "libsvtav1",
            _ => "libvpx-vp9"
        };
        string? gpuEncoder = o.Codec switch
        {
            VideoCodec.H264 => "h264_nvenc",
            VideoCodec.H265 => "hevc_nvenc",
            VideoCodec.Av1 => "av1_nvenc",
            _ => null
        };
        // NVENC is used only when it is asked for, the machine has it, the codec has an NVENC
        // encoder and this build includes it. VP9 always runs on the CPU.
        bool nvenc = o.UseGpu && hasNvenc && gpuEncoder is not null && encoders.Has(gpuEncoder);
        var encoder = Need(encoders, nvenc ? gpuEncoder! : cpuEncoder);
        // Speed indexes three-entry arrays, so its value must be 0, 1 or 2.
        int speed = (int)o.Speed;
        // The default branch serves both libx264 and libx265.
        string[] speedArgs = nvenc ? ["-preset", new[] { "p2", "p4", "p6" }[speed]] : encoder switch
        {
            "libsvtav1" => ["-preset", new[] { "10", "8", "5" }[speed]],
            "libvpx-vp9" => ["-cpu-used", new[] { "4", "2", "1" }[speed]],
            _ => ["-preset", new[] { "faster", "medium", "slower" }[speed]]
        };

        var (muxer, extension) = o.Container switch
        {
            VideoContainer.Mp4 => ("mp4", "mp4"),
            VideoContainer.Mkv => ("matroska", "mkv"),
            _ => ("webm", "webm")
        };
        string[] audio = o.Audio switch
        {
            AudioMode.Copy => ["-map", "0:a:0?", "-c:a", "copy"],
            AudioMode.Remove => ["-an"],
            _ => ["-map", "0:a:0?", "-c:a", Need(encoders, o.Container == VideoContainer.WebM ? "libopus" : "aac"), "-b:a", $"{o.AudioKbps}k"]
        };
        // yuv420p is the pixel format most players decode.
        string[] video = ["-map", "0:v:0", "-c:v", encoder, .. speedArgs, .. Scale(o.MaxHeight), "-pix_fmt", "yuv420p"];
        var note = o.UseGpu && !nvenc ? "No NVIDIA GPU encoder was available, so this was encoded on the CPU." : null;

        if (o.Method == SizeMethod.Quality)
        {
            // libvpx-vp9 honours -crf as constant quality only with -b:v 0; NVENC takes -cq
            // instead.
            string[] quality = nvenc ? ["-cq", $"{o.Crf}"]
                : encoder == "libvpx-vp9" ? ["-crf", $"{o.Crf}", "-b:v", "0"]
                : ["-crf", $"{o.Crf}"];
            return new([.. video, .. quality, .. audio], muxer, extension, "compressed", Note: note);
        }

        // A bitrate for a size needs a length.
        var duration = probe.Duration ?? throw new UserFacingException(
            "The video's length is unknown, so it can't be made to fit a size.");
        // 0.1 MB is 104,857 bytes after truncation; 50% of a 10,000,000-byte source is 5,000,000.
        long targetBytes = o.Method == SizeMethod.TargetSize
            ? (long)(o.TargetMegabytes * 1024 * 1024)
            : sourceBytes * o.Percent / 100;
        // The probe gives bits per second, so 128000 becomes 128 kbps. An unknown rate counts as
        // 0.
        int audioKbps = o.Audio switch
        {
            AudioMode.Encode => o.AudioKbps,
            AudioMode.Copy => (int)((probe.Audio?.BitRate ?? 0) / 1000),
            _ => 0
        };
        int kbps = TargetSizeMath.VideoKbps(targetBytes, duration, audioKbps);
        if (kbps < TargetSizeMath.MinVideoKbps)
            throw new UserFacingException("The target size is too small for this video's length.",
                $"{targetBytes} bytes over {duration.TotalSeconds:0.##} s leave {kbps} kbps for video; at least {TargetSizeMath.MinVideoKbps} are needed.");

        // Only libx264 and libvpx-vp9 get two passes. Pass one drops audio because it only gathers
        // video statistics; the other encoders run once at the average rate.
        string[] rate = ["-b:v", $"{kbps}k"];
        // Two passes let the encoder spread the bits where they are needed and land near the size.
        if (encoder is "libx264" or "libvpx-vp9")
            return new([.. video, .. rate, "-pass", "2", .. audio], muxer, extension, "compressed",
                PassOneArgs: [.. video, .. rate, "-pass", "1", "-an"], Note: note);
        return new([.. video, .. rate, .. audio], muxer, extension, "compressed", Note: note);
    }

    private static string[] X264(FfmpegEncoders encoders, int crf) =>
        ["-c:v", Need(encoders, "libx264"), "-preset", "medium", "-crf", $"{crf}", "-pix_fmt", "yuv420p"];

    /// <summary>Copies AAC, which MP4 plays everywhere; anything else becomes AAC.</summary>
    private static string[] Mp4Audio(ProbeInfo probe, FfmpegEncoders encoders) =>
        probe.Audio?.Codec == "aac" ? ["-c:a", "copy"] : ["-c:a", Need(encoders, "aac"), "-b:a", "160k"];

    /// <summary>Scales down to a height, keeping the aspect ratio and never enlarging.</summary>
    private static string[] Scale(int? maxHeight) =>
        maxHeight is { } h ? ["-vf", $"scale=-2:'min({h},ih)'"] : [];

    private static StreamInfo RequireAudio(ProbeInfo probe) =>
        probe.Audio ?? throw new UserFacingException("This file has no audio track.");

    /// <summary>
    /// A missing encoder becomes a message for the user, not an FFmpeg error halfway through.
    /// </summary>
    private static string Need(FfmpegEncoders encoders, string encoder) =>
        encoders.Has(encoder) ? encoder : throw new UserFacingException(
            $"This FFmpeg build has no {encoder} encoder. Install a full build of FFmpeg.");
}
