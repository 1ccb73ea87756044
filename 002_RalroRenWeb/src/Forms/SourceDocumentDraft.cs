/*
 * Keeps the child rows of a document that has no saved header yet, tied to a negative placeholder
 * relation id. Capture methods read existing child rows into case-insensitive string maps, checked
 * by a capture budget. Bind stores the draft as JSON in the Pascal context's host values, Get
 * reads it back and Clear removes it. ReadSource presents the in-memory rows as SQL.
 * MaterializeAsync writes the rows into the child table under the placeholder id, and PromoteAsync
 * then moves them to the saved header id within the same transaction.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// ParentTable is the header table and ChildTable holds the positions. RelationId is the
/// placeholder header id, which Bind requires to lie between -int.MaxValue and -1_000_001. Each row
/// maps a column name to its stored string form.
/// </summary>
internal sealed record SourceDocumentDraft(
    string ParentTable, string ChildTable, long RelationId,
    IReadOnlyList<Dictionary<string, string>> Rows)
{
    /// <summary>
    /// Host-value key for the serialized draft; TableKey holds only the child table name, written
    /// alongside it by Bind.
    /// </summary>
    internal const string StateKey = "document-draft:rows";
    internal const string TableKey = "document-draft:table";
    public string Variant { get; init; } = "default";
    internal SourceProformaIssue? ProformaIssue { get; init; }
    public string? NamedOwnerModule { get; init; }
    public string? NamedRelationField { get; init; }
    /// <summary>
    /// Indexed by row position in ReadSource, so when set it has to line up with Rows.
    /// </summary>
    public IReadOnlyList<long>? RowKeys { get; init; }
    /// <summary>
    /// Left out of the JSON when null, so a draft without native ids serializes without the
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<long>? NativeIds { get; init; }

    internal string RelationField => NamedRelationField ?? "id_dokumentu";
    /// <summary>
    /// An explicit module name wins. Otherwise only the four fixed header tables map to a module,
    /// and any other parent throws a 422 failure.
    /// </summary>
    internal string OwnerModule => NamedOwnerModule ?? (ParentTable switch {
        "dk_dokumenty" => "03_magazyn", "dk_zamowienia" => "05_zamowienia",
        "dk_oferty" => "03_oferty", "dk_faktury" => "04_faktury",
        _ => throw Failure("Brak właściciela dokumentu.")
    });

    /// <summary>
    /// The child must be the parent name plus "_pr", so dk_faktury pairs only with dk_faktury_pr.
    /// </summary>
    private static bool AllowedPair(string parent, string child) =>
        parent is "dk_dokumenty" or "dk_zamowienia" or "dk_oferty" or "dk_faktury"
        && child == parent + "_pr";

    /// <summary>
    /// Copies the key lists and every row into new case-insensitive dictionaries, so later edits to
    /// this draft's rows do not reach the snapshot. This also restores ignore-case lookup on rows
    /// that came from JSON, where the dictionaries use the default comparer.
    /// </summary>
    internal SourceDocumentDraft Snapshot() => this with {
        RowKeys = RowKeys?.ToArray(),
        NativeIds = NativeIds?.ToArray(),
        Rows = Array.AsReadOnly(Rows.Select(row => new Dictionary<string, string>(row,
            StringComparer.OrdinalIgnoreCase)).ToArray())
    };

    /// <summary>
    /// Returns null when nothing is bound; otherwise it rebuilds the draft from the JSON that Bind
    /// stored.
    /// </summary>
    internal static SourceDocumentDraft? Get(PascalExecutionContext context) =>
        context.HostValues.TryGetValue(StateKey, out string? json)
            ? JsonSerializer.Deserialize<SourceDocumentDraft>(json) : null;

    internal void Bind(PascalExecutionContext context)
    {
        // Only a new record (id "0") of the parent table is accepted. For example, RelationId
        // -1_000_000 is rejected and -1_000_001 passes. More than 200 rows fail, and an empty row
        // list is allowed only for drafts with a named relation field.
        if (context.RecordId != "0" || context.TableName != ParentTable || !ValidPair()
            || RelationId >= -1_000_000 || RelationId < -int.MaxValue || Rows.Count > 200
            || (Rows.Count == 0 && NamedRelationField is null))
            throw Failure("Niepoprawny zakres pozycji nowego dokumentu.");
        string json = JsonSerializer.Serialize(this);
        // The limit is applied to the JSON length in characters, after serialization.
        if (json.Length > 1_000_000) throw Failure("Pozycje nowego dokumentu przekraczają limit pamięci.");
        context.HostValues[StateKey] = json;
        context.HostValues[TableKey] = ChildTable;
        context.DraftRelationId = RelationId;
    }

    /// <summary>
    /// Undoes all three writes made by Bind.
    /// </summary>
    internal static void Clear(PascalExecutionContext context)
    {
        context.HostValues.Remove(StateKey);
        context.HostValues.Remove(TableKey);
        context.DraftRelationId = null;
    }

    internal (string Sql, IReadOnlyList<(string Name, object? Value)> Parameters) ReadSource(
        IEnumerable<(string Name, string Type)> physical)
        => SourceChildMemoryTable.Read(ChildTable, RelationId,
            Rows.Select((row, index) => new SourceChildMemoryRow(RowKeys?[index] ?? -(index + 1), row)).ToArray(),
            physical, RelationField, "@draft_");

    private bool ValidPair()
    {
        // A draft with either name set is checked structurally. Both tables must be valid
        // identifiers, the owner module must be non-empty, and the relation field must be valid
        // and not "id". So setting only the owner module always fails.
        if (NamedOwnerModule is not null || NamedRelationField is not null)
            return FormCatalog.ValidIdentifier(ParentTable)
                && FormCatalog.ValidIdentifier(ChildTable)
                && NamedOwnerModule is { Length: > 0 } owner
                && NamedRelationField is { } relation && FormCatalog.ValidIdentifier(relation)
                && relation is not ("id");
        return AllowedPair(ParentTable, ChildTable);
    }

    internal async Task<SourceDocumentDraft> CaptureLikeAsync(DbConnection c,
        DbTransaction tx, ConnectionInfo info, CancellationToken ct,
        Func<long, long>? rowKey = null,
        IReadOnlyList<string>? referenceTables = null)
    {
        // Unnamed drafts fall back to the fixed id_dokumentu capture, which drops row ids and sets
        // no RowKeys or NativeIds.
        if (NamedRelationField is null)
            return await CaptureAsync(c, tx, info, RelationId, ct, ParentTable, Variant);
        if (!ValidPair()) throw Failure("Niepoprawna definicja bufora źródłowego.");
        // The reference filter reads tabela_dol, so it is accepted only for dk_rel_dokumenty
        // linked by id_dol.
        if (referenceTables is not null && (ChildTable != "dk_rel_dokumenty"
            || RelationField != "id_dol")) throw Failure("Filtr powiązań należy do innej tabeli.");
        var rows = new List<Dictionary<string, string>>();
        var keys = new List<long>();
        var nativeIds = new List<long>();
        var budget = new SourceDraftCaptureBudget(ParentTable, RelationId, Variant, false);
        await using DbCommand command = DatabaseSession.Command(c, tx,
            "SELECT * FROM " + DatabaseSession.Identifier(info.Database)
            + "." + DatabaseSession.Identifier(ChildTable) + " WHERE "
            + DatabaseSession.Identifier(RelationField) + "=@draft");
        // There is no row-count check here, so a 201-row result is returned as is; Bind's 200-row
        // limit rejects it if the draft is bound.
        command.CommandText += ReferenceFilter(command, referenceTables) + " ORDER BY id LIMIT 201";
        BusinessDb.AddWithValue(command.Parameters, "@draft", RelationId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Every child table read here needs an "id" column. Convert handles whichever integer
            // type the provider returns.
            long id = Convert.ToInt64(reader.GetValue(reader.GetOrdinal("id")), System.Globalization.CultureInfo.InvariantCulture);
            nativeIds.Add(id);
            // rowKey turns each database id into the key stored in RowKeys; MaterializeAsync
            // passes the identity so the keys are the native ids.
            if (rowKey is not null) keys.Add(rowKey(id));
            budget.StartRow();
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                if (reader.GetName(i) != "id")
                {
                    // GetBytes with a null buffer returns the field length, so the binary size is
                    // checked without copying the data.
                    if (!reader.IsDBNull(i) && reader.GetFieldType(i) == typeof(byte[]))
                        budget.CheckBinaryLength(reader.GetBytes(i, 0, null, 0, 0));
                    // MaterializeAsync decodes blob and binary values from Base64, so the string
                    // form produced here must match that.
                    string column = reader.GetName(i), value = SourceDraftStorage.Read(reader, i);
                    budget.Field(column, value);
                    values[column] = value;
                }
            rows.Add(values);
        }
        return this with { Rows = rows, RowKeys = rowKey is null ? null : keys,
            NativeIds = nativeIds };
    }

    /// <summary>
    /// preserveRowIds keeps the "id" column in each captured row instead of skipping it.
    /// </summary>
    internal static Task<SourceDocumentDraft> CaptureAsync(DbConnection c,
        DbTransaction tx, ConnectionInfo info, long relation, CancellationToken ct,
        string parent = "dk_dokumenty", string variant = "default",
        bool preserveRowIds = false)
        => CaptureCoreAsync(c, tx, info, relation, ct, parent, variant, preserveRowIds, false);

    /// <summary>
    /// Invoice capture uses the same path, with the invoice flag passed to the budget.
    /// </summary>
    internal static Task<SourceDocumentDraft> CaptureInvoiceRowsAsync(DbConnection c,
        DbTransaction tx, ConnectionInfo info, long relation, CancellationToken ct,
        string variant) => CaptureCoreAsync(c, tx, info, relation, ct, "dk_faktury", variant, false, true);

    private static async Task<SourceDocumentDraft> CaptureCoreAsync(DbConnection c,
        DbTransaction tx, ConnectionInfo info, long relation, CancellationToken ct,
        string parent, string variant, bool preserveRowIds, bool invoiceRows)
    {
        // The parent must be one of the four fixed header tables.
        if (!AllowedPair(parent, parent + "_pr")) throw Failure("Nieobsługiwany rodzaj szkicu dokumentu.");
        var rows = new List<Dictionary<string, string>>();
        var budget = new SourceDraftCaptureBudget(parent, relation, variant, invoiceRows);
        await using DbCommand command = DatabaseSession.Command(c, tx,
            "SELECT * FROM " + DatabaseSession.Identifier(info.Database)
            + "." + DatabaseSession.Identifier(parent + "_pr") + " WHERE id_dokumentu=@draft ORDER BY id LIMIT 201");
        BusinessDb.AddWithValue(command.Parameters, "@draft", relation);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            budget.StartRow();
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                if (preserveRowIds || reader.GetName(i) != "id")
                {
                    if (!reader.IsDBNull(i) && reader.GetFieldType(i) == typeof(byte[]))
                        budget.CheckBinaryLength(reader.GetBytes(i, 0, null, 0, 0));
                    string column = reader.GetName(i), value = SourceDraftStorage.Read(reader, i);
                    budget.Field(column, value);
                    values[column] = value;
                }
            rows.Add(values);
            // The check runs after the row is added. LIMIT 201 is what makes the 201st row
            // reachable, so a document with more than 200 positions throws rather than being
            // silently cut off.
            if (rows.Count > 200) throw Failure("Dokument obsługuje do 200 pozycji roboczych.");
        }
        // The named fields stay null, so RelationField and OwnerModule fall back to their
        // defaults.
        return new SourceDocumentDraft(parent, parent + "_pr", relation, rows) { Variant = variant };
    }

    /// <summary>
    /// Returns the child ids in the same order as Rows: reserved ids where given, otherwise the ids
    /// generated by the inserts.
    /// </summary>
    internal async Task<IReadOnlyList<long>> MaterializeAsync(DbConnection c,
        DbTransaction tx, ConnectionInfo info, CancellationToken ct,
        Func<Task>? beforeInsert = null,
        IReadOnlyList<long>? reservedIds = null,
        IReadOnlyList<string>? referenceTables = null,
        IReadOnlyList<SourceStoredDraftRow>? storedRows = null)
    {
        if (referenceTables is not null && (ChildTable != "dk_rel_dokumenty"
            || RelationField != "id_dol")) throw Failure("Filtr powiązań należy do innej tabeli.");
        // Reserved ids need a named draft and exactly one id per row, each positive and distinct.
        // Rows must not carry "id" themselves, because that value comes from the map.
        if (reservedIds is not null && (NamedRelationField is null || reservedIds.Count != Rows.Count
            || reservedIds.Any(id => id <= 0) || reservedIds.Distinct().Count() != reservedIds.Count
            || Rows.Any(row => row.ContainsKey("id")))) throw Failure("Niepoprawna mapa tymczasowych identyfikatorów pozycji.");
        var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var generated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Loads the column types and EXTRA flags. Columns whose EXTRA contains GENERATED, such as
        // "STORED GENERATED", are collected so they are never assigned in an insert.
        await using (DbCommand schema = DatabaseSession.Command(c, tx,
            "SELECT COLUMN_NAME,DATA_TYPE,EXTRA FROM information_schema.columns "
            + "WHERE table_schema=@db AND table_name=@table"))
        {
            BusinessDb.AddWithValue(schema.Parameters, "@db", info.Database);
            BusinessDb.AddWithValue(schema.Parameters, "@table", ChildTable);
            await using var reader = await schema.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                columns[reader.GetString(0)] = reader.GetString(1);
                extra[reader.GetString(0)] = reader.GetString(2);
                if (reader.GetString(2).Contains("GENERATED", StringComparison.OrdinalIgnoreCase))
                    generated.Add(reader.GetString(0));
            }
        }
        await FormService.RequireTransactionalTable(c, tx, info.Database, ChildTable, ct);
        storedRows ??= [];
        // Each stored row must belong to ChildTable and carry a schema signature equal to the
        // current columns. Mixing stored rows with new rows is allowed only through reserved ids.
        if (storedRows.Any(row => row.Table != ChildTable
            || row.Schema != SourceStoredDraftRows.Schema(
                columns.Select(pair => (pair.Key, pair.Value, extra[pair.Key]))))
            || (storedRows.Count > 0 && Rows.Count > 0 && reservedIds is null))
            throw SourceFormDraft.Failure("Struktura lub klucze istniejących pozycji zmieniły się.");
        await SourceStoredDraftRows.RequireOriginalAsync(storedRows, c, tx, info, ct);
        var stored = storedRows.ToDictionary(row => row.Id);
        // Reserved ids not already owned by a stored row must be free. FOR UPDATE locks the rows
        // it finds, and LIMIT 1 stops the scan because a single hit is enough to fail.
        long[]? missing = reservedIds?.Where(id => !stored.ContainsKey(id)).ToArray();
        if (missing is { Length: > 0 })
        {
            await using DbCommand exists = DatabaseSession.Command(c, tx,
                "SELECT id FROM " + DatabaseSession.Identifier(info.Database) + "."
                + DatabaseSession.Identifier(ChildTable) + " WHERE id IN ("
                + string.Join(',', missing.Select((_, index) => "@r" + index)) + ") LIMIT 1 FOR UPDATE");
            for (int i = 0; i < missing.Length; i++)
                BusinessDb.AddWithValue(exists.Parameters, "@r" + i, missing[i]);
            if (await exists.ExecuteScalarAsync(ct) is not null)
                throw Failure("Tymczasowy identyfikator pozycji został zajęty. Otwórz formularz ponownie.");
        }
        var active = reservedIds?.ToHashSet() ?? [];
        // Stored rows not claimed by a reserved id get their Current values written back.
        foreach (var row in storedRows.Where(row => !active.Contains(row.Id)))
            await SourceStoredDraftRows.WriteAsync(c, tx, info, ChildTable, row.Id,
                row.Current, columns, generated, ct);
        var ids = new List<long>();
        foreach (var row in Rows)
        {
            if (reservedIds is not null && stored.TryGetValue(reservedIds[ids.Count], out var existing))
            {
                // The existing record must match the row exactly plus one extra entry. For
                // example, a five-column row needs six entries in Current, all five shared values
                // equal.
                if (existing.Current is null || existing.Current.Count != row.Count + 1
                    || row.Any(pair => !existing.Current.TryGetValue(pair.Key, out string? value)
                        || value != pair.Value))
                    throw SourceFormDraft.Failure("Istniejący rekord nie odpowiada prywatnej pozycji.");
                await SourceStoredDraftRows.WriteAsync(c, tx, info, ChildTable, existing.Id,
                    row, columns, generated, ct);
                ids.Add(existing.Id);
                continue;
            }
            // Runs before each new insert only; stored rows that are rewritten skip it.
            if (beforeInsert is not null) await beforeInsert();
            if (row.Keys.Any(key => !columns.ContainsKey(key))) throw Failure("Struktura pozycji zmieniła się od przygotowania dokumentu.");
            string[] names = row.Keys.Where(key => !generated.Contains(key))
                .Concat(reservedIds is null ? [] : ["id"]).ToArray();
            await using var insert = DatabaseSession.Command(c, tx,
                "INSERT INTO " + DatabaseSession.Identifier(info.Database) + "."
                + DatabaseSession.Identifier(ChildTable) + " ("
                + string.Join(',', names.Select(DatabaseSession.Identifier)) + ") VALUES ("
                + string.Join(',', names.Select((_, i) => "@v" + i)) + ")");
            for (int i = 0; i < names.Length; i++)
            {
                // A DATA_TYPE such as "longblob" or "varbinary" contains "blob" or "binary", so
                // its value is decoded from Base64. Other non-null strings are passed as text.
                object? value = names[i] == "id" && reservedIds is not null ? reservedIds[ids.Count]
                    : row[names[i]] is null ? DBNull.Value
                    : columns[names[i]].Contains("blob", StringComparison.OrdinalIgnoreCase)
                        || columns[names[i]].Contains("binary", StringComparison.OrdinalIgnoreCase)
                        ? Convert.FromBase64String(row[names[i]]!) : row[names[i]];
                // The relation column always gets the placeholder id, whatever the row held, so
                // every inserted row stays attached to this draft.
                if (names[i] == RelationField) value = RelationId;
                BusinessDb.AddWithValue(insert.Parameters, "@v" + i, value);
            }
            await insert.ExecuteNonQueryAsync(ct);
            ids.Add(reservedIds is null ? BusinessDb.InsertedId(insert) : reservedIds[ids.Count]);
        }
        if (reservedIds is not null)
        {
            // Rereads the rows with native ids as keys, ordered by id. The reserved ids must
            // therefore appear in ascending order, and any other row under the same RelationId
            // breaks the count. Each reread row must equal its source row field by field.
            var check = await CaptureLikeAsync(c, tx, info, ct, id => id, referenceTables);
            if (check.Rows.Count != Rows.Count
                || !check.RowKeys!.SequenceEqual(reservedIds)
                || check.Rows.Where((row, index) => row.Count != Rows[index].Count
                    || row.Any(pair => !Rows[index].TryGetValue(pair.Key, out string? value)
                        || value != pair.Value)).Any())
                throw Failure("Nie można wiernie odtworzyć tymczasowych pozycji po zamknięciu okna ustawień. Operację wycofano.");
        }
        await SourceStoredDraftRows.RequireRestoredAsync(storedRows, c, tx, info, ct);
        return ids;
    }

    internal static string ReferenceFilter(DbCommand command,
        IReadOnlyList<string>? tables)
    {
        // An empty fragment leaves the query unfiltered. Otherwise the fragment must be appended
        // to the same command that received the parameters.
        if (tables is null) return "";
        // Between 1 and 16 table names are accepted, each a valid identifier.
        if (tables.Count is < 1 or > 16 || tables.Any(table => !FormCatalog.ValidIdentifier(table)))
            throw Failure("Niepoprawny zakres tabel powiązań dokumentu.");
        for (int i = 0; i < tables.Count; i++)
            BusinessDb.AddWithValue(command.Parameters, "@reference" + i, tables[i].ToLowerInvariant());
        // Both sides are lower-cased, and BINARY then compares the lowered bytes exactly instead
        // of through the column collation.
        return " AND BINARY LOWER(tabela_dol) IN ("
            + string.Join(',', tables.Select((_, i) => "@reference" + i)) + ")";
    }

    internal async Task PromoteAsync(DbConnection c, DbTransaction tx,
        ConnectionInfo info, long saved, CancellationToken ct)
    {
        // The saved header id has to be a real positive id, not another placeholder.
        if (saved <= 0) throw Failure("Brak zapisanego nagłówka dokumentu.");
        await using DbCommand command = DatabaseSession.Command(c, tx,
            "UPDATE " + DatabaseSession.Identifier(info.Database) + "."
            + DatabaseSession.Identifier(ChildTable) + " SET "
            + DatabaseSession.Identifier(RelationField) + "=@saved WHERE "
            + DatabaseSession.Identifier(RelationField) + "=@draft");
        BusinessDb.AddWithValue(command.Parameters, "@saved", saved);
        BusinessDb.AddWithValue(command.Parameters, "@draft", RelationId);
        // The number of moved rows must equal Rows.Count. Rows added or removed under the
        // placeholder id since capture raise a failure instead of being promoted silently.
        if (await command.ExecuteNonQueryAsync(ct) != Rows.Count)
            throw Failure("Liczba pozycji zmieniła się podczas zapisu. Wycofano cały dokument.");
    }

    /// <summary>
    /// Every failure here is a 422 ApiException with the "source_document_draft" code.
    /// </summary>
    internal static ApiException Failure(string text) =>
        new(422, "source_document_draft", text, null);
}
