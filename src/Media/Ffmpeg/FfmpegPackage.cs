namespace Brarovia.Core.Media.Ffmpeg;

/// <summary>A downloadable FFmpeg build, with the byte size and SHA-256 it is checked against.</summary>
public sealed record FfmpegPackage(string Version, string Url, long Size, string Sha256);
