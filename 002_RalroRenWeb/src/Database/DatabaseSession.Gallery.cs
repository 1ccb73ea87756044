/*
 * Implements gallery work on a saved form record: listing, uploading one photo or a batch,
 * downloading an image, editing catalog properties and deleting a row's reference. Each public
 * method validates request input and resolves the form from the target, then runs its database
 * work inside QueryAsync for reads or MutateAsync for writes. Inside those callbacks the same
 * order repeats: GalleryContext checks login and schema, MediaObjectAccess resolves the gallery
 * options, AttachmentOwner checks the owning record, and only then are rows read or changed. Files
 * uploaded by a failed batch are deleted at once, while a successful batch hands that deletion to
 * the current attachment operation through StageCleanup.
 */
namespace RalroRen.Web.Database;

using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;
using System.Buffers.Binary;
using System.Data;
using System.Data.Common;

public sealed partial class DatabaseSession
{
    /// <summary>Lists the explicit physical attachment set for a saved form record.</summary>
    public async Task<GalleryListing> ListGalleryAsync(FormCatalog forms, GalleryListRequest request,
        CancellationToken ct = default, PascalRuntime? collectorRuntime = null)
    {
        var form = AttachmentForm(forms, request.Target) ?? throw new ApiException(400,
            "gallery_target", "Wybierz zapisany rekord.");
        // Offset is accepted from 0 to 100,000 inclusive and is only bound when MainOnly is false.
        if (request.Offset is < 0 or > 100_000) throw new ApiException(400,
            "gallery_offset", "Nieprawidłowa strona galerii.");
        return await QueryAsync(async (c, tx, info, token) =>
        {
            using var operation = OperationTrace.Measure("gallery.list");
            var scope = await GalleryContext(c, tx, info, request.Scope, token);
            var options = await MediaObjectAccess(c, tx, info, forms, request.Target, "gallery", false, token);
            // Reads pass locked: false here, while the mutating methods below pass true.
            await AttachmentOwner(c, tx, info, form, request.Target.RecordId, locked: false, token);
            GalleryCollectorOptions? collector = null;
            // The photo collector is prepared only when the caller asks for it, the gallery is
            // writable and a runtime was supplied; otherwise Collector stays null.
            if (request.PrepareCollector && !options.ReadOnly && collectorRuntime is not null)
                collector = await ReadSavedPhotoCollector(collectorRuntime, form, scope,
                    request.Target, token);
            await using var query = GalleryQuery(c, tx, info, options, request.Target.RecordId, null);
            // MainOnly returns the first row whose status is 0 or null, ordered by kolejnosc then
            // id. A page asks for 61 rows so that a 61st row shows another page exists.
            query.CommandText += request.MainOnly
                ? " AND IFNULL(status,0)=0 ORDER BY IFNULL(kolejnosc,0),id LIMIT 1"
                : " ORDER BY IFNULL(kolejnosc,0),id LIMIT 61 OFFSET @offset";
            if (!request.MainOnly)
                BusinessDb.AddWithValue(query.Parameters, "@offset", request.Offset);
            var items = new List<GalleryItem>();
            await using var reader = await query.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) items.Add(GalleryRow(reader));
            // Example: if 61 rows are read, 60 are returned and the more flag is true; with 60 or
            // fewer rows, all are returned and the flag is false.
            return new GalleryListing(scope, items.Take(60).ToArray(), items.Count > 60,
                AttachmentMaximumBytes, options.ReadOnly, options.PhotoField ?? "") { Collector = collector };
        }, ct);
    }

    /// <summary>Uploads one original photo and adds it to the selected legacy gallery.</summary>
    public async Task<GalleryItem> AddGalleryAsync(
        IConfiguration config, FormCatalog forms, AttachmentFtp ftp, GalleryUploadRequest request,
        string fileName, byte[] bytes, CancellationToken ct = default)
    {
        // Input is checked before a mutation is opened. The single photo then runs through the
        // batch path as a one-element batch, so a completed call has exactly one result to return.
        AttachmentExpected(request.Scope);
        var part = new GalleryUploadPart(fileName, bytes, request.Title, request.Description, request.UploadId);
        ValidateGalleryUpload(part);
        var form = AttachmentForm(forms, request.Target) ?? throw new ApiException(400,
            "gallery_target", "Wybierz zapisany rekord.");
        var result = await MutateAsync(config, async (c, tx, info, token) =>
            await AddGalleryBatchInTransactionAsync(
                c, tx, info, forms, ftp, request.Scope, request.Target, form, new[] { part }, token),
            true, ct);
        return result[0];
    }

    private static void ValidateGalleryUpload(GalleryUploadPart part)
    {
        // The return value is unused here; title and description are checked with limits of 240
        // and 8000.
        AttachmentPaths.File(part.FileName);
        AttachmentText(part.Title, 240);
        AttachmentText(part.Description, 8000);
        // A null UploadId is allowed, but an explicit empty Guid is refused.
        if (part.UploadId is Guid uploadId && uploadId == Guid.Empty) throw new ApiException(400,
            "gallery_upload_id", "Nieprawidłowy identyfikator zdjęcia.");
        // Empty files and anything above AttachmentMaximumBytes are refused with 413.
        if (part.Bytes.Length == 0 || part.Bytes.Length > AttachmentMaximumBytes) throw new ApiException(413,
            "gallery_size", "Wybierz zdjęcie do 20 MB.");
    }

    internal static void ValidateGalleryBatch(IReadOnlyList<GalleryUploadPart> parts)
    {
        // Sizes are summed as long, so twenty large arrays cannot overflow an int; 104,857,600 is
        // 100 × 1024 × 1024 bytes.
        if (parts.Count is < 1 or > 20 || parts.Sum(part => part.Bytes.LongLength)
            > 104_857_600L)
            throw new ApiException(413, "gallery_batch_size",
                "Wybierz od 1 do 20 zdjęć o łącznym rozmiarze do 100 MB.");
        var uploadIds = new HashSet<Guid>();
        foreach (var part in parts)
        {
            ValidateGalleryUpload(part);
            // Only parts that carry an UploadId are tracked, so several parts may omit it, but two
            // parts with the same Guid are refused.
            if (part.UploadId is { } uploadId && !uploadIds.Add(uploadId))
                throw new ApiException(400, "gallery_upload_id",
                    "Każde zdjęcie w pakiecie wymaga osobnego identyfikatora.");
        }
    }

    internal async Task<IReadOnlyList<GalleryItem>> AddGalleryBatchInTransactionAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, FormCatalog forms,
        AttachmentFtp ftp, AttachmentScope scope, AttachmentTarget target, XmlForm form,
        IReadOnlyList<GalleryUploadPart> parts, CancellationToken ct, int maximumSide = 0)
    {
        using var measure = OperationTrace.Measure("gallery.add");
        // The batch must run inside an active SourceAttachmentOperation, which receives the
        // cleanup staged below; without one, the method throws before any database work.
        var operation = SourceAttachmentOperation.Current ?? throw new InvalidOperationException(
            "Gallery batch requires a database mutation scope.");
        AttachmentExpected(scope);
        ValidateGalleryBatch(parts);
        // A form whose module or key differs from the target would place photos in another form's
        // gallery, so it is refused.
        if (form.Module != target.Module || form.Key != target.FormKey)
            throw new ApiException(400, "gallery_target", "Galeria nie należy do tego formularza.");
        await GalleryContext(c, tx, info, scope, ct);
        await AttachmentEngine(c, tx, info, "dk_gallery", ct);
        var options = await MediaObjectAccess(c, tx, info, forms, target, "gallery",
                write: true, ct);
        await AttachmentOwner(c, tx, info, form, target.RecordId, true, ct);
        // Settings are read with the flag true in this write path, and AttachmentSupportedStorage
        // checks them before any part is saved.
        var settings = AttachmentConfiguration(await AttachmentConfigs(c, tx, info, true, ct), info);
        AttachmentSupportedStorage(settings);
        // uploaded is passed to every SaveGalleryPartAsync call, and FtpCleanup deletes each path
        // it holds.
        var uploaded = new List<string>();
        var results = new List<GalleryItem>(parts.Count);
        try
        {
            foreach (var part in parts)
                results.Add(await SaveGalleryPartAsync(
                    c, tx, info, settings, ftp, options, target.RecordId,
                    part, maximumSide, uploaded, ct, scope));
            // On success the deletion is staged with the operation instead of being run, and only
            // when at least one path was uploaded.
            if (uploaded.Count > 0) operation.StageCleanup(FtpCleanup);
            return results;
        }
        catch
        {
            // A failure part-way through deletes the files already uploaded for this batch, then
            // rethrows the original exception.
            await FtpCleanup();
            throw;
        }

        // CancellationToken.None keeps a cancelled request from stopping the deletion of uploaded
        // files.
        async Task FtpCleanup()
        {
            foreach (var path in uploaded)
                await DeleteMediaUploaded(settings, ftp, path, CancellationToken.None);
        }
    }

    /// <summary>Downloads a private thumbnail or banner for one exact gallery row.</summary>
    public async Task<AttachmentDownload> DownloadGalleryAsync(
        FormCatalog forms, AttachmentFtp ftp, string id, GalleryOperationRequest request,
        CancellationToken ct = default)
    {
        AttachmentExpected(request.Scope);
        AttachmentId(id);
        var form = AttachmentForm(forms, request.Target) ?? throw new ApiException(400,
            "gallery_target", "Wybierz zapisany rekord.");
        // Only lookups and checks run inside QueryAsync; the returned source carries everything
        // the image read needs after the callback ends.
        var source = await QueryAsync(async (c, tx, info, token) =>
        {
            await GalleryContext(c, tx, info, request.Scope, token);
            var options = await MediaObjectAccess(c, tx, info, forms, request.Target, "gallery", false, token);
            await AttachmentOwner(c, tx, info, form, request.Target.RecordId, locked: false, token);
            var item = await GalleryGet(c, tx, info, options, request.Target.RecordId, id, token);
            var settings = AttachmentConfiguration(await AttachmentConfigs(c, tx, info, false, token), info);
            AttachmentSupportedStorage(settings);
            return new GalleryThumbnailSource(info, request.Scope, options, request.Target.RecordId, item,
                settings);
        }, ct);
        // Thumbnail and banner requests pass true, with a side of 1600 for a banner and 400
        // otherwise. A plain download passes false, and 400 is still passed.
        var bytes = await ReadGalleryImageAsync(source, ftp,
            request.Thumbnail || request.Banner, ct, request.Banner ? 1600 : 400);
        // The thumbnail scope is checked again after the image has been read and before the bytes
        // are returned.
        await RequireThumbnailScopeAsync(source.Scope, ct);
        // Thumbnails and banners get fixed file names; the original download uses the stored name
        // through AttachmentPaths.File.
        return new AttachmentDownload(bytes, request.Banner ? "baner.jpg"
            : request.Thumbnail ? "miniatura.jpg" : AttachmentPaths.File(source.Item.FileName));
    }

    /// <summary>Changes catalog properties without renaming the referenced physical file.</summary>
    public Task<GalleryItem> EditGalleryAsync(
        IConfiguration config, FormCatalog forms, AttachmentFtp ftp, string id,
        GalleryEditRequest request, CancellationToken ct = default)
    {
        AttachmentExpected(request.Scope);
        AttachmentId(id);
        var form = AttachmentForm(forms, request.Target) ?? throw new ApiException(400,
            "gallery_target", "Wybierz zapisany rekord.");
        AttachmentText(request.Title, 240);
        AttachmentText(request.Description, 8000);
        AttachmentText(request.Url, 240);
        // Status must be 0, 1 or 2, and order must be 0 to 1,000,000. The URL shares the
        // 240-character title limit.
        if (request.Status is < 0 or > 2 || request.Order is < 0 or > 1_000_000)
            throw new ApiException(400, "gallery_status", "Nieprawidłowy status lub kolejność zdjęcia.");
        return MutateAsync(config, async (c, tx, info, token) =>
        {
            using var operation = OperationTrace.Measure("gallery.edit");
            await GalleryContext(c, tx, info, request.Scope, token);
            await AttachmentEngine(c, tx, info, "dk_gallery", token);
            var options = await MediaObjectAccess(c, tx, info, forms, request.Target, "gallery",
                write: true, token);
            await AttachmentOwner(c, tx, info, form, request.Target.RecordId, true, token);
            // The row is read again with locked true, and its revision must equal the one the
            // client saw; otherwise a 409 asks for a refresh.
            var item = await GalleryGet(c, tx, info, options, request.Target.RecordId, id, token, true);
            if (item.Revision != request.Revision) throw new ApiException(409, "gallery_changed",
                "Zdjęcie zmieniło się. Odśwież galerię.");
            // When the stored description is reported as truncated, any differing description is
            // refused, so the shortened copy cannot replace the long original.
            if (item.DescriptionTruncated && request.Description != item.Description) throw new ApiException(422,
                "gallery_description_large", "Długi dotychczasowy opis pozostaje zachowany. Jego edycja wymaga rozszerzonego edytora.");
            // If no compared property changed, the current row is returned with no write and no
            // media-change record. Past this point at least one entry reaches changes, so the SET
            // list below is never empty.
            if (item.Title == request.Title && item.Description == request.Description
                && item.Url == request.Url && item.Status == request.Status
                && item.Background == request.Background && item.Public == request.Public
                && item.Order == request.Order) return item;
            var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_gallery", token);
            // Setting status 0 first moves every other row of the same table and owner whose
            // status is exactly 0 to status 1, stamping each with the editor and the time.
            if (request.Status == 0)
            {
                await using var demote = Command(c, tx, "UPDATE " + Qualified(info.Database, "dk_gallery")
                    + " SET status=1,modyf_id_users=@uid,modyf_time=@time WHERE tabela=@table AND idr=@owner"
                    + " AND id<>@id AND status=0");
                GalleryParameters(demote, options, request.Target.RecordId, id);
                BusinessDb.AddWithValue(demote.Parameters, "@uid", request.Scope.UserId);
                BusinessDb.AddWithValue(demote.Parameters, "@time", AttachmentTime(schema, "modyf_time"));
                await demote.ExecuteNonQueryAsync(token);
            }
            // Only changed columns are written. Text goes through Change, and the two flags are
            // stored as 1 or 0.
            var changes = new List<(string Column, object Value)>();
            Change("tytul", request.Title, item.Title);
            Change("opis", request.Description, item.Description);
            Change("url", request.Url, item.Url);
            if (request.Status != item.Status) changes.Add(("status", request.Status));
            if (request.Background != item.Background) changes.Add(("background", request.Background ? 1 : 0));
            if (request.Public != item.Public) changes.Add(("publiczny", request.Public ? 1 : 0));
            if (request.Order != item.Order) changes.Add(("kolejnosc", request.Order));
            // Each change gets a parameter @v0, @v1 and so on in list order, so the loop below
            // must add values in the same order. Example: if only the title and order changed, the
            // SET list is tytul=@v0,kolejnosc=@v1.
            await using var write = Command(c, tx, "UPDATE " + Qualified(info.Database, "dk_gallery")
                + " SET " + string.Join(',', changes.Select((change, index) =>
                    Identifier(change.Column) + "=@v" + index))
                + ",modyf_id_users=@uid,modyf_time=@time WHERE id=@id");
            for (int i = 0; i < changes.Count; i++)
                BusinessDb.AddWithValue(write.Parameters, "@v" + i, changes[i].Value);
            BusinessDb.AddWithValue(write.Parameters, "@id", id);
            BusinessDb.AddWithValue(write.Parameters, "@uid", request.Scope.UserId);
            BusinessDb.AddWithValue(write.Parameters, "@time", AttachmentTime(schema, "modyf_time"));
            await write.ExecuteNonQueryAsync(token);
            await RecordMediaChange(c, tx, info, form.Table, request.Target.RecordId, "dk_gallery", id,
                "Zmieniono właściwości zdjęcia " + item.FileName,
                false, false, token);
            // The row is read again after the update, so the caller receives the values as stored.
            return await GalleryGet(c, tx, info, options, request.Target.RecordId, id, token);

            void Change(string column, string requested, string original)
            {
                if (requested != original) changes.Add((column, requested));
            }
        }, true, ct);
    }

    /// <summary>Deletes only the gallery reference; the physical file is preserved for rollback/audit.</summary>
    public Task<bool> RemoveGalleryAsync(
        IConfiguration config, FormCatalog forms, string id, GalleryOperationRequest request,
        CancellationToken ct = default)
    {
        // Only the dk_gallery row is removed, after the same lock and revision check as an edit;
        // this method touches no file storage.
        AttachmentExpected(request.Scope);
        AttachmentId(id);
        var form = AttachmentForm(forms, request.Target) ?? throw new ApiException(400,
            "gallery_target", "Wybierz zapisany rekord.");
        return MutateAsync(config, async (c, tx, info, token) =>
        {
            await GalleryContext(c, tx, info, request.Scope, token);
            await AttachmentEngine(c, tx, info, "dk_gallery", token);
            var options = await MediaObjectAccess(c, tx, info, forms, request.Target, "gallery",
                write: true, token);
            await AttachmentOwner(c, tx, info, form, request.Target.RecordId, true, token);
            var item = await GalleryGet(c, tx, info, options, request.Target.RecordId, id, token, true);
            if (item.Revision != request.Revision) throw new ApiException(409,
                "gallery_changed", "Zdjęcie zmieniło się. Odśwież galerię.");
            await using var delete = Command(c, tx, "DELETE FROM "
                + Qualified(info.Database, "dk_gallery") + " WHERE id=@id");
            BusinessDb.AddWithValue(delete.Parameters, "@id", id);
            await delete.ExecuteNonQueryAsync(token);
            // The change record is written in the same mutation callback as the delete.
            await RecordMediaChange(c, tx, info, form.Table, request.Target.RecordId, "dk_gallery", id,
                "Usunięto powiązanie zdjęcia " + item.FileName,
                false, true, token);
            return true;
        }, true, ct);
    }

}
