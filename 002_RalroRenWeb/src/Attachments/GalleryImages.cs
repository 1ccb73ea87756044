using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace RalroRen.Web.Attachments;

/// <summary>
/// Turns an uploaded photo into a full JPEG plus one JPEG thumbnail per configured size. Every
/// rejection surfaces as an ApiException with status 422 or 413.
/// </summary>
internal static class GalleryImages
{
    internal static GalleryImageSet Prepare(byte[] bytes, LegacyMediaObject options, int maximumSide = 0)
    {
        if (!OperatingSystem.IsWindows())
        {
            // System.Drawing scaling only runs on Windows, so other platforms get a client error
            // instead of PlatformNotSupportedException.
            throw new Database.ApiException(422, "gallery_windows", "Skalowanie zdjęć wymaga systemu Windows.");
        }

        try
        {
            return PrepareWindows(bytes, options, maximumSide);
        }
        catch (Database.ApiException)
        {
            // Our own rejections (format, pixel limit, output size) pass through unchanged so
            // their specific codes are kept.
            throw;
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or
            System.Runtime.InteropServices.ExternalException)
        {
            // GDI+ reports undecodable or corrupt data as ArgumentException, OutOfMemoryException
            // or ExternalException, so all three mean the upload is not a usable image.
            throw new Database.ApiException(
                422, "gallery_image", "Plik nie jest poprawnym zdjęciem JPEG, PNG, BMP lub GIF.", ex);
        }
    }

    [SupportedOSPlatform("windows")]
    private static GalleryImageSet PrepareWindows(byte[] bytes, LegacyMediaObject options, int maximumSide)
    {
        using var input = new MemoryStream(bytes, writable: false);
        // Validation is requested on load, so a corrupt stream fails here before any drawing
        // happens.
        using var image = System.Drawing.Image.FromStream(input, false, true);
        if (image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid
            && image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Png.Guid
            && image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Bmp.Guid
            && image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Gif.Guid)
        {
            throw new Database.ApiException(422, "gallery_image", "Wybierz zdjęcie JPEG, PNG, BMP lub GIF.");
        }
        // The product is widened to long so it cannot overflow. The pixel limit and the per-side
        // limit both apply: 16000x1500 passes, while 5000x5000 (25 million pixels) is rejected.
        if ((long)image.Width * image.Height > 24000000L || image.Width > 16000 || image.Height > 16000)
        {
            throw new Database.ApiException(413, "gallery_pixels", "Zdjęcie przekracza limit 24 milionów pikseli.");
        }
        // 0x112 is the EXIF orientation tag. The bitmap is turned upright here so that the scaling
        // and thumbnail aspect below use the displayed width and height.
        if (image.PropertyIdList.Contains(0x112))
        {
            var orientation = image.GetPropertyItem(0x112)?.Value;
            if (orientation is { Length: >= 2 })
            {
                var type = BitConverter.ToUInt16(orientation, 0) switch
                {
                    2 => System.Drawing.RotateFlipType.RotateNoneFlipX,
                    3 => System.Drawing.RotateFlipType.Rotate180FlipNone,
                    4 => System.Drawing.RotateFlipType.Rotate180FlipX,
                    5 => System.Drawing.RotateFlipType.Rotate90FlipX,
                    6 => System.Drawing.RotateFlipType.Rotate90FlipNone,
                    7 => System.Drawing.RotateFlipType.Rotate270FlipX,
                    8 => System.Drawing.RotateFlipType.Rotate270FlipNone,
                    _ => System.Drawing.RotateFlipType.RotateNoneFlipNone
                };
                // RotateFlip swaps Width and Height for the 90/270 cases, which is why scaling
                // reads them only after this step.
                if (type != System.Drawing.RotateFlipType.RotateNoneFlipNone) image.RotateFlip(type);
            }
        }
        // Only downscales. For example, MaxWidth 1200 with a 3000-wide image gives scale 0.4,
        // while a narrower image keeps scale 1.
        var scale = options.MaxWidth > 0 && image.Width > options.MaxWidth
            ? (double)options.MaxWidth / image.Width : 1d;
        if (maximumSide > 0)
        {
            // The longer side is capped as well. For example, 3000x4000 with maximumSide 1000
            // gives min(0.4, 0.25) = 0.25, which yields 750x1000.
            scale = Math.Min(scale, (double)maximumSide / Math.Max(image.Width, image.Height));
        }
        // Clamped to at least 1 so a tiny scale cannot produce a zero-sized bitmap, which would
        // throw.
        var fullWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
        var fullHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
        var full = Draw(image, fullWidth, fullHeight, System.Drawing.Color.White);
        var thumbnails = new System.Collections.Generic.Dictionary<string, byte[]>();
        foreach (var size in options.Sizes)
        {
            // The key is the size prefix, so two sizes with the same width and height keep only
            // the last thumbnail.
            thumbnails[size.Prefix] = Draw(image, size.Width, size.Height, Background(size.Color));
        }
        // 20971520 bytes is 20 MiB, and the cap applies to each encoded output separately.
        if (full.Length > 20971520 || thumbnails.Values.Any(v => v.Length > 20971520))
        {
            throw new Database.ApiException(413, "gallery_size", "Zdjęcie po konwersji przekracza limit 20 MB.");
        }
        return new GalleryImageSet(full, thumbnails, fullWidth, fullHeight);
    }

    /// <summary>
    /// Fits the image inside width x height keeping its aspect ratio, centred on a background fill.
    /// JPEG has no alpha, so transparent areas show the background colour.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] Draw(
        System.Drawing.Image image, int width, int height, System.Drawing.Color background)
    {
        using var canvas = new System.Drawing.Bitmap(
            width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = System.Drawing.Graphics.FromImage(canvas))
        {
            graphics.Clear(background);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Fit scale: for example, 400x300 into a 200x200 box gives 0.5, drawing 200x150 at y
            // offset 25.
            var scale = Math.Min((double)width / image.Width,
                (double)height / image.Height);
            var targetWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
            var targetHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
            graphics.DrawImage(image, (width - targetWidth) / 2,
                (height - targetHeight) / 2, targetWidth, targetHeight);
        }
        using var output = new MemoryStream();
        canvas.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
        return output.ToArray();
    }

    /// <summary>
    /// Accepts colour names, "$" hex in blue-green-red byte order, and "#RRGGBB". Anything else is
    /// rejected rather than guessed.
    /// </summary>
    private static System.Drawing.Color Background(string value)
    {
        if (value.Equals("clWhite", StringComparison.OrdinalIgnoreCase))
        {
            return System.Drawing.Color.White;
        }
        if (value.Equals("clBlack", StringComparison.OrdinalIgnoreCase))
        {
            return System.Drawing.Color.Black;
        }
        if (value.StartsWith('$') && int.TryParse(
            value[1..], NumberStyles.HexNumber, null, out var bgr))
        {
            // The low byte is red and the high byte is blue, so "$0000FF" gives pure red.
            return System.Drawing.Color.FromArgb(
                bgr & 0xff, (bgr >> 8) & 0xff, (bgr >> 16) & 0xff);
        }
        if (value.StartsWith('#') && value.Length == 7)
        {
            return System.Drawing.ColorTranslator.FromHtml(value);
        }
        throw new Database.ApiException(
            422, "gallery_color", "Nieobsługiwany kolor tła miniatury w XML.");
    }
}
