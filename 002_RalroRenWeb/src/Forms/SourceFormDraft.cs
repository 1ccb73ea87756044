/*
 * Holds the unsaved child rows of a new parent form as one serializable draft, keyed by a negative
 * private relation ID. Create builds an empty draft from the layout's visible tables, and Bind
 * stores it as JSON in the execution context, where Get reads it back. RequireCurrent checks it
 * against the current layout. During a save, MaterializeAsync writes the rows inside the
 * transaction and CaptureAsync reads them back under stable negative row keys. PromoteAsync then
 * moves them to the saved parent. Validate runs at most entry points, so a draft that breaks any
 * range or uniqueness rule fails with a 422.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

/// <summary>
/// Bundles the two or three masters displayed in one form. The editor still submits one logical
/// document while every child and its relationship remain private drafts.
/// </summary>
internal sealed record SourceFormDraft(string Module, string FormKey, string ParentTable, long RelationId,
     IReadOnlyList<SourceDraftBinding> Bindings, IReadOnlyList<SourceDocumentDraft> Tables)
{
    /// <summary>
    /// Host-value key under which Bind stores the serialized draft, Get reads it back and Clear
    /// removes it.
    /// </summary>
    internal const string StateKey = "form-draft:tables";
    /// <summary>
    /// SHA-256 hex of the bindable sources, produced by SourceGraph; Validate requires exactly 64
    /// characters.
    /// </summary>
    public string SourceGraphFingerprint { get; init; } = "";
    /// <summary>
    /// This discovery flag belongs to definition promotion only. A stale browser can therefore never
    /// make ordinary form mutation accept an inconsistent draft dependent-project state.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool PromotionDuplicate { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PurchaseAdvanceCorrectionDraft? PurchaseAdvanceCorrection { get; init; }
    /// <summary>
    /// Highest magnitude handed out as a row key; every key in Tables must lie in the range from
    /// -LastRowKey to -1.
    /// </summary>
    public long LastRowKey { get; init; }
    /// <summary>
    /// A root-table save is one document. Child links joined only by its inline archive never receive
    /// that ID directly, so the exact same inline query reads the draft parent's update context.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SourceDocumentDraft? Relations { get; init; }
    /// <summary>
    /// Stored rows are handed to each table's materialization, filtered by child table name without
    /// regard to case.
    /// </summary>
    public IReadOnlyList<SourceStoredDraftRow> StoredRows { get; init; } = Array.Empty<SourceStoredDraftRow>();

    /// <summary>
    /// An unsaved-only presentation detail must never hide a child editor. Those rows exist only in
    /// the browser until this ordinary form is saved.
    /// </summary>
    internal static bool Declared(LegacyFormLayout layout)
        => layout.ShowTables.Any(source => !source.Hidden && SourceUnsavedChildren.Column(source) is not null);

    /// <summary>
    /// Total rows across all child tables; Validate caps it at 200, and the ID maps used in
    /// materialization and capture must have exactly this length.
    /// </summary>
    internal int RowCount => Tables.Sum(table => table.Rows.Count);

    /// <summary>
    /// Returns null when no draft has been bound to this context; otherwise deserializes the JSON
    /// written by Bind.
    /// </summary>
    internal static SourceFormDraft? Get(Pascal.PascalExecutionContext context)
        => context.HostValues.TryGetValue(StateKey, out var json)
            ? System.Text.Json.JsonSerializer.Deserialize<SourceFormDraft>(json)
            : null;

    /// <summary>
    /// Binds every adapter the source layout declares. Posting another model never prevents native
    /// subordinate panels from painting, while a change to a bound definition is rejected later.
    /// </summary>
    internal static SourceFormDraft Create(LegacyFormLayout layout, long relation, bool promotionDuplicate = false)
    {
        // One binding is added per bindable source, but several sources may share one child table
        // and therefore one table draft.
        var bindings = new List<SourceDraftBinding>();
        // Child tables are matched without regard to case, so differently cased names share one
        // table draft.
        var tables = new Dictionary<string, SourceDocumentDraft>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in layout.ShowTables)
        {
            // Hidden sources and sources with no relation column are skipped rather than rejected.
            if (source.Hidden || RelationColumn(layout, source, promotionDuplicate) is not { } relationField) continue;
            // An invoice-line source qualifies only with exactly this parent link shape and
            // relation field; any other adapter must be one of the four source adapters checked
            // below.
            var invoiceLine = source.Adapter == "invoice-lines" && source.HasImport
                && source.ParentLink is { ParentTable: "dk_faktury", ChildTable: "dk_faktury_pr", ChildField: "id_dokumentu", Query: null, ReadQuery: null }
                && relationField == "id_dokumentu";
            // The failure message appends only diagnostics of this source that carry the
            // layout_draft_owner_unsupported code.
            if (!FormCatalog.ValidIdentifier(relationField) || relationField == "id"
                || source.ParentLink is not { } link
                || link.ReadQuery is not null && link.DraftRead is null
                || !invoiceLine && source.Adapter is not "source-records" and not "source-context" and not "source-query" and not "source-read"
                || source.Source is null)
                throw Failure("Nie można powiązać bufora tabeli: " + source.Name + ". " + string.Join(" ",
                    layout.Diagnostics.Where(diagnostic => diagnostic.SourceIdentity == source.SourceIdentity
                        && diagnostic.Code == "layout_draft_owner_unsupported")
                        .Select(diagnostic => diagnostic.Message)));
            if (invoiceLine) LegacyChildTableService.ValidateRelation(layout, source);
            // Two sources may bind the same child table only through the same relation field.
            if (tables.TryGetValue(link.ChildTable, out var existing) && existing.RelationField != relationField)
                throw Failure("Ta sama tabela ma różne kolumny bufora: " + link.ChildTable + ".");
            bindings.Add(new(source.SourceIdentity, link.ChildTable, relationField, Fingerprint(source))
            {
                RequiresSchema = link.DraftRead?.NeedsPhysicalSchema == true,
                RetainsStoredRows = SourceUnsavedChildren.RetainsStoredRows(source)
            });
            // TryAdd keeps the first table draft for a child table; later sources on that table
            // add only a binding.
            tables.TryAdd(link.ChildTable, new(layout.Table, link.ChildTable, relation,
                Array.Empty<Dictionary<string, string>>())
            {
                NamedOwnerModule = layout.Module, NamedRelationField = relationField,
                Variant = LegacyChildActions.Variant(source, null, false),
                RowKeys = Array.Empty<long>()
            });
        }
        // If no visible source is bindable, the bindings and tables are empty and Validate rejects
        // the draft.
        var draft = new SourceFormDraft(layout.Module, layout.Key, layout.Table, relation,
            bindings, tables.Values.ToArray()) { SourceGraphFingerprint = SourceGraph(layout, promotionDuplicate), PromotionDuplicate = promotionDuplicate };
        draft.Validate();
        return draft;
    }

    private void Validate()
    {
        var keys = Tables.SelectMany(table => table.RowKeys ?? Array.Empty<long>()).ToArray();
        // The private relation ID must lie between -int.MaxValue and -1,000,001; for example
        // -1,000,001 passes and -1,000,000 fails. Row keys must be unique and negative, and with
        // LastRowKey 3 only -1, -2 and -3 are allowed.
        if ((PromotionDuplicate && (Module != "08_sklep" || FormKey != "dk_sklepy_cod:default"))
            || (PurchaseAdvanceCorrection is not null && (Module != "04_faktury" || FormKey != "dk_faktury:idzakupowa"))
            || RelationId >= -1_000_000 || RelationId < -int.MaxValue
            || Bindings.Count is < 1 or > 64
            || Tables.Count is < 1 or > 16
            || RowCount > 200
            || SourceGraphFingerprint.Length != 64
            || LastRowKey < 0 || LastRowKey > int.MaxValue
            || keys.Length != RowCount || keys.Distinct().Count() != keys.Length
            || keys.Any(key => key >= 0 || key < -LastRowKey)
            || Tables.Select(table => table.ChildTable).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Tables.Count
            || Tables.Any(table => table.NativeIds is { } ids && (ids.Count != table.Rows.Count || ids.Any(id => id <= 0)
                || ids.Distinct().Count() != ids.Count))
            || Bindings.Select(binding => binding.Identity).Distinct(StringComparer.Ordinal).Count() != Bindings.Count
            || Tables.Any(table => table.ParentTable != ParentTable || table.RelationId != RelationId
                || table.NamedOwnerModule != Module || table.NamedRelationField is null
                || !Bindings.Any(binding => binding.Table == table.ChildTable && binding.Field == table.RelationField)))
            throw Failure("Niepoprawny zakres prywatnych pozycji formularza.");
        // Relation and stored-row rules are checked only after the draft's own ranges hold.
        SourceDraftRelations.Validate(this);
        SourceStoredDraftRows.Validate(this);
    }

    internal void Bind(Pascal.PascalExecutionContext context)
    {
        // Binding is allowed only for a new parent record ("0") of the matching table, and only
        // when no single-document draft is already bound.
        Validate();
        if (context.RecordId != "0" || context.TableName != ParentTable || SourceDocumentDraft.Get(context) is not null)
            throw Failure("Bufor nie odpowiada nowemu formularzowi rodzica.");
        var json = System.Text.Json.JsonSerializer.Serialize(this);
        // The limit counts characters of the serialized JSON, not bytes.
        if (json.Length > 1_000_000) throw Failure("Bufory formularza przekraczają limit pamięci.");
        context.HostValues[StateKey] = json;
        // The context also carries the private relation ID, which Clear resets together with the
        // stored JSON.
        context.DraftRelationId = RelationId;
    }

    internal void RequireCurrent(LegacyFormLayout layout)
    {
        Validate();
        // The graph fingerprint catches sources that were added or removed; the loop below catches
        // changes to a bound source.
        if (Module != layout.Module || FormKey != layout.Key || ParentTable != layout.Table
            || SourceGraph(layout, PromotionDuplicate) != SourceGraphFingerprint)
            throw Failure("Bufor należy do innego formularza lub źródła tabel zmieniły się.");
        foreach (var binding in Bindings)
        {
            // Each binding must still find its source with the same child table, relation column,
            // XML fingerprint, schema requirement and stored-row retention.
            if (layout.ShowTables.SingleOrDefault(table => table.SourceIdentity == binding.Identity) is not { } current
                || current.ParentLink?.ChildTable != binding.Table
                || RelationColumn(layout, current, PromotionDuplicate) != binding.Field
                || Fingerprint(current) != binding.Fingerprint
                || (current.ParentLink.DraftRead?.NeedsPhysicalSchema ?? false) != binding.RequiresSchema
                || SourceUnsavedChildren.RetainsStoredRows(current) != binding.RetainsStoredRows)
                throw Failure("Definicja tabeli roboczej zmieniła się. Otwórz formularz ponownie.");
        }
    }

    /// <summary>
    /// A table draft is returned only while a binding with this identity still carries the source's
    /// current fingerprint; otherwise the result is null.
    /// </summary>
    internal SourceDocumentDraft? Table(LegacyFormShowTable source)
        => Bindings.Any(binding => binding.Identity == source.SourceIdentity && binding.Fingerprint == Fingerprint(source))
            ? Tables.SingleOrDefault(table => table.ChildTable == source.ParentLink?.ChildTable)
            : null;

    /// <summary>
    /// Returns the SHA-256 hex of the child table, key and row content, so any edit to that row
    /// yields a different version. An unknown key becomes a 409.
    /// </summary>
    internal static string RowVersion(SourceDocumentDraft table, long key)
    {
        var index = table.RowKeys?.ToList().IndexOf(key) ?? -1;
        if (index < 0) throw new Database.ApiException(409, "source_draft_row_changed", "Pozycja nie należy do bieżącego szkicu.");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { table = table.ChildTable, key,
        row = table.Rows[index] }))));
    }

    /// <summary>
    /// Materialization is deliberately transaction-local. A rollback therefore leaves the
    /// browser's temporary drafts untouched for a safe retry.
    /// </summary>
    internal async Task<IReadOnlyList<long>> MaterializeAsync(System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction tx, Database.ConnectionInfo info, CancellationToken ct,
        Func<SourceDocumentDraft, Task>? beforeInsert = null, IReadOnlyList<long>? reservedIds = null,
        Func<Task>? authorizeRelations = null)
    {
        Validate();
        // Reserved IDs, when given, must cover every row, one per row in table order.
        if (reservedIds is not null && reservedIds.Count != RowCount)
            throw Failure("Niepełna mapa tymczasowych pozycji.");
        var ids = new List<long>();
        // When IDs were already recorded for this transaction, they are returned without inserting
        // again, which makes repeat calls within one transaction return the same IDs.
        if (SourceDraftRelations.PreparedIds(this, tx) is { } tableIds)
        {
            if (tableIds.Count != RowCount) throw Failure("Zmieniono zakres bieżącej materializacji.");
            return tableIds;
        }
        // Authorization runs only when there are relation rows to write.
        if (Relations?.Rows.Count > 0 && authorizeRelations is not null) await authorizeRelations();
        await SourceDraftRelations.BeginAsync(this, c, tx, info, ct, beforeInsert is null ? null
            : () => beforeInsert(Relations ?? SourceDraftRelations.Empty(this)));
        foreach (var table in Tables)
        {
            await FormService.RequireTransactionalTable(c, tx, info.Database, table.ChildTable, ct);
            // If any row of the child table already uses the private relation ID, the ID is taken
            // and the materialization stops.
            await using (var check = Database.DatabaseSession.Command(c, tx,
                "SELECT id FROM " + Database.DatabaseSession.Identifier(info.Database) + "." + Database.DatabaseSession.Identifier(table.ChildTable)
                + " WHERE " + Database.DatabaseSession.Identifier(table.RelationField) + "=@draft LIMIT 1"))
            {
                Database.Providers.BusinessDb.AddWithValue(check.Parameters, "@draft", RelationId);
                if (await check.ExecuteScalarAsync(ct) is not null) throw Failure("Prywatny numer bufora jest już używany. Otwórz formularz ponownie.");
            }
            // Each table takes the slice of reserved IDs that starts at the number of IDs gathered
            // so far; without reserved IDs it falls back to its own NativeIds.
            ids.AddRange(await table.MaterializeAsync(c, tx, info, ct,
                beforeInsert is null ? null : () => beforeInsert(table),
                reservedIds?.Skip(ids.Count).Take(table.Rows.Count).ToArray() ?? table.NativeIds,
                null,
                StoredRows.Where(row => row.Table.Equals(table.ChildTable, StringComparison.OrdinalIgnoreCase)).ToArray()));
        }
        if (RowCount > 0) await SourceDraftRelations.RequireRestoredAsync(this, c, tx, info, ct);
        // Recording the IDs for this transaction is what lets a later call take the early return
        // above.
        SourceDraftRelations.RecordIds(this, tx, ids);
        return ids;
    }

    internal async Task<SourceFormDraft> CaptureAsync(System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction tx, Database.ConnectionInfo info, CancellationToken ct,
        IReadOnlyList<long>? materializedIds = null, Action<string, long, long>? capturedRow = null,
        Func<Task>? authorizeRelations = null)
    {
        Validate();
        // The materialized ID list must line up with the rows; with no rows it may be null,
        // because the map below is then empty for every table.
        if (RowCount > 0 && (materializedIds is null || materializedIds.Count != RowCount))
            throw Failure("Brak mapy logicznych pozycji w tej transakcji.");
        var next = LastRowKey;
        var offset = 0;
        var tables = new List<SourceDocumentDraft>();
        foreach (var table in Tables)
        {
            // Offset walks the flat ID list table by table; with tables of 2 and 3 rows, the
            // second table maps IDs at positions 2 to 4 onto its own row keys.
            var map = Enumerable.Range(0, table.Rows.Count).ToDictionary(index => materializedIds![offset + index], index => table.RowKeys[index]);
            offset += table.Rows.Count;
            tables.Add(await table.CaptureLikeAsync(c, tx, info, ct, id =>
            {
                // Rows that were not materialized from the draft get fresh keys below the last
                // one; with next at 5, the first such row gets -6.
                var key = map.TryGetValue(id, out var existing) ? existing : -(++next);
                capturedRow?.Invoke(table.ChildTable, id, key);
                return key;
            }));
        }
        // The draft stays immutable; the captured state is a copy with the new tables and the
        // advanced key counter.
        var captured = this with { Tables = tables, LastRowKey = next };
        captured = await SourceStoredDraftRows.CaptureAsync(captured, c, tx, info, ct);
        captured = await captured.CaptureRelationsAsync(c, tx, info, ct, authorizeRelations);
        // Record the captured tables' native IDs for this transaction so that a later
        // MaterializeAsync in it returns them.
        SourceDraftRelations.RecordIds(captured, tx, captured.Tables.SelectMany(table => table.NativeIds).ToArray());
        return captured;
    }

    internal async Task<SourceFormDraft> CaptureRelationsAsync(System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction tx, Database.ConnectionInfo info, CancellationToken ct,
        Func<Task>? authorize = null)
    {
        // Works on a copy, so the receiver is never changed.
        var captured = this with { };
        captured = captured with { Relations = await SourceDraftRelations.CaptureAsync(captured, c, tx, info, ct) };
        // The copy is validated with its new relations before authorization and the size check.
        captured.Validate();
        if (captured.Relations?.Rows.Count > 0 && authorize is not null) await authorize();
        // This is the same 1,000,000-character limit that Bind applies, so a captured draft can
        // still be bound.
        if (System.Text.Json.JsonSerializer.Serialize(captured).Length > 1_000_000)
            throw Failure("Bufory formularza i powiązania przekraczają limit pamięci.");
        return captured;
    }

    internal async Task PromoteAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, Database.ConnectionInfo info, long saved, CancellationToken ct)
    {
        // Each table is promoted before its relations, table by table in draft order.
        foreach (var table in Tables)
        {
            await table.PromoteAsync(c, tx, info, saved, ct);
            await SourceDraftRelations.PromoteAsync(this, table.ChildTable, c, tx, info, saved, ct);
        }
    }

    internal static void Clear(Pascal.PascalExecutionContext context)
    {
        context.HostValues.Remove(StateKey);
        context.DraftRelationId = null;
    }
    /// <summary>
    /// All draft rule failures share status 422 and the source_form_draft code; only a stale row
    /// version in RowVersion uses 409.
    /// </summary>
    internal static Database.ApiException Failure(string message) => new(422, "source_form_draft", message);

    /// <summary>
    /// The source relation can be absent, linked to its private parent, or dynamically related to
    /// the one other private parent among two displayed masters. Nothing is inferred broadly.
    /// </summary>
    private static string? RelationColumn(LegacyFormLayout layout, LegacyFormShowTable source, bool promotionDuplicate)
    {
        // A column declared for unsaved children takes precedence; the fallback below applies only
        // to promotion duplicates.
        if (SourceUnsavedChildren.Column(source) is { } column) return column;
        // The fallback returns "idk" only for this exact shop form, source, parent link, no-save
        // attribute and where clause; any other shape yields null.
        return promotionDuplicate && layout is
        {
            Module: "08_sklep", Key: "dk_sklepy_cod:default"
        } && source is
        {
            Name: "showtable1",
            ParentLink:
            {
                ParentTable: "dk_sklepy_cod", ParentField: "id", ChildTable: "dk_sklepy_cod_pr", ReadQuery: null
            } link
        } && (link.ChildField == "idk" || link.Query?.ParentFields is [("dk_sklepy_cod_pr", "idk")])
            && source.Attributes.GetValueOrDefault("_enabled_nosave") == "idk"
            && source.QueryAttributes.GetValueOrDefault("where") == "dk_sklepy_cod_pr.idk=:id:" ? "idk" : null;
    }

    /// <summary>
    /// Materialized rows intentionally disappear from later save payloads, so composite-constraint
    /// violations restore these stable sources. Changing their current definition is rejected above.
    /// </summary>
    private static string SourceGraph(LegacyFormLayout layout, bool promotionDuplicate) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\n',
            layout.ShowTables.Where(source => RelationColumn(layout, source, promotionDuplicate) is not null)
                .OrderBy(source => source.SourceIdentity, StringComparer.Ordinal)
                .Select(source => source.SourceIdentity + "|" + Fingerprint(source))))));
    /// <summary>
    /// A source without XML hashes the empty string, so every such source gets the same
    /// fingerprint.
    /// </summary>
    private static string Fingerprint(LegacyFormShowTable source) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(source.Source?.ToString(SaveOptions.DisableFormatting) ?? "")));
}
