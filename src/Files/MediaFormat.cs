namespace Brarovia.Core.Files;

/// <summary>A file format the engine reads or writes.</summary>
/// <param name="Id">Lower-case id; action leaf ids and encoder switches use it.</param>
/// <param name="Extension">File extension without the dot.</param>
public sealed record MediaFormat(string Id, string DisplayName, string Extension, FileKind Kind, bool Lossless);

/// <summary>The formats the actions offer, and the lookup from a file's extension.</summary>
public static class MediaFormats
{
    public static readonly MediaFormat WebP = new("webp", "WebP", "webp", FileKind.Image, false);
    public static readonly MediaFormat Jpeg = new("jpeg", "JPEG", "jpg", FileKind.Image, false);
    public static readonly MediaFormat Png = new("png", "PNG", "png", FileKind.Image, true);
    public static readonly MediaFormat Bmp = new("bmp", "BMP", "bmp", FileKind.Image, true);
    public static readonly MediaFormat Mp3 = new("mp3", "MP3", "mp3", FileKind.Audio, false);
    public static readonly MediaFormat M4a = new("m4a", "M4A", "m4a", FileKind.Audio, false);
    public static readonly MediaFormat Wav = new("wav", "WAV", "wav", FileKind.Audio, true);
    public static readonly MediaFormat Flac = new("flac", "FLAC", "flac", FileKind.Audio, true);
    public static readonly MediaFormat Mp4 = new("mp4", "MP4", "mp4", FileKind.Video, false);
    public static readonly MediaFormat WebM = new("webm", "WebM", "webm", FileKind.Video, false);

    private static readonly MediaFormat[] All = [WebP, Jpeg, Png, Bmp, Mp3, M4a, Wav, Flac, Mp4, WebM];

    /// <summary>The format named by the path's extension, case-insensitive; null for any other.</summary>
    public static MediaFormat? FromPath(string path)
    {
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // .jpeg is the one second spelling; every other format has a single extension.
        return extension == "jpeg" ? Jpeg : All.FirstOrDefault(f => f.Extension == extension);
    }
}
