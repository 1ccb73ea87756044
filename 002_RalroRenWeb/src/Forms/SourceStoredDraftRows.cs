/*
 * Snapshots existing database rows that a form draft refers to, checks them against the live
 * table, and writes them back or deletes them. Validate checks the shape of the draft's stored-row
 * list. CaptureAsync reads each table's rows through ReadAsync and attaches the live values as
 * Current. RequireOriginalAsync locks rows with FOR UPDATE and raises the 409 conflict from
 * Changed when any row differs from Original. WriteAsync updates or deletes a whole row, and
 * RequireRestoredAsync rereads rows and fails unless they match Current. Schema and Version hash
 * sorted data into 64-character uppercase hex SHA-256 digests, which is the length Validate
 * demands of TargetFingerprint and Schema.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Forms;

/// <summary>Logical snapshot and proven update of one existing source record.</summary>
internal sealed record SourceStoredDraftRow(
    string SourceIdentity, string Table, long Id, string TargetFingerprint, int Tab, string Schema,
    IReadOnlyDictionary<string, string> Original, IReadOnlyDictionary<string, string> Current,
    bool DeleteRequested = false)
{
    /// <summary>
    /// Left out of the JSON when false, so only rows kept at open carry the flag.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool RetainedAtOpen { get; init; }

    /// <summary>
    /// Left out of the JSON when null; Validate rejects a row that has this set while
    /// RetainedAtOpen is true.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public long? NativeSelectionId { get; init; }
}

/// <summary>
/// Every database access here takes the caller's connection and transaction, so row locks and
/// writes belong to the caller's unit of work.
/// </summary>
internal static class SourceStoredDraftRows
{
    /// <summary>Identifies the column set and metadata proven when the draft was opened.</summary>
    internal static string Schema(IEnumerable<(string Name, string Type, string Extra)> columns) =>
        Digest(columns.OrderBy(column => column.Name, StringComparer.OrdinalIgnoreCase)
            .Select(column => new[] { column.Name.ToLowerInvariant(), column.Type.ToLowerInvariant(),
                column.Extra.ToLowerInvariant() }).ToArray());

    /// <summary>Orders columns so the digest is independent of reader order.</summary>
    internal static string Version(IReadOnlyDictionary<string, string> row) =>
        Digest(row.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray());

    /// <summary>Hashes canonical JSON of the already sorted name/value pairs.</summary>
    private static string Digest(object value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));

    /// <summary>Case-insensitive snapshot prevents field reordering from causing false conflicts.</summary>
    internal static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string> row) =>
        row.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>Equal names and values, ignoring key fold/order.</summary>
    internal static bool Same(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b) =>
        a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var value) && value == pair.Value);

    /// <summary>One user-facing conflict from every capture and one guarded write.</summary>
    internal static ApiException Changed(string table, long id) => new(409, "source_stored_draft_changed",
        "Powiązany rekord zmienił się lub został usunięty. Tabela: " + table + ", ID: " +
        id.ToString(CultureInfo.InvariantCulture) + ". Nie zapisano zmian dokumentu.");

    /// <summary>Accepts only an existing database row declared by a binding of the draft.</summary>
    internal static void Validate(SourceFormDraft draft)
    {
        // Caps the list at 200 rows and rejects repeated (Table, Id) pairs. The tuple comparison
        // is ordinal, so table names that differ only in case count as distinct here.
        if (draft.StoredRows.Count > 200 ||
            draft.StoredRows.Select(row => (row.Table, row.Id)).Distinct().Count() != draft.StoredRows.Count)
            throw SourceFormDraft.Failure("Niepoprawny zakres istniejących rekordów bufora.");
        foreach (var row in draft.StoredRows)
        {
            // Ids must be positive and Tab must be in 0–31. Both digests must have the
            // 64-character length that Digest produces. A NativeSelectionId, when present, must be
            // positive; the pattern is false for null.
            if (row.Id <= 0 || row.Tab is < 0 or > 31 || row.TargetFingerprint.Length != 64 ||
                row.Schema.Length != 64 || row.NativeSelectionId is <= 0)
                throw SourceFormDraft.Failure("Istniejący rekord nie należy do zadeklarowanego bufora.");
            // A row passes only if all of the following hold. It is not both retained and natively
            // selected. Some binding declares its identity and table. Original["id"] equals the Id
            // as text, for example "42" for Id 42. Current is missing only when a delete was
            // requested. Current keeps the same id text. The indexer on Original cannot throw,
            // because the earlier clause proved the key exists.
            if ((!row.RetainedAtOpen || row.NativeSelectionId is null) &&
                draft.Bindings.Any(binding => binding.Identity == row.SourceIdentity && binding.Table == row.Table) &&
                row.Original.GetValueOrDefault("id") == row.Id.ToString(CultureInfo.InvariantCulture) &&
                (row.Current is not null || row.DeleteRequested) &&
                (row.Current is null || row.Current.GetValueOrDefault("id") == row.Original["id"]))
                continue;
            // Any row that fails a single clause ends up here.
            throw SourceFormDraft.Failure("Istniejący rekord nie należy do zadeklarowanego bufora.");
        }
    }

    /// <summary>Reads only requested rows without parsing malformed values from other rows.</summary>
    internal static async Task<Dictionary<long, Dictionary<string, string>>> ReadAsync(
        System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, ConnectionInfo info,
        string table, IReadOnlyList<long> ids, CancellationToken ct, bool forUpdate = false)
    {
        var result = new Dictionary<long, Dictionary<string, string>>();
        // An empty id list returns an empty map without touching the database.
        if (ids.Count == 0) return result;
        // The table name is concatenated into SQL, so it must pass identifier validation first.
        // The ids are bound as parameters and must be positive and distinct, with at most 200 of
        // them.
        if (!FormCatalog.ValidIdentifier(table) || ids.Count > 200 ||
            ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Count)
            throw SourceFormDraft.Failure("Niepoprawna lista kluczy istniejących rekordów.");
        // For ids [7, 9] the filter becomes "WHERE id IN (@s0,@s1) ORDER BY id". With forUpdate
        // set, the rows stay locked until the caller's transaction ends.
        await using var command = DatabaseSession.Command(c, tx,
            "SELECT * FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table) +
            " WHERE id IN (" + string.Join(',', ids.Select((_, index) => "@s" + index)) + ") ORDER BY id" +
            (forUpdate ? " FOR UPDATE" : ""));
        for (var index = 0; index < ids.Count; index++) BusinessDb.AddWithValue(command.Parameters, "@s" + index, ids[index]);
        // The budget limits the size of the captured data row by row and field by field.
        var budget = new SourceDraftCaptureBudget(table, 0, "default");
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            budget.StartRow();
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var field = 0; field < reader.FieldCount; field++)
            {
                // Calling GetBytes with a null buffer returns the field's byte length, so
                // oversized binary data is rejected before SourceDraftStorage.Read loads it.
                if (!reader.IsDBNull(field) && reader.GetFieldType(field) == typeof(byte[]))
                    budget.CheckBinaryLength(reader.GetBytes(field, 0, null, 0, 0));
                // Each row's keys are case-insensitive, which makes Same lookups against this map
                // ignore key case.
                var name = reader.GetName(field); var value = SourceDraftStorage.Read(reader, field);
                budget.Field(name, value); row.Add(name, value);
            }
            // The map is keyed by the row's own id column. Requested ids with no row are simply
            // missing, and callers detect this by lookup.
            var id = Convert.ToInt64(reader.GetValue(reader.GetOrdinal("id")), CultureInfo.InvariantCulture);
            result.Add(id, row);
        }
        return result;
    }

    /// <summary>
    /// Every row is read from rows[0].Table, so the caller must pass a single table's rows. The
    /// rows are read with FOR UPDATE, which means a successful check also holds them locked. A row
    /// that is missing or differs in any value raises Changed.
    /// </summary>
    internal static async Task RequireOriginalAsync(IReadOnlyList<SourceStoredDraftRow> rows,
        System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        if (rows.Count == 0) return;
        var current = await ReadAsync(c, tx, info, rows[0].Table, rows.Select(row => row.Id).ToArray(), ct, true);
        foreach (var row in rows)
            if (!current.TryGetValue(row.Id, out var value) || !Same(row.Original, value)) throw Changed(row.Table, row.Id);
    }

    /// <summary>Fails instead of guessing after a partial restore or manual change.</summary>
    internal static async Task RequireRestoredAsync(IReadOnlyList<SourceStoredDraftRow> rows,
        System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        // With no rows there is nothing to verify.
        if (rows.Count == 0) return;
        var current = await ReadAsync(c, tx, info, rows[0].Table, rows.Select(row => row.Id).ToArray(), ct);
        foreach (var row in rows)
        {
            var found = current.GetValueOrDefault(row.Id);
            // A row meant to be deleted (Current null) must be absent now. Any other row must
            // exist with exactly the values in Current. For example, a leftover row whose Current
            // is null fails, and so does one with a single differing field.
            if (row.Current is null ? found is not null : found is null || !Same(row.Current, found))
                throw SourceFormDraft.Failure("Nie można wiernie odtworzyć istniejącego rekordu. " +
                    "Tabela: " + row.Table + ", ID: " + row.Id + ".");
        }
    }

    /// <summary>Captures the current values of every stored row, one query per table.</summary>
    internal static async Task<SourceFormDraft> CaptureAsync(SourceFormDraft draft,
        System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        if (draft.StoredRows.Count == 0) return draft;
        var captured = new List<SourceStoredDraftRow>();
        // Rows are grouped by table case-insensitively, so each table costs one ReadAsync query.
        foreach (var group in draft.StoredRows.GroupBy(row => row.Table, StringComparer.OrdinalIgnoreCase))
        {
            var found = await ReadAsync(c, tx, info, group.Key, group.Select(row => row.Id).ToArray(), ct);
            foreach (var row in group)
            {
                var current = found.GetValueOrDefault(row.Id);
                // A missing row is accepted only when its deletion was requested. It is then
                // captured with Current set to null, which RequireRestoredAsync later expects to
                // stay absent.
                if (current is null && !row.DeleteRequested) throw Changed(row.Table, row.Id);
                captured.Add(row with { Current = current });
            }
        }
        // A new draft is returned and the input draft is left unchanged.
        return draft with { StoredRows = captured };
    }

    /// <summary>
    /// Only rows matching the table (ignoring case) and the id are flagged. If nothing matches, the
    /// rows come back unchanged in a new array.
    /// </summary>
    internal static SourceFormDraft RequestDelete(SourceFormDraft draft, string table, long id) => draft with
    {
        StoredRows = draft.StoredRows.Select(row => row.Table.Equals(table, StringComparison.OrdinalIgnoreCase) && row.Id == id
            ? row with { DeleteRequested = true } : row).ToArray()
    };

    /// <summary>Writes or deletes the whole row.</summary>
    internal static async Task WriteAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx,
        ConnectionInfo info, string table, long id, IReadOnlyDictionary<string, string>? values,
        IReadOnlyDictionary<string, string> columns, IReadOnlySet<string> generated, CancellationToken ct)
    {
        var target = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
        // Null values mean delete the row.
        if (values is null)
        {
            await using var remove = DatabaseSession.Command(c, tx,
                "DELETE FROM " + target + " WHERE id=@id");
            BusinessDb.AddWithValue(remove.Parameters, "@id", id);
            // Exactly one row must be affected; zero means the row had already vanished, which is
            // reported as the standard conflict.
            if (await remove.ExecuteNonQueryAsync(ct) != 1) throw Changed(table, id);
            return;
        }
        // A stored field that is no longer a column means the table has changed since capture.
        if (values.Keys.Any(name => !columns.ContainsKey(name))) throw SourceFormDraft.Failure("Struktura istniejącego rekordu zmieniła się.");
        // The id is only used as the key, and generated columns are never assigned.
        var writable = values.Keys.Where(name => !name.Equals("id", StringComparison.OrdinalIgnoreCase) &&
            !generated.Contains(name)).ToArray();
        if (writable.Length == 0) throw SourceFormDraft.Failure("Brak pól istniejącego rekordu do odtworzenia.");
        // Builds the SET list from identifier-quoted names bound in order, for example a=@v0,b=@v1
        // for writable columns a and b.
        await using var write = DatabaseSession.Command(c, tx,
            "UPDATE " + target + " SET " + string.Join(',', writable.Select((name, index) =>
                DatabaseSession.Identifier(name) + "=@v" + index)) + " WHERE id=@id");
        BusinessDb.AddWithValue(write.Parameters, "@id", id);
        for (var index = 0; index < writable.Length; index++)
        {
            var name = writable[index];
            var text = values[name];
            // Null text becomes SQL NULL. A column type containing "blob" or "binary", such as
            // varbinary(16), decodes base64 back to bytes. Every other value is bound as text.
            object? value = text is null ? DBNull.Value : columns[name].Contains("blob", StringComparison.OrdinalIgnoreCase) ||
                columns[name].Contains("binary", StringComparison.OrdinalIgnoreCase) ? Convert.FromBase64String(text) : text;
            BusinessDb.AddWithValue(write.Parameters, "@v" + index, value);
        }
        await write.ExecuteNonQueryAsync(ct);
    }
}
