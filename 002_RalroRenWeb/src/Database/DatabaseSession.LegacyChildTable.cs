/*
 * Reads one page of a legacy child table shown inside a parent form, after checking form scope,
 * table permissions, schema and login. The stored parent row, overlaid with the form's current
 * values, feeds a Pascal context that binds the read query. When the parent is unsaved and a
 * matching draft is given, the child table in that SQL is replaced by an in-memory source built
 * from draft parameters. Search, paging and column renaming then shape the page, physical reads
 * map an owner key onto id, and an optional auto-sum summary reuses the bound SQL without paging.
 * Write capability is kept only for reads whose row identities are known.
 */
using System.Globalization;
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using RalroRen.Web.Database.Providers;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using FirebirdReader = FirebirdSql.Data.FirebirdClient.FbDataReader;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns columns, one page of rows, an optional summary and capabilities. Scope, table and
    /// schema checks all run before any child SQL. A parentId of 0 means there is no stored parent,
    /// and only in that case can a draft be read.
    /// </summary>
    public async Task<LegacyChildSnapshot> ReadLegacyChildTableAsync(
        DbConnection connection,
        DbTransaction? transaction,
        ConnectionInfo info,
        LegacyFormShowTable source,
        LegacyParentLink link,
        long parentId,
        int limit,
        int offset,
        IReadOnlyList<string>? selectedIds,
        LegacyTableSearch? search,
        IReadOnlyList<NavigationCondition>? conditions,
        string? nativeParentId,
        IReadOnlyList<NavigationCondition>? presentationConditions,
        CancellationToken ct,
        string? module = null,
        string? formKey = null,
        LicenseStatus? license = null,
        SourceChildSearchOptions? searchOptions = null,
        IReadOnlyDictionary<string, string?>? currentValues = null,
        SourceChildDraft? draft = null)
    {
        // Both module and formKey are required even though they default to null, because the form
        // scope check below needs them.
        if (module == null || formKey == null)
            throw new ApiException(422, "child_parent_scope", "Brakuje formularza rodzica.");
        await RequireFormScopeAsync(
            connection,
            transaction,
            info,
            module,
            formKey,
            parentId.ToString(CultureInfo.InvariantCulture),
            null,
            ct);
        await RequireTableAllowedAsync(link.ParentTable, ct, true);
        // Owned physical rows are read only for a stored parent (parentId above zero) whose source
        // qualifies; otherwise the link's read query is used. physicalRows later decides the id
        // mapping and write capability.
        var physicalRows = parentId > 0
            && SourceReadTableQuery.PhysicalRows(source);
        var query = physicalRows
            ? SourceReadTableQuery.OwnedRows(source)
            : link.ReadQuery;
        // The last argument is true only for primary tables and the main query table.
        foreach (var table in query.Tables)
            await RequireTableAllowedAsync(
                table,
                ct,
                query.PrimaryTables.Contains(table) || table == query.Table);
        await RequireDraftReadSchemaAsync(connection, transaction, info, source, ct);
        // The read depends on the caller's conditions, those the list cells need, and those
        // required by showautosum; a missing showautosum attribute is passed as an empty string.
        IEnumerable<NavigationCondition> required = [
            .. conditions ?? [],
            .. SourceChildListCells.Requirements(source),
            .. SourceTableSummaryFormatting.Requirements(
                source.QueryAttributes.GetValueOrDefault("showautosum", ""))];
        // Presentation conditions are added, and Distinct drops duplicates, so the catalog and
        // permission reads get each condition once.
        var databaseConditions = required
            .Concat(presentationConditions ?? [])
            .Distinct()
            .ToArray();
        // The parent table is read into the same catalog as the query tables, and the permission
        // context below uses that catalog.
        var catalog = await ReadChildCatalogAsync(
            connection,
            transaction,
            info.Database,
            databaseConditions,
            [.. query.Tables, link.ParentTable],
            ct);
        // A query table absent from the catalog fails with 422 before any SQL names it.
        foreach (var table in query.Tables)
            if (!catalog.Any(item => item.Name == table))
                throw new ApiException(422, "child_schema_unsupported",
                    "Brakuje tabeli wymaganej przez zestawienie: " + table);
        // Without an application login the read fails with 401; the user id feeds both the
        // permission context and the Pascal login identity.
        var application = _applicationSession
            ?? throw new ApiException(401, "child_login_required", "Zaloguj się do aplikacji.");
        var permissionContext = await ReadNavigationPermissionContextAsync(
            connection,
            transaction,
            info.Database,
            catalog,
            application.User.Id,
            ct,
            databaseConditions,
            query.Table,
            false,
            null,
            false,
            [link.ParentTable]);
        // With a license, cells are resolved before denied columns are computed, so deniedColumns
        // reflects the resolved source.
        if (license != null)
            source = SourceChildListCells.Resolve(source, license, permissionContext);
        var deniedColumns = SourceChildListCells.DeniedNames(source, null, permissionContext);
        var textShow = source.ShowProjection == null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : source.ShowProjection.ReadableText(deniedColumns)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only caller conditions are checked against catalog names and the license; the list and
        // summary requirements come from the source itself.
        if (conditions != null)
        {
            LegacyChildTableService.ValidateSchemaConditions(
                conditions, catalog.Select(table => table.Name).ToArray());
            if (license != null && NavigationConditions.Rejection(conditions, license, permissionContext) is { } rejected)
                throw new ApiException(422, "child_condition_unsupported", rejected);
        }
        var parentValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // For a stored parent the whole row is loaded, and a missing row gives 404. Binary columns
        // are skipped and null values become empty strings.
        if (parentId > 0)
        {
            await using var parentCommand = Command(
                connection,
                transaction,
                "SELECT * FROM " + Qualified(info.Database, link.ParentTable) + " WHERE id=@parent LIMIT 1");
            BusinessDb.AddWithValue(parentCommand.Parameters, "@parent", parentId);
            await using var parent = await parentCommand.ExecuteReaderAsync(ct);
            if (!await parent.ReadAsync(ct))
                throw new ApiException(404, "child_parent_missing", "Rekord rodzica już nie istnieje.");
            for (var i = 0; i < parent.FieldCount; i++)
                if (parent.GetFieldType(i) != typeof(byte[]))
                    parentValues[parent.GetName(i)] = FormService.StoredValue(parent, i) ?? "";
        }
        // Current form values overwrite stored values with the same key, ignoring case: a stored
        // Name of A and a current name of B leaves B. With parentId 0 these are the only values.
        if (currentValues != null)
            foreach (var value in currentValues)
                parentValues[value.Key] = value.Value ?? "";
        var parentColumns = await ReadUtilityColumnsAsync(
            connection, transaction, info.Database, link.ParentTable, ct);
        // Nullable parent columns of a relation number type become relation keys for Bind and
        // BindDraft.
        var relationKeys = parentColumns.Values
            .Where(column => column.Nullable && ChildRelationNumberType(column.Type))
            .Select(column => column.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var textPascal = new PascalExecutionContext(parentValues, parentId.ToString(CultureInfo.InvariantCulture), link.ParentTable, "read")
        {
            LoginIdentity = new(application.User.Id, application.Branch?.Id)
        };
        // A draft read needs an unsaved parent, a draft, a DraftRead on the link, and a draft
        // whose parent table, child table, owner module and relation field all match this link.
        // Any mismatch falls back to the ordinary bound query.
        var privateRead = parentId == 0 && draft != null && link.DraftRead != null
            && draft.ParentTable == link.ParentTable && draft.ChildTable == link.ChildTable
            && draft.NamedOwnerModule == module && draft.NamedRelationField == link.ChildField;
        IReadOnlyDictionary<long, long>? logicalIds = null;
        // When nativeParentId is given, it is bound in place of the numeric parentId text.
        var bound = query.Bind(nativeParentId ?? parentId.ToString(CultureInfo.InvariantCulture), textPascal, relationKeys);
        // In a draft read the query is rebound to the draft relation id, and the child table is
        // read from the draft rows, not the database.
        if (privateRead)
        {
            textPascal.DraftRelationId = draft!.RelationId;
            bound = query.BindDraft(textPascal, draft.RelationId, relationKeys);
            var childColumns = await ReadUtilityColumnsAsync(
                connection, transaction, info.Database, link.ChildTable, ct);
            var nativeIds = draft.NativeIds ?? [];
            // The native id, row key and row lists are indexed together, so all three counts must
            // equal the row count; otherwise the draft fails before any SQL runs.
            if (draft.RowKeys == null || nativeIds.Count != draft.Rows.Count
                || draft.RowKeys.Count != draft.Rows.Count)
                throw SourceFormDraft.Failure("Brak mapy natywnych pozycji źródłowego SELECT.");
            // ToDictionary throws if two native ids are equal.
            logicalIds = nativeIds.Select((native, index) => (Native: native, Logical: draft.RowKeys[index]))
                .ToDictionary(pair => pair.Native, pair => pair.Logical);
            // Each draft row carries its native id twice and its logical key. Its read key falls
            // back to the native id when RowReadKeys is null.
            var input = draft.Rows.Select((row, index) => new SourceChildMemoryRow(
                nativeIds[index],
                row,
                nativeIds[index],
                draft.RowKeys[index],
                draft.RowReadKeys?[index] ?? nativeIds[index]))
                .ToArray();
            // The child table's column names and types shape the memory table's SQL schema, and
            // the row values go out as parameters prefixed @draft_ rather than inline.
            var memory = SourceChildMemoryTable.Read(
                draft.ChildTable,
                draft.RelationId,
                input,
                childColumns.Values.Select(column => (Name: column.Name, Type: column.Type)),
                draft.RelationField,
                "@draft_");
            // The child table's sources in the bound SQL are replaced by that schema, and the
            // memory parameters are appended, with null values sent as DBNull.Value.
            bound = bound with
            {
                Sql = SourceRawOwnerAlias.ReplaceOwnerSources(
                    bound.Sql, link.ChildTable, memory.Schema),
                Parameters = bound.Parameters.Concat(memory.Parameters.Select(parameter =>
                        (parameter.Name, (object)(parameter.Value ?? DBNull.Value))))
                    .ToArray()
            };
        }
        // Search may add a raw predicate whose parameters are bound separately below; the summary
        // reuses the same predicate.
        var searched = SourceChildSearch.ApplyRead(bound.Sql, source, search, query.Table, searchOptions);
        var statement = searched.Sql;
        // If the statement already has a top-level LIMIT, it is wrapped as a subquery so that the
        // paging LIMIT does not follow another one; otherwise paging is appended.
        var grid = SourceReadTableQuery.TopLevel(statement).Any(part => part.Clause == "LIMIT")
            ? "SELECT * FROM (" + statement
              + ") AS g5_source_read LIMIT @g5_read_limit OFFSET @g5_read_offset"
            : statement + " LIMIT @g5_read_limit OFFSET @g5_read_offset";
        await using var command = Command(connection, transaction, grid);
        foreach (var parameter in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value);
        foreach (var parameter in searched.RawPredicate.Parameters)
            BusinessDb.AddWithValue(
                command.Parameters, parameter.Name, parameter.Value);
        // One extra row is requested to detect a further page: with limit 20 and offset 40, up to
        // 21 rows from offset 40 are fetched, and the 21st only sets hasMore.
        BusinessDb.AddWithValue(command.Parameters, "@g5_read_limit", limit + 1);
        BusinessDb.AddWithValue(command.Parameters, "@g5_read_offset", offset);
        var rows = new List<IReadOnlyList<object?>>();
        var columns = new List<LegacyChildPhysicalColumn>();
        List<string> names = [];
        var hasMore = false;
        // Buffer one bounded page, closing the reader before another database
        // method is allowed to use this session's connection.
        await using (var lease = await MySqlReadLease.OpenAsync(
            command, ct, "MariaDB/MySQL"))
        {
            var reader = lease.Reader;
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // A case-sensitive prefix of the main table and a dot is stripped, so t.id with
                // table t becomes id; other prefixes stay.
                var original = reader.GetName(i);
                var output = original.StartsWith(query.Table + ".", StringComparison.Ordinal)
                    ? original[(query.Table.Length + 1)..] : original;
                // In a draft read the DraftRead output column is exposed as id.
                if (privateRead && output.Equals(link.DraftRead!.PhysicalOutput, StringComparison.OrdinalIgnoreCase))
                    output = "id";
                // Names must be unique ignoring case, so a repeat fails with 422, including one
                // produced by prefix stripping or the id rename.
                if (names.Contains(output, StringComparer.OrdinalIgnoreCase))
                    throw new ApiException(422, "child_projection_ambiguous",
                        "Zestawienie zwraca powtórzoną nazwę kolumny: " + output);
                names.Add(output);
                // A column is matched to the source by caption, name or physical name, and the
                // first match wins. An unmatched column becomes varchar, is captioned with its
                // output name and is hidden.
                var source_column = source.Columns.FirstOrDefault(column =>
                    column.Caption.Equals(output, StringComparison.OrdinalIgnoreCase)
                    || column.Name.Equals(output, StringComparison.OrdinalIgnoreCase)
                    || column.PhysicalName.Equals(output, StringComparison.OrdinalIgnoreCase));
                columns.Add(new LegacyChildPhysicalColumn(
                    output,
                    source_column?.Type ?? "varchar",
                    source_column?.Caption ?? output,
                    source_column != null && Columns.SourceColumnPolicy.DefaultVisible(source_column.Attributes)));
            }
            while (await reader.ReadAsync(ct))
            {
                // The loop stops at the first row beyond limit, so rows never exceeds limit; with
                // limit 0, any row only sets hasMore.
                if (rows.Count == limit) { hasMore = true; break; }
                // Database nulls are stored as null.
                rows.Add([.. Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i))]);
            }
        }
        var draftComplete = true;
        // Physical reads must expose the owner key column. Each row's key must be a valid physical
        // key and, when an id column is also projected, must equal that id as text.
        if (physicalRows)
        {
            var ownerIndex = names.IndexOf("__g5_read_owner");
            var idIndex = names.IndexOf("id");
            if (ownerIndex < 0)
                throw new ApiException(422, "child_read_identity", "Brak fizycznego klucza pozycji.");
            var seenRows = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                var rowKey = Convert.ToString(row[ownerIndex], CultureInfo.InvariantCulture)
                    ?? "";
                if (!SourceListRow.ValidPhysical(rowKey) || idIndex >= 0 &&
                    Convert.ToString(row[idIndex], CultureInfo.InvariantCulture) != rowKey)
                    throw new ApiException(
                        422, "child_read_identity", "Projekcja id nie odpowiada fizycznemu rekordowi.");
                // A repeated owner key clears draftComplete, which later denies writing.
                draftComplete &= seenRows.Add(rowKey);
            }
            // Without an id projection, the owner key becomes a hidden id column. With one, the
            // owner column is removed from names, columns and every row so that their indexes stay
            // aligned.
            if (idIndex < 0)
            {
                names[ownerIndex] = "id";
                columns[ownerIndex] = columns[ownerIndex] with { Name = "id", Visible = false };
            }
            else
            {
                names.RemoveAt(ownerIndex);
                columns.RemoveAt(ownerIndex);
                rows = rows.Select(row => (IReadOnlyList<object?>)row.Where((_, i) => i != ownerIndex).ToArray()).ToList();
            }
        }
        // ColumnAliases falls back to an empty map when the source has no show projection.
        var preview = new RowPreview(query.Table, names, rows, limit, offset, hasMore)
        {
            ColumnAliases = source.ShowProjection?.Aliases
                ?? new Dictionary<string, string>()
        };
        // The summary is built from the bound SQL plus the search predicate, without paging, so it
        // covers every matched row, not only this page.
        if (!string.IsNullOrWhiteSpace(source.QueryAttributes.GetValueOrDefault("showautosum")))
        {
            var clauses = SourceReadTableQuery.TopLevel(bound.Sql);
            // The source part runs from after FROM to WHERE, or to ORDER when there is no WHERE,
            // or to the end when there is no ORDER. A WHERE start of 0 means none, and First
            // throws if there is no top-level FROM.
            var fromAt = clauses.First(part => part.Clause == "FROM").Start + "FROM".Length;
            var whereAt = clauses.FirstOrDefault(part => part.Clause == "WHERE")
                .Clause == null ? 0 : clauses.First(part => part.Clause == "WHERE").Start;
            var orderAt = clauses.FirstOrDefault(part => part.Clause == "ORDER").Start;
            if (orderAt == 0) orderAt = bound.Sql.Length;
            var sourcePart = bound.Sql[fromAt..(whereAt == 0 ? orderAt : whereAt)];
            // Without a WHERE clause the filter starts from 1=1; for example, FROM t ORDER BY x
            // yields (1=1) AND followed by the search predicate.
            var where = "(" + (whereAt == 0 ? "1=1" : bound.Sql[(whereAt + "WHERE".Length)..orderAt])
                + ") AND " + searched.RawPredicate.Sql;
            var parameters = bound.Parameters
                .Concat(searched.RawPredicate.Parameters)
                .Select(parameter => (parameter.Name, parameter.Value))
                .ToArray();
            preview = preview with
            {
                TableSummary = await ReadTableSummaryAsync(
                    connection,
                    transaction,
                    info,
                    source,
                    link,
                    parentId,
                    sourcePart,
                    where,
                    parameters,
                    permissionContext,
                    license,
                    ct,
                    selectedIds,
                    nativeParentId: nativeParentId)
            };
        }
        // Capabilities come from a snapshot with an empty lookup map and no extra entries,
        // carrying the permission context as SummaryPermissions.
        var capabilities = ChildCapabilities(
            new LegacyChildSnapshot(
                    columns,
                    preview,
                    new Dictionary<string, IReadOnlyDictionary<string, string>>(),
                    [])
                with
                {
                    SummaryPermissions = permissionContext
                },
            permissionContext,
            info);
        // Writing is kept only for a matching draft read or a physical read with unique owner
        // keys, and only when the derived capabilities already allow it.
        return capabilities with
        {
            CanWrite = (privateRead || physicalRows && draftComplete) && capabilities.CanWrite
        };
    }
}
