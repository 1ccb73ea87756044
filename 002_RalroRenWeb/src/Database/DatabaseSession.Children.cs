/*
 * Reads one page of child rows for a legacy form's parent record, along with the column
 * descriptions, per-row versions, notes, thumbnails and a summary over every matching row. The
 * method first authorizes both tables of the relation. It hands off to the source-table reader
 * when the link carries a read query, and to the joined-relation reader when it carries a relation
 * query. Otherwise it checks the physical schema and builds one WHERE clause from the relation,
 * the source filters, a context predicate and the search. It then reads the page and reuses that
 * WHERE clause and its parameters for the summary before applying capabilities.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using RalroRen.Web.Licensing;
using RalroRen.Web.Forms;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Columns;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// A parentId of zero stands for a document with no stored row; the invoice or document draft
    /// arguments then supply the relation id and the rows through a read-only source expression.
    /// </summary>
    private async Task<LegacyChildSnapshot> ReadLegacyChildrenCoreAsync(System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction, ConnectionInfo info, LegacyFormShowTable definition,
        LegacyParentLink link, long parentId, int limit, int offset, CancellationToken token,
        IReadOnlyList<Navigation.NavigationCondition>? conditions = null,
        Licensing.LicenseStatus? license = null, string? module = null, string? formKey = null,
        IReadOnlyList<string>? selectedIds = null, SourceDocumentDraft? documentDraft = null,
        string? search = null, SourceChildSearchOptions? searchOptions = null,
        InvoiceDraftSnapshot? invoiceDraft = null,
        IReadOnlyDictionary<string, string>? parentValues = null,
        string? nativeParentId = null,
        IReadOnlyList<NavigationCondition>? presentationConditions = null)
    {
        // Both trace scopes are disposed when the method returns, so they also cover the two
        // delegated branches.
        using var trace = Diagnostics.OperationTrace.Measure("form.child-query");
        // Diagnostics point at the query's where attribute when the definition has one, and
        // otherwise at the definition's Source element.
        using var _operation = Diagnostics.XmlDiagnosticContext.Bind(
            (XObject?)definition.Source?.Element("query")?.Attribute("where") ?? definition.Source!,
            module, null, definition.Name, definition.Caption, link.ChildTable);
        // The session frame authorizes only the original form. A child query runs inside that frame, so it authorizes
        // its own physical relation and endpoint explicitly.
        RequireTableReadAccess(link.ParentTable);
        RequireTableReadAccess(link.ChildTable);
        // The invoice-lines adapter chooses its relation while the form is being loaded. Subsequent child reads receive
        // only a canonical table/field identity and must preserve the relation that produced the selected parent row.
        if (invoiceDraft is not null && definition.Adapter == "invoice-lines")
        {
            // When TryLink finds no authored relation, the link keeps the query it arrived with.
            var authoredRelation = SourceJoinedRelation.TryLink(link.ParentTable, definition.QueryAttributes)?.Query;
            if (authoredRelation is not null) link = link with { Query = authoredRelation };
        }
        // A read query takes precedence over a relation query; neither delegated branch runs the
        // allow-list, schema and parent-existence checks that follow in this method.
        if (link.ReadQuery is not null)
            return await ReadSourceTableQueryAsync(connection, transaction, info, definition, link, parentId,
                limit, offset, token, conditions, license, module, formKey, parentValues, selectedIds, search,
                searchOptions, nativeParentId, documentDraft, presentationConditions);
        // The relation is bound to the parent first. When parentId is zero, its draft relation id
        // comes from the invoice draft, or else from a document draft whose child table matches;
        // only such a matching document draft is passed on.
        if (link.Query is not null)
            return await ReadJoinedChildrenAsync(connection, transaction, info, definition, link with { Query = await BindJoinedRelationAsync(
                    connection, transaction, info, link.Query, link.ParentTable, parentId.ToString(CultureInfo.InvariantCulture), token, parentValues,
                    parentId != 0 ? null : invoiceDraft?.RelationId ?? (documentDraft?.ChildTable == link.ChildTable ? documentDraft.RelationId : (long?)null),
                    nativeParentId) },
                parentId, limit, offset, token, conditions, license, module,
                formKey, selectedIds, parentId == 0 && documentDraft?.ChildTable == link.ChildTable ? documentDraft : null, search, searchOptions,
                invoiceDraft, parentValues, nativeParentId, presentationConditions: presentationConditions);
        // Both tables must pass the allow-list before any catalog or row is read.
        await RequireTableAllowedAsync(link.ParentTable, token, true);
        await RequireTableAllowedAsync(link.ChildTable, token, true);
        // Reading items requires an application login; without one the call fails with 401 before
        // touching the catalog.
        var applicationSession = _applicationSession
                                 ?? throw new ApiException(401, "child_login_required",
                                     "Zaloguj się do aplikacji, aby odczytać pozycje dokumentu.");
        // The catalog and permission reads need the caller's conditions plus every condition that
        // the list cells, the auto-sum formatting and the presentation require; Distinct drops
        // conditions listed twice.
        IReadOnlyList<NavigationCondition> schemaConditions =
            (conditions ?? Array.Empty<NavigationCondition>())
            .Concat(SourceChildListCells.Requirements(definition))
            .Concat(SourceTableSummaryFormatting.Requirements(definition.QueryAttributes.GetValueOrDefault("showautosum", "")))
            .Concat(presentationConditions ?? Array.Empty<NavigationCondition>())
            .Distinct().ToArray();
        // The catalog is read only for the parent and child tables, which the table check below
        // relies on.
        var tables = await ReadChildCatalogAsync(connection, transaction, info.Database, schemaConditions,
            new[] { link.ParentTable, link.ChildTable }, token);
        // Permissions are computed for the logged-in user, scoped to the child table and limited
        // to the two relation tables.
        var permissions = await ReadNavigationPermissionContextAsync(connection, transaction, info.Database, tables,
            applicationSession.User.Id, token, schemaConditions, link.ChildTable, false, null, false,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { link.ParentTable, link.ChildTable });
        // Without a license the definition's cells are left unresolved and used as authored.
        if (license is not null)
            definition = SourceChildListCells.Resolve(definition, license, permissions);
        IReadOnlySet<string> deniedColumns = SourceChildListCells.DeniedNames(definition, null, permissions);
        // Without a show projection the readable set is empty, so every binary cell in the page is
        // rendered as a byte-count placeholder rather than text.
        IReadOnlySet<string> readableColumns = definition.ShowProjection is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : definition.ShowProjection.ReadableText(deniedColumns).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the caller's conditions are validated against the catalog and the license; the
        // requirements added above are not.
        if (conditions is not null)
        {
            LegacyChildTableService.ValidateSchemaConditions(conditions,
                tables.Select(static table => table.Name).ToArray());
            if (license is not null)
            {
                var rejection = NavigationConditions.Rejection(conditions, license, permissions);
                if (rejection is not null) throw new ApiException(422, "child_condition_unsupported", rejection);
            }
        }
        // The message names only the tables that are absent; if the child is missing and the
        // parent is present, it lists just the child, and Distinct keeps a self-relation from
        // being listed twice.
        if (!tables.Any(table => table.Name == link.ParentTable) || !tables.Any(table => table.Name == link.ChildTable))
            throw new ApiException(422, "child_schema_unsupported",
                $"Brakuje fizycznej tabeli wymaganej przez relację XML: {string.Join(", ", new[] { link.ParentTable, link.ChildTable }.Distinct().Where(name => tables.All(table => table.Name != name)))}.");
        // Both column maps are looked up by name below, to check types and to build the select
        // list.
        var parent = await ReadUtilityColumnsAsync(connection, transaction, info.Database, link.ParentTable, token);
        var child = await ReadUtilityColumnsAsync(connection, transaction, info.Database, link.ChildTable, token);
        // One schema snapshot per boundary: a composite primary key must never masquerade as a single parent value.
        var keys = connection is MySqlConnector.MySqlConnection &&
                   ReadAuthorizations.TryGetValue(transaction, out var readAuthorization)
            ? await ReadSchemaKeysAsync(connection, transaction, info.Database,
                [link.ParentTable, link.ChildTable], SharedReadSchema(connection, transaction, info.Database), token)
            : null;
        // The shared key snapshot is used only for MySqlConnector connections with a registered
        // read authorization; otherwise each table's primary key is read separately.
        var parentKey = keys is not null ? keys[link.ParentTable] : await ReadPrimaryKeyAsync(connection, transaction, info.Database,
            link.ParentTable, token);
        var childKey = keys is not null ? keys[link.ChildTable] : await ReadPrimaryKeyAsync(connection, transaction, info.Database,
            link.ChildTable, token);
        // A relation authored against `id` follows the parent's single primary key when that key has another name.
        if (link.ParentField.Equals("id", StringComparison.OrdinalIgnoreCase) && parentKey.Count == 1 &&
            !parentKey[0].Equals("id", StringComparison.OrdinalIgnoreCase))
            link = link with { ParentField = parentKey[0] };
        // The relation is accepted only when the child has between 1 and 512 columns, the parent
        // key is a single integer column equal to the parent field, the child has an integer id as
        // its sole primary key, and the relation field has a numeric type (source-context skips
        // that last check). For example, a parent keyed by two columns is rejected. The out
        // variables used later are assigned whenever this check passes.
        if (child.Count is 0 or > 512 ||
            !parent.TryGetValue(link.ParentField, out var parentColumn) || !IntegerType(parentColumn.Type) ||
            parentKey.Count != 1 || parentKey[0] != parentColumn.Name ||
            !child.TryGetValue(link.ChildField, out var childColumn) ||
            (definition.Adapter != "source-context" && (!ChildRelationNumberType(childColumn.Type))) ||
            !child.TryGetValue("id", out var childPrimary) || !IntegerType(childPrimary.Type) ||
            childKey.Count != 1 || childKey[0] != childPrimary.Name)
            throw new ApiException(422, "child_schema_unsupported",
                $"Niezgodny schemat relacji {link.ChildTable}.{link.ChildField} → {link.ParentTable}.{link.ParentField}. " +
                $"Rodzic: typ {parent.GetValueOrDefault(link.ParentField)?.Type}, klucz główny ({string.Join(',', parentKey)}). " +
                $"Dziecko: pole relacji {child.GetValueOrDefault(link.ChildField)?.Type ?? "brak"}, id {child.GetValueOrDefault("id")?.Type ?? "brak"}, " +
                $"klucz główny ({string.Join(',', childKey)}). Wymagane są pojedyncze liczbowe klucze i zgodne pole relacji. Istniejący schemat zmieniaj osobną migracją.");
        // The communication-closures adapter reads a fixed set of columns, so it also requires an
        // integer id_user and a delivered column of datetime or timestamp type.
        var assignments = definition.Adapter == "communication-closures";
        if (assignments && (!child.TryGetValue("id_user", out var userColumn) || !IntegerType(userColumn.Type) ||
                            !child.TryGetValue("delivered", out var deliveredColumn) ||
                            deliveredColumn.Type is not ("datetime" or "timestamp")))
            throw new ApiException(422, "child_schema_unsupported",
                "Zamknięcia komunikatu wymagają liczbowego id_user oraz pola czasu delivered.");
        // Any non-zero parentId, negative ones included, must match an existing parent row; the
        // value is passed as a parameter and never spliced into the SQL.
        if (parentId != 0)
        {
            await using var existing = CreateCommand(connection, transaction,
                $"SELECT {QuoteIdentifier(parentColumn.Name)} FROM {Qualified(info.Database, link.ParentTable)} " +
                $"WHERE {QuoteIdentifier(parentColumn.Name)}=@parent LIMIT 1");
            existing.Parameters.AddWithValue("@parent", parentId);
            if (await existing.ExecuteScalarAsync(token) is null)
                throw new ApiException(404, "child_parent_missing",
                    "Wybrany dokument nie istnieje w bieżącej bazie.");
        }
        // Column descriptions cover every child column, including for closure rows where the
        // select list is narrower.
        var columns = child.Values.Select(column => ChildPhysicalColumn(definition, column.Name, column.Type)).ToArray();
        // Filled only with closure user names, keyed by the id_user column name, for the client to
        // swap ids for names.
        var versions = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        // A document draft is used here only when the document is unsaved and both the parent and
        // child tables match the link.
        var documentDraftSource = parentId == 0 && documentDraft?.ParentTable == link.ParentTable &&
                                  documentDraft.ChildTable == link.ChildTable
            ? documentDraft
            : null;
        // A stored parent never uses a draft relation id; for an unsaved one, the invoice draft's
        // id is preferred over the document draft's.
        long? draftRelationId = parentId != 0 ? null : invoiceDraft?.RelationId ?? documentDraftSource?.RelationId;
        IReadOnlyDictionary<string, object?>? contextRelation = null;
        // Source context is built only for a positive parentId or caller-supplied parent values; a
        // negative id without values leaves the context empty.
        if (definition.Adapter == "source-context" && (parentId > 0 || parentValues is not null))
        {
            if (module is null || formKey is null)
                throw new ApiException(422, "child_context_missing", "Brakuje tożsamości formularza źródłowego.");
            // The form scope is checked before the parent row's values are read.
            await RequireFormScopeAsync(connection, transaction, info, module, formKey,
                parentId.ToString(CultureInfo.InvariantCulture), null, token);
            var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            if (parentId > 0)
            {
                await using var parentCommand = CreateCommand(connection, transaction,
                    $"SELECT * FROM {Qualified(info.Database, link.ParentTable)} " +
                    $"WHERE {QuoteIdentifier(parentColumn.Name)}=@parent LIMIT 1");
                parentCommand.Parameters.AddWithValue("@parent", parentId);
                await using (var reader = await parentCommand.ExecuteReaderAsync(token))
                {
                    if (!await reader.ReadAsync(token))
                        throw new ApiException(404, "child_parent_missing", "Wybrany dokument nie istnieje.");
                    // Binary parent columns are skipped, and NULLs are stored as null so that the
                    // predicate can tell them from empty text.
                    for (var index = 0; index < reader.FieldCount; index++)
                        if (reader.GetFieldType(index) != typeof(byte[]))
                            values[reader.GetName(index)] = reader.IsDBNull(index)
                                ? null : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
                }
            }
            // Caller-supplied document fields override the stored parent row; an unsaved document has no row to read.
            if (parentValues is not null)
                foreach (var row in parentValues)
                    values[row.Key] = row.Value;
            // The native parent id, when given, takes the place of the numeric parentId as the
            // relation's identity.
            contextRelation = SourceContextRelation.Values(
                nativeParentId ?? parentId.ToString(CultureInfo.InvariantCulture), values);
            // An unsaved document binds the relation id to its draft relation.
            if (parentId == 0)
                contextRelation = new Dictionary<string, object?>(contextRelation, StringComparer.OrdinalIgnoreCase)
                {
                    ["id"] = draftRelationId,
                    ["relid"] = draftRelationId,
                };
        }
        // Notes are returned even when empty; only the closure user lookup below adds to them.
        var notes = new List<string>();
        // Without a parent row, a source context or a draft there is nothing to list; only the summary is read.
        if (parentId == 0 && contextRelation is null && documentDraftSource is null && invoiceDraft is null)
        {
            // The empty page has no rows and no next page, and its summary uses the always-false
            // predicate 1=0 with no parameters, so totals come back over nothing.
            var empty = new RowPreview(link.ChildTable, child.Keys.ToArray(), Array.Empty<IReadOnlyList<object?>>(),
                limit, offset, false);
            empty = empty with
            {
                TableSummary = await ReadTableSummaryAsync(connection, transaction, info, definition, link, parentId,
                    Qualified(info.Database, link.ChildTable), "1=0", Array.Empty<(string, object?)>(), permissions,
                    license, token, selectedIds, false, null, null, null, false)
            };
            return new LegacyChildSnapshot(columns, empty, versions, notes) { SummaryPermissions = permissions };
        }
        // Closure rows select exactly these four columns; other adapters select every child
        // column, which guarantees id for the version map.
        var columnList = assignments
            ? string.Join(",", new[] { "id", "id_rel", "id_user", "delivered" }.Select(name => QuoteIdentifier(name)))
            : string.Join(',', child.Keys.Select(name => QuoteIdentifier(name)));
        // Source filters come from the where attribute only for the source-records adapter; the
        // others use the plain relation.
        var filters = definition.Adapter == "source-records"
            ? SourceChildRelation.Parse(link.ChildTable, definition.QueryAttributes.GetValueOrDefault("where", ""))
            : (IReadOnlyList<SourceChildRelation.Filter>)Array.Empty<SourceChildRelation.Filter>();
        // Each filter field must exist in the child table, or the request fails before any SQL is
        // built.
        foreach (var filter in filters)
            if (!child.ContainsKey(filter.Field))
                throw new ApiException(422, "child_schema_unsupported",
                    $"Brakuje kolumny źródłowego warunku tabeli podrzędnej: {filter.Field}");
        // Without source filters the relation binds the child field to the parent id.
        var scopeRelation = filters.Count == 0
            ? $"{QuoteIdentifier(childColumn.Name)}=@parent"
            : string.Join(" AND ", filters.Select((filter, index) =>
            {
                // For example, filters on status (with a null substitute) and on the parent yield
                // "COALESCE(status,@null0)=@filter0 AND doc=@parent", with identifiers quoted.
                var field = QuoteIdentifier(child[filter.Field].Name);
                if (filter.NullValue is not null) field = $"COALESCE({field},@null{index})";
                return field + "=" + (filter.Parent ? "@parent" : "@filter" + index);
            }));
        // The relation predicate is the base that the context and the search refine.
        var schemaWhereSql = scopeRelation;
        var conditionWhere = contextRelation is null ? null
            : NavigationPredicate.Compile(
                definition.QueryAttributes.GetValueOrDefault("where", ""), link.ChildTable, child.Keys.ToArray(),
                contextRelation, false);
        // A compiled context predicate replaces the relation predicate outright rather than being
        // combined with it.
        if (conditionWhere is not null) schemaWhereSql = conditionWhere.Sql;
        // Search terms filter both the page query and the summary before LIMIT/OFFSET.
        var childSearch = SourceChildSearch.Compile(search,
            SourceChildSearch.Columns(definition,
                field => new SourceChildSearch.Column(field.Name, QuoteIdentifier(field.Name), field.Type),
                (name, type) => new SourceChildSearch.Column(name, QuoteIdentifier(name), type)), searchOptions);
        // The existing predicate is wrapped in parentheses so that an OR inside it cannot escape
        // the search's AND.
        if (SourceChildSearch.Active(search, searchOptions)) schemaWhereSql = $"({schemaWhereSql}) AND {childSearch.Sql}";
        // Document and invoice drafts replace the child table with a read-only source expression.
        var childFilterSource = invoiceDraft is null
            ? documentDraftSource?.ReadSource(child.Values.Select(static column => (column.Name, column.Type)))
            : SourceChildReadOnly.InvoiceSource(invoiceDraft, child.Values.Select(static column => (column.Name, column.Type)));
        // Without a draft source the query reads the physical child table in the connection's
        // database.
        var childFrom = childFilterSource?.Item1 ?? Qualified(info.Database, link.ChildTable);
        // Ordering by the child's primary key keeps LIMIT/OFFSET pages stable between requests.
        string sql =
            $"SELECT {columnList} FROM {childFrom} WHERE {schemaWhereSql} ORDER BY {QuoteIdentifier(childPrimary.Name)} LIMIT @limit OFFSET @offset";
        await using var command = CreateCommand(connection, transaction, sql);
        // @parent is the draft relation id when there is one, otherwise the numeric form of the
        // native parent id, otherwise parentId; long.Parse throws if that numeric form is not an
        // integer.
        command.Parameters.AddWithValue("@parent", draftRelationId
                                                   ?? (nativeParentId is null
                                                       ? parentId
                                                       : long.Parse(SourceNavigationFormIdentity.Numeric(nativeParentId),
                                                           CultureInfo.InvariantCulture)));
        // One extra row is requested to detect a further page; with limit 20, up to 21 rows are
        // read and the 21st only sets hasNextPage.
        command.Parameters.AddWithValue("@limit", limit + 1);
        command.Parameters.AddWithValue("@offset", offset);
        // Draft-source parameters carry null as DBNull so that the provider binds SQL NULL.
        if (childFilterSource is not null)
            foreach (var parameter in childFilterSource.Value.Item2)
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        foreach (var parameter in childSearch.Parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        if (conditionWhere is not null)
            foreach (var parameter in conditionWhere.Parameters)
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        // These names match the @filterN and @nullN placeholders that scopeRelation produced for
        // the same index.
        for (var index = 0; index < filters.Count; index++)
        {
            if (!filters[index].Parent)
                command.Parameters.AddWithValue($"@filter{index}", SourceChildRelation.Literal(filters[index].Value));
            if (filters[index].NullValue is { } nullValue)
                command.Parameters.AddWithValue($"@null{index}", SourceChildRelation.Literal(nullValue));
        }
        var renderedRows = new List<IReadOnlyList<object?>>(limit);
        var hasNextPage = false;
        var versionRows = new Dictionary<string, string>(StringComparer.Ordinal);
        var columnNames = Array.Empty<string>();
        // The lease closes the reader before the user-name, thumbnail and summary queries below
        // run on the same connection.
        await using (var leased = await MySqlReadLease.OpenAsync(command, token, "MariaDB/MySQL"))
        {
            var reader = leased.Reader!;
            columnNames = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            while (await reader.ReadAsync(token))
            {
                // The extra row is detected and discarded, so renderedRows never exceeds limit.
                if (renderedRows.Count == limit) { hasNextPage = true; break; }
                var row = new object?[reader.FieldCount];
                for (var index = 0; index < row.Length; index++)
                {
                    // GetBytes with a null buffer returns the field's length, which the
                    // placeholder shows as a byte count.
                    if (reader.IsDBNull(index)) row[index] = null;
                    else if (reader.GetFieldType(index) == typeof(byte[]))
                        row[index] = readableColumns.Contains(columnNames[index])
                            ? SqlTextValue.Read(reader, index)
                            : $"[dane binarne: {reader.GetBytes(index, 0, null, 0, 0)} B]";
                    // Preserve an unquoted MySQL DECIMAL's declared scale before the value becomes decimal/double.
                    else if (reader.GetFieldType(index) == typeof(decimal))
                        row[index] = BusinessDb.DecimalText(reader, index);
                    else row[index] = FormatCell(reader.GetValue(index));
                }
                renderedRows.Add(row);
                // Each non-closure row records a version keyed by its id, built from its stored
                // values; a repeated id keeps the last version.
                if (!assignments)
                {
                    var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                    for (var index = 0; index < reader.FieldCount; index++)
                        values[reader.GetName(index)] = FormService.StoredValue(reader, index);
                    versionRows[values["id"]!] = LegacyChildActions.Version(definition, values);
                }
            }
        }
        // User names are resolved only when the list shows the user column. Otherwise closure rows
        // keep raw user ids without a note.
        if (assignments && definition.Columns.Any(column =>
                column.Name == "id_user" && SourceColumnPolicy.DefaultVisible(column.Attributes)))
        {
            // A null result means the user table has no compatible id/login/status link, so names
            // cannot be shown.
            var closureUsers = await ReadClosureUserNamesAsync(connection, transaction, info.Database,
                columnNames, renderedRows, token);
            if (closureUsers is null)
            {
                // The caption suffix tells the user that the column holds raw ids rather than
                // names.
                columns = columns.Select(column =>
                    column.Name == "id_user" ? column with { Caption = column.Caption + " (ID użytkownika)" } : column).ToArray();
                notes.Add("Tabela użytkowników nie ma zgodnego powiązania id/login/status. " +
                          "Pokazano identyfikatory użytkowników bez zamiany na nazwy.");
            }
            else versions[child["id_user"].Name] = closureUsers;
        }
        // Thumbnails are added only for image columns that are visible by default.
        var page = await WithThumbnailsAsync(
            connection, transaction, info, new RowPreview(link.ChildTable, columnNames, renderedRows,
                limit, offset, hasNextPage),
            // An image cell shows the row's own gallery entry, found by the row id in the child table.
            definition.Columns.Where(column => column.Editor is "image" && SourceColumnPolicy.DefaultVisible(column.Attributes))
                .Select(column => (column.Name, link.ChildTable, "id")).ToArray(), token, conditions);
        // Projection aliases let the client label columns with the names the form authored.
        if (definition.ShowProjection is not null) page = page with { ColumnAliases = definition.ShowProjection.Aliases };
        // The summary reuses the page's source and WHERE clause with every parameter except @limit
        // and @offset, so its totals cover all matching rows rather than only this page. Parent
        // values are passed only for a draft relation.
        page = page with
        {
            TableSummary = await ReadTableSummaryAsync(connection, transaction, info, definition, link,
                parentId, childFrom, schemaWhereSql,
                command.Parameters.Cast<System.Data.Common.DbParameter>()
                    .Where(static p => p.ParameterName is not ("@limit" or "@offset"))
                    .Select(static p => (p.ParameterName, p.Value)).ToArray(), permissions, license, token, selectedIds,
                documentDraftSource is not null || invoiceDraft is not null,
                draftRelationId,
                draftRelationId is null ? null : parentValues,
                nativeParentId, false)
        };
        // Row versions and summary permissions go with the snapshot, so that later edits can be
        // checked against what was read.
        var result = new LegacyChildSnapshot(columns, page,
            versions, notes) { RecordVersions = versionRows, SummaryPermissions = permissions };
        // Capabilities are applied last, from the same permission context that shaped the columns
        // and the summary.
        return ChildCapabilities(result, permissions, info);
    }
}
