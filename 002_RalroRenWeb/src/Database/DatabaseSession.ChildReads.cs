using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Columns;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Reads one page of a child table declared by its own read query (link.ReadQuery): the query
    /// is bound to the parent id and the parent's values, filtered by the child search and read in
    /// its own order. The rows are read-only, so no versions are kept.
    /// </summary>
    private async Task<LegacyChildSnapshot> ReadSourceTableQueryAsync(DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, LegacyFormShowTable definition, LegacyParentLink link, long parentId, int limit, int offset,
        CancellationToken token, IReadOnlyList<NavigationCondition>? conditions, LicenseStatus? license, string? module,
        string? formKey, IReadOnlyDictionary<string, string>? parentValues, IReadOnlyList<string>? selectedIds, string? search,
        SourceChildSearchOptions? searchOptions, string? nativeParentId, SourceDocumentDraft? documentDraft,
        IReadOnlyList<NavigationCondition>? presentationConditions)
    {
        var query = link.ReadQuery!;
        // Child reads run only within an application login; without one the call fails with 401.
        var application = _applicationSession ?? throw new ApiException(401, "child_login_required", "Zaloguj się do aplikacji.");
        // Read access is checked for every table the query touches before any SQL is built or run.
        foreach (var table in query.Tables) RequireTableReadAccess(table);
        // Distinct avoids evaluating a condition twice when it is both passed in and required by
        // the list cells.
        var readConditions = (conditions ?? []).Concat(SourceChildListCells.Requirements(definition))
            .Concat(presentationConditions ?? []).Distinct().ToArray();
        var catalog = await ReadChildCatalogAsync(connection, transaction, info.Database, readConditions, query.Tables, token);
        var permissions = await ReadNavigationPermissionContextAsync(connection, transaction, info.Database, catalog,
            application.User.Id, token, readConditions, query.Table);
        // Without a licence the cells are not resolved and the conditions are not checked.
        // ReadTableSummaryAsync then returns no summary.
        if (license is not null)
        {
            definition = SourceChildListCells.Resolve(definition, license, permissions);
            if (conditions is not null && NavigationConditions.Rejection(conditions, license, permissions) is { } reason)
                throw new ApiException(422, "child_condition_unsupported", reason);
        }
        // The native parent id, when given, is used instead of the numeric one.
        var parentKey = nativeParentId ?? parentId.ToString(CultureInfo.InvariantCulture);
        var context = new PascalExecutionContext(parentValues?.ToDictionary(pair => pair.Key, pair => pair.Value) ?? [],
            parentKey, link.ParentTable, "Read")
        {
            LoginIdentity = new PascalLoginIdentity(application.User.Id, application.Branch?.Id!)
        };
        // An unsaved document reads its draft relation; a saved one binds its own id.
        var bound = parentId == 0 && documentDraft is not null
            ? query.BindDraft(context, documentDraft.RelationId)
            : query.Bind(parentKey, context);
        var filtered = SourceChildSearch.ApplyRead(bound.Sql, definition, search ?? "", link.ChildTable, searchOptions);
        // Only a LIMIT at the top level of the query counts. A query with its own LIMIT is wrapped
        // as a derived table so that paging applies to its result, since a second trailing LIMIT
        // would not parse.
        var sql = SourceReadTableQuery.TopLevel(filtered.Sql).Any(static part => part.Text == "LIMIT")
            ? "SELECT * FROM (" + filtered.Sql + ") AS child_page LIMIT @limit OFFSET @offset"
            : filtered.Sql + " LIMIT @limit OFFSET @offset";
        await using var command = Command(connection, transaction, sql);
        foreach (var parameter in bound.Parameters) BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
        foreach (var parameter in filtered.RawPredicate.Parameters)
            BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
        // One extra row is asked for to detect a further page: limit 50 reads up to 51, and the
        // 51st row only sets more and is dropped.
        BusinessDb.AddWithValue(command.Parameters, "@limit", limit + 1);
        BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
        var rows = new List<IReadOnlyList<object?>>(limit);
        var more = false;
        string[] names;
        await using (var lease = await MySqlReadLease.OpenAsync(command, token))
        {
            var reader = lease.Reader;
            names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            while (await reader.ReadAsync(token))
            {
                if (rows.Count == limit) { more = true; break; }
                // NULL stays null. Binary values are read as text, and decimals go through
                // DecimalText so their digits stay exact.
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(index => reader.IsDBNull(index) ? null
                    : reader.GetFieldType(index) == typeof(byte[]) ? SqlTextValue.Read(reader, index)
                    : reader.GetFieldType(index) == typeof(decimal) ? BusinessDb.DecimalText(reader, index)
                    : FormatCell(reader.GetValue(index))).ToArray());
            }
        }
        // Every column of a read query is reported as longtext, since the query's own column types
        // are not mapped.
        var physical = names.Select(name => ChildPhysicalColumn(definition, name, "longtext")).ToArray();
        var page = new RowPreview(link.ChildTable, names, rows, limit, offset, more)
        {
            TableSummary = await ReadTableSummaryAsync(connection, transaction, info, definition, link, parentId,
                "(" + bound.Sql + ") AS " + Identifier(link.ChildTable), "1=1",
                bound.Parameters.Select(static p => (p.Name, (object?)p.Value)).ToArray(), permissions, license, token,
                selectedIds, documentDraft is not null, null, parentValues, nativeParentId, false)
        };
        if (definition.ShowProjection is not null) page = page with { ColumnAliases = definition.ShowProjection.Aliases };
        // The empty dictionary means no row versions are kept, because these rows are read-only.
        return new LegacyChildSnapshot(physical, page, new Dictionary<string, IReadOnlyDictionary<string, string>>(), [])
            { SummaryPermissions = permissions };
    }

    /// <summary>
    /// The summary line under a child table: its showautosum template filled from the first row of
    /// showautosumquery, whose :query: becomes the rows' source and :whereselected: their WHERE
    /// (narrowed to the selected ids when some are selected); without that query each placeholder
    /// field is summed over the rows. Null when the table declares no summary or no licence is
    /// known; a query that fails gives a summary carrying the error.
    /// </summary>
    private async Task<SourceTableSummary?> ReadTableSummaryAsync(DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, LegacyFormShowTable definition, LegacyParentLink link, long parentId, string rowSource,
        string predicate, IReadOnlyList<(string Name, object? Value)> parameters, NavigationPermissionContext permissions,
        LicenseStatus? license, CancellationToken token, IReadOnlyList<string>? selectedIds, bool draft,
        long? draftRelationId, IReadOnlyDictionary<string, string>? parentValues, string? nativeParentId, bool branchPreview)
    {
        var template = definition.QueryAttributes.GetValueOrDefault("showautosum", "");
        // No template or no licence means no summary line, and no query is run.
        if (template.Length == 0 || license is null) return null;
        var summaryQuery = definition.QueryAttributes.GetValueOrDefault("showautosumquery", "");
        var selected = selectedIds is { Count: > 0 };
        // The predicate is parenthesised so an OR inside it cannot absorb the AND. Selected ids
        // are bound as @summary0, @summary1 and so on, never inlined.
        var where = "(" + predicate + ")" + (selected
            ? " AND " + Identifier(link.ChildTable) + ".id IN (" + string.Join(',', selectedIds!.Select((_, index) => "@summary" + index)) + ")"
            : "");
        // Only placeholder fields that pass ValidIdentifier are summed. Without a summary query
        // and with no valid field, sql is null and the template renders with no values.
        var fields = SourceTableSummaryFormatting.Fields(template).Where(FormCatalog.ValidIdentifier).ToArray();
        // Placeholders are replaced as plain text, and ":whereselected:" gets the WHERE keyword
        // along with the condition.
        var sql = summaryQuery.Length > 0
            ? summaryQuery.Replace(":query:", rowSource, StringComparison.Ordinal)
                .Replace(":whereselected:", "WHERE " + where, StringComparison.Ordinal)
            : fields.Length == 0 ? null
            : "SELECT " + string.Join(',', fields.Select(field => "SUM(" + Identifier(link.ChildTable) + "." + QuoteIdentifier(field) + ") AS " + QuoteIdentifier(field)))
                + " FROM " + rowSource + " WHERE " + where;
        // Result column names are matched to template fields ignoring case.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (sql is not null)
        {
            try
            {
                await using var command = Command(connection, transaction, sql);
                foreach (var parameter in parameters) BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
                for (var index = 0; selected && index < selectedIds!.Count; index++)
                    BusinessDb.AddWithValue(command.Parameters, "@summary" + index, selectedIds[index]);
                await using var reader = await command.ExecuteReaderAsync(token);
                // Only the first row is used; a NULL value becomes an empty string.
                if (await reader.ReadAsync(token))
                    for (var index = 0; index < reader.FieldCount; index++)
                        values[reader.GetName(index)] = reader.IsDBNull(index) ? "" : SqlTextValue.Read(reader, index);
            }
            catch (DbException exception)
            {
                // Only database errors become an error summary and the page is still returned;
                // other exceptions propagate.
                return new SourceTableSummary(values, [], selected, "Podsumowanie tabeli nie zostało odczytane: " + exception.Message);
            }
        }
        return SourceTableSummaryFormatting.Render(template, values, permissions, license, selected,
            parentValues?.GetValueOrDefault("waluta") ?? "", parentId != 0 || nativeParentId is not null ? 1 : 0, 2, summaryQuery.Length > 0);
    }

    /// <summary>A child list's physical column with the caption and visibility its XML field declares.</summary>
    private static LegacyChildPhysicalColumn ChildPhysicalColumn(LegacyFormShowTable definition, string name, string type)
    {
        // A column the XML does not declare keeps its own name as caption and stays visible.
        var field = definition.Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return new LegacyChildPhysicalColumn(name, type, field?.Caption ?? name, field is null || SourceColumnPolicy.DefaultVisible(field.Attributes));
    }
}
