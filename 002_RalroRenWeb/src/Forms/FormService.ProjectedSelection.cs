/*
 * Builds one page of a form selection list on the server. The selection's compiled read query is
 * wrapped as a subquery. On the joined path, one query fetches the key columns together with the
 * display values. On the plain path, a first query pages distinct source ids and a second reads
 * the display rows for those ids. Display values are then formatted per column, with lookup labels
 * fetched in one call per column over the page's values. The page is returned with captions, rows
 * in page order and a has-more flag.
 */
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Owns server-rendered rows, fields and pagination for a selection.
    /// Reads a page of source ids or joined keys first, then the display rows for them.
    /// </summary>
    private async Task<FormSelectionPage> ReadProjectedSelection(
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        SelectionDefinition target, PascalExecutionContext context, FormSessionScope scope,
        FormSelectionRequest request, CancellationToken ct,
        bool branchPreview = false, bool joinedRows = false, bool ownerRows = false, bool boundContext = false)
    {
        var compiled = await SelectionProjection(c, tx, info, target, ct, branchPreview, joinedRows, ownerRows,
            boundContext);
        var joinedKeys = compiled.JoinedKeys.Count > 0;
        // A tab that asks for joined rows must have joined key columns unless it is a branch
        // preview, so the method stops here before running any query.
        if (joinedRows && !branchPreview && !joinedKeys)
        {
            throw SelectionUnsupported("Zakładka nie ma klucza wiersza magazynowego.");
        }
        // Binding fills the read query with the record id and the execution context. Its
        // parameters must be added to every command below, because each one embeds bound.Sql as
        // the subquery in from.
        var bound = compiled.Read.Bind(scope.RecordId, context);
        var search = request.Search.Trim();
        var predicate = SelectionSearchPredicate(compiled, search);
        var where = predicate.Length == 0 ? "" : " WHERE " + predicate;
        var from = "(" + bound.Sql + ") AS g5_selection_source";
        var ownedRows = new List<string>();
        var fetched = 0;
        var fromSourceInstanceRows = new Dictionary<string, object[]>();
        // Position of the identity column among the read columns. It is used to read the id from
        // each reader row and from each stored display row.
        var idIndex = compiled.ReadColumns
            .ToList()
            .IndexOf(SelectionIdentity);
        // Joined path: one query returns the read columns followed by the key columns, so each row
        // is both a page entry and its display row. Ordering by identity descending and then by
        // every key gives a fixed order for offset paging.
        if (joinedKeys)
        {
            var keys = compiled.JoinedKeys.Select(DatabaseSession.Identifier).ToArray();
            var columns = string.Join(',', compiled.ReadColumns.Select(DatabaseSession.Identifier).
                Concat(keys));
            var joinedOrder = DatabaseSession.Identifier(SelectionIdentity) + " DESC," + string.Join(',', keys);
            await using var key = BusinessDb.Command(
                "SELECT " + columns + " FROM " + from + where + " ORDER BY " + joinedOrder + " LIMIT 51 OFFSET @g5_selection_offset", c, tx);
            AddPageParameters(key);
            await using var reader = await key.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var keyValues = FormService.ReadJoinedKey(reader, idIndex, compiled.ReadColumns.Count,
                    keys.Length);
                // The row id is derived from the key values together with the request token, the
                // selection fingerprint and the tab.
                var id = JoinedSelectionKey.Sign(keyValues, request.Token, target.Fingerprint, target.Tab);
                // Two rows that yield the same id mean the key does not pick out a single row, so
                // the whole read fails instead of silently dropping one.
                if (!fromSourceInstanceRows.TryAdd(id, ReadDisplayRow(reader, compiled.ReadColumns))) throw JoinedSelectionKey.Changed();
                ownedRows.Add(id);
            }
        }
        else
        {
            // Plain path: page through distinct source ids only; the display rows are read
            // afterwards.
            var orderIdentifier = DatabaseSession.Identifier(SelectionIdentity);
            await using var key =
                BusinessDb.Command(
                    "SELECT DISTINCT " + orderIdentifier + " FROM " + from + where + " ORDER BY " + orderIdentifier +
                    " DESC LIMIT 51 OFFSET @g5_selection_offset", c, tx);
            AddPageParameters(key);
            await using var reader = await key.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // fetched counts every row read, including null or unparsable ids, so a 51st row
                // ends the loop and marks that more rows exist.
                if (++fetched > 50)
                {
                    break;
                }
                if (reader.IsDBNull(0))
                {
                    continue;
                }
                var raw = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "";
                // Only ids that parse to a positive long are kept, in invariant form, so the list
                // can hold fewer than 50 even when a next page exists.
                if (long.TryParse(raw, out var sourceId) && sourceId > 0)
                {
                    ownedRows.Add(sourceId.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        // Example: on the joined path 51 rows leave ownedRows at 51, so hasMore is true and the
        // 51st id and its display row are dropped. On the plain path ownedRows stops at 50, and
        // fetched reaching 51 carries the flag.
        var hasMore = ownedRows.Count > 50 || fetched > 50;
        if (ownedRows.Count > 50)
        {
            if (joinedKeys)
            {
                fromSourceInstanceRows.Remove(ownedRows[50]);
            }
            ownedRows.RemoveAt(50);
        }
        var results = new Dictionary<string, FormSelectionRow>();
        if (ownedRows.Count > 0)
        {
            if (!joinedKeys)
            {
                // One numbered parameter per page id, e.g. @g5_selection_id0,@g5_selection_id1 for
                // two ids.
                var placeholders = string.Join(',', ownedRows.Select((_, index) => "@g5_selection_id" + index));
                await using var command =
                    BusinessDb.Command(
                        "SELECT " + string.Join(',', compiled.ReadColumns.Select(DatabaseSession.Identifier)) +
                        " FROM " + from + " WHERE " + DatabaseSession.Identifier(SelectionIdentity) +
                        " IN (" + placeholders + ")" + (predicate.Length == 0 ? "" : " AND " + predicate) +
                        " LIMIT 5001", c, tx);
                // The IN query embeds the same subquery and search predicate, so it needs the
                // bound and search parameters but not the offset.
                AddSearchParameters(command);
                for (var index = 0; index < ownedRows.Count; index++)
                {
                    BusinessDb.AddWithValue(command.Parameters, "@g5_selection_id" + index, ownedRows[index]);
                }
                await using var reader = await command.ExecuteReaderAsync(ct);
                var limited = 0;
                while (await reader.ReadAsync(ct))
                {
                    // A source that joins to many rows per id can return far more than 50 rows;
                    // past 5000 the request is refused with 422 instead of being read further.
                    if (++limited > 5000)
                        throw new ApiException(422, "form_selection_projection_limit",
                            "Połączenie listy zwraca zbyt wiele wierszy. Zawęź źródłowe warunki.");
                    var rawId = SqlTextValue.Value(reader.GetValue(idIndex), "wartość tekstowa SQL",
                        "database_text_encoding");
                    // Only the first row for each id is kept, and reading stops once every page id
                    // has a display row.
                    if (!fromSourceInstanceRows.ContainsKey(rawId))
                    {
                        fromSourceInstanceRows[rawId] = ReadDisplayRow(reader, compiled.ReadColumns);
                        if (fromSourceInstanceRows.Count == ownedRows.Count) break;
                    }
                }
            }
            // A preview with no rows; it only carries the table, read columns and aliases for the
            // list formatter to refer to.
            var displayData = new RowPreview(target.Table, compiled.ReadColumns, Array.Empty<IReadOnlyList<object?>>(), 0, 0)
            {
                ColumnAliases = compiled.Aliases
            };
            // Pairs each displayed column with its index in the read columns, which is how cell
            // values are picked out of stored rows.
            var displayColumns = compiled.Columns
                .Select(column =>
                    (column, index: compiled.ReadColumns.ToList().IndexOf(column.SourceName))).ToArray();
            var fields = new Dictionary<SelectionDisplayColumn, NavigationField>();
            foreach (var column in displayColumns)
            {
                // The identity column has no <field> and so no editor or lookup.
                var format = column.column.Source is null ? "text" : SourceFieldPicker.Editor(column.column.Source);
                var template = column.column.Show;
                var steps = column.column.Source is null ? [] : SourceChildLookupPlans.ReadField(target.ListModule, target.Table,
                    column.column.SourceName,
                    column.column.Source.Attribute("type")?.Value ?? "text", format, column.column.Source, compiled.License, compiled.Permissions);
                // Branch previews keep only the lookup steps that carry a constant.
                if (branchPreview) steps = steps.Where(step => step.Constant is not null).ToArray();
                // Labels are fetched once per column for all of the page's values in that column,
                // not once per row; a column with no steps gets no options.
                IReadOnlyDictionary<string, string> options = steps.Count == 0 ? new Dictionary<string, string>() :
                    await _database.PickerLabelsAsync(c, tx, info, column.column.SourceName, steps,
                        fromSourceInstanceRows.Values.Select(row =>
                            Convert.ToString(row[column.index], CultureInfo.InvariantCulture) ?? "").ToArray(),
                        context, ct);
                fields[column.column] = new NavigationField(column.column.SourceName, column.column.Caption, "text",
                    true, false, column.column.Name)
                {
                    ShowTemplate = template,
                    DisplayFormat = format,
                    Options = options.Select(label => new NavigationFieldOption(label.Key, label.Value)).ToArray()
                };
            }
            foreach (var item in fromSourceInstanceRows)
            {
                // A null cell shows as 0 for int-keyed columns and as empty otherwise. Other
                // values go through the list formatter with the column's field, its options and
                // the whole row.
                var cells = displayColumns.Select(column =>
                        item.Value[column.index] is null
                            ? (column.column.Kind == SelectionKeyKind.Int ? "0" : "")
                            : SourceListDisplay.Text(fields[column.column], item.Value[column.index], displayData,
                                item.Value)).ToArray();
                // On the joined path the row key is the derived id, so the raw identity text is
                // kept separately as DisplayId.
                results[item.Key] = new FormSelectionRow(item.Key, cells)
                {
                    DisplayId = joinedKeys ? SqlTextValue.Value(item.Value[idIndex], "wartość tekstowa SQL",
                        "database_text_encoding") : null
                };
            }
        }
        // When fieldid_visible is "false", the first compiled column is left out of the captions
        // and column fields.
        var hideIdentity = target.Query.Attribute("fieldid_visible")?.Value == "false";
        // Rows follow the order of ownedRows. Page ids without a display row, for example ones the
        // IN query did not return, are dropped.
        return new FormSelectionPage(
            compiled.Columns.Skip(hideIdentity ? 1 : 0).Select(column => column.Caption).ToArray(),
                ownedRows.Where(results.ContainsKey).Select(id => results[id]).ToArray(), request.Offset,
                hasMore)
            {
                SearchEnabled = compiled.SearchColumns.Count > 0,
                JoinedRows = joinedKeys,
                ColumnFields = compiled.Columns.Skip(hideIdentity ? 1 : 0).Select(column =>
                    FormSelectionColumn.FromSource(column.SourceName, column.Source,
                        compiled.SearchColumns.Contains(column.SourceName))).ToArray()
            }.WithSourceSize(target.Query);

        // Paging commands need the offset on top of the search parameters.
        void AddPageParameters(DbCommand command)
        {
            AddSearchParameters(command);
            BusinessDb.AddWithValue(command.Parameters, "@g5_selection_offset", request.Offset);
        }

        // Adds every parameter that the embedded subquery and the search predicate refer to. It is
        // shared by the page queries and the IN query.
        void AddSearchParameters(DbCommand command)
        {
            foreach (var parameter in bound.Parameters)
            {
                BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value);
            }
            BindSelectionSearch(command, compiled, search);
        }
    }
}
