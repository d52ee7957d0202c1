/*
 * Unit checks of pure rules, none of which touch files or run tools. They cover resize arithmetic
 * and labels, the video bitrate for a target size, and parsing of ffprobe JSON and of the ffmpeg
 * encoder list. They also check the plain messages given to exceptions.
 */
using Brarovia.Core.Jobs;
using Brarovia.Core.Media.Ffmpeg;
using Brarovia.Core.Operations;

namespace Brarovia.Core.Tests;

public class RuleTests
{
    [Fact]
    public void ResizeSpec_applies_each_mode()
    {
        Assert.Equal((960, 540), ResizeSpec.ByPercent(50).Apply(1920, 1080));
        // 4000×3000 within 1000 wide scales by 0.25, giving 1000×750.
        Assert.Equal((1000, 750), ResizeSpec.FitWithin(1000, null).Apply(4000, 3000));
        // The height limit wins, a 500/3000 = 1/6 scale, so the width of 666.7 rounds to 667.
        Assert.Equal((667, 500), ResizeSpec.FitWithin(1000, 500).Apply(4000, 3000));
        // With no limits, the size is unchanged.
        Assert.Equal((4000, 3000), ResizeSpec.FitWithin(null, null).Apply(4000, 3000));
        // An exact width alone keeps the source height.
        Assert.Equal((300, 200), new ResizeSpec(ResizeMode.Exact, Width: 300).Apply(400, 200));
        // Shrink-only keeps both axes when either would grow; without it an exact size may enlarge.
        Assert.Equal((400, 200), new ResizeSpec(ResizeMode.Exact, Width: 300, Height: 300).Apply(400, 200));
        // 800×300 from 400×200 doubles the width and grows the height by half.
        Assert.Equal((800, 300), new ResizeSpec(ResizeMode.Exact, Width: 800, Height: 300, ShrinkOnly: false).Apply(400, 200));
        // 0.1% of 100 is 0.1 px, which is raised to the 1-pixel minimum.
        Assert.Equal((1, 1), ResizeSpec.ByPercent(0.1).Apply(100, 100));
    }

    [Fact]
    public void ResizeSpec_describes_each_mode()
    {
        Assert.Equal("12.5%", ResizeSpec.ByPercent(12.5).Describe());
        // A single limit is described by the side it fixes, two limits as a box to fit.
        Assert.Equal("fit 1920×1080", ResizeSpec.FitWithin(1920, 1080).Describe());
        Assert.Equal("800 px wide", ResizeSpec.FitWithin(800, null).Describe());
        Assert.Equal("600 px tall", ResizeSpec.FitWithin(null, 600).Describe());
        Assert.Equal("300×200", new ResizeSpec(ResizeMode.Exact, Width: 300, Height: 200).Describe());
    }

    [Fact]
    public void VideoKbps_leaves_room_for_overhead_and_audio()
    {
        // 10,000,000 bytes over 60 s is about 1333 kbps in all; after the 128 kbps of audio and
        // some overhead, 1165 is left for video.
        Assert.Equal(1165, TargetSizeMath.VideoKbps(10_000_000, TimeSpan.FromSeconds(60), 128));
        // A zero duration gives 0 instead of dividing by zero.
        Assert.Equal(0, TargetSizeMath.VideoKbps(10_000_000, TimeSpan.Zero, 128));
        // A target too small to hold even the audio comes out negative.
        Assert.True(TargetSizeMath.VideoKbps(10_000, TimeSpan.FromSeconds(60), 128) < 0);
    }

    [Fact]
    public void ProbeInfo_parses_ffprobe_json()
    {
        // The first stream is a cover picture; the second gives its height as a string and an
        // unusable average frame rate.
        var probe = ProbeInfo.Parse("""
            { "format": { "format_name": "mov,mp4", "duration": "2.500000", "bit_rate": "128000.000" },
              "streams": [
                { "codec_type": "video", "codec_name": "mjpeg", "width": 300, "height": 300, "disposition": { "attached_pic": 1 } },
                { "codec_type": "video", "codec_name": "h264", "width": 1280, "height": "720",
                  "avg_frame_rate": "0/0", "r_frame_rate": "30000/1001" },
                { "codec_type": "audio", "codec_name": "aac", "sample_rate": "48000", "channels": 2, "bit_rate": "96000" } ] }
            """);

        Assert.Equal((TimeSpan.FromSeconds(2.5), 128000L), (probe.Duration!.Value, probe.BitRate!.Value));
        // A video stream flagged attached_pic is typed as an attachment, so Video picks the H.264
        // stream.
        Assert.Equal("attachment", probe.Streams[0].Type);
        // The quoted "720" still parses as a number.
        Assert.Equal(("h264", 1280, 720), (probe.Video!.Codec, probe.Video.Width!.Value, probe.Video.Height!.Value));
        // avg_frame_rate 0/0 falls back to r_frame_rate, and 30000/1001 is about 29.97.
        Assert.Equal(29.97, probe.Video.FrameRate!.Value, 2);
        Assert.Equal((48000, 2, 96000L), (probe.Audio!.SampleRate!.Value, probe.Audio.Channels!.Value, probe.Audio.BitRate!.Value));
    }

    [Fact]
    public void FfmpegEncoders_reads_only_encoder_lines_after_the_legend()
    {
        var encoders = FfmpegEncoders.Parse("""
            Encoders:
             V..... = Video
             A..... = Audio
             ------
             V....D libx264              libx264 H.264 / AVC
             A....D aac                  AAC (Advanced Audio Coding)
             S..... srt                  SubRip subtitle

            """);

        // The legend rows above the dashes are not read, while the subtitle encoder srt counts
        // like the others.
        Assert.Equal(["aac", "libx264", "srt"], encoders.Names.Order());
        Assert.True(encoders.Has("libx264"));
    }

    [Fact]
    public void ErrorMessages_gives_each_failure_its_plain_words()
    {
        static string Message(Exception e) => ErrorMessages.Describe(e).Message;

        // A UserFacingException passes its message and detail through unchanged.
        Assert.Equal(("No space.", "detail"), ErrorMessages.Describe(new UserFacingException("No space.", "detail")));
        Assert.Equal("The file was moved or deleted before it could be processed.", Message(new FileNotFoundException()));
        Assert.Equal("The folder no longer exists.", Message(new DirectoryNotFoundException()));
        Assert.StartsWith("Windows denied access.", Message(new UnauthorizedAccessException()));
        Assert.Equal("The path is too long for this operation.", Message(new PathTooLongException()));
        // The HResult picks the disk-space and in-use messages; an IOException without a known
        // HResult gets the general wording.
        Assert.Equal("Not enough free disk space for the output file.", Message(new IOException("full", unchecked((int)0x80070070))));
        Assert.Equal("Another program is using the file. Close it and retry.", Message(new IOException("busy", unchecked((int)0x80070020))));
        Assert.Equal("Could not read or write the file.", Message(new IOException("other")));
        // Any other exception gets the general message, and its own text goes into the detail.
        var (message, detail) = ErrorMessages.Describe(new InvalidOperationException("boom"));
        Assert.Equal("Something went wrong while processing this file.", message);
        Assert.Contains("boom", detail);
    }
}
