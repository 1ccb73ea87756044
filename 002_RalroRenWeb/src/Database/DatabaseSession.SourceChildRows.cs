/*
 * Reads one page of child rows that belong to a parent form record and returns them with the
 * column metadata, row versions and write capabilities the UI needs. It first checks form scope,
 * table access and login. It then loads the catalog and permissions and checks that the table has
 * a numeric id. Next it builds a SELECT DISTINCT over the table or a draft row source, adding
 * search, joins and extra lookup-table id columns. Branch previews return the filtered rows
 * directly. Other reads go on to thumbnails and hidden-column removal, then a table summary and
 * capabilities, with writing turned off for catalogued tables.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Throws 422 when module or formKey is null and 401 when no application session is open. The
    /// parent must pass the form-scope check before anything is read.
    /// </summary>
    public async Task<LegacyChildSnapshot> ReadSourceChildRowsAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, LegacyFormShowSource source, IReadOnlyList<string>? readColumns, bool branchPreview, LegacyFormShowLink link, long parentId, long? nativeParentId, LegacyLicense? license, CancellationToken ct, IReadOnlySet<string>? selectedIds, SourceDocumentDraft? documentDraft, SourceInvoiceDraft? invoiceDraft, string? module, string? formKey, IReadOnlyDictionary<string, string?>? parentValues, int limit, int offset, IReadOnlyList<NavigationCondition>? conditions, SourceChildSearch.Search search, SourceChildSearch.Options searchOptions, IReadOnlyList<NavigationCondition>? presentationConditions)
    {
        if (module == null || formKey == null) throw new ApiException(422, "child_parent_scope", "Brakuje formularza rodzica.");
        await RequireFormScopeAsync(c, tx, info, module, formKey, parentId.ToString(CultureInfo.InvariantCulture), null, ct);
        await RequireTableAllowedAsync(link.ParentTable, ct, true);
        var query = link.Query;
        // Merges the caller's conditions with those required by list cells, by the "showautosum"
        // formatting (an empty string when the attribute is absent) and by presentation. Distinct
        // ensures each condition goes to the catalog and permission reads once.
        var readConditions = (conditions ?? []).Concat(SourceChildListCells.Requirements(source)).Concat(SourceTableSummaryFormatting.Requirements(source.QueryAttributes.GetValueOrDefault("showautosum", ""))).Concat(presentationConditions ?? []).Distinct().ToArray();
        var schema = await ReadChildCatalogAsync(c, tx, info.Database, readConditions, query.Tables, ct);
        var app = _applicationSession ?? throw new ApiException(401, "child_login_required", "Zaloguj się do aplikacji.");
        var permissions = await ReadNavigationPermissionContextAsync(c, tx, info.Database, schema, app.User.Id, ct, readConditions, query.Table, false, null, false, query.Tables);
        // From here on, the joined form of the query replaces the link query.
        query = await RequireJoinedSchemaAsync(c, tx, info, query, ct);
        var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, query.Table, ct);
        var key = await ReadPrimaryKeyAsync(c, tx, info.Database, query.Table, ct);
        // Here "catalogued" means the query table appears in the child catalog schema, compared
        // case-insensitively.
        var catalogued = schema.Any(t => string.Equals(t.Name, query.Table, StringComparison.OrdinalIgnoreCase));
        // Catalogued tables only need an id column whose type passes ChildRelationNumberType. Any
        // other table needs a primary key of exactly one column named "id" with an integer type,
        // so a key of (id, lang) is rejected.
        if (!columns.TryGetValue("id", out var idColumn) || (catalogued ? !ChildRelationNumberType(idColumn.Type) : key.Count != 1 || key[0] != "id" || !IntegerType(idColumn.Type)))
            throw new ApiException(422, "child_schema_unsupported", "Tabela wymaga pojedynczego liczbowego klucza id, a widok liczbowej kolumny id.");
        if (license is not null) source = SourceChildListCells.Resolve(source, license, permissions);
        var deniedShowOwners = SourceChildListCells.DeniedNames(source, null, permissions);
        var textShow = source.ShowProjection == null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : source.ShowProjection.ReadableText(deniedShowOwners).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only caller-supplied conditions are validated here, both against the catalog table names
        // and, when a license is present, against license rules. Derived requirement conditions
        // skip this check.
        if (conditions != null)
        {
            LegacyChildTableService.ValidateSchemaConditions(conditions, schema.Select(t => t.Name).ToArray());
            if (license != null && NavigationConditions.Rejection(conditions, license, permissions) is { } reason)
                throw new ApiException(422, "child_condition_unsupported", reason);
        }
        // Real table columns are marked true. Projection aliases missing from the table are added
        // as longtext and marked false.
        var physical = columns.Values.Select(column => new LegacyChildPhysicalColumn(column.Name, column.Type, true)).Concat(query.Projections.Where(p => !columns.ContainsKey(p.Item1)).Select(p => new LegacyChildPhysicalColumn(p.Item1, "longtext", false))).ToArray();
        // Picks columns bound by record type 2 with index "WTYK" to one of the listed record
        // names. Each becomes a pair of the field and the table that holds it.
        var extraReadable = source.Columns.Where(column => column.ByRecord == 2 && column.ByRecordIndex == "WTYK" && column.ByRecordName.Length > 0 && column.ByRecordName[0] is "Magazyn" or "Vattype" or "FormaPłatności" or "Sh" or "Korekta").Select(column => (column.Field, column.ByRecordName[0])).Where(p => p.Item2.Length > 0).Distinct().ToArray();
        // Fields that live in a table other than the query table are left out of the base column
        // list and selected as NULL placeholders.
        var imageNames = extraReadable.Where(p => p.Item2 != query.Table).Select(p => p.Item1).ToHashSet(StringComparer.Ordinal);
        // For example, a field "mag" bound to table "Magazyn" with a different query table yields
        // ",NULL AS `mag`" plus one "_g5_image_Magazyn" column taken from that table's id. That
        // table therefore has to be brought in by query.Joins.
        var select = string.Join(',', columns.Keys.Where(name => !imageNames.Contains(name)).Select(Identifier)) + string.Concat(query.Projections.Where(p => !columns.ContainsKey(p.Item1)).Select(p => "," + p.Item2 + " AS " + Identifier(p.Item1))) + string.Concat(extraReadable.Where(p => p.Item2 != query.Table).Select(field => ",NULL AS " + Identifier(field.Item1))) + string.Concat(extraReadable.Select(p => p.Item2).Distinct().Where(table => table != query.Table).Select(table => ("," + Identifier(table) + ".`id` AS " + Identifier("_g5_image_" + table))));
        physical = physical.Concat(extraReadable.Where(p => !columns.ContainsKey(p.Item1)).Select(p => new LegacyChildPhysicalColumn(p.Item1, p.Item1 == "id" ? "int" : "longtext", true))).ToArray();
        // An invoice draft takes precedence over a document draft. Either one supplies a row
        // source and parameters that replace the stored table.
        var draftRows = invoiceDraft is null ? documentDraft?.ReadSource(columns.Values.Select(column => new ValueTuple<string, string>(column.Name, column.Type))) : SourceChildReadOnly.InvoiceSource(invoiceDraft, columns.Values.Select(column => new ValueTuple<string, string>(column.Name, column.Type)));
        var rowSource = draftRows?.Source ?? Qualified(info.Database, query.Table);
        var draftParameters = draftRows?.Parameters ?? [];
        // Search fields are qualified by owner table, except "id", which stays bare.
        var fields = SourceChildSearch.Columns(source, field => (field.Title, field.Container == Workspace.FieldSlot(field.Title) ? field.ParentField : field.Field), (owner, field) => string.Equals(field, "id", StringComparison.Ordinal) ? "id" : $"{Identifier(owner)}.{Identifier(field)}");
        var searchFilter = SourceChildSearch.Compile(search, fields, searchOptions);
        // Wrapping the query predicate in parentheses keeps an OR inside it from escaping the
        // added AND search filter.
        var predicate = $"({query.Predicate})" + (SourceChildSearch.Active(search, searchOptions) ? $" AND {searchFilter.Sql}" : "");
        // Both return paths use this, so the summary is computed over the same row source,
        // predicate and parameters as the page.
        Task<SourceTableSummary?> ReadSummaryAsync() => ReadTableSummaryAsync(c, tx, info, source, query, rowSource, predicate, draftParameters, searchFilter, permissions, ct);
        var reservationDocument = catalogued && SourceReservationDocument.List(module, source);
        var invoiceProductRows = !branchPreview && SourceInvoiceProductRows.List(module, source);
        // Rows are ordered by id descending. Invoice product rows add fscolorid and reservation
        // documents add three more keys, giving rows that share an id a fixed order across pages.
        var rowOrder = $"{Identifier(query.Table)}.`id` DESC" + (invoiceProductRows ? ",`fscolorid`" : "");
        if (reservationDocument)
        {
            if (new[] { "tabela", "id_dokumentu", "id_magazynu" }.Any(field => !columns.ContainsKey(field))) throw new ApiException(422, "reservation_document_schema", "Widok rezerwacji wymaga pól tabela, id_dokumentu oraz id_magazynu.");
            rowOrder += ",`tabela`,`id_dokumentu`,`id_magazynu`";
        }
        await using var command = Command(c, tx, $"SELECT DISTINCT {select} FROM {rowSource}{query.Joins} WHERE {predicate} ORDER BY {rowOrder} LIMIT @limit OFFSET @offset");
        // When a native parent id is given, it is reduced with Numeric and parsed with the
        // invariant culture, so a non-numeric result throws. Otherwise parentId is bound.
        BusinessDb.AddWithValue(command.Parameters, "@parent", nativeParentId == null ? parentId : long.Parse(SourceNavigationFormIdentity.Numeric(nativeParentId), CultureInfo.InvariantCulture));
        // One extra row is requested to detect a further page. With limit 20, a 21st row sets more
        // to true and is discarded at the loop check.
        BusinessDb.AddWithValue(command.Parameters, "@limit", limit + 1);
        BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
        foreach (var p in query.Parameters) BusinessDb.AddWithValue(command.Parameters, p.Name, p.Value);
        foreach (var p in draftParameters) BusinessDb.AddWithValue(command.Parameters, p.Name, p.Value);
        foreach (var p in searchFilter.Parameters) BusinessDb.AddWithValue(command.Parameters, p.Name, p.Value);
        var data = new List<IReadOnlyList<object?>>();
        var more = false;
        var versions = new Dictionary<string, string>(StringComparer.Ordinal);
        string[] names;
        await using (var lease = await MySqlReadLease.OpenAsync(command, ct, "MariaDB/MySQL", CommandBehavior.Default))
        {
            var reader = lease.Reader;
            names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            while (await reader.ReadAsync(ct))
            {
                if (data.Count == limit) { more = true; break; }
                data.Add(Enumerable.Range(0, reader.FieldCount).Select(i => MySqlWebValues.Scalar(reader.GetValue(i))).ToArray());
                // Row versions are kept only for non-catalogued tables outside branch preview.
                // Each version is built from the table's own columns and keyed by id, or by the
                // invoice product row key.
                if (!catalogued && !branchPreview)
                {
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < reader.FieldCount; i++) if (columns.ContainsKey(reader.GetName(i))) row[reader.GetName(i)] = FormService.StoredValue(reader, i);
                    var tableKey = invoiceProductRows ? SourceInvoiceProductRows.Row(names, data[^1]).Key : row["id"];
                    versions[tableKey] = LegacyChildActions.Version(source, row);
                }
            }
        }
        // Branch preview skips thumbnails and versions. It also skips the summary when specific
        // read columns were requested.
        if (branchPreview)
        {
            var preview = new RowPreview(query.Table, names, data, limit, offset, more) { ColumnAliases = source.ShowProjection?.Aliases ?? new Dictionary<string, string>(), TableSummary = readColumns != null ? null : await ReadSummaryAsync() };
            return SourceChildListCells.Filter(new LegacyChildSnapshot(physical, preview, new Dictionary<string, IReadOnlyDictionary<string, string>>(), []) { SummaryPermissions = permissions }, source);
        }
        // Each lookup field is passed with its table and the column holding that table's id: "id"
        // for the query table, otherwise its "_g5_image_" alias.
        var withThumbs = await WithThumbnailsAsync(c, tx, info, new RowPreview(query.Table, names, data, limit, offset, more) { SourceRows = reservationDocument ? SourceReservationDocument.Rows(names, data) : invoiceProductRows ? data.Select(row => SourceInvoiceProductRows.Row(names, row)).ToArray() : null }, extraReadable.Select(p => (p.Item1, p.Item2, p.Item2 == query.Table ? "id" : "_g5_image_" + p.Item2)).ToArray(), ct, conditions);
        var visible = withThumbs.Columns.Select((name, index) => (name, index)).Where(p => !p.name.StartsWith("_g5_image_", StringComparison.Ordinal)).ToArray();
        // Helper image-id columns are dropped by index from names and rows alike. A row shorter
        // than an index yields null there.
        withThumbs = withThumbs with { Columns = visible.Select(p => p.name).ToArray(), Rows = withThumbs.Rows.Select(row => (IReadOnlyList<object?>)visible.Select(p => p.index < row.Count ? row[p.index] : null).ToArray()).ToArray() };
        if (source.ShowProjection != null) withThumbs = withThumbs with { ColumnAliases = source.ShowProjection.Aliases };
        var shown = withThumbs with { TableSummary = await ReadSummaryAsync() };
        var capabilities = ChildCapabilities(new LegacyChildSnapshot(physical, shown, new Dictionary<string, IReadOnlyDictionary<string, string>>(), []) { RecordVersions = versions, SummaryPermissions = permissions }, permissions, info);
        // Catalogued tables are always returned read-only, whatever ChildCapabilities allowed.
        return catalogued ? capabilities with { CanWrite = false } : capabilities;
    }
}
