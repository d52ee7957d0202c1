/*
 * Decodes an image file, applies one operation and encodes the result with SkiaSharp. Process maps
 * the file extension to a format and decodes through Load, which refuses animated or oversized
 * images and bakes the EXIF orientation into the pixels. It then picks convert, compress, resize
 * or rotate by the operation's type. Every branch ends in Encode, which sends BMP to BmpWriter and
 * flattens transparency onto white for JPEG. The encoded SKData comes back inside an ImageOutput
 * with the format, a name suffix and a note.
 */
using SkiaSharp;
using Brarovia.Core.Files;
using Brarovia.Core.Jobs;
using Brarovia.Core.Operations;

namespace Brarovia.Core.Media.Images;

/// <summary>A finished encode and the decisions taken on the way.</summary>
/// <param name="Note">
/// Something the naming grid cannot show, such as flattened transparency or the
/// quality the image was re-saved at.
/// </param>
public sealed record ImageOutput(SKData Data, MediaFormat Format, string? Suffix, string? Note);

/// <summary>
/// Decodes, transforms, and encodes images through SkiaSharp.
/// </summary>
public static class ImageProcessor
{
    /// <summary>Images with more pixels than this are refused.</summary>
    private const long MaxPixels = 300_000_000;

    public static ImageOutput Process(string sourcePath, Operation op, CancellationToken ct)
    {
        // An unrecognised extension is refused before the file is opened.
        var format = MediaFormats.FromPath(sourcePath)
            ?? throw new UserFacingException("This file type is not a supported image.");

        using var source = Load(sourcePath, ct);
        ct.ThrowIfCancellationRequested();
        // The rotated bitmap is built before the switch so that its using scope covers the encode
        // in the rotate branch. For every other operation it stays null.
        using var rotated = op is ImageRotate turn ? Rotate(source, turn.Degrees) : null;

        return op switch
        {
            ImageConvert convert => new(
                Encode(source, convert.Target, DefaultQuality(convert.Target)),
                convert.Target,
                null,
                convert.Target == MediaFormats.Jpeg && !source.Info.IsOpaque
                    ? "Transparent areas were filled with white (JPEG has no transparency)."
                    : null),

            ImageCompress compress => Compress(source, format, compress.Preset),
            ImageResize resize => Resize(source, format, resize.Spec),
            ImageRotate => new(
                Encode(rotated!, format, 95),
                format,
                "rotated",
                format.Lossless ? null : "Re-saved at quality 95."),

            _ => throw new ArgumentException($"{op.GetType().Name} is not an image operation.", nameof(op)),
        };
    }

    /// <summary>Pixel dimensions without decoding, for the queue row.</summary>
    public static (int Width, int Height) ReadSize(string path)
    {
        // Only the header is parsed here; no pixels are decoded. The quarter-turn test is the same
        // one ApplyOrigin uses, so this size matches what Load returns.
        using var stream = OpenRead(path);
        using var codec = SKCodec.Create(stream) ?? throw NotAnImage();
        var info = codec.Info;
        // A quarter-turn EXIF orientation swaps the axes; report what a viewer shows.
        return IsQuarterTurn(codec.EncodedOrigin)
            ? (info.Height, info.Width)
            : (info.Width, info.Height);
    }

