/*
 * Edits an attachment's metadata and rebuilds the attachment index from a storage folder, both
 * inside transactions run by MutateAsync. An edit request is validated first, then the owner form,
 * scope, media access and current snapshot are loaded, and a revision check guards the update. A
 * media read query can narrow which attachments the owner may see, and every table it reaches must
 * pass the table permission check. A rebuild scans owner folders on disk, checks each owner table
 * and row, and inserts index rows for files that are not yet indexed.
 */
#pragma warning disable CS1591, IDE0005, IDE0008, IDE1006
using System.Data;
using System.Data.Common;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public Task<AttachmentMetadataSnapshot> EditAttachmentMetadataAsync(
        Microsoft.Extensions.Configuration.IConfiguration configuration, Forms.FormCatalog catalog, string id,
        AttachmentMetadataEditRequest request, CancellationToken ct = default)
    {
        AttachmentExpected(request.Scope);
        AttachmentId(id);
        // The revision must be exactly 64 uppercase hex characters; a null revision becomes "" and
        // is rejected here with 400, before any database work.
        if (!System.Text.RegularExpressions.Regex.IsMatch(
            request.Revision ?? "", "\\A[A-F0-9]{64}\\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking))
            throw new ApiException(400, "attachment_metadata_revision", "Otwórz ponownie właściwości załącznika.");
        // A null field means "leave unchanged", so only supplied values are checked, against
        // limits of 240, 200 and 8000.
        foreach ((string? value, int limit) in new[] { (request.Name, 240), (request.Category, 200), (request.Description, 8000) })
            if (value is not null) AttachmentText(value, limit);
        return MutateAsync(configuration, async (c, transaction, info, token) =>
        {
            var tx = transaction!;
            // The final true asks for write mode, so the context also checks the attachment table
            // engine and loads media access for writing.
            var state = await AttachmentMetadataContext(catalog, id, request.Scope, request.Target, c, tx, info, true, token);
            var snapshot = state.Snapshot;
            if (snapshot.ReadOnly)
                throw new ApiException(403, "attachment_metadata_forbidden", "Nie masz prawa edycji danych tego załącznika lub jego właściciela.");
            // Optimistic concurrency: the client's revision must equal the one just read inside
            // the transaction, otherwise 409 tells it to reopen the properties.
            if (snapshot.Revision != request.Revision)
                throw new ApiException(409, "attachment_metadata_changed", "Dane załącznika zmieniły się. Zachowaj wpisaną treść i otwórz właściwości ponownie.");
            var changes = AttachmentMetadataChanges(state, request);
            // With nothing changed, the current snapshot is returned without an update or a media
            // change record.
            if (changes.Count == 0) return snapshot;
            // Each change gets a numbered parameter, e.g. a name and public flag give
            // "nazwa=@v0,publiczny=@v1"; column names pass through Identifier and deleted rows are
            // never updated.
            await using var update = Command(c, tx,
                "UPDATE " + Qualified(info.Database, GalvenoAttachmentTable) + " SET " +
                string.Join(',', changes.Select((change, i) => Identifier(change.Column) + "=@v" + i)) +
                ",modyf_id_users=@uid,modyf_time=@time WHERE id=@id AND deleted_time IS NULL");
            for (var i = 0; i < changes.Count; i++) update.Parameters.AddWithValue("@v" + i, changes[i].Value);
            update.Parameters.AddWithValue("@id", id);
            update.Parameters.AddWithValue("@uid", request.Scope.UserId);
            update.Parameters.AddWithValue("@time", AttachmentTime(state.Schema, "modyf_time"));
            await update.ExecuteNonQueryAsync(token);
            await RecordMediaChange(c, tx, info, state.Form.Table, request.Target.RecordId, GalvenoAttachmentTable, id,
                "Zmieniono właściwości załącznika " + snapshot.Item.FileName, false, false, token);
            // Runs after the update inside the same mutation callback, so an exception here leaves
            // the callback before the fresh snapshot is read.
            request.Target.NativeEditor?.Validate();
            // Re-reads the row so the caller gets the post-update values and revision rather than
            // the pre-edit snapshot.
            return await AttachmentMetadataSnapshotRow(c, tx, info, state.Scope, state.Form, state.Media,
                request.Target, id, state.Schema, false, token);
        }, true, ct);
    }

    /// <summary>
    /// Builds the list of column/value pairs for the UPDATE, comparing each submitted field against
    /// the current snapshot.
    /// </summary>
    private static List<(string Column, object Value)> AttachmentMetadataChanges(
        AttachmentMetadataState state, AttachmentMetadataEditRequest request)
    {
        var snapshot = state.Snapshot;
        var changes = new List<(string, object)>();
        void Set(string column, string display, string? submitted, string? current)
        {
            // A null current value compares as "", so submitting "" for an empty field is not a
            // change.
            if (submitted is not null && submitted != (current ?? ""))
                changes.Add((display, AttachmentDisplayValue(state.Form, state.Schema, state.Media, display, submitted)));
        }
        Set("name", "nazwa", request.Name, snapshot.Item.Name);
        Set("category", "kategoria", request.Category, snapshot.Item.Category);
        Set("description", "opis", request.Description, snapshot.Item.Description);
        // Public is only compared when supplied and is stored as 1 or 0.
        if (request.Public is { } value && value != snapshot.Item.Public)
            changes.Add(("publiczny", value ? 1 : 0));
        return changes;
    }

    /// <summary>
    /// The value stored in an edited text column: a binary column (old schemas) takes the UTF-8
    /// bytes, a text column the text itself.
    /// </summary>
    private static object AttachmentDisplayValue(Forms.XmlForm? form, Dictionary<string, UtilityColumn> schema,
        LegacyMediaObject? media, string column, string value) =>
        schema.TryGetValue(column, out var field) && (field.Type.Contains("blob", StringComparison.OrdinalIgnoreCase)
            || field.Type.Contains("binary", StringComparison.OrdinalIgnoreCase))
            ? System.Text.Encoding.UTF8.GetBytes(value) : value;

    /// <summary>
    /// Gathers everything an attachment metadata read or edit needs, in a fixed order: owner form,
    /// scope (whose column schema arrives through the callback), media access, owner check,
    /// optional read-scope binding, then the snapshot.
    /// </summary>
    private async Task<AttachmentMetadataState> AttachmentMetadataContext(
        Forms.FormCatalog catalog, string id, AttachmentScope expected, AttachmentTarget target,
        DbConnection c, DbTransaction tx, ConnectionInfo info, bool write, CancellationToken ct)
    {
        var form = AttachmentForm(catalog, target) ??
            throw new ApiException(400, "attachment_target", "Wybierz zapisany rekord właściciela.");
        Dictionary<string, UtilityColumn>? schema = null;
        var scope = await AttachmentContext(c, tx, info, expected, ct, value => schema = value, target);
        if (write) await AttachmentEngine(c, tx, info, GalvenoAttachmentTable, ct);
        var media = await MediaObjectAccess(c, tx, info, catalog, target, "attachment", write, ct);
        await AttachmentOwner(c, tx, info, form, target.RecordId, write, ct);
        // Read-scope narrowing applies only to reads without a native editor; writes keep the
        // media access as loaded.
        if (!write && target.NativeEditor is null)
            media = await BindAttachmentReadScope(c, tx, info, media, form, target, ct);
        var snapshot = await AttachmentMetadataSnapshotRow(c, tx, info, scope, form, media, target, id, schema, write, ct);
        return new AttachmentMetadataState(snapshot, scope, form, media, schema);
    }

    /// <summary>
    /// Narrows media access by binding its read query to the owner record and confirming every
    /// owner table the query can reach is allowed.
    /// </summary>
    private async Task<LegacyMediaObject?> BindAttachmentReadScope(
        DbConnection c, DbTransaction tx, ConnectionInfo info, LegacyMediaObject? media, Forms.XmlForm? form,
        AttachmentTarget? target, CancellationToken ct)
    {
        const int maximumOwners = 64;
        var source = media?.ReadQuery;
        // Without a read query, the media access is returned unchanged.
        if (source is null) return media;
        if (form is null || target is null)
            throw new ApiException(422, "attachment_target", "Brakuje źródłowego rekordu załączników.");
        // Tables the query reads are checked up front; primary tables are flagged to the
        // permission check.
        foreach (string table in source.Tables)
            await RequireTableAllowedAsync(table, ct, source.PrimaryTables.Contains(table));
        Dictionary<string, string> values = await Forms.FormService.ReadRecord(
            c, tx, info.Database, form.Table, target.RecordId, false, ct);
        var login = _applicationSession ?? throw new ApiException(401, "application_login_required", "Zaloguj się do aplikacji.");
        // The owner row's values, with nulls turned into "", and the logged-in user and branch
        // feed the bound query.
        var context = new Pascal.PascalExecutionContext(
            values.ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase),
            target.RecordId, form.Table, "read") { LoginIdentity = new Pascal.PascalLoginIdentity(login.User.Id, login.Branch?.Id) };
        var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, form.Table, ct);
        // Nullable columns of child-relation number type are passed to Bind by name, matched
        // case-insensitively.
        var nullableRelationReferences = schema.Values
            .Where(column => column.Nullable && ChildRelationNumberType(column.Type))
            .Select(column => column.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scope = source.Bind(target.RecordId, context, nullableRelationReferences);
        await using var command = Command(c, tx,
            "SELECT DISTINCT rel_type FROM " + Qualified(info.Database, GalvenoAttachmentTable) +
            " WHERE deleted_time IS NULL AND id IN (SELECT g5_media_scope.id FROM (" + scope.Sql +
            ") AS g5_media_scope) LIMIT " + (maximumOwners + 1));
        foreach (var parameter in scope.Parameters)
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        var owners = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) owners.Add(reader.IsDBNull(0) ? "" : SqlTextValue.Read(reader, 0));
        await reader.DisposeAsync();
        // Too many owner types or any invalid table name fails with 422 before permissions are
        // checked.
        if (owners.Count > maximumOwners || owners.Any(table => !Forms.FormCatalog.ValidIdentifier(table)))
            throw new ApiException(422, "attachment_scope_owners", "Źródłowy zakres załączników ma niepoprawne lub zbyt liczne typy rekordów.");
        foreach (string table in owners) await RequireTableAllowedAsync(table, ct, true);
        // Returns a copy of the media access carrying the bound scope; media is non-null here
        // because source was non-null.
        return media with { ReadScope = scope };
    }

    /// <summary>
    /// Runs the rebuild under serializable isolation after confirming the connection id matches the
    /// administration generation.
    /// </summary>
    internal Task<AttachmentRebuildResult> RebuildAttachmentIndexAsync(
        Microsoft.Extensions.Configuration.IConfiguration configuration, string connectionId, CancellationToken ct) =>
        MutateAsync(configuration, (c, tx, info, token) =>
        {
            RequireAdministrationGeneration(info, connectionId);
            return RebuildAttachmentIndexInTransactionAsync(c, tx, info, null, token);
        }, true, ct, IsolationLevel.Serializable);

    private async Task<AttachmentRebuildResult> RebuildAttachmentIndexInTransactionAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, string? selectedDirectory, CancellationToken ct)
    {
        // An empty directory selection yields an all-zero result without touching the database.
        if (selectedDirectory == "") return new AttachmentRebuildResult(0, 0, 0);
        Dictionary<string, UtilityColumn>? schema = null;
        var scope = await AttachmentContext(c, tx, info, null, ct, value => schema = value);
        await AttachmentEngine(c, tx, info, GalvenoAttachmentTable, ct);
        var settings = AttachmentConfiguration(await AttachmentConfigs(c, tx, info, true, ct), info);
        // Only storage modes "0" and "3" have a local directory to scan; any other mode fails as a
        // validation error.
        if (settings.Mode is not ("0" or "3"))
            throw new ApiException(422, "attachment_rebuild_storage",
                "Odbudowa indeksu wymaga katalogu lokalnego lub współdzielonego ustawionego dla tej bazy.")
            { IsValidation = true };
        string root = AttachmentLocal.Root(settings.LocalDirectory);
        // A caller-chosen directory must resolve to the same root as the configured one, compared
        // case-insensitively.
        if (selectedDirectory is not null &&
            !root.Equals(AttachmentLocal.Root(selectedDirectory), StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "attachment_rebuild_directory",
                "Wybierz katalog załączników przypisany do tej bazy.") { IsValidation = true };
        ct.ThrowIfCancellationRequested();
        // The root must exist and be a directory; a missing path or a plain file stops the
        // rebuild.
        if (AttachmentLocal.CheckPath(root) is not { } rootAttributes
            || !rootAttributes.HasFlag(FileAttributes.Directory))
            throw new ApiException(422, "attachment_rebuild_directory",
                "Katalog załączników przypisany do tej bazy jest niedostępny.") { IsValidation = true };
        var owners = new List<(string Table, string RecordId, bool Deleted, List<FileInfo> Files)>();
        int skipped = 0;
        int inspected = 0;
        foreach (var folder in new DirectoryInfo(root).EnumerateFileSystemInfos())
        {
            // Cancellation is checked once every 256 entries, counted across folders and files
            // together.
            if ((++inspected & 255) == 0) ct.ThrowIfCancellationRequested();
            var name = folder.Name.Split('-');
            // Accepted folder names are "table-id" or "table-id-0"; the id must be a positive long
            // that round-trips exactly, so "orders-0042" or "orders-+7" is skipped. Reparse points
            // and plain files are skipped too.
            if (folder is not DirectoryInfo owner || (folder.Attributes & FileAttributes.ReparsePoint) != 0
                || (name.Length != 2 && name is not [_, _, "0"])
                || !Forms.FormCatalog.ValidIdentifier(name[0]) || name[0].Length > 64
                || !long.TryParse(name[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long ownerId) || ownerId <= 0
                || ownerId.ToString(System.Globalization.CultureInfo.InvariantCulture) != name[1])
            {
                skipped++;
                continue;
            }
            var files = new List<FileInfo>();
            foreach (var entry in owner.EnumerateFileSystemInfos())
            {
                if ((++inspected & 255) == 0) ct.ThrowIfCancellationRequested();
                // Files are skipped when they are reparse points, have names over 240 characters
                // or not accepted by Regular, or exceed AttachmentMaximumBytes.
                if (entry is not FileInfo file || (entry.Attributes & FileAttributes.ReparsePoint) != 0
                    || entry.Name.Length > 240 || !Forms.SourceAttachmentFileNames.Regular(entry.Name)
                    || file.Length > AttachmentMaximumBytes)
                {
                    skipped++;
                    continue;
                }
                files.Add(file);
            }
            // Folders with no accepted files are dropped; a three-part name marks the record's
            // deleted folder.
            if (files.Count != 0) owners.Add((name[0], name[1], name.Length == 3, files));
        }
        // Only base tables can own attachments, matched by exact case.
        var tables = (await ReadCatalogAsync(c, tx, info.Database, ct))
            .Where(table => table.Kind == "BASE TABLE").Select(table => table.Name).ToHashSet(StringComparer.Ordinal);
        int added = 0;
        int existing = 0;
        // Tables in ordinal order, then records by id with the live folder before its "-0" folder,
        // keep the lock order deterministic.
        foreach (var group in owners.GroupBy(owner => owner.Table).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            string table = group.Key;
            // Every file of an unknown table, or of the attachment table itself, counts as
            // skipped.
            if (!tables.Contains(table) || table == GalvenoAttachmentTable)
            {
                skipped += group.Sum(owner => owner.Files.Count);
                continue;
            }
            await RequireTableAllowedAsync(table, ct, true);
            var key = await ReadPrimaryKeyAsync(c, tx, info.Database, table, ct);
            // Owners need a single-column primary key named id, since the lock query and inserts
            // address records by id alone.
            if (key.Count != 1 || key[0] != "id")
            {
                skipped += group.Sum(owner => owner.Files.Count);
                continue;
            }
            await AttachmentEngine(c, tx, info, table, ct);
            var recordSchema = await ReadUtilityColumnsAsync(c, tx, info.Database, table, ct);
            // Active rows are filtered by row_status when present, else by deleted_time, else not
            // at all.
            string active = recordSchema.ContainsKey("row_status") ? " AND IFNULL(row_status,0)>=0"
                : recordSchema.ContainsKey("deleted_time") ? " AND deleted_time IS NULL" : "";
            foreach (var owner in group.OrderBy(owner => owner.RecordId, StringComparer.Ordinal).ThenBy(owner => owner.Deleted))
            {
                // FOR UPDATE locks the owner row for the rest of the transaction; a missing or
                // inactive row skips all its files.
                await using var locked = Command(c, tx, "SELECT id FROM " + Qualified(info.Database, table) +
                    " WHERE id=@id" + active + " FOR UPDATE");
                locked.Parameters.AddWithValue("@id", owner.RecordId);
                if (await locked.ExecuteScalarAsync(ct) is null)
                {
                    skipped += owner.Files.Count;
                    continue;
                }
                var known = await IndexedAttachmentNames(c, tx, info, table, owner.RecordId, true, ct);
                foreach (var file in owner.Files.OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // A name already in the set from IndexedAttachmentNames, or repeated in this
                    // pass, counts as existing instead of being inserted.
                    if (!known.Add(file.Name)) { existing++; continue; }
                    string path = AttachmentLocal.Resolve(root, table + "-" + owner.RecordId +
                        (owner.Deleted ? "-0/" : "/") + file.Name);
                    // The path is re-resolved and the size rechecked on the opened stream, because
                    // the file can change or vanish after enumeration.
                    if (!File.Exists(path))
                    {
                        skipped++;
                        continue;
                    }
                    await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (stream.Length > AttachmentMaximumBytes)
                    {
                        skipped++;
                        continue;
                    }
                    // schema was filled by the AttachmentContext callback above; the stream's
                    // length is recorded as the attachment size.
                    await InsertExistingAttachment(c, tx, info, schema!, scope, table, owner.RecordId,
                        "0", file.Name, stream.Length, ct);
                    added++;
                }
            }
        }
        // Reports counts of added, already indexed and skipped files.
        return new AttachmentRebuildResult(added, existing, skipped);
    }
}
