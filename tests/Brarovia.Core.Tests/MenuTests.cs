/*
 * Checks the menu that ActionRegistry builds for a selection and how a chosen leaf expands into
 * per-file operations, without running any job.
 */
using Brarovia.Core.Actions;
using Brarovia.Core.Files;
using Brarovia.Core.Operations;
using Brarovia.Core.Settings;

namespace Brarovia.Core.Tests;

public class MenuTests
{
    static Selection Select(params string[] paths) => new([.. paths.Select(SelectedItem.FromPath)]);

    [Fact]
    public void Menu_for_a_jpeg_and_a_wav_counts_what_each_group_takes()
    {
        var menu = ActionRegistry.CreateDefault().BuildMenu(Select("a.jpg", "b.wav"));

        // Details comes last, after every operation group.
        Assert.Equal(["convert", "compress", "rotate", "resize", "details"], menu.Select(n => n.Id));
        // Convert and compress apply to both files, while rotate and resize take only the JPEG, so
        // they read 1 of 2.
        Assert.Equal([(2, 2), (2, 2), (1, 2), (1, 2)], menu.Take(4).Select(n => (n.Applicable, n.Total)));
        // An empty selection yields no menu at all.
        Assert.Empty(ActionRegistry.CreateDefault().BuildMenu(Select()));
    }

    [Fact]
    public void Compress_offers_png_choices_and_saved_video_presets()
    {
        var png = Assert.Single(ActionRegistry.CreateDefault().BuildMenu(Select("a.png")), n => n.Id == "compress");
        Assert.Equal(["compress.png.lossless", "compress.png.webp"], png.Children.Select(c => c.Id));
        Assert.Equal("Much smaller as WebP", png.Children[1].Label);
        // Lossless is the default PNG choice.
        Assert.True(png.Children[0].IsDefault);

        var preset = new SavedVideoPreset("Web", new AdvancedVideoOptions(VideoCodec.H265, VideoContainer.Mkv, Crf: 26));
        // The delegate supplies saved presets to the registry, and each one shows as a compress
        // leaf for a video file.
        var menu = ActionRegistry.CreateDefault(() => [preset]).BuildMenu(Select("clip.mkv"));
        var leaf = TestFiles.Find(menu, "compress.saved.Web");
        Assert.Equal("H.265 · CRF 26 · MKV", leaf.Technical);
        Assert.Equal((1, 1), (leaf.Applicable, leaf.Total));
    }

    [Fact]
    public void Advanced_options_describe_each_size_method()
    {
        // With only the method set, the defaults read H.264, 25 MB and MP4.
        Assert.Equal("H.264 · 25 MB · MP4", new AdvancedVideoOptions(Method: SizeMethod.TargetSize).Describe());
        // Percent defaults to 50%, and the GPU flag adds a trailing GPU part.
        Assert.Equal("AV1 · 50% · WebM · GPU",
            new AdvancedVideoOptions(VideoCodec.Av1, VideoContainer.WebM, Method: SizeMethod.Percent, UseGpu: true).Describe());
    }

    [Fact]
    public void Expand_makes_one_operation_per_item_it_takes_and_refuses_commands()
    {
        var selection = Select("a.jpg", "b.wav");
        var menu = ActionRegistry.CreateDefault().BuildMenu(selection);

        // Expand returns the operations it could make and, separately, the items it had to skip.
        var (jobs, skipped) = ActionRegistry.Expand(TestFiles.Find(menu, "rotate.90"), selection);

        var job = Assert.Single(jobs);
        Assert.Equal(("a.jpg", new ImageRotate(90)), (job.Item.Path, job.Operation));
        Assert.Equal("b.wav", Assert.Single(skipped).Path);
        // Details is a command, not an operation, so expanding it throws.
        Assert.Throws<InvalidOperationException>(() => ActionRegistry.Expand(TestFiles.Find(menu, "details"), selection));
    }
}
