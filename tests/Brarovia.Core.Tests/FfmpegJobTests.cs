/*
 * Runs video and audio operations end to end against real FFmpeg tools and checks each result by
 * probing the written file. Each test makes its own media in a fresh folder with
 * TestFiles.MakeMedia. It then runs a menu leaf or a hand-built operation through a job queue and
 * reads codecs, height, output path, note or error back from the Job. The shared runner uses the
 * links in TestFiles.FfmpegFolder, so these tests need ffmpeg and ffprobe under /usr/bin.
 */
using Brarovia.Core.Files;
using Brarovia.Core.Jobs;
using Brarovia.Core.Media;
using Brarovia.Core.Media.Ffmpeg;
using Brarovia.Core.Operations;
using Brarovia.Core.Output;
using Brarovia.Core.Settings;
using static Brarovia.Core.Tests.TestFiles;

namespace Brarovia.Core.Tests;

public class FfmpegJobTests
{
    /// <summary>
    /// Built once for the class; Runner() reads FfmpegFolder.Value, so the tool links are made
    /// before any test probes.
    /// </summary>
    static readonly FfmpegRunner Ffmpeg = Runner();

    /// <summary>
    /// Fails the test unless the job succeeded and its file exists, then probes the output; a
    /// missing stream reads as null, so an audio-only result looks like (null, codec, null).
    /// </summary>
    static async Task<(string? Video, string? Audio, int? Height)> Streams(Job job)
    {
        Succeeded(job);
        var probe = await Ffmpeg.ProbeAsync(job.OutputPath!, CancellationToken.None);
        return (probe.Video?.Codec, probe.Audio?.Codec, probe.Video?.Height);
    }

    [Fact]
    public async Task Convert_video_copies_compatible_streams_to_mp4_and_reencodes_to_webm()
    {
        var folder = NewFolder();
        var clip = MakeMedia(folder, "clip.mkv", Clip);

        var mp4 = await RunAsync("convert.video.mp4", clip, Ffmpeg);
        // Clip is 640×360 H.264 with AAC, which MP4 can hold, so the streams are copied and the
        // height stays 360.
        Assert.Equal(("h264", "aac", 360), await Streams(mp4));
        Assert.Equal(Path.Combine(folder, "clip.mp4"), mp4.OutputPath);
        Assert.Contains("without re-encoding", mp4.Note);

        // WebM cannot hold H.264 or AAC, so this run re-encodes to VP9 and Opus.
        Assert.Equal(("vp9", "opus", 360), await Streams(await RunAsync("convert.video.webm", clip, Ffmpeg)));
    }

    [Fact]
    public async Task Compress_and_resize_video_never_enlarge()
    {
        var folder = NewFolder();
        var clip = MakeMedia(folder, "clip.mp4", Clip);

        var balanced = await RunAsync("compress.balanced", clip, Ffmpeg);
        Assert.Equal(("h264", "aac", 360), await Streams(balanced));
        Assert.Equal(Path.Combine(folder, "clip-compressed.mp4"), balanced.OutputPath);
        // The second argument caps the height, so the 360 clip comes out at 240.
        Assert.Equal(240, (await Streams(await RunAsync(new VideoCompress(QualityPreset.Balanced, 240), clip, Ffmpeg))).Height);

        var resized = await RunAsync(new VideoResize(240), clip, Ffmpeg);
        Assert.Equal(("h264", "aac", 240), await Streams(resized));
        Assert.Equal(Path.Combine(folder, "clip-240p.mp4"), resized.OutputPath);
        // 480 is taller than the 360 clip, so the job is skipped instead of enlarging.
        var larger = await RunAsync("resize.video.480", clip, Ffmpeg);
        Assert.Equal((JobState.Skipped, "Already 360p; resizing would not make it smaller."), (larger.State, larger.Note));
    }