    public static SKBitmap Load(string path, CancellationToken ct = default)
    {
        using var stream = OpenRead(path);
        using var codec = SKCodec.Create(stream) ?? throw NotAnImage();
        if (codec.FrameCount > 1)
        {
            throw new UserFacingException("Animated images are not supported yet, and converting would keep only the first frame.");
        }

        var info = codec.Info;
        // The cast to long keeps the product from overflowing int, which 50000×50000 would do. The
        // test is strictly greater, so 20000×15000 = 300,000,000 passes and 20000×15001 is
        // refused.
        if ((long)info.Width * info.Height > MaxPixels)
        {
            throw new UserFacingException($"The image is too large to process ({info.Width}×{info.Height}).");
        }

        // Opaque sources stay opaque; everything else decodes premultiplied.
        var dest = new SKImageInfo(
            info.Width,
            info.Height,
            SKColorType.Rgba8888,
            info.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul,
            info.ColorSpace);

        // The codec decodes straight into the new bitmap's pixel buffer, so the bitmap is created
        // with the same info that is passed to GetPixels.
        var bitmap = new SKBitmap(dest);
        var result = codec.GetPixels(dest, bitmap.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields whatever rows were
        // decoded.
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            bitmap.Dispose();
            throw new UserFacingException("The image could not be decoded. It may be damaged.", result.ToString());
        }

        // The bitmap is disposed before the cancellation exception, so its pixel memory is
        // released rather than left to the finalizer.
        if (ct.IsCancellationRequested)
        {
            bitmap.Dispose();
            ct.ThrowIfCancellationRequested();
        }

        var oriented = ApplyOrigin(bitmap, codec.EncodedOrigin);
        // ApplyOrigin returns the same instance for TopLeft. The decoded bitmap is disposed only
        // when a new, reoriented one replaced it.
        if (!ReferenceEquals(oriented, bitmap))
        {
            bitmap.Dispose();
        }

        return oriented;
    }

    /// <summary>
    /// PNG is always encoded at 100 whatever quality is passed; JPEG and WebP use the given
    /// quality. Any other format Id falls to null and then to the exception.
    /// </summary>
    public static SKData Encode(SKBitmap bitmap, MediaFormat format, int quality)
    {
        if (format == MediaFormats.Bmp)
        {
            // SkiaSharp has no native BMP encoder.
            return SKData.CreateCopy(BmpWriter.Write(bitmap));
        }

        // Only a non-opaque bitmap going to JPEG is flattened. The flattened copy is disposed when
        // Encode returns, and the caller's bitmap is never modified.
        using var flattened = format == MediaFormats.Jpeg && !bitmap.Info.IsOpaque
            ? Flatten(bitmap)
            : null;
        var working = flattened ?? bitmap;

        using var image = SKImage.FromBitmap(working);
        return (format.Id switch
        {
            "jpeg" => image.Encode(SKEncodedImageFormat.Jpeg, quality),
            "png" => image.Encode(SKEncodedImageFormat.Png, 100),
            "webp" => image.Encode(SKEncodedImageFormat.Webp, quality),
            _ => null,
        }) ?? throw new UserFacingException($"Encoding to {format.DisplayName} failed.");
    }

    // "Compress" keeps today's format but makes it smaller.
    private static ImageOutput Compress(SKBitmap bitmap, MediaFormat source, QualityPreset preset)
    {
        // Any preset other than Smaller or Balanced gets 90.
        var quality = preset switch
        {
            QualityPreset.Smaller => 65,
            QualityPreset.Balanced => 80,
            _ => 90,
        };

        // Quality is meaningless for PNG; re-encoding it is the saving there.
        var note = source.Lossless
            ? "PNG is lossless, so only a small saving is possible. Convert to WebP for much smaller files."
            : $"Re-saved at quality {quality}.";
        // The result can still come out larger. MediaExecutor.RejectIfNotSmaller refuses it
        // afterwards by comparing file sizes.
        return new(Encode(bitmap, source, quality), source, "compressed", note);
    }

    private static ImageOutput Resize(SKBitmap bitmap, MediaFormat source, ResizeSpec spec)
    {
        // When Apply yields the current size, NoGainException is thrown instead of re-encoding an
        // identical image.
        var (w, h) = spec.Apply(bitmap.Width, bitmap.Height);
        if (w == bitmap.Width && h == bitmap.Height)
        {
            throw new NoGainException($"Already {bitmap.Width}×{bitmap.Height}; resizing would not make it smaller.");
        }

        // Mipmapped linear when shrinking below half so fine detail doesn't alias away; Mitchell otherwise.
        var sampling = w < bitmap.Width / 2
            ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)
            : new SKSamplingOptions(SKCubicResampler.Mitchell);

        var info = new SKImageInfo(w, h, bitmap.ColorType, bitmap.AlphaType, bitmap.ColorSpace);
        using var output = bitmap.Resize(info, sampling)
            ?? throw new UserFacingException("Resizing failed.");

