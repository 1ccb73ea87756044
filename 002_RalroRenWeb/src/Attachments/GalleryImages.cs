/*
 * Turns uploaded image bytes into gallery JPEGs. Prepare checks the format and pixel limits,
 * decodes the image once and turns it upright with Upright. It then calls Draw for the full-size
 * picture and for every thumbnail size in the options. Draw fits the upright bitmap onto a canvas
 * of the requested size, filled with the colour that Background parses from the size's colour
 * string, and encodes it as JPEG at quality 90. Every rejection is an ApiException with status 413
 * or 422. The result holds the full image, the thumbnails keyed by size prefix, and the full
 * image's final dimensions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace RalroRen.Web.Attachments;

internal static class GalleryImages
{
    internal static GalleryImageSet Prepare(byte[] bytes, LegacyMediaObject options, int maximumSide = 0)
    {
        // The decoder answers null for data that is no usable image.
        using var codec = SKCodec.Create(new SKMemoryStream(bytes)) ?? throw Unusable();
        // Only these four encoded formats pass, so any other format the decoder recognises is
        // refused with 422 before any pixels are decoded.
        if (codec.EncodedFormat is not (SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Png
            or SKEncodedImageFormat.Bmp or SKEncodedImageFormat.Gif))
        {
            throw new Database.ApiException(422, "gallery_image", "Wybierz zdjęcie JPEG, PNG, BMP lub GIF.");
        }
        // The product is computed in long so that two large int sides cannot overflow. Both limits
        // are checked before decoding, so an oversized image is refused without allocating its
        // bitmap; each side is also capped on its own.
        if ((long)codec.Info.Width * codec.Info.Height > 24000000L || codec.Info.Width > 16000 || codec.Info.Height > 16000)
        {
            throw new Database.ApiException(413, "gallery_pixels", "Zdjęcie przekracza limit 24 milionów pikseli.");
        }
        // The whole image is decoded here, so a corrupt stream fails before any drawing happens.
        using var decoded = SKBitmap.Decode(codec) ?? throw Unusable();
        // The EXIF orientation turns the bitmap upright here so that the scaling and thumbnail
        // aspect below use the displayed width and height (5 to 8 swap them).
        using var image = Upright(decoded, codec.EncodedOrigin);
        // Scaling only shrinks: a MaxWidth of zero, or an image no wider than MaxWidth, keeps the
        // scale at 1. For example, 4000 wide with MaxWidth 1600 gives 0.4.
        var scale = options.MaxWidth > 0 && image.Width > options.MaxWidth
            ? (double)options.MaxWidth / image.Width : 1d;
        if (maximumSide > 0)
        {
            // The smaller factor wins, so this only ever tightens the scale and never enlarges the
            // image. For example, 4000x3000 with maximumSide 1000 gives 0.25, which replaces 0.4.
            scale = Math.Min(scale, (double)maximumSide / Math.Max(image.Width, image.Height));
        }
        // Rounding with a floor of 1 keeps a very thin image from producing a zero-sized bitmap.
        var fullWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
        var fullHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
        // The full image is drawn at exactly its scaled size, so the white fill shows only through
        // transparent pixels.
        var full = Draw(image, fullWidth, fullHeight, SKColors.White);
        var thumbnails = new System.Collections.Generic.Dictionary<string, byte[]>();
        foreach (var size in options.Sizes)
        {
            // Sizes with equal width and height produce the same prefix, so a later entry replaces
            // the earlier thumbnail.
            thumbnails[size.Prefix] = Draw(image, size.Width, size.Height, Background(size.Color));
        }
        // The 20 MB cap (20 × 1024 × 1024 bytes) applies to the encoded output and is checked only
        // after every thumbnail has been drawn.
        if (full.Length > 20971520 || thumbnails.Values.Any(v => v.Length > 20971520))
        {
            throw new Database.ApiException(413, "gallery_size", "Zdjęcie po konwersji przekracza limit 20 MB.");
        }
        return new GalleryImageSet(full, thumbnails, fullWidth, fullHeight);
    }

    private static Database.ApiException Unusable() =>
        new(422, "gallery_image", "Plik nie jest poprawnym zdjęciem JPEG, PNG, BMP lub GIF.");

    /// <summary>
    /// Fits the whole image inside width x height while keeping its aspect, and centres it; the
    /// uncovered strips keep the background colour. For example, 400x300 into 100x100 gives scale
    /// 0.25, a 100x75 target and a top offset of (100 - 75) / 2 = 12 by integer division.
    /// </summary>
    private static byte[] Draw(SKBitmap image, int width, int height, SKColor background)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(background);
            var scale = Math.Min((double)width / image.Width,
                (double)height / image.Height);
            var targetWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
            var targetHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
            using var source = SKImage.FromBitmap(image);
            canvas.DrawImage(source, SKRect.Create((width - targetWidth) / 2,
                (height - targetHeight) / 2, targetWidth, targetHeight),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        using var output = new MemoryStream();
        bitmap.Encode(output, SKEncodedImageFormat.Jpeg, 90);
        return output.ToArray();
    }

    /// <summary>
    /// The bitmap as the EXIF orientation shows it: each origin maps a pixel (x, y) of the stored
    /// W x H image to its displayed place, e.g. RightTop (6, turned 90° clockwise) to (H - y, x).
    /// </summary>
    private static SKBitmap Upright(SKBitmap image, SKEncodedOrigin origin)
    {
        float w = image.Width, h = image.Height;
        SKMatrix? matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
            _ => null
        };
        // Upright origins, and any origin not listed, need no transform. A copy is returned so
        // that the caller always owns a bitmap it can dispose separately from its input.
        if (matrix is null) return image.Copy();
        // This relies on the enum order, where LeftTop and the origins after it are the quarter
        // turns whose output width and height are the source's height and width.
        var swap = origin >= SKEncodedOrigin.LeftTop;
        var result = new SKBitmap(swap ? image.Height : image.Width, swap ? image.Width : image.Height);
        using var canvas = new SKCanvas(result);
        // The matrix already carries the translation into the new bounds, so drawing at 0,0 fills
        // the result exactly.
        canvas.SetMatrix(matrix.Value);
        canvas.DrawBitmap(image, 0, 0);
        return result;
    }

    /// <summary>
    /// Accepts the names clWhite and clBlack in any case, a '$' hex value, or a '#RRGGBB' string;
    /// anything else ends in a 422.
    /// </summary>
    private static SKColor Background(string value)
    {
        if (value.Equals("clWhite", StringComparison.OrdinalIgnoreCase))
        {
            return SKColors.White;
        }
        if (value.Equals("clBlack", StringComparison.OrdinalIgnoreCase))
        {
            return SKColors.Black;
        }
        if (value.StartsWith('$') && int.TryParse(
            value[1..], NumberStyles.HexNumber, null, out var bgr))
        {
            // The low byte is red, the next green and the third blue. For example, $FF0000 gives
            // red 0, green 0 and blue 255.
            return new SKColor(
                (byte)(bgr & 0xff), (byte)((bgr >> 8) & 0xff), (byte)((bgr >> 16) & 0xff));
        }
        // The length check admits only the '#RRGGBB' shape, so shorter or alpha forms that
        // TryParse might accept are refused.
        if (value.StartsWith('#') && value.Length == 7 && SKColor.TryParse(value, out var color))
        {
            return color;
        }
        throw new Database.ApiException(
            422, "gallery_color", "Nieobsługiwany kolor tła miniatury w XML.");
    }
}
