namespace Brarovia.Core.Operations;

/// <summary>A unit of work applied to a file, run on one of the work lanes.</summary>
public abstract record Operation
{
    public abstract WorkLane Lane { get; }
    public abstract string Verb { get; }
    public abstract string Summary { get; }
}

/// <summary>
/// A resize request for an image or video. Percentages apply to both axes. When
/// <see cref="ShrinkOnly"/> is set, a result larger than the source falls back to
/// the source size, because upscaling a raster image only makes it larger without
/// making it better.
/// </summary>
public record ResizeSpec(ResizeMode Mode, double Percent = 100,
    int? Width = null, int? Height = null, bool ShrinkOnly = true)
{
    /// <summary>Scales both axes by a percentage.</summary>
    public static ResizeSpec ByPercent(double percent) =>
        new(ResizeMode.Percent, percent, ShrinkOnly: false);

    /// <summary>Fits inside a bounding box, keeping the aspect ratio.</summary>
    public static ResizeSpec FitWithin(int? width, int? height) =>
        new(ResizeMode.Fit, Width: width, Height: height);

    /// <summary>
    /// Works out the output size for a source of the given size. Never returns a
    /// size below one pixel, and never returns a size larger than the source
    /// when <see cref="ShrinkOnly"/> is set.
    /// </summary>
    public (int Width, int Height) Apply(int sourceWidth, int sourceHeight)
    {
        int w, h;

        switch (Mode)
        {
            case ResizeMode.Percent:
                // Rounds to the nearest pixel, so 1920 at 50% gives 960; a tiny percentage can
                // round to 0, which the clamp below lifts to 1.
                w = (int)Math.Round(sourceWidth * Percent / 100);
                h = (int)Math.Round(sourceHeight * Percent / 100);
                break;

            case ResizeMode.Fit:
                // Either bound may be missing, which lets this express single axis
                // constraints as well.
                double wScale = Width is { } bw ? (double)bw / sourceWidth : double.PositiveInfinity;
                double hScale = Height is { } bh ? (double)bh / sourceHeight : double.PositiveInfinity;
                // The smaller scale wins so both bounds hold; 4000×3000 in a 1000×1000 box gives
                // scales 0.25 and 0.333, so 1000×750.
                double fit = Math.Min(wScale, hScale);
                // Infinity here means neither bound was given, so the source size is kept as is.
                if (double.IsPositiveInfinity(fit))
                    return (sourceWidth, sourceHeight);

                w = (int)Math.Round(sourceWidth * fit);
                h = (int)Math.Round(sourceHeight * fit);
                break;

            default:
                // A missing axis keeps the source value, so aspect ratio is not preserved in this
                // mode.
                w = Width ?? sourceWidth;
                h = Height ?? sourceHeight;
                break;
        }

        // If either axis would grow, both fall back to the source size rather than clamping one
        // axis, which keeps the aspect ratio.
        if (ShrinkOnly && (w > sourceWidth || h > sourceHeight))
            return (sourceWidth, sourceHeight);

        // The one pixel floor comes after the shrink check, so a zero or negative result still
        // yields a usable size.
        return (Math.Max(1, w), Math.Max(1, h));
    }

    /// <summary>A short human readable description, used in operation summaries.</summary>
    public string Describe() => Mode switch
    {
        ResizeMode.Percent => $"{Percent:0.#}%",
        ResizeMode.Fit when Width is not null && Height is not null => $"fit {Width}×{Height}",
        ResizeMode.Fit => Width is not null ? $"{Width} px wide" : $"{Height} px tall",
        _ => $"{Width}×{Height}",
    };
}