        // The suffix carries the new size, such as "800x600", and the output is saved at quality
        // 90.
        return new(Encode(output, source, 90), source, $"{w}x{h}", null);
    }

    /// <summary>
    /// Rotation baked into the pixels rather than left to EXIF, so every viewer
    /// shows the same orientation.
    /// </summary>
    public static SKBitmap Rotate(SKBitmap src, int degrees)
    {
        // This folds any angle into 0–359. For example, -90 gives (-90 + 360) % 360 = 270, and 450
        // gives (90 + 360) % 360 = 90.
        degrees = ((degrees % 360) + 360) % 360;
        bool swap = degrees is 90 or 270;

        var output = new SKBitmap(new SKImageInfo(
            swap ? src.Height : src.Width,
            swap ? src.Width : src.Height,
            src.ColorType,
            src.AlphaType,
            src.ColorSpace));
        using var canvas = new SKCanvas(output);
        // The steps move the origin to the output centre, rotate, then shift back by half the
        // source size. A 400×300 source at 90 degrees gives a 300×400 output, translated by (150,
        // 200), rotated, then by (-200, -150), so the two centres coincide.
        canvas.Translate(output.Width / 2f, output.Height / 2f);
        canvas.RotateDegrees(degrees);
        canvas.Translate(-src.Width / 2f, -src.Height / 2f);
        canvas.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
        return output;
    }

    // EXIF orientation: the file records how it should be turned for display;
    // bake that into the pixels.
    private static SKBitmap ApplyOrigin(SKBitmap src, SKEncodedOrigin origin)
    {
        // The input itself is returned unchanged here; Load relies on this reference equality to
        // know what to dispose.
        if (origin == SKEncodedOrigin.TopLeft)
        {
            return src;
        }

        bool swap = IsQuarterTurn(origin);
        var output = new SKBitmap(new SKImageInfo(
            swap ? src.Height : src.Width,
            swap ? src.Width : src.Height,
            src.ColorType,
            src.AlphaType,
            src.ColorSpace));

        using (var canvas = new SKCanvas(output))
        {
            float w = src.Width, h = src.Height;
            switch (origin)
            {
                // Each case maps source pixels into the output frame. For TopRight, Scale(-1, 1)
                // followed by Translate(-w, 0) sends x to w - x, a horizontal mirror. BottomLeft
                // does the same for y, and BottomRight turns 180 degrees about the centre.
                case SKEncodedOrigin.TopRight: canvas.Scale(-1, 1); canvas.Translate(-w, 0); break;
                case SKEncodedOrigin.BottomRight: canvas.RotateDegrees(180); canvas.Translate(-w, -h); break;
                case SKEncodedOrigin.BottomLeft: canvas.Scale(1, -1); canvas.Translate(0, -h); break;
                case SKEncodedOrigin.LeftTop: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
                case SKEncodedOrigin.RightTop: canvas.RotateDegrees(90); canvas.Translate(0, -h); break;
                case SKEncodedOrigin.RightBottom: canvas.RotateDegrees(-90); canvas.Scale(1, -1); canvas.Translate(-w, -h); break;
                case SKEncodedOrigin.LeftBottom: canvas.RotateDegrees(-90); canvas.Translate(-w, 0); break;
            }
            canvas.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
        }

        return output;
    }

    /// <summary>
    /// These four origins display with width and height swapped.
    /// </summary>
    private static bool IsQuarterTurn(SKEncodedOrigin origin)
        => origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

    /// <summary>
    /// The source is drawn over a white background into an opaque bitmap, so semi-transparent
    /// pixels blend toward white.
    /// </summary>
    private static SKBitmap Flatten(SKBitmap src)
    {
        var dest = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Rgba8888, SKAlphaType.Opaque, src.ColorSpace));
        using var canvas = new SKCanvas(dest);
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
        return dest;
    }

    private static int DefaultQuality(MediaFormat target)
        => target == MediaFormats.WebP ? 88 : 92;

    /// <summary>
    /// Sharing ReadWrite and Delete lets other programs keep writing, renaming or deleting the file
    /// while it is read. The buffer is 64 KiB and the access is hinted as sequential.
    /// </summary>
    private static FileStream OpenRead(string path) => new(
        path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);

    private static UserFacingException NotAnImage()
        => new("This file could not be read as an image. It may be damaged or use an unsupported variant.");
}
