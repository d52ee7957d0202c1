namespace Brarovia.Core.Operations;

/// <summary>How a resize target is given.</summary>
public enum ResizeMode { Percent, Fit, Exact }

/// <summary>
/// The member names form compress leaf ids in lower case.
/// </summary>
public enum QualityPreset { Smaller, Balanced, Higher }

/// <summary>Where a job's work runs.</summary>
public enum WorkLane
{
    /// <summary>In process with SkiaSharp.</summary>
    Image,

    /// <summary>Externally with FFmpeg.</summary>
    Ffmpeg
}
