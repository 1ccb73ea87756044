/*
 * Stores one uploaded gallery image for an owner record and returns its row. A name is derived
 * first; a retried upload whose name already exists returns the stored row. Otherwise the image is
 * prepared, uploaded and inserted into dk_gallery, the change is recorded and the row is read
 * back. All SQL runs on the caller's connection and transaction. Each uploaded remote path is
 * appended to the caller's list.
 */
using System.Data.Common;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    private async Task<GalleryItem> SaveGalleryPartAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, AttachmentSettings settings, AttachmentFtp ftp, LegacyMediaObject options, string owner, GalleryUploadPart part, int maximumSide, List<string> uploaded, CancellationToken ct, AttachmentScope scope)
    {
        // An empty title falls back to the file name without extension, and is then cut to 240
        // characters.
        string title = string.IsNullOrWhiteSpace(part.Title) ? Path.GetFileNameWithoutExtension(part.FileName) : part.Title;
        if (title.Length > 240) title = title.Substring(0, 240);
        string resize = maximumSide > 0 ? ":" + maximumSide.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        // With an UploadId, the name is the first 32 lowercase hex characters of a SHA-256 over
        // the id, the image's own hash and the resize suffix. The same bytes and size therefore
        // give the same name on retry. For example, maximumSide 1600 adds ":1600" and 0 adds
        // nothing, so each gives a different name. Without an id, the name is a random GUID.
        string uploadName = part.UploadId is { } requested
            ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(requested.ToString("N") + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(part.Bytes)) + resize))).Substring(0, 32).ToLowerInvariant() + ".jpg"
            : Guid.NewGuid().ToString("N") + ".jpg";
        if (part.UploadId is not null)
        {
            await using DbCommand existing = GalleryQuery(c, tx, info, options, owner, null);
            // FOR UPDATE locks a matching row for the transaction, so concurrent retries of the
            // same upload wait here before checking it.
            existing.CommandText += " AND nazwa=@uploadName FOR UPDATE";
            BusinessDb.AddWithValue(existing.Parameters, "@uploadName", uploadName);
            await using DbDataReader reader = await existing.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                GalleryItem item = GalleryRow(reader);
                // A repeat with a different title or description is rejected with 409 instead of
                // returning the old row.
                if (item.Title != title || item.Description != part.Description) throw new ApiException(409, "gallery_upload_changed", "To zdjęcie zostało już dodane z innymi właściwościami. Sprawdź galerię.");
                return item;
            }
        }
        // Clearing Sizes leaves only the main image to upload.
        GalleryImageSet images = GalleryImages.Prepare(part.Bytes, options with { Sizes = Array.Empty<GallerySize>() }, maximumSide);
        string path = options.GalleryPath(owner, uploadName);
        await UploadMedia(settings, ftp, path, images.Main, ct);
        // The path is recorded right after the upload, before any insert that could fail.
        uploaded.Add(path);
        await using DbCommand count = Command(c, tx, "SELECT COUNT(*) FROM " + DatabaseSession.Qualified(info.Database, "dk_gallery") + " WHERE tabela=@table AND idr=@owner AND status=0");
        BusinessDb.AddWithValue(count.Parameters, "@table", options.Table);
        BusinessDb.AddWithValue(count.Parameters, "@owner", owner);
        // Only an owner's first image gets status 0. For example, 0 existing status-0 rows give 0,
        // and 3 give 1.
        int status = System.Convert.ToInt64(await count.ExecuteScalarAsync(ct)) != 0 ? 1 : 0;
        Dictionary<string, UtilityColumn> schema = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_gallery", ct);
        await using DbCommand insert = Command(c, tx, "INSERT INTO " + DatabaseSession.Qualified(info.Database, "dk_gallery") + " (tabela,idr,folder,nazwa,tytul,opis,url,status,background,publiczny,kolejnosc,add_id_users,add_time,modyf_id_users,modyf_time) VALUES (@table,@owner,@folder,@name,@title,@description,'',@status,0,@public,0,@uid,@time,@uid,@mtime)");
        BusinessDb.AddWithValue(insert.Parameters, "@table", options.Table);BusinessDb.AddWithValue(insert.Parameters, "@owner", owner);BusinessDb.AddWithValue(insert.Parameters, "@folder", options.Folder);
        BusinessDb.AddWithValue(insert.Parameters, "@name", uploadName);
        BusinessDb.AddWithValue(insert.Parameters, "@title", title);BusinessDb.AddWithValue(insert.Parameters, "@description", part.Description);BusinessDb.AddWithValue(insert.Parameters, "@status", status);
        // Public null or true stores 1; only an explicit false stores 0.
        BusinessDb.AddWithValue(insert.Parameters, "@public", options.Public is false ? 0 : 1);
        BusinessDb.AddWithValue(insert.Parameters, "@uid", scope.UserId);BusinessDb.AddWithValue(insert.Parameters, "@time", AttachmentTime(schema, "add_time"));BusinessDb.AddWithValue(insert.Parameters, "@mtime", AttachmentTime(schema, "modyf_time"));
        await insert.ExecuteNonQueryAsync(ct);
        long newId = BusinessDb.InsertedId(insert);
        string galleryId = newId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await RecordMediaChange(c, tx, info, options.Table, owner, "dk_gallery", galleryId, "Dodano zdjęcie " + part.FileName, true, false, ct);
        // The new row is re-read so the returned item reflects the stored values.
        return await GalleryGet(c, tx, info, options, owner, galleryId, ct);
    }

}