    [Fact]
    public async Task Advanced_compress_by_quality_size_and_percent()
    {
        var folder = NewFolder();
        var clip = MakeMedia(folder, "clip.mp4", Clip);
        Task<Job> Run(AdvancedVideoOptions options) => RunAsync(new VideoCompressAdvanced(options), clip, Ffmpeg);

        // A saved preset becomes a leaf whose id ends in the preset's name; ffprobe reports H.265
        // as hevc.
        var saved = await RunAsync("compress.saved.Small", [clip], Ffmpeg,
            [new SavedVideoPreset("Small", new AdvancedVideoOptions(VideoCodec.H265, VideoContainer.Mkv, Crf: 30))]);
        Assert.Equal(("hevc", "aac", 360), await Streams(saved[0]));
        Assert.EndsWith(".mkv", saved[0].OutputPath);

        var sized = await Run(new(Method: SizeMethod.TargetSize, TargetMegabytes: 0.1));
        Succeeded(sized);
        // 0.1 MB is 104,857.6 bytes, the upper bound for the output.
        Assert.InRange(sized.OutputBytes!.Value, 1, 0.1 * 1024 * 1024);
        var halved = await Run(new(Method: SizeMethod.Percent, Percent: 50, Audio: AudioMode.Remove));
        Succeeded(halved);
        // Asking for 50% with the audio removed must give at most half the source's bytes.
        Assert.InRange(halved.OutputBytes!.Value, 1, halved.SourceBytes!.Value / 2);

        var gpu = await Run(new(UseGpu: true));
        Assert.Equal(("h264", "aac", 360), await Streams(gpu));
        // Asking for the GPU still yields H.264, and the note says the encode ran on the CPU.
        Assert.Contains("on the CPU", gpu.Note);
        var tiny = await Run(new(Method: SizeMethod.TargetSize, TargetMegabytes: 0.01));
        // At 0.01 MB a one-second video cannot fit, and the job fails with this message.
        Assert.Equal((JobState.Failed, "The target size is too small for this video's length."), (tiny.State, tiny.Error));
    }

    [Fact]
    public async Task Extract_audio_as_mp3_original_or_wav()
    {
        var folder = NewFolder();
        var clip = MakeMedia(folder, "clip.mkv", Clip);

        Assert.Equal((null, "mp3", null), await Streams(await RunAsync("extract.mp3", clip, Ffmpeg)));
        var original = await RunAsync("extract.original", clip, Ffmpeg);
        Assert.Equal((null, "aac", null), await Streams(original));
        Assert.Equal(Path.Combine(folder, "clip-audio.m4a"), original.OutputPath);
        Assert.Equal((null, "pcm_s16le", null), await Streams(await RunAsync("extract.wav", clip, Ffmpeg)));

        // Only a test pattern and no sine input, so the file has no audio stream.
        var silent = MakeMedia(folder, "silent.mp4", "-f lavfi -i testsrc=s=320x240:d=1 -pix_fmt yuv420p");
        // Extraction needs an audio stream; without one the job ends with this error.
        Assert.Equal("This file has no audio track.", (await RunAsync("extract.mp3", silent, Ffmpeg)).Error);
    }

    [Fact]
    public async Task Convert_and_compress_audio()
    {
        var folder = NewFolder();
        var wav = MakeMedia(folder, "tone.wav", "-f lavfi -i sine=d=1");

        Assert.Equal((null, "mp3", null), await Streams(await RunAsync("convert.audio.mp3", wav, Ffmpeg)));
        Assert.Equal((null, "aac", null), await Streams(await RunAsync("convert.audio.m4a", wav, Ffmpeg)));
        var flac = await RunAsync("convert.audio.flac", wav, Ffmpeg);
        Assert.Equal((null, "flac", null), await Streams(flac));
        Assert.Equal(Path.Combine(folder, "tone.flac"), flac.OutputPath);

        // The compress.balanced leaf that kept a video as MP4 turns WAV into AAC in an .m4a with
        // the -compressed suffix.
        var compressed = await RunAsync("compress.balanced", wav, Ffmpeg);
        Assert.Equal((null, "aac", null), await Streams(compressed));
        Assert.Equal(Path.Combine(folder, "tone-compressed.m4a"), compressed.OutputPath);
        Assert.Contains("AAC", compressed.Note);
    }

