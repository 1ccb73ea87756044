/*
 * Turns a batch of uploaded photos into single-page PDFs. `ConvertBatch` first validates the
 * batch. For each photo it calls `Create`, which prepares the image through
 * `GalleryImages.Prepare` and writes it with PDFium via `Write`. It also keeps a running size
 * total, shortens titles and builds replay keys. `Write` creates a page the same size as the image
 * and places the prepared JPEG on it. It saves to memory through callbacks whose delegates are
 * kept alive until PDFium returns.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Printing;
using PDFiumCore;

namespace RalroRen.Web.Attachments;

// Wraps each prepared JPEG photo in a single-page PDF attachment.
internal static class PhotoAttachmentPdf
{
    internal static IReadOnlyList<GalleryUploadPart> ConvertBatch(
        IReadOnlyList<GalleryUploadPart> photos, int maximumSide,
        CancellationToken ct)
    {
        DatabaseSession.ValidateGalleryBatch(photos);
        var result = new List<GalleryUploadPart>(photos.Count);
        long total = 0;
        foreach (var photo in photos)
        {
            ct.ThrowIfCancellationRequested();
            var title = System.IO.Path.GetFileNameWithoutExtension(photo.FileName) + ".pdf";
            var rawTitle = string.IsNullOrWhiteSpace(photo.Title) ? title : photo.Title;
            // The legacy file field limits the filename stem, not `.pdf`.
            var stem = System.IO.Path.GetExtension(rawTitle).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                ? rawTitle[..^4] : rawTitle;
            // Do not cut inside a surrogate pair.
            var length = Math.Min(stem.Length, 236);
            // A 300-char stem is cut to 236. If char 235 is a high surrogate, 235 chars are kept
            // instead.
            if (length > 0 && char.IsHighSurrogate(stem[length - 1])) length--;
            var pdf = Create(photo.Bytes, maximumSide);
            total += pdf.Length;
            // The total is cumulative and checked after each conversion, so the batch fails as
            // soon as the sum passes 100 MiB.
            if (total > 100L * 1024 * 1024)
                throw new ApiException(413, "gallery_batch_size",
                    "Pakiet po konwersji do PDF przekracza 100 MB. Podziel zdjęcia na mniejsze partie.");
            // The replay key identifies the original photo, not the generated PDF bytes.
            var replay = photo.UploadId is { } id
                ? id.ToString("N") + ":" + Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(photo.Bytes)) + ":"
                + maximumSide.ToString(CultureInfo.InvariantCulture) : null;
            // `FileName` comes from the original file name, while `Title` is the shortened stem
            // plus ".pdf". The replay key joins the upload id, the SHA-256 hex of the original
            // bytes and `maximumSide` with colons. It is null when there is no upload id.
            result.Add(photo with
            {
                FileName = title, Title = stem[..length] + ".pdf", Bytes = pdf,
                PhotoReplayKey = replay
            });
        }
        return result;
    }

    internal static byte[] Create(byte[] bytes, int maximumSide)
    {
        // The media object passed here is blank: no sizes and a max width of 0, so only
        // `maximumSide` is given as a size limit.
        var image = GalleryImages.Prepare(bytes, new("", "0", false, false, null, 0,
            Array.Empty<GallerySize>()), maximumSide);
        return LegacyPdfTemplate.WithPdfium(() => Write(image));
    }

    private static unsafe byte[] Write(GalleryImageSet image)
    {
        var document = PDFiumCore.fpdf_edit.FPDF_CreateNewDocument() ?? throw Invalid();
        try
        {
            // The page size in points equals the image size in pixels, so one pixel maps to one
            // point.
            var page = PDFiumCore.fpdf_edit.FPDFPageNew(document, 0,
                image.Width, image.Height) ?? throw Invalid();
            try
            {
                var pageObject = PDFiumCore.fpdf_edit.FPDFPageObjNewImageObj(document)
                    ?? throw Invalid();
                // Tracks who must free the image object. It stays true until
                // `FPDFPageInsertObject` has been called, so any earlier failure destroys the
                // object in the finally block.
                var owned = true;
                try
                {
                    // Loading the JPEG inline keeps its DCTDecode stream instead
                    // of embedding a decoded bitmap.
                    var jpeg = image.Main;
                    PDFiumCore.Delegates.Func_int___IntPtr_ulong_bytePtr_ulong read =
                        (_, offset, buffer, length) =>
                        {
                            // A read outside the buffer returns 0, which PDFium treats as failure.
                            // For example, with a 1000-byte JPEG, offset 900 and length 200 are
                            // rejected.
                            if (offset > (ulong)jpeg.Length || length > (ulong)(jpeg.Length - (long)offset))
                                return 0;
                            jpeg.AsSpan((int)offset, (int)length).CopyTo(new Span<byte>(buffer,
                                (int)length));
                            return 1;
                        };
                    using (var access = new PDFiumCore.FPDF_FILEACCESS
                    {
                        MFileLen = (ulong)jpeg.Length, MGetBlock = read
                    })
                    {
                        var loaded = PDFiumCore.fpdf_edit.FPDFImageObjLoadJpegFileInline(null, 0,
                            pageObject, access);
                        // The delegate must stay reachable until the native call returns, or the
                        // GC could collect it while PDFium still holds its pointer.
                        GC.KeepAlive(read);
                        if (loaded == 0
                            || PDFiumCore.fpdf_edit.FPDFImageObjSetMatrix(pageObject,
                                image.Width, 0, 0, image.Height, 0, 0) == 0)
                            throw Invalid();
                        var inserted = PDFiumCore.fpdf_edit.FPDFPageInsertObject(page, pageObject);
                        // After insertion PDFium owns the object.
                        owned = false;
                        if (inserted == 0 || PDFiumCore.fpdf_edit.FPDFPageGenerateContent(page) == 0)
                            throw Invalid();
                    }
                }
                finally
                {
                    if (owned) PDFiumCore.fpdf_edit.FPDFPageObjDestroy(pageObject);
                }
            }
            finally
            {
                PDFiumCore.fpdfview.FPDF_ClosePage(page);
            }
            using var output = new MemoryStream();
            PDFiumCore.Delegates.Func_int___IntPtr___IntPtr_ulong write = (_, buffer, length) =>
            {
                // Output is capped at 20 MiB. If 10 bytes remain and an 11-byte block arrives,
                // returning 0 makes the save fail, which leads to `Invalid`.
                if (length > (ulong)(20L * 1024 * 1024 - output.Length)) return 0;
                output.Write(new ReadOnlySpan<byte>((void*)buffer, (int)length));
                return 1;
            };
            using var save = new PDFiumCore.FPDF_FILEWRITE_ { Version = 1, WriteBlock = write };
            var saved = PDFiumCore.fpdf_save.FPDF_SaveAsCopy(document, save, 0);
            // This keeps the write delegate alive during `FPDF_SaveAsCopy` for the same reason as
            // the read delegate.
            GC.KeepAlive(write);
            if (saved == 0) throw Invalid();
            return output.ToArray();
        }
        finally
        {
            // The page is closed before this point, and the document closes even when an earlier
            // step throws.
            PDFiumCore.fpdfview.FPDF_CloseDocument(document);
        }
    }
    private static ApiException Invalid() => new(422, "source_photo_pdf",
        "Nie można zapisać zdjęcia w załączniku PDF.");
}
