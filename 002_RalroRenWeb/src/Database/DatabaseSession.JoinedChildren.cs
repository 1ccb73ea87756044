/*
 * Reads one page of child rows for a relation joined to a parent record and returns them with
 * column descriptors, per-row version strings and permissions. The caller, cell and presentation
 * conditions first drive one catalog and permission read, then the schema, table access and
 * numeric id checks. Caller conditions are then checked against the catalog and licence. A single
 * SELECT follows over either the stored table or a draft source. Its rows are formatted to text,
 * and only the physical columns feed each row's version, keyed by id. Asking for one row beyond
 * the limit sets the next-page flag.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Columns;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Reads one page of the child rows a joined relation (link.Query, already bound to the parent)
    /// gives: the relation table's columns (only readColumns when given) and its projections, under
    /// the relation's predicate and the child search, newest id first. An unsaved document's or
    /// invoice's draft rows stand in for the stored table. One row past the page tells whether a
    /// next page exists.
    /// </summary>
    internal async Task<LegacyChildSnapshot> ReadJoinedChildrenAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        LegacyFormShowTable definition,
        LegacyParentLink link,
        long parentId,
        int limit,
        int offset,
        CancellationToken token,
        IReadOnlyList<NavigationCondition>? conditions = null,
        LicenseStatus? license = null,
        string? module = null,
        string? formKey = null,
        IReadOnlyList<string>? selectedIds = null,
        SourceDocumentDraft? documentDraft = null,
        string? searchText = null,
        SourceChildSearchOptions? searchOptions = null,
        InvoiceDraftSnapshot? invoiceDraft = null,
        IReadOnlyDictionary<string, string>? parentValues = null,
        string? nativeParentId = null,
        IReadOnlyList<NavigationCondition>? presentationConditions = null,
        IReadOnlySet<string>? readColumns = null)
    {
        // Without a bound relation query there is no predicate or table to read, so the request is
        // refused before any database work.
        var query = link.Query ?? throw new ApiException(422, "child_relation_missing", "Tabela podrzędna nie ma powiązania z rekordem nadrzędnym.");
        var application = _applicationSession ?? throw new ApiException(401, "child_login_required", "Zaloguj się do aplikacji.");
        // Caller, cell and presentation conditions are merged so the catalog and permissions are
        // read once for all of them.
        var readConditions = (conditions ?? []).Concat(SourceChildListCells.Requirements(definition))
            .Concat(presentationConditions ?? []).Distinct().ToArray();
        // The catalog covers every table the joined query touches, and it also supplies the table
        // names used later to validate caller conditions.
        var catalog = await ReadChildCatalogAsync(connection, transaction, info.Database, readConditions, query.Tables, token);
        var permissions = await ReadNavigationPermissionContextAsync(connection, transaction, info.Database, catalog,
            application.User.Id, token, readConditions, query.Table);
        // The query is replaced by the checked version, so the tables, joins and predicate used
        // from here on all come from it.
        query = await RequireJoinedSchemaAsync(connection, transaction, info, query, token);
        foreach (var table in query.Tables) RequireTableReadAccess(table);
        var columns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, query.Table, token);
        // The id column must be numeric because rows are ordered by id descending and their
        // versions are keyed by its value.
        if (!columns.TryGetValue("id", out var idColumn) || !ChildRelationNumberType(idColumn.Type))
            throw new ApiException(422, "child_schema_unsupported", "Tabela podrzędna wymaga liczbowej kolumny id.");
        if (license is not null) definition = SourceChildListCells.Resolve(definition, license, permissions);
        if (conditions is not null)
        {
            // Only caller conditions are validated here; cell requirements and presentation
            // conditions joined the catalog read but are not checked against it.
            LegacyChildTableService.ValidateSchemaConditions(conditions, catalog.Select(static table => table.Name).ToArray());
            if (license is not null && NavigationConditions.Rejection(conditions, license, permissions) is { } reason)
                throw new ApiException(422, "child_condition_unsupported", reason);
        }
        // The id column is always read even when readColumns leaves it out; for example
        // readColumns {"name"} reads id and name.
        var read = columns.Values.Where(column => readColumns is null || column.Name == "id" || readColumns.Contains(column.Name)).ToArray();
        // A projection whose alias matches a physical column is dropped, so the stored column wins
        // and no output name appears twice.
        var projections = query.Projections.Where(projection => !columns.ContainsKey(projection.Alias)).ToArray();
        // Projections are described as longtext columns named after their alias, since only their
        // SQL expression, not a stored type, is known.
        var physical = read.Select(column => ChildPhysicalColumn(definition, column.Name, column.Type))
            .Concat(projections.Select(projection => new LegacyChildPhysicalColumn(projection.Alias, "longtext", projection.Alias, true)))
            .ToArray();
        // An unsaved document or invoice lists its draft rows in place of the stored table, with
        // the same predicate and order.
        var schema = columns.Values.Select(static column => (column.Name, column.Type));
        (string Source, IReadOnlyList<(string Name, object? Value)> Parameters)? draft = invoiceDraft is not null
            ? SourceChildReadOnly.InvoiceSource(invoiceDraft, schema)
            : parentId == 0 && documentDraft is not null ? documentDraft.ReadSource(schema) : null;
        var rowSource = draft?.Source ?? Qualified(info.Database, query.Table);
        // The search is compiled even for empty text, but its SQL joins the predicate only when
        // Active reports the search as in use.
        var search = SourceChildSearch.Compile(searchText ?? "", SourceChildSearch.Columns(definition,
            field => new SourceChildSearch.Column(field.Name, Identifier(query.Table) + "." + QuoteIdentifier(field.Name), field.Type),
            (name, type) => new SourceChildSearch.Column(name, Identifier(query.Table) + "." + QuoteIdentifier(name), type)), searchOptions);
        // The relation predicate is parenthesised so an OR inside it cannot absorb the search.
        var predicate = "(" + query.Predicate + ")" + (SourceChildSearch.Active(searchText ?? "", searchOptions) ? " AND " + search.Sql : "");
        var select = string.Join(',', read.Select(column => Identifier(query.Table) + "." + QuoteIdentifier(column.Name))
            .Concat(projections.Select(projection => projection.Sql + " AS " + QuoteIdentifier(projection.Alias))));
        // DISTINCT collapses identical rows that the joins may repeat before LIMIT and OFFSET are
        // applied.
        await using var command = Command(connection, transaction,
            $"SELECT DISTINCT {select} FROM {rowSource}{query.Joins} WHERE {predicate} ORDER BY {Identifier(query.Table)}.`id` DESC LIMIT @limit OFFSET @offset");
        // With a native parent id, its numeric part is parsed with the invariant culture;
        // otherwise parentId is bound as given.
        BusinessDb.AddWithValue(command.Parameters, "@parent", nativeParentId is null
            ? parentId : long.Parse(SourceNavigationFormIdentity.Numeric(nativeParentId), CultureInfo.InvariantCulture));
        // With limit 20 and offset 40, up to 21 rows are fetched; a 21st row only sets the
        // next-page flag.
        BusinessDb.AddWithValue(command.Parameters, "@limit", limit + 1);
        BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
        foreach (var parameter in query.Parameters) BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value);
        // Null draft and search values become DBNull.Value so the provider binds SQL NULL.
        foreach (var parameter in draft?.Parameters ?? []) BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
        foreach (var parameter in search.Parameters) BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
        var rows = new List<IReadOnlyList<object?>>(limit);
        var versions = new Dictionary<string, string>(StringComparer.Ordinal);
        var more = false;
        string[] names;
        await using (var lease = await MySqlReadLease.OpenAsync(command, token))
        {
            var reader = lease.Reader;
            names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            while (await reader.ReadAsync(token))
            {
                // The extra row is never added, which keeps the page at the limit.
                if (rows.Count == limit) { more = true; break; }
                var row = new object?[reader.FieldCount];
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < row.Length; index++)
                {
                    // Binary cells are read as text, decimals as their text form and any other
                    // value through FormatCell, while nulls stay null.
                    row[index] = reader.IsDBNull(index) ? null
                        : reader.GetFieldType(index) == typeof(byte[]) ? SqlTextValue.Read(reader, index)
                        : reader.GetFieldType(index) == typeof(decimal) ? BusinessDb.DecimalText(reader, index)
                        : FormatCell(reader.GetValue(index));
                    // Only physical columns enter the version, so projections never change it.
                    if (columns.ContainsKey(names[index])) values[names[index]] = FormService.StoredValue(reader, index)!;
                }
                rows.Add(row);
                // A row gets a version only when it yields an id value.
                if (values.GetValueOrDefault("id") is { } id) versions[id] = LegacyChildActions.Version(definition, values);
            }
        }
        var page = new RowPreview(query.Table, names, rows, limit, offset, more);
        // Column aliases from the show projection replace the reader's names for display only.
        if (definition.ShowProjection is not null) page = page with { ColumnAliases = definition.ShowProjection.Aliases };
        return ChildCapabilities(new LegacyChildSnapshot(physical, page, new Dictionary<string, IReadOnlyDictionary<string, string>>(), [])
            { RecordVersions = versions, SummaryPermissions = permissions }, permissions, info);
    }
}
