/*
 * Turns an SKBitmap into the bytes of an uncompressed BMP file. Write converts the pixels to BGRA
 * and, when the source is not opaque and the copy is premultiplied, moves them into a
 * straight-alpha bitmap. Encode then fills one zeroed buffer in three parts: the 14-byte file
 * header, then either a 40-byte info header (24-bit, no alpha) or a 108-byte V4 header (32-bit
 * with channel masks), then the rows in bottom-up order.
 */
using System.Buffers.Binary;
using SkiaSharp;

namespace Brarovia.Core.Media.Images;

/// <summary>
/// Writes a bottom-up uncompressed BITMAPINFOHEADER (or V4 with alpha) BMP.
/// </summary>
internal static class BmpWriter
{
    public static byte[] Write(SKBitmap source)
    {
        using var bgra = source.Copy(SKColorType.Bgra8888)
            ?? throw new InvalidOperationException("Could not convert pixels for BMP.");

        var width = bgra.Width;
        var height = bgra.Height;
        // Alpha is decided from the caller's bitmap, not from the copy, and it selects the 32-bit
        // V4 layout in Encode.
        var hasAlpha = !source.Info.IsOpaque;

        if (hasAlpha && bgra.AlphaType == SKAlphaType.Premul)
        {
            // BMP expects straight alpha, so copy into an unpremultiplied bitmap.
            using var tagged = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            bgra.CopyTo(tagged);
            return Encode(tagged, width, height, hasAlpha);
        }

        return Encode(bgra, width, height, hasAlpha);
    }

    private static byte[] Encode(SKBitmap bgra, int w, int h, bool alpha)
    {
        int bpp = alpha ? 4 : 3;
        // Each BMP row is padded to a multiple of 4 bytes. For w = 5 at 3 bytes per pixel, 15 + 3
        // = 18, and 18 & ~3 = 16. The padding bytes stay zero because the new array starts
        // zero-filled.
        int rowBytes = ((w * bpp) + 3) & ~3;
        int headerSize = alpha ? 108 : 40;
        int pixelOffset = 14 + headerSize;
        int fileSize = pixelOffset + (rowBytes * h);

        var buf = new byte[fileSize];
        Span<byte> s = buf.AsSpan();
        s[0] = (byte)'B';
        s[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(s[2..], fileSize);
        BinaryPrimitives.WriteInt32LittleEndian(s[10..], pixelOffset);

        var h14 = s[14..];
        BinaryPrimitives.WriteInt32LittleEndian(h14, headerSize);
        BinaryPrimitives.WriteInt32LittleEndian(h14[4..], w);
        BinaryPrimitives.WriteInt32LittleEndian(h14[8..], h);
        BinaryPrimitives.WriteInt16LittleEndian(h14[12..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(h14[14..], (short)(bpp * 8));
        BinaryPrimitives.WriteInt32LittleEndian(h14[16..], alpha ? 3 : 0); // BI_BITFIELDS or BI_RGB
        BinaryPrimitives.WriteInt32LittleEndian(h14[20..], rowBytes * h);
        // These are the resolution fields in pixels per metre; 2835 is about 72 DPI.
        BinaryPrimitives.WriteInt32LittleEndian(h14[24..], 2835);
        BinaryPrimitives.WriteInt32LittleEndian(h14[28..], 2835);

        if (alpha)
        {
            // These are the masks for red, green, blue and alpha. A BGRA pixel read as a
            // little-endian 32-bit value has blue in the low byte and alpha in the high byte.
            BinaryPrimitives.WriteUInt32LittleEndian(h14[40..], 0x00FF0000);
            BinaryPrimitives.WriteUInt32LittleEndian(h14[44..], 0x0000FF00);
            BinaryPrimitives.WriteUInt32LittleEndian(h14[48..], 0x000000FF);
            BinaryPrimitives.WriteUInt32LittleEndian(h14[52..], 0xFF000000);
            BinaryPrimitives.WriteUInt32LittleEndian(h14[56..], 0x73524742u); // LCS_sRGB
        }

        // Bottom-up rows; source pixels are already BGRA, 4 bytes each.
        var px = bgra.GetPixelSpan();
        // The source stride can exceed w * 4, so rows are located by RowBytes and only the first w
        // * 4 bytes of each are taken.
        int srcStride = bgra.RowBytes;
        for (int y = 0; y < h; y++)
        {
            var srcRow = px.Slice(y * srcStride, w * 4);
            // Source row y lands at destination row h - 1 - y. With h = 4, the top row (y = 0)
            // goes to row 3, the last in the file.
            var dstRow = s[(pixelOffset + ((h - 1 - y) * rowBytes))..].Slice(0, rowBytes);
            if (alpha)
            {
                srcRow.CopyTo(dstRow);
            }
            else
            {
                for (int x = 0; x < w; x++)
                {
                    // In the 24-bit layout the fourth byte of each source pixel is dropped.
                    dstRow[x * 3 + 0] = srcRow[x * 4 + 0];   // B
                    dstRow[x * 3 + 1] = srcRow[x * 4 + 1];   // G
                    dstRow[x * 3 + 2] = srcRow[x * 4 + 2];   // R
                }
            }
        }

        return buf;
    }
}
