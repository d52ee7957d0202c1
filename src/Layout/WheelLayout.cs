namespace Brarovia.Core.Layout;

/// <summary>A screen position. Pixels, in whatever coordinate space the caller uses.</summary>
public readonly record struct PointD(double X, double Y);

/// <summary>An axis-aligned rectangle. Pixels. Right and Bottom are exclusive edges.</summary>
public readonly record struct RectD(double Left, double Top, double Right, double Bottom)
{
    public double Width => Right - Left;
    public double Height => Bottom - Top;
}

/// <summary>
/// Geometry of the ring launcher: where each slice's label sits, and which slice a pointer
/// position falls in. Angles are degrees, 0 = east, increasing clockwise (screen convention,
/// Y grows downward) — so slice 0 sits at the top.
/// </summary>
public static class WheelLayout
{
    public const double RingOuter = 150;
    public const double RingInner = 62;
    public const double HubRadius = 54;
    public const double DeadZone = 32;
    public const double HitRadius = 240;
    public const double LabelRadius = 106;
    public const double PanelWidth = 228;
    public const double PanelGap = 14;
    public const double ScreenMargin = 8;

    /// <summary>Panel width ceiling.</summary>
    public const double MaxPanelWidth = 420;

    /// <summary>Width of the hosting window.</summary>
    public const double WindowWidth = 1208;

    /// <summary>Height of the hosting window.</summary>
    public const double WindowHeight = 700;
    /// <summary>Angular gap between neighboring slices, in degrees.</summary>
    public const double SliceGapDegrees = 1.5;

    /// <summary>
    /// Starts at -90 so slice 0 sits at the top, then steps evenly clockwise. A count of 4 gives
    /// -90, 0, 90, 180.
    /// </summary>
    public static double SliceCenterDegrees(int index, int count) => -90 + index * (360.0 / count);

    /// <summary>Slice index under a pointer that is <c>offset</c> away from the ring center, or
    /// -1 while the pointer is in the dead zone or the wheel has nothing to show.</summary>
    public static int SliceAt(PointD offset, int count, double deadZone = DeadZone)
    {
        // A count of zero returns here before 360.0 / count can divide by zero.
        if (count == 0 || Math.Sqrt(offset.X * offset.X + offset.Y * offset.Y) < deadZone)
            return -1;

        var degrees = Math.Atan2(offset.Y, offset.X) * 180 / Math.PI;
        var step = 360.0 / count;
        // The +90 undoes the -90 offset of SliceCenterDegrees, and rounding picks the nearest
        // slice center. With count 4, a pointer straight right gives 0 degrees, (0+90)/90 = 1, so
        // slice 1. The double modulo maps negative results back into 0..count-1.
        return ((int)Math.Round((degrees + 90) / step) % count + count) % count;
    }

    public static PointD PointOnCircle(PointD center, double radius, double degrees)
    {
        var rad = degrees * Math.PI / 180;
        return new PointD(center.X + radius * Math.Cos(rad), center.Y + radius * Math.Sin(rad));
    }

    /// <summary>
    /// Where the ring should sit so it fits in <c>workArea</c>: the pointer, clamped so the
    /// whole outer radius stays on the work area.
    /// </summary>
    public static PointD PlaceRing(PointD pointer, RectD workArea)
    {
        // The pad is the outer radius plus the screen margin, so the ring's edge keeps a small gap
        // from the work-area border.
        const double pad = RingOuter + ScreenMargin;
        return new PointD(Clamp(pointer.X, workArea.Left + pad, workArea.Right - pad),
            Clamp(pointer.Y, workArea.Top + pad, workArea.Bottom - pad));
    }

    /// <summary>
    /// Top-left of the panel for the slice at <c>sliceDegrees</c>: beside the ring, outside the
    /// label circle so the hovered label stays readable. Returns which side it chose so the
    /// view can draw its pointer on the facing edge.
    /// </summary>
    public static (PointD Origin, bool RightSide) PlacePanel(PointD ringCenter, double sliceDegrees,
        double panelHeight, RectD workArea, double panelWidth = PanelWidth)
    {
        var rightX = ringCenter.X + RingOuter + PanelGap;
        var leftX = ringCenter.X - RingOuter - PanelGap - panelWidth;

        var rad = sliceDegrees * Math.PI / 180;
        // The -0.1 margin keeps slices pointing straight up or down on the right. Only slices
        // clearly facing west (cosine below -0.1) prefer the left.
        var facingRight = Math.Cos(rad) >= -0.1;

        var fitsRight = rightX + panelWidth <= workArea.Right - ScreenMargin;
        var fitsLeft = leftX >= workArea.Left + ScreenMargin;
        // The right side is used whenever the left does not fit, even if the right does not fit
        // either.
        var rightSide = (facingRight && fitsRight) || !fitsLeft;

        var y = Math.Sin(rad) * LabelRadius;
        // The panel's top sits 40 pixels above the label's height. It is clamped so the whole
        // panelHeight stays inside the margins.
        var top = Clamp(ringCenter.Y + y - 40, workArea.Top + ScreenMargin, workArea.Bottom - ScreenMargin - panelHeight);

        return (new PointD(rightSide ? rightX : leftX, top), rightSide);
    }

    /// <summary>
    /// When the range is inverted because the area is smaller than the item, this centers between
    /// the bounds instead of letting Math.Clamp throw.
    /// </summary>
    static double Clamp(double v, double min, double max) => max < min ? (min + max) / 2 : Math.Clamp(v, min, max);
}
