using Brarovia.Core.Layout;

namespace Brarovia.Core.Tests;

public class WheelLayoutTests
{
    [Fact]
    public void SliceAt_picks_the_nearest_slice_outside_the_dead_zone()
    {
        Assert.Equal(-1, WheelLayout.SliceAt(new(10, 10), 4));
        Assert.Equal(-1, WheelLayout.SliceAt(new(0, -100), 0));
        Assert.Equal(0, WheelLayout.SliceAt(new(0, -100), 4));
        Assert.Equal(1, WheelLayout.SliceAt(new(100, 0), 4));
        // Just left of the top but nearer the west slice wraps round to the last index.
        Assert.Equal(3, WheelLayout.SliceAt(new(-100, -60), 4));
    }

    [Fact]
    public void PlaceRing_keeps_the_ring_on_the_work_area()
    {
        var area = new RectD(0, 0, 1920, 1080);
        Assert.Equal(new PointD(158, 1080 - 158), WheelLayout.PlaceRing(new(10, 2000), area));
        Assert.Equal(new PointD(500, 500), WheelLayout.PlaceRing(new(500, 500), area));
        // An area smaller than the ring centres it rather than throwing.
        Assert.Equal(new PointD(100, 50), WheelLayout.PlaceRing(new(0, 0), new RectD(0, 0, 200, 100)));
    }

    [Fact]
    public void PlacePanel_chooses_the_side_that_faces_the_slice_and_fits()
    {
        var area = new RectD(0, 0, 1920, 1080);

        var (east, eastRight) = WheelLayout.PlacePanel(new(960, 540), 0, 200, area);
        Assert.True(eastRight);
        Assert.Equal(new PointD(960 + 150 + 14, 540 - 40), east);

        var (west, westRight) = WheelLayout.PlacePanel(new(960, 540), 180, 200, area);
        Assert.False(westRight);
        Assert.Equal(960 - 150 - 14 - 228, west.X);

        // No room on the right sends an east-facing panel left; the top stays on the area.
        var (edge, edgeRight) = WheelLayout.PlacePanel(new(1800, 1000), 90, 200, area);
        Assert.False(edgeRight);
        Assert.Equal(1080 - 8 - 200, edge.Y);
    }
}
