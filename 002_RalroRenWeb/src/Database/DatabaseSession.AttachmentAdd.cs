/*
 * Adds one attachment to a record inside an open database mutation. It checks the request and the
 * caller's rights, and may return an earlier row for a repeated photo. It then puts the bytes
 * either in external storage or in the row itself, inserts the attachment row and writes an audit
 * entry. An uploaded file is tracked by a small Session object, which is purged at once if a later
 * step throws, or staged on the current operation for cleanup if the mutation does not commit. It
 * must run while SourceAttachmentOperation.Current is set.
 */
using System.Data;
using System.Data.Common;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using FluentFTP;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using MySqlConnector;
using ZXing;
using ZXing.Common;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
    {
private async Task<AttachmentItem> AddAttachmentInTransactionAsync(DbConnection connection, DbTransaction? transaction,
            ConnectionInfo info, FormCatalog catalog, AttachmentFtp ftp, AttachmentUploadRequest request, XmlForm? form,
            string fileName, byte[] bytes, CancellationToken token, bool sourceCollector = false,
            bool allowReadOnlyViewer = false, string? photoReplayKey = null)
        {
        using var addDiagnostic = OperationTrace.Measure("attachments.add");
            // Without an ambient mutation scope the method fails before any query or upload, since
            // staged cleanup needs an owning operation.
            var operation = SourceAttachmentOperation.Current
                ?? throw new InvalidOperationException("Attachment upload requires a database mutation scope.");
            AttachmentExpected(request.Scope);
            AttachmentPaths.File(fileName);
            var target = request.Target;
            AttachmentText(request.Name, 240);
            AttachmentText(request.Category, 200);
            AttachmentText(request.Description, 8000);
            // The size cap is checked before any database or storage work.
            if (bytes.Length > AttachmentMaximumBytes) throw new ApiException(413, "attachment_size", "Załącznik przekracza limit 20 MB.");
            var extension = Path.GetExtension(fileName);
            // The extension is kept only if it is short enough and made of ASCII letters, digits
            // and dots, so "report.pdf" keeps ".pdf" while "a.p df" is stored with no extension.
            if (extension.Length > GlobalSearchPerTable || extension.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '.')) extension = "";
            await AttachmentContext(connection, transaction, info, request.Scope, token, null, target);
            await AttachmentEngine(connection, transaction, info, GalvenoAttachmentTable, token);
            // The returned source supplies the folder, the default public flag and the contractor
            // token used by the insert below.
            var source = await MediaObjectAccess(connection, transaction, info, catalog,
                target, "attachment", !allowReadOnlyViewer, token);
            // With no target the attachment is tied to owner "0".
            var owner = target?.RecordId ?? "0";
            if (form != null) await AttachmentOwner(connection, transaction, info, form, owner, true, token);
            // Without a form, or for a source collector, the caller needs action 1 on the
            // attachment table for record "0".
            if ((form is null || sourceCollector)
                && !await CheckPascalPermissionAsync(connection, transaction, info, 1, GalvenoAttachmentTable, "0",
                    token))
                throw new ApiException(403, "attachment_add_forbidden", "Nie masz prawa dodawania załączników.");
            var settings = await AttachmentConfigs(connection, transaction, info, true, token);
            var mutation = AttachmentConfiguration(settings, info);
            AttachmentSupportedStorage(mutation);
            var auditEditor = target?.NativeEditor;
            var editorTable = auditEditor?.Editor.Table ?? form?.Table ?? "notable";
            // A native editor target needs both action 1 on the attachment table and action 2 on
            // the form's table for this owner record.
            if (auditEditor != null && (!await CheckPascalPermissionAsync(
                    connection, transaction, info, 1, GalvenoAttachmentTable, "0", token)
                || !await CheckPascalPermissionAsync(
                    connection, transaction, info, 2, form!.Table, owner, token)))
                throw new ApiException(403, "attachment_editor_forbidden", "Nie masz prawa dodawania załącznika do tego rekordu.");

            // By default the stored name is a random GUID in 32 hex digits plus the cleaned
            // extension.
            var remote = $"{Guid.NewGuid():N}{extension}";
            if (photoReplayKey != null)
            {
                // The replay name is deterministic: the first 32 hex characters of SHA-256 over
                // key, user id and folder, lowercased. Retrying the same photo therefore maps to
                // the same stored name and finds the earlier row.
                var scopeKey = Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes($"{photoReplayKey}:{request.Scope.UserId}:{source.Folder}"))
                )[..32].ToLowerInvariant();
                remote = $"{scopeKey}.pdf";
                await using var replay = AttachmentQuery(connection, transaction, info,
                        target, form, null, false, source, null, false, true);
                // FOR UPDATE locks the matching row for the rest of the transaction, so two
                // concurrent retries do not both insert.
                replay.CommandText += " AND adres=@photoReplay FOR UPDATE";
                BusinessDb.AddWithValue(replay.Parameters, "@photoReplay", remote);
                await using var reader = await replay.ExecuteReaderAsync(token);
                if (await reader.ReadAsync(token))
                {
                    var row = AttachmentRow(reader);
                    // An earlier row is reused only if its name and description match this
                    // request; otherwise the call fails with 409 instead of silently returning
                    // different data.
                    if (row.Name != (string.IsNullOrWhiteSpace(request.Name) ? fileName : request.Name)
                        || row.Description != request.Description)
                        throw new ApiException(409, "attachment_photo_changed", "To zdjęcie zapisano już z innymi właściwościami. Sprawdź załączniki.");
                    return row;
                }
            }
            // The storage path adds the editor table and owner as a folder, for example
            // "orders-42/abc.pdf", while the row stores only the bare name.
            Session settingsSession = new() { ftp = ftp, remote = $"{editorTable}-{owner}/{remote}", settings = mutation };
            var uploaded = false;
            try
            {
                // Mode "1" keeps the bytes in the dane column (see @data below), so only the other
                // modes upload to storage.
                if (mutation.Mode != "1")
                {
                    await UploadMedia(settingsSession.settings, settingsSession.ftp, settingsSession.remote, bytes, token);
                    uploaded = true;
                }
                // The column list adapts the insert to the schema, where id_kon and historia may
                // be absent.
                var columns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, GalvenoAttachmentTable, token);
                var settingsContractor = form is null ? "0" : await MediaContractor(connection, transaction, info, form.Table,
                    owner, source?.ContractorToken, token);
                // A contractor other than "0" cannot be stored without an id_kon column, so the
                // insert is refused rather than losing the link.
                if (settingsContractor != "0" && !columns.ContainsKey("id_kon"))
                    throw new ApiException(422, "attachment_schema", "Brak źródłowego pola id_kon w załącznikach.");
                await using var write = Command(connection, transaction,
                    "INSERT INTO " + Qualified(info.Database, GalvenoAttachmentTable) +
                    " (rel_type,id_rel,idrec,nazwa,adres,wielkosc,kategoria,opis,dane,add_id_users,add_time," +
                    "modyf_id_users,modyf_time,publiczny,podkatalog" +
                    (columns.ContainsKey("id_kon") ? ",id_kon" : "") + (auditEditor != null && columns.ContainsKey("historia") ? ",historia" : "") +
                    ") VALUES (@table,@owner,0,@name,@file,@size,@category,@description,@data,@uid,@time," +
                    "@uid,@mtime,@public,@folder" + (columns.ContainsKey("id_kon") ? ",@contractor" : "") +
                    (auditEditor != null && columns.ContainsKey("historia") ? ",@history" : "") + ")");
                BusinessDb.AddWithValue(write.Parameters, "@contractor", settingsContractor);
                BusinessDb.AddWithValue(write.Parameters, "@table", editorTable);
                BusinessDb.AddWithValue(write.Parameters, "@owner", owner);
                BusinessDb.AddWithValue(write.Parameters, "@name", string.IsNullOrWhiteSpace(request.Name) ? fileName : request.Name);
                BusinessDb.AddWithValue(write.Parameters, "@file", remote);
                BusinessDb.AddWithValue(write.Parameters, "@size", bytes.LongLength);
                BusinessDb.AddWithValue(write.Parameters, "@folder", source?.Folder ?? "0");
                // request.Public overrides the source default; if both are null the row is stored
                // as not public.
                BusinessDb.AddWithValue(write.Parameters, "@public", (request.Public ?? source?.Public) == true ? 1 : 0);
                BusinessDb.AddWithValue(write.Parameters, "@history", "Dodano: " + DateTimeOffset.UtcNow
                    .ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) + "; użytkownik " + request.Scope.UserId);
                BusinessDb.AddWithValue(write.Parameters, "@category", request.Category);
                BusinessDb.AddWithValue(write.Parameters, "@description", request.Description);
                BusinessDb.AddWithValue(write.Parameters, "@data", settingsSession.settings.Mode == "1" ? bytes : (object)DBNull.Value);
                BusinessDb.AddWithValue(write.Parameters, "@uid", request.Scope.UserId);
                BusinessDb.AddWithValue(write.Parameters, "@time", AttachmentTime(columns, "add_time"));
                BusinessDb.AddWithValue(write.Parameters, "@mtime", AttachmentTime(columns, "modyf_time"));
                await write.ExecuteNonQueryAsync(token);
                // The new id is read from the executed command and used both for the audit and for
                // the returned item.
                var id = BusinessDb.InsertedId(write).ToString(CultureInfo.InvariantCulture);
                // With a form, the audit entry belongs to the owner record; without one, it
                // belongs to the new attachment row itself.
                var auditRecord = form is null ? id : owner;
                await RecordMediaChange(connection, transaction, info, form?.Table ?? GalvenoAttachmentTable,
                    auditRecord, GalvenoAttachmentTable, id, "Dodano załącznik " + fileName,
                    true, false, token);
                // Validation runs after the insert and audit, so a failure here still reaches the
                // catch block and removes the uploaded file.
                auditEditor?.Validate();
                // On success the file is not deleted now. Cleanup is only staged on the operation,
                // to run if the mutation does not commit.
                if (uploaded) operation.StageCleanup(settingsSession.PurgeIncompleteUpload);
                return new(id, string.IsNullOrWhiteSpace(request.Name)
                    ? fileName : request.Name, remote, bytes.LongLength, request.Category, request.Description, editorTable, owner);
            }
            catch
            {
                // Any failure after the upload deletes the file at once, then rethrows the
                // original exception.
                if (uploaded) await settingsSession.PurgeIncompleteUpload();
                throw;
            }
        }

    /// <summary>
    /// An upload written to storage before its row: on failure, or when the mutation that owns it
    /// does not commit, the file is removed again.
    /// </summary>
    private sealed class Session
    {
        public AttachmentFtp ftp = null!;
        public string remote = "";
        public AttachmentSettings settings = null!;

        /// <summary>
        /// CancellationToken.None is used so that the deletion still runs when the request's own
        /// token has already been cancelled.
        /// </summary>
        internal Task PurgeIncompleteUpload() => DeleteMediaUploaded(settings, ftp, remote, CancellationToken.None);
    }
}
