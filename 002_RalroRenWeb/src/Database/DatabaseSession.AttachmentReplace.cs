/*
 * Replaces the file behind an existing attachment record, using a connection and optional
 * transaction supplied by the caller. It loads the attachment's metadata context and rejects
 * read-only snapshots and stale revisions. It then either sends the bytes through UploadMedia or,
 * when config.Mode is "1", writes them into the dane column. A single UPDATE stores the file name,
 * size, data, modifier, metadata changes and an optional history line, then a media change is
 * recorded and a fresh snapshot is returned. If a later step fails after an upload, the remote
 * file is deleted before the exception propagates.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<AttachmentMetadataSnapshot> ReplaceAttachmentFile(FormCatalog catalog, AttachmentFtp ftp, string id, string? stored, byte[] bytes, string fileName, AttachmentMetadataEditRequest request, DbConnection c, DbTransaction? transaction, ConnectionInfo info,
        CancellationToken token)
    {
        var state = await AttachmentMetadataContext(catalog, id, request.Scope, request.Target, c, transaction, info, true, token);
        var snapshot = state.Snapshot;
        if (snapshot.ReadOnly) throw new ApiException(403, "attachment_metadata_forbidden", "Nie masz prawa edycji danych tego załącznika lub jego właściciela.");
        // The caller's revision must match the current one, so edits made against stale data are
        // refused.
        if (snapshot.Revision != request.Revision) throw new ApiException(409, "attachment_metadata_changed", "Dane załącznika zmieniły się. Zachowaj wpisaną treść i otwórz właściwości ponownie.");
        var changes = AttachmentMetadataChanges(state, request);
        var config = AttachmentConfiguration(await AttachmentConfigs(c, transaction, info, true, token), info);
        AttachmentSupportedStorage(config);
        // For example, table "x", record 5 and stored name "a.pdf" give "x-5/a.pdf".
        var remote = $"{snapshot.Item.Table}-{snapshot.Item.RecordId}/{stored}";
        var uploadedFile = false;
        try
        {
            if (config.Mode != "1")
            {
                await UploadMedia(config, ftp, remote, bytes, token);
                uploadedFile = true;
            }
            // The history text is appended only when the schema has a historia column.
            var history = state.Schema.ContainsKey("historia") ? ",historia=CONCAT(COALESCE(historia,''),@history)" : "";
            await using (var update = Command(c, transaction, $"UPDATE {Qualified(info.Database, GalvenoAttachmentTable)} SET adres=@file,wielkosc=@size,dane=@data,modyf_id_users=@uid,modyf_time=@time{string.Concat(changes.Select((change, i) => "," + Identifier(change.Column) + "=@v" + i))}{history} WHERE id=@id AND deleted_time IS NULL"))
            {
                // The parameter names @v0, @v1 and so on match the SET fragments built from
                // changes in the same index order.
                for (var i = 0; i < changes.Count; i++) BusinessDb.AddWithValue(update.Parameters, "@v" + i, changes[i].Value);
                BusinessDb.AddWithValue(update.Parameters, "@id", id);
                BusinessDb.AddWithValue(update.Parameters, "@file", stored);
                BusinessDb.AddWithValue(update.Parameters, "@size", bytes.LongLength);
                BusinessDb.AddWithValue(update.Parameters, "@data", config.Mode == "1" ? bytes : DBNull.Value);
                BusinessDb.AddWithValue(update.Parameters, "@uid", request.Scope.UserId);
                BusinessDb.AddWithValue(update.Parameters, "@time", AttachmentTime(state.Schema, "modyf_time"));
                BusinessDb.AddWithValue(update.Parameters, "@history", $"\nZmieniono plik: {DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture)}; użytkownik {request.Scope.UserId}; {snapshot.Item.FileName} → {stored}");
                // Exactly one live row must change, and soft-deleted rows are excluded. Any other
                // count throws, which also triggers the upload cleanup below.
                if (await update.ExecuteNonQueryAsync(token) != 1) throw AttachmentMissing();
            }
            await RecordMediaChange(c, transaction, info, state.Form.Table, request.Target.RecordId, GalvenoAttachmentTable, id, $"Zastąpiono plik załącznika {fileName}", false, false, token);
            request.Target.NativeEditor?.Validate();
            return await AttachmentMetadataSnapshotRow(c, transaction, info, state.Scope, state.Form, state.Media, request.Target, id, state.Schema, false, token);
        }
        catch (Exception)
        {
            if (uploadedFile)
            {
                // The cleanup uses its own ten-second token, so it can still run when the request
                // token is already cancelled.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try { await DeleteMediaUploaded(config, ftp, remote, cleanup.Token); }
                catch (Exception cleanupEx) { _errors?.RecordException(cleanupEx, "attachments", "replace-cleanup", "attachment_orphan_file"); }
            }
            // Cleanup failures are only logged, so the original exception is rethrown with its
            // stack intact.
            throw;
        }
    }
}
