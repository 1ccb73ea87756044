/*
 * Finds attachment files that exist in storage but have no row in dk_attachments, and re-indexes
 * them. The preview runs as a read-only query: it builds a PendingAttachmentRecovery context,
 * lists files over FTP or from local folders, drops names already indexed, and returns a SHA-256
 * revision of the context plus the file list. The recovery rebuilds the same context inside a
 * ReadCommitted mutation, this time with row locks. It insists on the same revision, then inserts
 * one row per file. FindExistingAttachments filters by adding to the context's Known set, so that
 * set is consumed by the listing.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Attachments;
using RalroRen.Web.Forms;
using RalroRen.Web.Database.Providers;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// The same name is used to query and insert rows, and to refuse recovery for a form whose
    /// table is the attachment table itself.
    /// </summary>
    private const string GalvenoAttachmentTable = "dk_attachments";
    private static async Task<HashSet<string>> IndexedAttachmentNames(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        string table,
        string owner,
        bool locked,
        CancellationToken ct,
        bool includeReplacements = false)
    {
        // Names are compared case-insensitively, so "A.PDF" and "a.pdf" count as one indexed file.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The history column is cut from the first marker and capped at 65537 characters. That is
        // one more than the 64*1024 check below, so an over-long history is detected rather than
        // silently truncated.
        var history = includeReplacements ? ", CASE WHEN LOCATE(@marker,historia)>0 THEN SUBSTRING(historia, LOCATE(@marker,historia),65537) END" : "";
        // A row matches by idrec, or by id_rel when idrec is null or not positive. Fetching one
        // row past the limit reveals overflow. FOR UPDATE is added only on the locked (apply)
        // path.
        using var names = Command(c, tx, "SELECT adres" + history + " FROM " +
            Qualified(info.Database, GalvenoAttachmentTable) +
            " WHERE rel_type=@table AND (idrec=@id OR (IFNULL(idrec,0)<=0 AND id_rel=@id)) LIMIT " +
            (AttachmentRebuildLimit + 1) + (locked ? " FOR UPDATE" : ""));
        BusinessDb.AddWithValue(names.Parameters, "@table", table);
        BusinessDb.AddWithValue(names.Parameters, "@id", owner);
        if (includeReplacements) BusinessDb.AddWithValue(names.Parameters, "@marker", "Zmieniono plik:");
        using var reader = await names.ExecuteReaderAsync(ct);
        for (var rows = 0; await reader.ReadAsync(ct);)
        {
            // Too many rows throws a 422 instead of returning a partial set, because a partial set
            // would make indexed files look missing.
            if (++rows > AttachmentRebuildLimit)
                throw new ApiException(
                    422,
                    "attachment_rebuild_limit",
                    "Rekord ma zbyt wiele wpisów załączników do odbudowy.");
            known.Add((AttachmentTextValue(reader, 0, 240)));
            if (!includeReplacements || reader.IsDBNull(1)) continue;
            var value = SqlTextValue.Read(reader, 1);
            if (value.Length > 64 * 1024)
                throw new ApiException(422, "attachment_rebuild_limit", "Historia załącznika jest zbyt długa, aby bezpiecznie rozpoznać zastąpione pliki.");
            foreach (var line in value.Split('\n'))
            {
                // A history line such as "Zmieniono plik: x; użytkownik u1; stary.pdf → nowy.pdf"
                // yields "stary.pdf". The name is the text between the "; " after the user segment
                // and the last " → ".
                if (!line.StartsWith("Zmieniono plik:", StringComparison.Ordinal)) continue;
                var user = line.IndexOf("; użytkownik ", StringComparison.Ordinal);
                var end = user < 0 ? -1 : line.IndexOf("; ", user + 2, StringComparison.Ordinal);
                var name = line.LastIndexOf(" → ", StringComparison.Ordinal);
                // The check name > end + 2 requires a non-empty old name. Lines without the user
                // segment are ignored.
                if (end >= 0 && name > end + 2) known.Add(line[(end + 2)..name]);
            }
        }
        return known;
    }

    private static async Task InsertExistingAttachment(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        Dictionary<string, UtilityColumn> schema,
        AttachmentScope scope,
        string table,
        string owner,
        string folder,
        string file,
        long size,
        CancellationToken ct)
    {
        // The new row has idrec 0, uses the file name for both nazwa and adres, has empty category
        // and description and publiczny 0, and records the caller as both adder and modifier.
        using var insert = Command(c, tx, "INSERT INTO " + Qualified(info.Database, GalvenoAttachmentTable) +
            " (rel_type,id_rel,idrec,nazwa,adres,wielkosc,kategoria,opis,add_id_users,add_time,modyf_id_users,modyf_time,publiczny,podkatalog)" +
            " VALUES (@table,@id,0,@name,@name,@size,'','',@user,@added,@user,@modified,0,@folder)");
        BusinessDb.AddWithValue(insert.Parameters, "@table", table);
        BusinessDb.AddWithValue(insert.Parameters, "@id", owner);
        BusinessDb.AddWithValue(insert.Parameters, "@name", file);
        BusinessDb.AddWithValue(insert.Parameters, "@size", size);
        BusinessDb.AddWithValue(insert.Parameters, "@user", scope.UserId);
        BusinessDb.AddWithValue(insert.Parameters, "@added", AttachmentTime(schema, "add_time"));
        BusinessDb.AddWithValue(insert.Parameters, "@modified", AttachmentTime(schema, "modyf_time"));
        BusinessDb.AddWithValue(insert.Parameters, "@folder", folder);
        await insert.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Runs without locks (apply false). The count covers every unindexed file, but at most 8 names
    /// are returned for display. The revision lets the caller confirm exactly this list later.
    /// </summary>
    internal async Task<AttachmentRecoveryPreview> PreviewAttachmentRecoveryAsync(
        IConfiguration config,
        FormCatalog catalog,
        AttachmentFtp ftp,
        AttachmentTarget target,
        CancellationToken ct)
    {
        var context = await QueryAsync((c, tx, info, token) => ReadAttachmentRecovery(c, tx, info, config, catalog, target, null, false, token), ct);
        // A null context means recovery does not apply here: the table is invalid, the database or
        // media object is read-only, or the storage mode is unsupported.
        if (context is null) return new(null, null, 0, []);
        var files = await FindExistingAttachments(context, ftp, target, ct);
        return files.Length == 0 ? new(null, null, 0, []) :
            new(context.Scope, AttachmentRecoveryRevision(context, target, files), files.Length, files.Take(8).Select(file => file.Name).ToArray());
    }

    internal Task<int> RecoverAttachmentsAsync(
        IConfiguration config,
        FormCatalog catalog,
        AttachmentFtp ftp,
        AttachmentRecoveryRequest request,
        CancellationToken ct)
    {
        AttachmentExpected(request.Scope);
        if (request.Revision is null || request.Revision.Length != 64 || !request.Revision.All(char.IsAsciiHexDigit))
            throw new ApiException(400, "attachment_recovery_revision", "Najpierw sprawdź brakujące wpisy załączników.");
        return MutateAsync(config, async (c, tx, info, token) =>
        {
            // A null context at this point means conditions changed since the preview, so it is
            // reported as a 409 rather than an empty result.
            var context = await ReadAttachmentRecovery(c, tx, info, config, catalog, request.Target, request.Scope, true, token)
                ?? throw new ApiException(409, "attachment_recovery_changed", "Zmieniło się miejsce przechowywania załączników.");
            var files = await FindExistingAttachments(context, ftp, request.Target, token);
            // With nothing left to insert, 0 is returned before the revision is compared.
            if (files.Length == 0) return 0;
            // The revision is recomputed under locks. Any change in scope, folder, storage
            // endpoint, file names or sizes since the preview rejects the request.
            if (AttachmentRecoveryRevision(context, request.Target, files) != request.Revision)
                throw new ApiException(409, "attachment_recovery_changed", "Lista wykrytych plików się zmieniła. Sprawdź ją ponownie przed dodaniem wpisów.");
            foreach (var file in files)
                await InsertExistingAttachment(c, tx, info, context.Schema, context.Scope, context.Table, request.Target.RecordId, context.Folder, file.Name, file.Size, token);
            return files.Length;
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    private async Task<PendingAttachmentRecovery?> ReadAttachmentRecovery(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        IConfiguration config,
        FormCatalog catalog,
        AttachmentTarget target,
        AttachmentScope? expected,
        bool apply,
        CancellationToken ct)
    {
        var form = AttachmentForm(catalog, target) ?? throw new ApiException(400, "attachment_target", "Wybierz zapisany rekord.");
        // This returns null instead of throwing, so the preview shows an empty result for these
        // cases.
        if (!FormCatalog.ValidIdentifier(form.Table) || form.Table == GalvenoAttachmentTable || info.ReadOnly) return null;
        RequireWritePermission(config, info, true);
        Dictionary<string, UtilityColumn>? schema = null;
        // The callback captures the column schema. The schema.ContainsKey call below depends on
        // the callback having assigned it.
        var scope = await AttachmentContext(c, tx, info, expected, ct, columns => schema = columns);
        var media = await MediaObjectAccess(c, tx, info, catalog, target, "attachment", apply, ct);
        if (media?.ReadOnly == true) return null;
        await AttachmentOwner(c, tx, info, form, target.RecordId, apply, ct);
        // Both checks must pass: permission 1 on the attachment table for record "0", and
        // permission 2 on the form table for this record.
        bool attachmentRead = await CheckPascalPermissionAsync(c, tx, info, 1, GalvenoAttachmentTable, "0", ct);
        if (!attachmentRead || !await CheckPascalPermissionAsync(c, tx, info, 2, form.Table, target.RecordId, ct))
            throw new ApiException(403, "attachment_recovery_forbidden", "Brakuje uprawnień do dopisywania załączników do tego rekordu.");
        var settings = AttachmentConfiguration(await AttachmentConfigs(c, tx, info, apply, ct), info);
        // Only modes "0", "2" and "3" are recoverable; any other mode returns null.
        if (settings.Mode is not ("0" or "2" or "3")) return null;
        AttachmentSupportedStorage(settings);
        if (apply) await AttachmentEngine(c, tx, info, GalvenoAttachmentTable, ct);
        // Replaced file names from history are added to the known set only when the table has a
        // historia column.
        var known = await IndexedAttachmentNames(c, tx, info, form.Table, target.RecordId, apply, ct, schema.ContainsKey("historia"));
        // Without a media object the folder defaults to "0".
        return new(scope, form.Table, media?.Folder ?? "0", settings, schema, known);
    }

    private static async Task<ExistingAttachmentFile[]> FindExistingAttachments(
        PendingAttachmentRecovery context,
        AttachmentFtp ftp,
        AttachmentTarget target,
        CancellationToken ct)
    {
        var settings = context.Settings;
        // The storage directory is "table-recordId", for example "orders-15".
        var directory = context.Table + "-" + target.RecordId;
        // Mode "2" lists over FTP; modes "0" and "3" list local folders.
        IReadOnlyList<ExistingAttachmentFile> candidates = settings.Mode == "2"
            ? await ftp.ListExistingAttachmentsAsync(settings, directory, AttachmentRebuildLimit, ct)
            : ListLocalAttachments(settings, directory, ct);
        // HashSet.Add returns false for indexed names and for repeats among candidates, such as
        // one name found in two roots, so each name appears once. The ordinal sort keeps the
        // revision hash stable.
        return candidates
            .Where(file => context.Known.Add(file.Name))
            .OrderBy(file => file.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The hash includes the FTP host, port and username but not the password or local directories.
    /// File names and sizes are hashed, so a size change alone changes the revision.
    /// </summary>
    private static string AttachmentRecoveryRevision(
        PendingAttachmentRecovery context,
        AttachmentTarget target,
        ExistingAttachmentFile[] files) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        context.Scope,
        target,
        context.Folder,
        context.Settings.Mode,
        context.Settings.Host,
        context.Settings.Port,
        context.Settings.Username,
        files
    })));

    // Local listing never deletes and performs bounded, non-following enumeration without an FTP connection
    // or client-owned credentials.
    private static IReadOnlyList<ExistingAttachmentFile> ListLocalAttachments(AttachmentSettings settings, string directory, CancellationToken ct)
    {
        // Both the current and previous local roots are scanned, null roots skipped, each as "dir"
        // and "dir-0". The visited counter spans all four folders and also counts skipped entries
        // and subfolders, which are not descended into.
        var result = new List<ExistingAttachmentFile>();
        var visited = 0;
        foreach (var root in new[] { settings.LocalDirectory, settings.PreviousLocalDirectory }.OfType<string>())
        {
            foreach (var candidate in new[] { directory, directory + "-0" })
            {
                var path = AttachmentLocal.Resolve(root, candidate);
                if (AttachmentLocal.CheckPath(path) is { } attributes &&
                    attributes.HasFlag(FileAttributes.Directory))
                {
                    foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
                    {
                        ct.ThrowIfCancellationRequested();
                        if (++visited > AttachmentRebuildLimit)
                            throw new ApiException(422, "attachment_rebuild_limit", "Rekord ma zbyt wiele plików do sprawdzenia.");
                        // Only plain files are kept: a recoverable name, no hidden, system or
                        // reparse-point attribute, and within the size limit.
                        if (entry is FileInfo file && ExistingAttachmentFile.RecoverableName(file.Name) &&
                            (file.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0 &&
                            file.Length <= AttachmentMaximumBytes)
                            result.Add(new(file.Name, file.Length, file.FullName));
                    }
                }
            }
        }
        return result;
    }
}