    [Fact]
    public async Task Details_of_video_and_audio_need_ffmpeg()
    {
        var folder = NewFolder();
        var clip = SelectedItem.FromPath(MakeMedia(folder, "clip.mkv", Clip));
        var wav = SelectedItem.FromPath(MakeMedia(folder, "tone.wav", "-f lavfi -i sine=d=1"));

        var video = await FileDetails.ReadAsync(clip, Ffmpeg, CancellationToken.None);
        // Duration through Bitrate come from ffprobe and follow the general Type, Size and
        // Modified rows.
        Assert.Equal(["Type", "Size", "Modified", "Duration", "Video", "Audio", "Bitrate"], video.Select(r => r.Label));
        Assert.Equal(("MKV", "0:01", "H264 · 640×360"), (video[0].Value, video[3].Value, video[4].Value));
        var audio = await FileDetails.ReadAsync(wav, Ffmpeg, CancellationToken.None);
        Assert.StartsWith("PCM_S16LE · 44.1 kHz · mono", audio.Single(r => r.Label == "Audio").Value);

        // With no runner, the last row reports the missing tool instead of media facts.
        Assert.Equal(("Media", "FFmpeg not found"), (await FileDetails.ReadAsync(clip, null, CancellationToken.None))[^1]);
        // Without a runner, a video job fails up front with this message.
        Assert.StartsWith("Video and audio need FFmpeg", (await RunAsync("convert.video.mp4", clip.Path)).Error);
    }

    [Fact]
    public async Task Progress_reaches_one_and_cancel_stops_a_running_encode()
    {
        var folder = NewFolder();
        var clip = MakeMedia(folder, "clip.mkv", Clip);
        // The executor is run directly here so a Recorder can capture every progress report; the
        // queue below wraps the same executor.
        var executor = new MediaExecutor(() => new OutputOptions(), () => Ffmpeg);
        var queue = new JobQueue(executor);
        var job = queue.Add([(SelectedItem.FromPath(clip), new VideoConvert(VideoTarget.Mp4H264))])[0];
        List<double?> reports = [];
        await executor.ExecuteAsync(job, new Recorder(reports), CancellationToken.None);
        // The last step of progress must reach 1.
        Assert.Equal(1, reports.Max());

        // A 30-second 720p clip, long enough that the WebM encode is still running when it is
        // canceled.
        var longer = MakeMedia(folder, "long.mkv", "-f lavfi -i testsrc=s=1280x720:d=30 -c:v libx264 -preset ultrafast");
        var slow = queue.Add([(SelectedItem.FromPath(longer), new VideoConvert(VideoTarget.WebmVp9))])[0];
        var run = queue.RunAsync(slow);
        // Polls every 50 ms for up to 600 tries, about 30 s; a Progress of null or 0 keeps the
        // loop waiting.
        for (int i = 0; i < 600 && slow.Progress is not > 0; i++) await Task.Delay(50);
        Assert.True(slow.Progress > 0);
        Assert.True(queue.Cancel(slow));
        await run;

        Assert.Equal(JobState.Canceled, slow.State);
        // Names lists hidden files too, so the canceled encode left neither a result nor its temp
        // file.
        Assert.Equal(["clip.mkv", "clip.mp4", "long.mkv"], Names(folder));
    }

    /// <summary>
    /// Adds each report the moment it is made; Progress&lt;T&gt; would post reports to a context or
    /// the thread pool, so some could arrive after the await.
    /// </summary>
    sealed class Recorder(List<double?> reports) : IProgress<double?>
    {
        public void Report(double? value) => reports.Add(value);
    }
}
