/*
 * Synchronizes Google contacts with records in the dk_firmy table through a link store,
 * dk_g5_google_contacts. The store keeps one row per contact key in each account-and-branch
 * partition, plus one row with an empty contact key that holds the partition's sync cursor. An
 * import applies a batch only if the caller's expected cursor still matches the stored one. It
 * then inserts, updates, relinks or disconnects records by comparing fingerprints of the current
 * record, the remote contact and the stored baselines, and it advances the cursor only when no
 * contact conflicted. Exports go the other way: list links whose record drifted from its baseline,
 * verify one before it is pushed, then confirm it by rebaselining the link. Each contacts entry
 * point first rechecks the session scope, and a separate check guards image imports into a form's
 * table.
 */
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    private const string GoogleContactsTable = "dk_firmy";
    private const string GoogleContactsStore = "dk_g5_google_contacts";
    /// <summary>
    /// Columns that ContactsRecordSchemaAsync requires in the records table; if any is absent, the
    /// import fails with 422 and lists the missing names.
    /// </summary>
    private static readonly string[] GoogleContactsRecordFields =
    ["id_oddzial", "osobafirma", "nazwa", "ulica", "miejscowosc", "email", "telpracobecny", "telkomorkowybiu", "www", "uwagi", "fvatusertyp", "name", "surname", "y", "x", "data_urodzenia"];
    /// <summary>
    /// Link-store columns; the row whose contact_key is empty holds only sync_cursor for its
    /// partition.
    /// </summary>
    private static readonly string[] GoogleContactsStoreFields =
    ["account_key", "contact_key", "record_id", "resource_name", "local_hash", "local_fields", "remote_hash", "removed", "prior_etag", "sync_cursor"];
    /// <summary>
    /// Returns the stored cursor paired with the account, or null when the partition has no cursor
    /// row or the cursor is NULL. In that case the caller passes a null expected cursor to the
    /// import.
    /// </summary>
    internal Task<GoogleContactsCursor?> GoogleContactsCursorAsync(FormSessionScope scope, string account, CancellationToken ct) =>
        AdministrationQueryAsync<GoogleContactsCursor?>(null, async (c, tx, info, token) =>
        {
            RequireContactsSession(info, scope);
            await WorkspaceSchema(c, tx, info, GoogleContactsStore, GoogleContactsStoreFields, token, write: false);
            var token0 = await ContactsCursorAsync(c, tx, info, ContactsPartition(account, scope), token);
            return token0 is null ? null : new GoogleContactsCursor(account, token0);
        }, ct);
    /// <summary>
    /// Runs the whole batch inside one MutateAsync transaction, so any exception thrown during the
    /// batch (duplicate key, link limit, cursor mismatch) aborts the entire batch rather than part
    /// of it.
    /// </summary>
    internal Task<GoogleContactsImportCount> ImportGoogleContactsAsync(
        IConfiguration configuration, FormSessionScope scope, GoogleContactsRead read,
        GoogleContactsCursor? expected, CancellationToken ct) =>
        MutateAsync(configuration, async (c, tx, info, token) =>
            await ApplyGoogleContactsAsync(c, tx, info, scope, read, expected, token), true, ct);
    private async Task<GoogleContactsImportCount> ApplyGoogleContactsAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, FormSessionScope scope,
        GoogleContactsRead read, GoogleContactsCursor? expected, CancellationToken ct)
    {
        RequireContactsSession(info, scope);
        var schema = await ContactsRecordSchemaAsync(c, tx, info, ct);
        await WorkspaceSchema(c, tx, info, GoogleContactsStore, GoogleContactsStoreFields, ct, write: true);
        var storePrimary = await ReadPrimaryKeyAsync(c, tx, info.Database, GoogleContactsStore, ct);
        // The store must be keyed exactly by (account_key, contact_key) and the records table
        // exactly by id, because the upserts and the WHERE id=@id update rely on those keys. Birth
        // dates are written as DateTime, so the birth-date column must be date or datetime.
        if (!storePrimary.SequenceEqual(["account_key", "contact_key"]) ||
            (await ReadPrimaryKeyAsync(c, tx, info.Database, GoogleContactsTable, ct)).SequenceEqual(["id"]) is not true ||
            schema["data_urodzenia"].Type is not ("date" or "datetime"))
            throw new ApiException(422, "google_contacts_schema", "Kartoteka lub tabela powiązań ma niezgodny klucz albo typ daty urodzenia.");
        // FOR UPDATE holds the user row lock until the transaction ends, so overlapping imports
        // for the same user run one after another. A missing user row is treated as a changed
        // scope.
        await using (var guard = Command(c, tx, $"SELECT id FROM {Qualified(info.Database, "dk_users")} WHERE id=@id FOR UPDATE"))
        {
            BusinessDb.AddWithValue(guard.Parameters, "@id", scope.UserId);
            if (await guard.ExecuteScalarAsync(ct) is null) throw ContactsScopeChanged();
        }
        var partition = ContactsPartition(read.AccountKey, scope);
        // Because && binds before ||, a non-null expected cursor for another account fails at
        // once. Otherwise the stored cursor must equal expected?.SyncToken, so a null expected
        // cursor passes only when no cursor is stored yet.
        if (expected is not null && expected.AccountKey != read.AccountKey ||
            await ContactsCursorAsync(c, tx, info, partition, ct) != expected?.SyncToken)
            throw new ApiException(409, "google_contacts_cursor_changed", "Stan synchronizacji zmienił się. Pobierz bieżącą partię kontaktów.");
        var links = await Links(c, tx, info, null, true, partition, scope, ct);
        // Finds links by resource name for contacts that arrive without a contact id.
        var resources = links.ToLookup(
            link => link.Value.Resource,
            StringComparer.Ordinal);
        // Contact keys already handled in this batch, used to reject a key that appears twice.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        int added = 0, updated = 0, localChanges = 0, conflicts = 0, disconnected = 0;
        string table = Qualified(info.Database, GoogleContactsTable);
        // Captured once before the loop and passed to every audit entry written for updated
        // records.
        var audit = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
        foreach (var person in read.Batch.Contacts)
        {
            // A contact without an id is matched through its resource name. Two links sharing that
            // name count as a conflict, and no link means the contact is skipped; for an empty
            // array, SingleOrDefault yields a default pair whose Key is null.
            string? key = person.ContactId is { } id ? GoogleContactProjection.Key(id) : null;
            if (key is null)
            {
                var bySource = resources[person.ResourceName].ToArray();
                if (bySource.Length > 1) { conflicts++; continue; }
                key = bySource.SingleOrDefault().Key;
                if (key is null) continue;
            }
            if (!keys.Add(key)) throw new ApiException(422, "google_contacts_duplicate", "Partia Google zawiera powtórzone powiązanie kontaktu.");
            var link = links.GetValueOrDefault(key);
            // A deleted contact only marks an active link as removed; the record itself is left in
            // place.
            if (person.Deleted)
            {
                if (link is not null && !link.Removed)
                {
                    await SaveContactLink(c, tx, info, partition, key, link with {Removed = true}, ct);
                    disconnected++;
                }
                continue;
            }
            var fields = GoogleContactProjection.Read(person);
            var remoteHash = GoogleContactProjection.Fingerprint(fields);
            var localHash = link?.CurrentHash;
            // A removed link, or a link with no current hash, is counted as a conflict and is not
            // relinked.
            if (link?.Removed == true || link is not null && localHash is null) { conflicts++; continue; }
            // The ETag matches the one stored when this record was last exported, so the contact
            // holds the pushed data and needs no import.
            if (link?.PriorETag is not null && person.ETag == link.PriorETag) continue;
            // The record changed since the baseline. If the remote contact now equals it, the
            // baseline is reset. If the remote is unchanged since the baseline, the local change
            // is pending export and only the resource name is refreshed. If both sides changed,
            // the contact counts as a conflict.
            if (link is not null && localHash != link.LocalHash)
            {
                if (remoteHash == localHash)
                    await SaveContactLink(c, tx, info, partition, key, link with {
                        Resource = person.ResourceName, LocalHash = remoteHash, RemoteHash = remoteHash,
                        LocalFields = GoogleContactProjection.FieldHashes(fields), PriorETag = null}, ct);
                else if (remoteHash == link.RemoteHash) {
                    localChanges++;
                    if (link.Resource != person.ResourceName)
                        await SaveContactLink(c, tx, info, partition, key, link with {
                            Resource = person.ResourceName}, ct);
                }
                else conflicts++;
                continue;
            }
            if (link is null || remoteHash != link.RemoteHash)
            {
                // Maps each projection field to its column by position, so
                // GoogleContactProjection.Fields and the read values must stay in the same order.
                var raw = GoogleContactProjection.Fields.Select(
                    (field, i) => (field, value: (object?)fields[i])).ToDictionary(
                    x => x.field, x => x.value, StringComparer.Ordinal);
                // The second-to-last field is stored as the note column through NoteHtml, and the
                // last field is the birth date.
                raw["uwagi"] = GoogleContactProjection.NoteHtml(fields[^2]);
                // An empty birth date becomes NULL when the column allows it, otherwise
                // 1900-12-30. A date such as "1985-04-02" must match yyyy-MM-dd exactly, or
                // ParseExact throws.
                raw["data_urodzenia"] = fields[^1].Length == 0
                    ? schema["data_urodzenia"].Nullable ? null : new DateTime(1900, 12, 30)
                    : DateTime.ParseExact(fields[^1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                long recordId;
                if (link is null)
                {
                    // The limit counts existing links plus records inserted so far in this batch.
                    // For example, with 4999 links and one earlier insert, 4999 + 1 = 5000, so the
                    // next insert is refused.
                    if (links.Count + added >= 5000)
                        throw new ApiException(422, "google_contacts_links_limit", "Limit powiązań tej kartoteki wynosi 5000.");
                    // A missing branch falls back to "0", the same fallback ContactsPartition
                    // uses.
                    raw["id_oddzial"] = scope.BranchId ?? "0";
                    raw["osobafirma"] = 1;
                    WorkspaceAudit(raw, schema, scope.UserId);
                    recordId = await WorkspaceInsert(c, tx, info, GoogleContactsTable, raw, ct);
                    added++;
                }
                else
                {
                    recordId = link.RecordId;
                    // Drops columns whose value equals the stored field, so only changed columns
                    // are written. For example, if only the email changed, the update sets
                    // email=@v0 (plus the modification columns when present), and no update runs
                    // when nothing differs.
                    for (var i = 0; i < fields.Length; i++) if (string.Equals(link.CurrentFields[i], fields[i], StringComparison.Ordinal)) raw.Remove(GoogleContactProjection.Fields[i]);
                    if (raw.Count > 0)
                    {
                        if (schema.ContainsKey("modyf_time")) raw["modyf_time"] = DateTime.Now;
                        if (schema.ContainsKey("modyf_id_users")) raw["modyf_id_users"] = scope.UserId;
                        // Parameters @v0, @v1 and so on are matched to columns by enumerating Keys
                        // and then Values of the same unchanged dictionary.
                        var assignments = string.Join(",", raw.Keys.Select((field, i) => $"{Identifier(field)}=@v{i}"));
                        await using var update = Command(c, tx, $"UPDATE {table} SET {assignments} WHERE id=@id");
                        BusinessDb.AddWithValue(update.Parameters, "@id", recordId);
                        int n = 0; foreach (var value in raw.Values) BusinessDb.AddWithValue(update.Parameters, "@v" + n++, value ?? DBNull.Value);
                        await update.ExecuteNonQueryAsync(ct);
                        await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit, _applicationSession!.User,
                            scope.BranchId, GoogleContactsTable, recordId.ToString(CultureInfo.InvariantCulture),
                            "idosoba", false, true, ct);
                        updated++;
                    }
                }
                // A new or refreshed link stores the remote fingerprint twice, keeps the field
                // hashes of the imported values, and clears the prior ETag.
                link = new GoogleLink(recordId, person.ResourceName, remoteHash, GoogleContactProjection.FieldHashes(fields), remoteHash, null, false, null);
            }
            else if (link.Resource != person.ResourceName) { }
            else continue;
            // Also reached when the data is unchanged but Google reports a new resource name; the
            // last branch skips contacts that need nothing.
            await SaveContactLink(c, tx, info, partition, key, link with {Resource = person.ResourceName}, ct);
        }
        // With any conflict, the cursor is not advanced, so the next read repeats from the same
        // point. The returned final flag reports whether the cursor moved.
        if (conflicts == 0)
        {
            await using var cursor = Command(c, tx, $"INSERT INTO {Qualified(info.Database, GoogleContactsStore)} (account_key,contact_key,sync_cursor) VALUES (@account,'',@cursor) ON DUPLICATE KEY UPDATE sync_cursor=VALUES(sync_cursor)");
            BusinessDb.AddWithValue(cursor.Parameters, "@account", partition);
            BusinessDb.AddWithValue(cursor.Parameters, "@cursor", read.Batch.NextSyncToken);
            await cursor.ExecuteNonQueryAsync(ct);
        }
        return new GoogleContactsImportCount(added, updated, localChanges, conflicts, disconnected, conflicts == 0);
    }
    /// <summary>
    /// Upserts one link row. On an existing key, record_id is not overwritten, so a link keeps the
    /// record it was created for.
    /// </summary>
    private static async Task SaveContactLink(DbConnection c, DbTransaction tx, ConnectionInfo info,
        string account, string key, GoogleLink link, CancellationToken ct)
    {
        await using var command = Command(c, tx, $"""
            INSERT INTO {Qualified(info.Database, GoogleContactsStore)}
                (account_key,contact_key,record_id,resource_name,local_hash,local_fields,remote_hash,prior_etag,removed)
            VALUES (@account,@key,@record,@resource,@local,@fields,@remote,@prior,@removed)
            ON DUPLICATE KEY UPDATE resource_name=VALUES(resource_name),local_hash=VALUES(local_hash),
                local_fields=VALUES(local_fields),remote_hash=VALUES(remote_hash),prior_etag=VALUES(prior_etag),removed=VALUES(removed)
            """);
        BusinessDb.AddWithValue(command.Parameters, "@account", account);
        BusinessDb.AddWithValue(command.Parameters, "@key", key); BusinessDb.AddWithValue(command.Parameters, "@record", link.RecordId);
        BusinessDb.AddWithValue(command.Parameters, "@resource", link.Resource); BusinessDb.AddWithValue(command.Parameters, "@local", link.LocalHash);
        BusinessDb.AddWithValue(command.Parameters, "@fields", link.LocalFields);
        BusinessDb.AddWithValue(command.Parameters, "@remote", link.RemoteHash); BusinessDb.AddWithValue(command.Parameters, "@prior", (object?)link.PriorETag ?? DBNull.Value);
        BusinessDb.AddWithValue(command.Parameters, "@removed", link.Removed);
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Reads the partition's cursor row (empty contact_key) and decodes its text through
    /// SqlTextValue.
    /// </summary>
    private static async Task<string?> ContactsCursorAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, string account, CancellationToken ct)
    {
        await using var command = Command(c, tx, $"SELECT sync_cursor FROM {Qualified(info.Database, GoogleContactsStore)} WHERE account_key=@account AND contact_key=''");
        BusinessDb.AddWithValue(command.Parameters, "@account", account);
        object? value = await command.ExecuteScalarAsync(ct);
        return value is null or DBNull ? null : SqlTextValue.Value(value, "dk_g5_google_contacts.sync_cursor", "database_text_encoding");
    }
    /// <summary>
    /// Rebuilds the scope from the current session and form identifiers. If the session is gone, or
    /// the user or branch differs from the caller's scope, it throws the 409 scope error.
    /// </summary>
    private void RequireContactsSession(ConnectionInfo info, FormSessionScope scope)
    {
        if (_applicationSession is null || FormSessionScope.From(
            new DatabaseStatus(true, info, 0, _applicationSession),
            scope.Module, scope.FormKey, scope.RecordId) != scope) throw ContactsScopeChanged();
    }
    private async Task<Dictionary<string, UtilityColumn>> ContactsRecordSchemaAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        var schema = await WorkspaceSchema(c, tx, info, GoogleContactsTable, [], ct, write: true);
        var missing = GoogleContactsRecordFields.Where(field => !schema.ContainsKey(field)).ToArray();
        if (missing.Length > 0)
            throw new ApiException(422, "google_contacts_schema", "Brak wymaganych pól dk_firmy: " + string.Join(", ", missing) + ".");
        return schema;
    }
    /// <summary>
    /// The NUL separator keeps pairs distinct: account "a" with branch "bc" gives "a\0bc", while
    /// "ab" with "c" gives "ab\0c".
    /// </summary>
    private static string ContactsPartition(string account, FormSessionScope scope) =>
        GoogleContactProjection.Key(account + '\0' + (scope.BranchId ?? "0"));
    private static ApiException ContactsScopeChanged() => new(409, "google_contacts_scope",
        "Sesja lub oddział się zmieniły. Otwórz synchronizację Kontaktów Google ponownie.");
    /// <summary>
    /// Export candidates are active links with current fields whose current hash differs from the
    /// local baseline; each candidate carries the baselines that SameExport checks later.
    /// </summary>
    internal Task<IReadOnlyList<GoogleContactExport>> GoogleContactsExportsAsync(
        FormSessionScope scope, string account, CancellationToken ct) =>
        AdministrationQueryAsync<IReadOnlyList<GoogleContactExport>>(null, async (c, tx, info, token) =>
        {
            RequireContactsSession(info, scope);
            await ContactsRecordSchemaAsync(c, tx, info, token);
            await WorkspaceSchema(c, tx, info, GoogleContactsStore, GoogleContactsStoreFields, token, write: false);
            var links = await Links(c, tx, info, null, false, ContactsPartition(account, scope), scope, token);
            return links.Where(pair => pair.Value is {Removed:false, CurrentFields:not null} && pair.Value.CurrentHash != pair.Value.LocalHash)
                .Select(pair => new GoogleContactExport(pair.Key, pair.Value.RecordId, pair.Value.Resource,
                    pair.Value.LocalHash, pair.Value.LocalFields, pair.Value.RemoteHash, pair.Value.CurrentFields!)).ToArray();
        }, ct);
    /// <summary>
    /// Checks licence, write permission and table access before a push. It returns true only if the
    /// link's baselines still match the export and the record's current hash still equals the
    /// exported LocalHash.
    /// </summary>
    internal Task<bool> VerifyGoogleContactExportAsync(
        IConfiguration configuration, FormSessionScope scope, string account,
        GoogleContactExport export, CancellationToken ct) =>
        AdministrationQueryAsync<bool>(null, async (c, tx, info, token) =>
        {
            RequireContactsSession(info, scope);
            if (_licenses is not null) await _licenses.RequireWriteAsync(token);
            RequireWritePermission(configuration, info, true);
            await RequireTableAllowedAsync(GoogleContactsTable, token);
            var links = await Links(c, tx, info, export.Key, false, ContactsPartition(account, scope), scope, token);
            var link = links.GetValueOrDefault(export.Key);
            return SameExport(link, export) && link!.CurrentHash == export.LocalHash;
        }, ct);
    /// <summary>
    /// After a successful push, the link is rebaselined with the exported local values, the
    /// fingerprint of the person Google returned, and priorETag. A later import carrying that ETag
    /// is then skipped.
    /// </summary>
    internal Task<bool> ConfirmGoogleContactExportAsync(
        IConfiguration configuration, FormSessionScope scope, string account,
        GoogleContactExport export, GooglePerson remote, string priorETag, CancellationToken ct) =>
        MutateAsync(configuration, async (c, tx, info, token) =>
        {
            RequireContactsSession(info, scope);
            await RequireTableAllowedAsync(GoogleContactsTable, token);
            var partition = ContactsPartition(account, scope);
            var links = await Links(c, tx, info, export.Key, true, partition, scope, token);
            var link = links.GetValueOrDefault(export.Key);
            if (!SameExport(link, export)) return false;
            await SaveContactLink(c, tx, info, partition, export.Key, link! with {
                Resource = remote.ResourceName,
                LocalHash = export.LocalHash,
                LocalFields = GoogleContactProjection.FieldHashes(export.Local),
                RemoteHash = GoogleContactProjection.Fingerprint(GoogleContactProjection.Read(remote)),
                PriorETag = priorETag}, token);
            return true;
        }, true, ct);
    /// <summary>
    /// The record id, the resource name and all three baselines must still equal the values
    /// captured in the export; otherwise a concurrent import or confirm has moved the link.
    /// </summary>
    private static bool SameExport(GoogleLink? link, GoogleContactExport export) => link is not null &&
        link is {Removed:false, CurrentFields:not null} && link.RecordId == export.RecordId &&
        link.Resource == export.Resource && link.LocalHash == export.BaselineLocal &&
        link.LocalFields == export.BaselineFields && link.RemoteHash == export.BaselineRemote;
    /// <summary>
    /// Requires a login, write permission, table access and the legacy Add right on the form's
    /// table, and requires the table's primary key to be exactly id.
    /// </summary>
    internal async Task RequireImageImportAsync(DbConnection c, DbTransaction tx,
        ConnectionInfo info, XmlForm form, CancellationToken ct)
    {
        var session = _applicationSession ?? throw new ApiException(401, "form_login_required", "Zaloguj się przed importem.");
        int roleId = await RequireBusinessReadIdentityAsync(c, tx, info.Database, session.User.Id, ct);
        RequireWritePermission(_schemaConfiguration, info, true);
        await RequireTableAllowedAsync(form.Table, ct);
        if (!LegacyPermissionPolicy.Allows(roleId, form.Table, LegacyPermissionOperation.Add,
            true, [], false, false, false))
            throw new ApiException(403, "source_image_import", "Brak prawa dodawania w tej tabeli.");
        var primary = await ReadPrimaryKeyAsync(c, tx, info.Database, form.Table, ct);
        if (!primary.SequenceEqual(["id"]))
            throw new ApiException(422, "source_image_import", "Import wymaga jednoznacznego klucza głównego id.");
    }
}
