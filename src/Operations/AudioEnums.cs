namespace Brarovia.Core.Operations;

/// <summary>How the audio stream is treated.</summary>
public enum AudioMode
{
    /// <summary>Re-encode with the chosen codec and bitrate.</summary>
    Encode,

    /// <summary>Stream-copy the source audio.</summary>
    Copy,

    /// <summary>Strip the audio track.</summary>
    Remove
}

/// <summary>Audio extracted from a video.</summary>
public enum AudioTarget
{
    /// <summary>
    /// Original is the default value of the enum.
    /// </summary>
    Original,
    Mp3,
    Wav
}
