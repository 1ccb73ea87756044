/*
 * Maps the HTTP endpoints for record attachments, the gallery, photo collectors, attachment
 * storage settings and attachment recovery. Most handlers are thin wrappers: they bind route
 * values, a JSON body or a multipart form, pass them with injected services to FormService or
 * DatabaseSession, and wrap the result as JSON or a file response. Multipart handlers first read
 * the body through ReadUpload, which takes one file plus one metadata field, or
 * ReadCollectorUpload, which takes a batch of up to 20 photos with per-photo metadata. Both
 * readers raise the request body limit, enforce count and size rules and return raw bytes. No
 * state is kept between requests, and every limit is a constant inside the method that uses it.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Attachments;

/// <summary>
/// Holds only route registration and the two upload readers; it has no fields.
/// </summary>
public static class AttachmentEndpoints
{
    /// <summary>
    /// ASP.NET Core routing prefers literal segments over parameters, so paths such as
    /// /api/gallery/upload or /api/attachments/list never bind to an {id} route.
    /// </summary>
    public static void MapAttachments(this WebApplication app)
    {
        // The JSON body binds to NativeAttachmentEditorRequest, and FormService comes from
        // dependency injection.
        app.MapPost("/api/forms/{module}/{key}/records/{id}/attachment-editor", async (
            string module,
            string key,
            string id,
            NativeAttachmentEditorRequest request,
            FormService forms,
            CancellationToken ct) => Results.Json(await forms.AttachmentEditorAsync(module, key, id, request, ct)));

        // The download uses POST so the editor request can travel in the body, and the bytes
        // return as generic binary content under file.FileName.
        app.MapPost("/api/forms/{module}/{key}/records/{id}/attachment-editor/download", async (
            string module,
            string key,
            string id,
            NativeAttachmentEditorRequest request,
            FormService forms,
            AttachmentFtp ftp,
            CancellationToken ct) =>
        {
            var file = await forms.DownloadAttachmentEditorAsync(module, key, id, request, ftp, ct);
            return Results.File(file.Bytes, "application/octet-stream", file.FileName);
        });

        // This is the save without a file; the named ct: argument skips the name and bytes
        // parameters that the upload route below fills in positionally.
        app.MapPost("/api/forms/{module}/{key}/records/{id}/attachment-editor/save", async (
            string module,
            string key,
            string id,
            NativeAttachmentEditorSaveRequest request,
            FormService forms,
            AttachmentFtp ftp,
            CancellationToken ct) => Results.Json(await forms.SaveAttachmentEditorAsync(module, key, id, request, ftp, ct: ct)));

        // This is the multipart form of save: any non-default subject makes ReadUpload use
        // attachment_ error codes, and the metadata field must hold the same JSON shape as the
        // save route's body.
        app.MapPost("/api/forms/{module}/{key}/records/{id}/attachment-editor/upload", async (
            string module,
            string key,
            string id,
            HttpContext context,
            FormService forms,
            AttachmentFtp ftp,
            CancellationToken ct) =>
        {
            var form = await ReadUpload(context, ct, "załącznik");
            // Web defaults give camelCase, case-insensitive property matching, and a JSON literal
            // null deserializes to null and becomes a 400.
            var request = System.Text.Json.JsonSerializer.Deserialize<NativeAttachmentEditorSaveRequest>(form.Request, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) ?? throw new ApiException(400, "attachment_request", "Brakuje danych okna załącznika.");
            return Results.Json(await forms.SaveAttachmentEditorAsync(module, key, id, request, ftp, form.Name, form.Bytes, ct));
        });

        // The response is always labelled image/jpeg, whatever bytes DownloadThumbnailAsync
        // returns.
        app.MapPost("/api/thumbnails/{ticket}", async (string ticket, DatabaseSession db, AttachmentFtp ftp, CancellationToken ct) =>
            Results.File(await db.DownloadThumbnailAsync(ticket, ftp, ct), "image/jpeg"));

        app.MapPost("/api/gallery/list", async (GalleryListRequest request, DatabaseSession db, FormCatalog forms, PascalRuntime runtime, CancellationToken ct) =>
            Results.Json(await db.ListGalleryAsync(forms, request, ct, runtime)));
        // The Thumbnail flag in the body decides the response shape, not which route was called.
        app.MapPost("/api/gallery/{id}/download", async (
            string id,
            GalleryOperationRequest request,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            CancellationToken ct) =>
        {
            var file = await db.DownloadGalleryAsync(forms, ftp, id, request, ct);
            // A thumbnail comes back inline as image/jpeg with no file name, and anything else
            // comes back as a named binary download.
            return request.Thumbnail ? Results.File(file.Bytes, "image/jpeg") : Results.File(file.Bytes, "application/octet-stream", file.FileName);
        });
        app.MapPut("/api/gallery/{id}", async (
            string id,
            GalleryEditRequest request,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) => Results.Json(await db.EditGalleryAsync(config, forms, ftp, id, request, ct)));
        // The removal result is wrapped as { protocolId }.
        app.MapPost("/api/gallery/{id}/remove", async (
            string id,
            GalleryOperationRequest request,
            DatabaseSession db,
            FormCatalog forms,
            IConfiguration config,
            CancellationToken ct) => Results.Json(new { protocolId = await db.RemoveGalleryAsync(config, forms, id, request, ct) }));
        // ReadUpload is called with its default subject, so failures carry gallery_request or
        // gallery_size codes.
        app.MapPost("/api/gallery/upload", async (
            HttpContext context,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) =>
        {
            var form = await ReadUpload(context, ct);
            var request = System.Text.Json.JsonSerializer.Deserialize<GalleryUploadRequest>(
                form.Request,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
                ?? throw new ApiException(400, "gallery_request", "Brakuje powiązania galerii.");
            return Results.Json(await db.AddGalleryAsync(config, forms, ftp, request, form.Name, form.Bytes, ct));
        });
        // The selector returns null when Scope or Target is missing, and ReadCollectorUpload turns
        // that null into a 400 before any file is read into memory.
        app.MapPost("/api/gallery/collector-upload", async (
            HttpContext context,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            PascalRuntime runtime,
            IConfiguration config,
            CancellationToken ct) =>
        {
            var (request, parts) = await ReadCollectorUpload<GalleryCollectorUpload>(context, item => item.Scope is null || item.Target is null ? null : item.Photos, ct);
            return Results.Json(await db.AddSourceGalleryBatchAsync(config, forms, ftp, runtime, request, parts, ct));
        });

        app.MapGet("/api/settings/attachments", async (DatabaseSession db, CancellationToken ct) =>
            Results.Json(await db.GetAttachmentSettingsAsync(ct)));
        app.MapPut("/api/settings/attachments", async (AttachmentSettingsRequest request, DatabaseSession db, IConfiguration config, CancellationToken ct) =>
        {
            // Mode "1" is rejected with 422 before anything is saved, and a request whose Settings
            // is null passes through to SaveAttachmentSettingsAsync unchanged.
            if (request.Settings?.Mode == "1") throw new ApiException(422, "attachment_database_storage_retired", "Wybierz katalog lub serwer FTP jako miejsce przechowywania załączników.");
            return Results.Json(await db.SaveAttachmentSettingsAsync(config, request, ct));
        });
        // The boolean outcome is returned as { ok }.
        app.MapPost("/api/settings/attachments/ftp-test", async (
            AttachmentSettingsRequest request,
            DatabaseSession db,
            AttachmentFtp ftp,
            CancellationToken ct) => Results.Json(new { ok = await db.TestAttachmentFtpAsync(request, ftp, ct) }));
        // Preview and copy call the same method and differ only in the flag, false here and true
        // in the copy route.
        app.MapPost("/api/settings/attachments/compatibility/preview", async (
            AttachmentCompatibilityRequest request,
            DatabaseSession db,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) => Results.Json(
                await db.CopyAttachmentCompatibilityAsync(config, request, ftp, false, ct)));
        app.MapPost("/api/settings/attachments/compatibility/copy", async (
            AttachmentCompatibilityRequest request,
            DatabaseSession db,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) => Results.Json(
                await db.CopyAttachmentCompatibilityAsync(config, request, ftp, true, ct)));

        // The body binds directly as an AttachmentTarget with no wrapper object.
        app.MapPost("/api/attachments/recovery/preview", async (
            AttachmentTarget target,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) => Results.Json(
                await db.PreviewAttachmentRecoveryAsync(config, forms, ftp, target, ct)));

        // The recovery result is returned under the property restored.
        app.MapPost("/api/attachments/recovery/apply", async (
            AttachmentRecoveryRequest request,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) => Results.Json(new
            {
                restored = await db.RecoverAttachmentsAsync(config, forms, ftp, request, ct)
            }));

        app.MapPost("/api/attachments/{id}/metadata", async (string id, AttachmentMetadataRequest request, DatabaseSession db, FormCatalog forms, CancellationToken ct) =>
            Results.Json(await db.ReadAttachmentMetadataAsync(forms, id, request, ct)));
        app.MapPost("/api/attachments/{id}/metadata/edit", async (
            string id,
            AttachmentMetadataEditRequest request,
            DatabaseSession db,
            FormCatalog forms,
            IConfiguration config,
            CancellationToken ct) => Results.Json(await db.EditAttachmentMetadataAsync(config, forms, id, request, ct)));
        // The replacement reads its metadata into the same AttachmentMetadataEditRequest type that
        // the plain metadata edit route takes as JSON.
        app.MapPost("/api/attachments/{id}/replace", async (
            string id,
            HttpContext context,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) =>
        {
            var form = await ReadUpload(context, ct, "załącznik");
            var request = System.Text.Json.JsonSerializer.Deserialize<AttachmentMetadataEditRequest>(
                form.Request,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
                ?? throw new ApiException(400, "attachment_request", "Brakuje danych zastępowanego załącznika.");
            return Results.Json(await db.ReplaceAttachmentAsync(config, forms, ftp, id, request, form.Name, form.Bytes, ct));
        });
        app.MapPost("/api/attachments/{id}/info", async (
            string id,
            AttachmentViewRequest request,
            DatabaseSession db,
            FormCatalog forms,
            CancellationToken ct) => Results.Json(await db.ReadAttachmentViewAsync(forms, id, request, ct)));
        app.MapPost("/api/attachments/list", async (AttachmentListRequest request, DatabaseSession db, FormCatalog forms, CancellationToken ct) =>
            Results.Json(await db.ListAttachmentsAsync(forms, request, ct)));
        // The returned tuple is deconstructed and sent back as an object with scope and options
        // properties.
        app.MapPost("/api/attachments/photo-collector", async (
            AttachmentPhotoCollectorRequest request,
            DatabaseSession db,
            FormCatalog forms,
            PascalRuntime runtime,
            CancellationToken ct) =>
        {
            var (scope, options) = await db.PrepareAttachmentPhotoCollectorAsync(forms, runtime, request, ct);
            return Results.Json(new { scope, options });
        });
        // This route has the same reading and validation as the gallery collector upload; only the
        // DatabaseSession method that receives the batch differs.
        app.MapPost("/api/attachments/photo-collector/upload", async (
            HttpContext context,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            PascalRuntime runtime,
            IConfiguration config,
            CancellationToken ct) =>
        {
            var (request, parts) = await ReadCollectorUpload<GalleryCollectorUpload>(context, item => item.Scope is null || item.Target is null ? null : item.Photos, ct);
            return Results.Json(await db.AddSourcePhotoAttachmentBatchAsync(config, forms, ftp, runtime, request, parts, ct));
        });
        // The trailing false is the last argument to DownloadAttachmentAsync, and the result is
        // always sent as a named binary download.
        app.MapPost("/api/attachments/{id}/download", async (string id, AttachmentOperationRequest request, DatabaseSession db, FormCatalog forms, AttachmentFtp ftp, CancellationToken ct) =>
        {
            var file = await db.DownloadAttachmentAsync(forms, ftp, id, request, ct, false);
            return Results.File(file.Bytes, "application/octet-stream", file.FileName);
        });
        // The unlink result is wrapped as { protocolId }.
        app.MapPost("/api/attachments/{id}/unlink", async (string id, AttachmentOperationRequest request, DatabaseSession db, FormCatalog forms, IConfiguration config, CancellationToken ct) =>
            Results.Json(new { protocolId = await db.UnlinkAttachmentAsync(config, forms, id, request, ct) }));
        app.MapPost("/api/attachments/upload-unassigned", async (
            HttpContext context,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) =>
        {
            var form = await ReadUpload(context, ct, "załącznik");
            var request = System.Text.Json.JsonSerializer.Deserialize<UnassignedAttachmentUploadRequest>(
                form.Request,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
                ?? throw new ApiException(400, "attachment_request", "Brakuje danych załącznika.");
            return Results.Json(await db.AddUnassignedAttachmentAsync(config, forms, ftp, request, form.Name, form.Bytes, ct));
        });
        // This route repeats ReadUpload's steps inline instead of calling it, with fixed
        // attachment_ codes and its own error texts.
        app.MapPost("/api/attachments/upload", async (
            HttpContext context,
            DatabaseSession db,
            FormCatalog forms,
            AttachmentFtp ftp,
            IConfiguration config,
            CancellationToken ct) =>
        {
            // The content-type check runs before anything touches the body.
            if (!context.Request.HasFormContentType) throw new ApiException(400, "attachment_request", "Wybierz plik do dodania.");
            // The limit is 20 × 1024 × 1024 = 20,971,520 bytes.
            const long maximum = 20L * 1024 * 1024;
            var feature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The body limit must be raised before the body is read, because the feature becomes
            // read-only once reading starts; 20,971,520 + 65,536 = 21,037,056 bytes leaves room
            // for multipart framing and the metadata field.
            if (feature is not null && !feature.IsReadOnly) feature.MaxRequestBodySize = maximum + 65536;
            // The section limit of 21,004,288 bytes sits just above the file limit, the metadata
            // value may be at most 16,384 characters, and at most 4 values and 8 headers per
            // section are accepted.
            var form = await context.Request.ReadFormAsync(new FormOptions
            {
                MultipartBodyLengthLimit = maximum + 32768L,
                ValueLengthLimit = 16384,
                ValueCountLimit = 4,
                MultipartHeadersCountLimit = 8
            }, ct);
            // The Count test is checked first, so the Files[0] accesses after it are reached only
            // when exactly one file is present; the file's declared Length is checked here before
            // any copying.
            if (form.Files.Count != 1 || form["metadata"].Count != 1 || form.Files[0].Length > maximum)
                throw new ApiException(413, "attachment_size", "Wybierz jeden plik do 20 MB.");
            var request = System.Text.Json.JsonSerializer.Deserialize<AttachmentUploadRequest>(
                form["metadata"].ToString(),
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
                ?? throw new ApiException(400, "attachment_request", "Brakuje powiązania załącznika.");
            // The copy re-checks the size as it streams in 64 KB chunks. After 320 full chunks
            // data.Length is exactly 20,971,520, which passes because the test is strictly
            // greater-than, and any further byte throws before it is written.
            await using var source = form.Files[0].OpenReadStream();
            using var data = new System.IO.MemoryStream();
            var buffer = new byte[64 * 1024];
            int count;
            while ((count = await source.ReadAsync(buffer, ct)) > 0)
            {
                if (data.Length + count > maximum) throw new ApiException(413, "attachment_size", "Załącznik przekracza limit 20 MB.");
                await data.WriteAsync(buffer.AsMemory(0, count), ct);
            }
            // ToArray yields an array of exactly the copied length, and the file name passed on is
            // the one the client sent.
            return Results.Json(await db.AddAttachmentAsync(config, forms, ftp, request, form.Files[0].FileName, data.ToArray(), ct));
        });
    }

    /// <summary>
    /// Reads a multipart photo batch into a typed request plus one GalleryUploadPart per file, in
    /// file order. The photos selector picks the per-photo metadata array out of the request and
    /// may return null to reject it.
    /// </summary>
    internal static async Task<(T Request, IReadOnlyList<GalleryUploadPart> Parts)> ReadCollectorUpload<T>(
        HttpContext context,
        Func<T, GalleryCollectorPart[]?> photos,
        CancellationToken ct) where T : class
    {
        if (!context.Request.HasFormContentType) throw new ApiException(400, "gallery_request", "Wybierz zdjęcia do dodania.");
        var feature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The total body limit is 104,857,600 bytes for photos, plus 1,048,576 for the metadata
        // value, plus 65,536 for framing, which gives 105,971,712.
        if (feature is not null && !feature.IsReadOnly) feature.MaxRequestBodySize = 100 * 1024 * 1024 + 1048576 + 65536;
        IFormCollection form;
        try
        {
            // Each section may be up to 20 MB and the metadata value up to 1 MB, and 21 entries
            // allows 20 files plus the metadata field.
            form = await context.Request.ReadFormAsync(new FormOptions
            {
                MultipartBodyLengthLimit = 20L * 1024 * 1024,
                ValueLengthLimit = 1024 * 1024,
                ValueCountLimit = 21,
                MultipartHeadersCountLimit = 8
            }, ct);
        }
        catch (InvalidDataException error)
        {
            // Form-limit violations raised while parsing become a 400, with the original exception
            // kept as the inner error.
            throw new ApiException(400, "gallery_request", "Nie można odczytać pakietu zdjęć. Sprawdź liczbę plików, rozmiar i dane kolektora.", error);
        }
        // The batch needs 1 to 20 files, each non-empty, at most 20 MB and posted under the field
        // name "files", with a total of at most 100 MB. For example, 20 files of 6 MB each are
        // fine one by one but fail on the 120 MB total.
        if (form.Files.Count is < 1 or > 20 ||
            form.Files.Sum(file => file.Length) > 100 * 1024 * 1024 ||
            form.Files.Any(file => file.Length <= 0 || file.Length > 20 * 1024 * 1024 || file.Name != "files"))
            throw new ApiException(413, "gallery_batch_size", "Wybierz od 1 do 20 zdjęć o łącznym rozmiarze do 100 MB.");
        // IFormCollection.Count counts only non-file fields, so metadata must be the sole field.
        // Its length is measured in characters, not bytes.
        if (form.Count != 1 || form["metadata"].Count != 1 || form["metadata"].ToString().Length > 1024 * 1024)
            throw new ApiException(400, "gallery_request", "Brakuje danych kolektora zdjęć.");
        T request;
        try
        {
            // Disallowing unmapped members makes any unknown JSON property throw, and a literal
            // null is turned into a JsonException, so both end in the same 400.
            request = System.Text.Json.JsonSerializer.Deserialize<T>(form["metadata"].ToString(), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)
            {
                UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
            }) ?? throw new System.Text.Json.JsonException();
        }
        catch (System.Text.Json.JsonException error)
        {
            throw new ApiException(400, "gallery_request", "Dane kolektora zdjęć są niepoprawne.", error);
        }
        var metadata = photos(request);
        // Metadata is matched to files by index, so metadata[i] describes Files[i]. Every entry
        // must exist and carry a non-empty UploadId.
        if (metadata is null || metadata.Length != form.Files.Count || metadata.Any(photo => photo is null || photo.UploadId == Guid.Empty))
            throw new ApiException(400, "gallery_request", "Każde zdjęcie wymaga własnych danych i identyfikatora.");
        var parts = new List<GalleryUploadPart>(form.Files.Count);
        for (var i = 0; i < form.Files.Count; i++)
        {
            var file = form.Files[i];
            var photo = metadata[i];
            await using var stream = file.OpenReadStream();
            // The checked cast cannot overflow here because each length is already capped at 20
            // MB. ReadExactlyAsync throws if the stream yields fewer bytes than the declared
            // length.
            var bytes = new byte[checked((int)file.Length)];
            await stream.ReadExactlyAsync(bytes, ct);
            parts.Add(new GalleryUploadPart(file.FileName, bytes, photo.Title, photo.Description, photo.UploadId));
        }
        return (request, parts);
    }

    /// <summary>
    /// Reads a single-file multipart upload and returns the raw metadata text, the client file name
    /// and the file bytes, and the caller deserializes the metadata. The subject sets both the
    /// error code prefix and the word used in the error messages.
    /// </summary>
    private static async Task<(string Request, string Name, byte[] Bytes)> ReadUpload(HttpContext context, CancellationToken ct, string subject = "zdjęcie")
    {
        // Only the exact default subject gives the gallery prefix, and any other string gives
        // attachment.
        var code = subject == "zdjęcie" ? "gallery" : "attachment";
        if (!context.Request.HasFormContentType) throw new ApiException(400, code + "_request", "Wybierz " + subject + ".");
        const long maximum = 20L * 1024 * 1024;
        var feature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // This has the same body limit and form limits as the /api/attachments/upload route above,
        // for the same reasons.
        if (feature is not null && !feature.IsReadOnly) feature.MaxRequestBodySize = maximum + 65536;
        var form = await context.Request.ReadFormAsync(new FormOptions
        {
            MultipartBodyLengthLimit = maximum + 32768L,
            ValueLengthLimit = 16384,
            ValueCountLimit = 4,
            MultipartHeadersCountLimit = 8
        }, ct);
        // Short-circuit order again keeps Files[0] safe, and the 413 covers both a wrong file or
        // metadata count and an oversize declared length.
        if (form.Files.Count != 1 || form["metadata"].Count != 1 || form.Files[0].Length > maximum)
            throw new ApiException(413, code + "_size", "Wybierz jeden plik do 20 MB.");
        await using var source = form.Files[0].OpenReadStream();
        using var data = new System.IO.MemoryStream();
        var buffer = new byte[64 * 1024];
        int count;
        // This re-checks the size while copying, so a stream longer than its declared length still
        // stops at 20,971,520 bytes.
        while ((count = await source.ReadAsync(buffer, ct)) > 0)
        {
            if (data.Length + count > maximum) throw new ApiException(413, code + "_size", "Plik przekracza limit 20 MB.");
            await data.WriteAsync(buffer.AsMemory(0, count), ct);
        }
        return (form["metadata"].ToString(), form.Files[0].FileName, data.ToArray());
    }
}
