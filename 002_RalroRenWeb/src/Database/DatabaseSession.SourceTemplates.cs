/*
 * Implements the source-template editor over a MySQL or MariaDB table of stored template versions,
 * plus a planner step that stamps linked contracts and helpers that check and expire list-window
 * identifiers. Each editor entry point runs inside QueryAsync or MutateAsync, gets MySqlConnector
 * types from TemplateConnection and requires administrator level 0 before reading rows. Stored
 * versions are grouped by their identyfikator key and merged with file assets. Reads and changes
 * both return a document from SourceTemplateDocumentAsync, whose family version hash lets
 * ChangeSourceTemplateAsync refuse, with 409, an edit made against rows that have changed since
 * they were read.
 */
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>The document templates of the Legacy schema, kept by identifier, name and content.</summary>
    private const string SourceTemplatesTable = "dk_templates";
    /// <summary>
    /// Columns that WorkspaceSchema must find before the table is read or written;
    /// SourceTemplatesExist and ChangeSourceTemplateAsync both pass this list.
    /// </summary>
    private static readonly string[] SourceTemplateFields = ["id", "identyfikator", "nazwa", "tresc"];

    /// <summary>
    /// Sets status_email on each contract linked to the task through dk_planner_pr rows whose
    /// tabela is dk_rejestr_umow. At most 101 distinct ids are read, so a count above 100 is
    /// detected without loading every row. No ids returns without writing; more than 100, or
    /// failing the level-2 permission check on those ids, throws 403 before any update.
    /// </summary>
    private async Task UpdateSourcePlannerEmailContractAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, long taskId, DateTime now, CancellationToken ct)
    {
        await WorkspaceSchema(c, tx, info, "dk_planner_pr", ["idz", "idr", "tabela"], ct);
        // idr>0 leaves out zero and negative link ids.
        var select = $"SELECT DISTINCT idr FROM {Qualified(info.Database, "dk_planner_pr")} WHERE idz=@task AND tabela='dk_rejestr_umow' AND idr>0";
        await using var read = Command(c, tx, select + " LIMIT 101");
        read.Parameters.AddWithValue("@task", taskId);
        var ids = new List<string>();
        await using (var rows = await read.ExecuteReaderAsync(ct))
        {
            while (await rows.ReadAsync(ct))
                ids.Add(rows.GetInt64(0).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (ids.Count == 0) return;
        if (ids.Count > 100 || !await CheckPascalPermissionsAsync(c, tx, info, 2, "dk_rejestr_umow", ids, ct))
            throw new ApiException(403, "source_cron_contract_access", "Brak prawa zmiany powiązanych umów przypomnienia.");
        // Write mode is requested because the column is updated, and the returned metadata decides
        // the stamp format below.
        var columns = await WorkspaceSchema(c, tx, info, "dk_rejestr_umow", ["id", "status_email"], ct, write: true);
        await using var update = Command(c, tx,
            $"UPDATE {Qualified(info.Database, "dk_rejestr_umow")} SET status_email=@stamp WHERE id IN ({string.Join(',', ids.Select((_, index) => "@contract" + index))})");
        update.Parameters.AddWithValue("@stamp", PlannerMailStatusDate(columns["status_email"], now));
        for (var index = 0; index < ids.Count; index++)
            update.Parameters.AddWithValue("@contract" + index, ids[index]);
        await update.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Integer-typed columns receive Unix seconds and other column types receive the DateTime
    /// unchanged. The conversion goes through DateTimeOffset, so a Local or Unspecified value is
    /// read with the local offset.
    /// </summary>
    private static object PlannerMailStatusDate(UtilityColumn field, DateTime value)
    {
        if (!IntegerType(field.Type)) return value;
        return new DateTimeOffset(value).ToUnixTimeSeconds();
    }

    /// <summary>
    /// For each asset, ordered by caption and then by file, one entry is added per stored row with
    /// the same key. An extra entry with null id and name is added when no stored row has the
    /// asset's file name, which keeps the original selectable. Up to 20001 rows are read so that
    /// more than 20000 raises 422. The listing is writable only while message stays null, meaning
    /// the table exists, the license can write and RequireWritePermission passes. Only the two
    /// listed denial codes become a message; any other exception propagates.
    /// </summary>
    internal Task<Tools.SourceTemplateListing> ListSourceTemplatesAsync(IConfiguration config,
        Func<Tools.SourceTemplateAsset[]> assets, Licensing.LicenseStatus license, CancellationToken ct)
    {
        return QueryAsync(async (connection, transaction, info, token) =>
        {
            var (db, tx) = TemplateConnection(connection, transaction);
            await RequireSourceTemplateAdministrator(db, tx, info, null, token, discover: true);
            var exists = await SourceTemplatesExist(db, tx, info, token);
            var stored = new List<StoredTemplate>();
            if (exists)
            {
                await using var query = Command(db, tx, $"SELECT id,identyfikator,nazwa FROM {Qualified(info.Database, SourceTemplatesTable)} ORDER BY nazwa,id LIMIT 20001");
                await using var reader = await query.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                    stored.Add(new(reader.GetInt64(0), SqlTextValue.Read(reader, 1), SqlTextValue.Read(reader, 2), null));
                if (stored.Count > 20000)
                    throw new ApiException(422, "template_editor_limit", "Baza zawiera za dużo wersji szablonów do wyświetlenia.");
            }
            // Keys match case-insensitively, and a key with no rows yields an empty group instead
            // of failing.
            var byKey = stored.ToLookup(row => row.Key, StringComparer.OrdinalIgnoreCase);
            var entries = new List<Tools.SourceTemplateEntry>();
            foreach (var asset in assets().OrderBy(a => a.Caption, StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.File, StringComparer.CurrentCultureIgnoreCase))
            {
                var rows = byKey[asset.Key];
                entries.AddRange(rows.Select(row => asset.Entry(row.Id, row.Name)));
                if (!rows.Any(row => row.Name.Equals(asset.File, StringComparison.OrdinalIgnoreCase)))
                    entries.Add(asset.Entry(null, null));
            }
            var message = !exists
                ? "Brak tabeli dk_docstpl. Dostępny jest odczyt oryginalnych plików szablonów."
                : !license.CanWrite
                    ? "Bieżąca licencja pozwala tylko na podgląd."
                    : null;
            if (message is null)
            {
                try { RequireWritePermission(config, info, true); }
                catch (ApiException deny) when (deny.Code is "write_not_authorized" or "license_read_only") { message = deny.Message; }
            }
            return new Tools.SourceTemplateListing(WorkspaceScope(info), message is null, message, entries);
        }, ct);
    }

    /// <summary>
    /// A null id returns the original file content. When the table is missing the row list stays
    /// empty, so any non-null id ends in the 404 from FindSourceTemplate.
    /// </summary>
    internal Task<Tools.SourceTemplateDocument> ReadSourceTemplateAsync(string scope, Func<Tools.SourceTemplateAsset> asset, long? id, CancellationToken ct)
    {
        return QueryAsync(async (connection, transaction, info, token) =>
        {
            var (db, tx) = TemplateConnection(connection, transaction);
            await RequireSourceTemplateAdministrator(db, tx, info, scope, token);
            var source = asset();
            List<StoredTemplate> rows = [];
            if (await SourceTemplatesExist(db, tx, info, token))
                rows = await SourceTemplateFamily(db, tx, info, source.Key, false, token);
            return await SourceTemplateDocumentAsync(db, tx, info, source, rows, id, token);
        }, ct);
    }

    /// <summary>
    /// Runs the admin check, then a write-mode schema check, then loads the key's rows with FOR
    /// UPDATE so they stay locked until the transaction ends. The version token is compared before
    /// acting. Save updates the selected row, or inserts one when no id is given; copy always
    /// inserts. Delete removes the selected row. Any other action removes every row of the key when
    /// a row is selected and does nothing otherwise. Delete without a selection throws 422.
    /// </summary>
    internal Task<Tools.SourceTemplateDocument> ChangeSourceTemplateAsync(IConfiguration config,
        Func<Tools.SourceTemplateAsset> asset, Tools.SourceTemplateChange change, CancellationToken ct)
    {
        return MutateAsync(config, async (connection, transaction, info, token) =>
        {
            var (db, tx) = TemplateConnection(connection, transaction);
            await RequireSourceTemplateAdministrator(db, tx, info, change.Scope, token);
            await WorkspaceSchema(db, tx, info, SourceTemplatesTable, SourceTemplateFields, token, write: true);
            var source = asset();
            var rows = await SourceTemplateFamily(db, tx, info, source.Key, true, token);
            var baseline = Tools.SourceTemplateEditor.ReadOriginal(source);
            var selected = FindSourceTemplate(rows, change.Id);
            // The token covers each row's content hash, so a concurrent insert, rename, content
            // change or removal alters it.
            if (change.Version != SourceTemplateFamilyVersion(baseline.Version, rows))
                throw new ApiException(409, "template_editor_changed", "Wersje szablonu zmieniły się podczas edycji. Otwórz szablon ponownie.");
            var table = Qualified(info.Database, SourceTemplatesTable);
            long? nextId = null;
            if (change.Action is "save" or "copy")
            {
                var existing = change.Action == "save" ? selected : null;
                // Names are unique per key without regard to case. A save excludes its own row, so
                // keeping the current name is allowed.
                if (rows.Any(row => row.Id != existing?.Id && row.Name.Equals(change.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new ApiException(409, "template_editor_name", "W tym szablonie istnieje już wersja o podanej nazwie.");
                // Only inserts count toward the limit; updating a row when 100 already exist
                // passes.
                if (existing is null && rows.Count >= 100)
                    throw new ApiException(422, "template_editor_limit", "Jeden szablon może mieć do 100 zapisanych wersji.");
                var sql = existing is null
                    ? $"INSERT INTO {table}(identyfikator,nazwa,tresc) VALUES(@key,@name,@content)"
                    : $"UPDATE {table} SET nazwa=@name,tresc=@content WHERE id=@id AND identyfikator=@key";
                await using var command = Command(db, tx, sql);
                command.Parameters.AddWithValue("@key", source.Key);
                command.Parameters.AddWithValue("@name", change.Name);
                command.Parameters.AddWithValue("@content", change.Content);
                if (existing is not null) command.Parameters.AddWithValue("@id", existing.Id);
                await command.ExecuteNonQueryAsync(token);
                // An update keeps the edited row's id, while an insert takes MySqlConnector's
                // LastInsertedId.
                nextId = existing?.Id ?? ((MySqlConnector.MySqlCommand)command).LastInsertedId;
            }
            else if (selected is not null)
            {
                var sql = $"DELETE FROM {table} WHERE identyfikator=@key" + (change.Action == "delete" ? " AND id=@id" : "");
                await using var command = Command(db, tx, sql);
                command.Parameters.AddWithValue("@key", source.Key);
                if (change.Action == "delete") command.Parameters.AddWithValue("@id", selected.Id);
                await command.ExecuteNonQueryAsync(token);
            }
            else if (change.Action == "delete")
                throw new ApiException(422, "template_editor_original", "Oryginalny plik szablonu można tylko odczytać.");
            // Rows are read again, without a lock, so the returned token reflects this change.
            // After a delete, the row named like the asset's file is opened if one exists;
            // otherwise the id is null and the original is shown.
            var remaining = await SourceTemplateFamily(db, tx, info, source.Key, false, token);
            if (change.Action == "delete")
                nextId = remaining.FirstOrDefault(row => row.Name.Equals(source.File, StringComparison.OrdinalIgnoreCase))?.Id;
            return await SourceTemplateDocumentAsync(db, tx, info, source, remaining, nextId, token);
        }, true, ct);
    }

    /// <summary>
    /// open runs only after the admin check and a cancellation check; true only supplies
    /// QueryAsync's result.
    /// </summary>
    internal Task OpenSourceTemplateFileAsync(string scope, Action open, CancellationToken ct)
    {
        return QueryAsync(async (connection, transaction, info, token) =>
        {
            var (db, tx) = TemplateConnection(connection, transaction);
            await RequireSourceTemplateAdministrator(db, tx, info, scope, token);
            token.ThrowIfCancellationRequested();
            open();
            return true;
        }, ct);
    }

    /// <summary>
    /// The editor uses MySQL features such as FOR UPDATE, SHA2 and LastInsertedId, so other
    /// providers get 422.
    /// </summary>
    private static (MySqlConnector.MySqlConnection, MySqlConnector.MySqlTransaction) TemplateConnection(DbConnection connection, DbTransaction transaction) =>
        connection is MySqlConnector.MySqlConnection mysql && transaction is MySqlConnector.MySqlTransaction mysqlTransaction
            ? (mysql, mysqlTransaction)
            : throw new ApiException(422, "template_editor_engine", "Edytor szablonów korzysta z bazy MariaDB lub MySQL.");

    /// <summary>
    /// Only access level 0 passes; scope and discover are forwarded to the identity lookup.
    /// </summary>
    private async Task RequireSourceTemplateAdministrator(MySqlConnector.MySqlConnection connection,
        MySqlConnector.MySqlTransaction tx, ConnectionInfo info, string? scope, CancellationToken ct,
        bool discover = false)
    {
        var (_, level) = await WorkspaceIdentity(connection, tx, info, scope, ct, discover);
        if (level != 0)
            throw new ApiException(403, "template_editor_admin", "Edytor szablonów jest dostępny dla Administratora aplikacji.");
    }

    /// <summary>
    /// Querying the catalog first means a missing table returns false instead of failing, and when
    /// the table exists WorkspaceSchema checks the four columns in read mode.
    /// </summary>
    private async Task<bool> SourceTemplatesExist(MySqlConnector.MySqlConnection connection,
        MySqlConnector.MySqlTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        var matches = await ReadChildCatalogAsync(connection, tx, info.Database, [],
            [SourceTemplatesTable], ct);
        if (!matches.Any(table => table.Name.Equals(SourceTemplatesTable, StringComparison.OrdinalIgnoreCase)))
            return false;
        await WorkspaceSchema(connection, tx, info, SourceTemplatesTable, SourceTemplateFields, ct);
        return true;
    }

    /// <summary>
    /// A null id means the original, and an id absent from rows throws 404.
    /// </summary>
    private static StoredTemplate? FindSourceTemplate(IReadOnlyList<StoredTemplate> rows, long? id) =>
        id is null ? null
            : rows.SingleOrDefault(row => row.Id == id) ?? throw new ApiException(
                404, "template_editor_version", "Nie znaleziono wybranej wersji szablonu.");

    /// <summary>
    /// Hex SHA-256 of JSON holding the original's version and the rows as serialized. Because
    /// SourceTemplateFamily orders rows by id, the same stored state always produces the same
    /// token.
    /// </summary>
    private static string SourceTemplateFamilyVersion(string hash, IReadOnlyList<StoredTemplate> rows) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            original = hash,
            saved = rows
        })));

    /// <summary>
    /// Returns one key's versions with SHA2 of the content instead of the content itself. The LIMIT
    /// of 101 detects more than 100 rows, which throws 422; locked appends FOR UPDATE.
    /// </summary>
    private static async Task<List<StoredTemplate>> SourceTemplateFamily(MySqlConnector.MySqlConnection connection,
        MySqlConnector.MySqlTransaction tx, ConnectionInfo info, string key, bool locked, CancellationToken ct)
    {
        await using var query = Command(connection, tx,
            $"SELECT id,identyfikator,nazwa,SHA2(tresc,256) FROM {Qualified(info.Database, SourceTemplatesTable)} WHERE identyfikator=@key ORDER BY id LIMIT 101" + (locked ? " FOR UPDATE" : ""));
        query.Parameters.AddWithValue("@key", key);
        await using var reader = await query.ExecuteReaderAsync(ct);
        var rows = new List<StoredTemplate>();
        while (await reader.ReadAsync(ct))
            rows.Add(new(reader.GetInt64(0), SqlTextValue.Read(reader, 1), SqlTextValue.Read(reader, 2), SqlTextValue.Read(reader, 3)));
        if (rows.Count > 100)
            throw new ApiException(422, "template_editor_limit", "Szablon ma ponad 100 wersji. Nie można go bezpiecznie edytować.");
        return rows;
    }

    /// <summary>
    /// When a version is selected, its byte length is read together with its content only if that
    /// length is at most 2,000,000 bytes, so oversized text is never transferred. For example, a
    /// 2,500,000-byte row returns its length and NULL, then throws 422. A row that has vanished
    /// throws 409. The token is computed from the rows passed in.
    /// </summary>
    private static async Task<Tools.SourceTemplateDocument> SourceTemplateDocumentAsync(MySqlConnector.MySqlConnection connection,
        MySqlConnector.MySqlTransaction tx, ConnectionInfo info, Tools.SourceTemplateAsset source, IReadOnlyList<StoredTemplate> rows, long? id,
        CancellationToken ct)
    {
        var original = Tools.SourceTemplateEditor.ReadOriginal(source);
        var selected = FindSourceTemplate(rows, id);
        var content = original.Content;
        if (selected is not null)
        {
            await using var query = Command(connection, tx,
                $"SELECT OCTET_LENGTH(tresc),IF(OCTET_LENGTH(tresc)<=@maximum,tresc,NULL) FROM {Qualified(info.Database, SourceTemplatesTable)} WHERE id=@id AND identyfikator=@key");
            query.Parameters.AddWithValue("@maximum", 2_000_000);
            query.Parameters.AddWithValue("@key", source.Key);
            query.Parameters.AddWithValue("@id", selected.Id);
            await using var reader = await query.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct)) throw new ApiException(409, "template_editor_changed", "Wersja szablonu została zmieniona. Otwórz ją ponownie.");
            if (!reader.IsDBNull(0) && Convert.ToInt64(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) > 2_000_000)
                throw new ApiException(422, "template_editor_size", "Zapisany szablon przekracza 2 MB.");
            content = SqlTextValue.Read(reader, 1);
        }
        var familyVersion = SourceTemplateFamilyVersion(original.Version, rows);
        return new(source.Entry(selected?.Id, selected?.Name), content,
            familyVersion, selected is not null);
    }

    /// <summary>
    /// Null passes through. Otherwise the value must be 32 hex digits without hyphens ("N" format)
    /// and comes back normalized to lowercase, or the method throws 400.
    /// </summary>
    private static string? ThreadWindowInstance(string? value)
    {
        if (value is null) return null;
        if (!Guid.TryParseExact(value, "N", out var parsed))
            throw new ApiException(400, "thread_window_instance", "Niepoprawna instancja okna listy.");
        return parsed.ToString("N");
    }

    /// <summary>
    /// Null is accepted. Any other value must be exactly 48 ASCII hex characters in either case, or
    /// 400 is thrown; nothing is returned.
    /// </summary>
    private static void ThreadWindowToken(string? value)
    {
        if (value is not null && (value.Length != 48 || value.Any(character => !char.IsAsciiHexDigit(character))))
            throw new ApiException(400, "thread_window_token", "Niepoprawny identyfikator okna listy.");
    }

    /// <summary>
    /// Module, menu and item are lowercased invariantly so keys that differ only in case compare
    /// equal; the instance is kept as given.
    /// </summary>
    private SourceThreadListWindowKey ListWindowKey(SourceThreadOwner owner, string module, string menu, string item, string? instance) =>
        new(owner, module.ToLowerInvariant(), menu.ToLowerInvariant(), item.ToLowerInvariant(), instance);

    /// <summary>
    /// Drops closed-window records older than CloseTimeout, then removes windows unused for
    /// HeartbeatTimeout unless the queue still holds an item for the same collector. ToArray
    /// snapshots each set so that removal does not change a collection while it is being
    /// enumerated.
    /// </summary>
    private void PurgeSourceListWindows()
    {
        var now = _variableCacheClock.GetUtcNow();
        foreach (var expired in _sourceListWindowClosed.Where(pair => now - pair.Value >= SourceThreadListWindow.CloseTimeout).ToArray())
            _sourceListWindowClosed.Remove(expired.Key);
        foreach (var window in _sourceListWindows.Values.Where(window =>
                     now - window.Used >= SourceThreadListWindow.HeartbeatTimeout).ToArray())
        {
            bool busy;
            // The queue is only inspected under its gate lock.
            lock (_sourceThreadQueueGate) busy = _sourceThreadQueue.Any(item => ReferenceEquals(item.Collector, window.Collector));
            if (!busy)
                RemoveSourceListWindow(window);
        }
    }
}
