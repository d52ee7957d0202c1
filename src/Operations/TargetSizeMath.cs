namespace Brarovia.Core.Operations;

/// <summary>
/// Target size math for container export.
/// </summary>
public static class TargetSizeMath
{
    public const double ContainerOverhead = 0.03;

    public const int MinVideoKbps = 50;

    /// <summary>
    /// The video bitrate that fits a byte budget at a given duration and audio
    /// bitrate, accounting for container overhead. May be less than
    /// <see cref="MinVideoKbps"/>; callers decide whether that is a reason to
    /// refuse rather than clamp silently.
    /// </summary>
    public static int VideoKbps(long targetBytes, TimeSpan duration, int audioKbps)
    {
        if (duration.TotalSeconds <= 0)
            return 0;
        // ContainerOverhead keeps 3% for the container; 10,000,000 bytes over 60 s with 128 kbps audio
        // gives 1293 − 128 = 1165 kbps, and the result can go negative.
        return (int)Math.Floor(targetBytes * 8.0 * (1 - ContainerOverhead) / duration.TotalSeconds / 1000
                               - audioKbps);
    }
}
