/*
 * Lists the search relations of a navigation item's table, or reads the option list of one
 * relation from the business database. A single read callback first checks the license, the
 * navigation permissions and access to modules, menus and tables. It then keeps only relations
 * whose field is an integer column of the table. With no field it returns those fields. With a
 * field it builds a SELECT over the relation's table, reads at most 50 unique options and reports
 * whether more exist.
 */
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Security.Cryptography;
using System.Timers;
using Microsoft.AspNetCore.StaticFiles;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Mail;
using RalroRen.Web.Tools;
using MySqlCommand = MySqlConnector.MySqlCommand;
using MySqlDataReader = MySqlConnector.MySqlDataReader;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal async Task<NavigationSearchRelationsResult> ListNavigationSearchRelationsAsync(
        NavigationCondition[] conditions,
        string table,
        NavigationItem item,
        IReadOnlyList<SourceRelationSearch> relations,
        string? field,
        string? selected,
        string? query,
        CancellationToken token = default)
    {
        return await ReadAsync(async (connection, transaction, info, token) =>
        {
            var license = await (_licenses ?? throw new ApiException(403, "license_required", "Brakuje licencji."))
                .StatusAsync(token);
            var permissions = await GetNavigationPermissionContextAsync(connection, transaction, info, token, conditions, table);
            _programs?.RequireBookmark(item.Bookmark, license);
            // Any one of these conditions rejects the call with 403. The menu entry is keyed by
            // module, menu and name together.
            if (!license.CanUse ||
                NavigationConditions.Rejection(item.Conditions, license, permissions) is not null ||
                permissions.ModuleAccess.HiddenModules.Contains(item.Module) ||
                permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(item.Module, item.Menu, item.Name)) ||
                permissions.ModuleAccess.BlockedTables.Contains(table))
            {
                throw new ApiException(403, "search_relation_list", "Lista jest niedostępna w bieżącym kontekście.");
            }
            RequireTableReadAccess(table);
            await RequireTableAllowedAsync(table, token, verified: true);
            var physical = await ReadUtilityColumnsAsync(connection, transaction, info.Database, table, token);
            // A relation is offered only when it is available for this item and its field is an
            // integer column that really exists in the table. Any other relation is dropped
            // without an error.
            var sources = relations
                .Where(relation => SourceRelationSearch.Available(relation, item, license, permissions) &&
                    physical.TryGetValue(relation.Field.Name, out var column) && IntegerType(column.Type))
                .ToArray();
            // With no field, the call only lists the usable relation fields, so the options are
            // null and the "more" flag is false.
            if (field is null)
            {
                var fields = sources.Select(static relation => relation.Field).ToArray();
                return new NavigationSearchRelationsResult(fields, null, false);
            }
            var relation = sources.SingleOrDefault(relation => relation.Field.Name == field) ??
                throw new ApiException(403, "search_relation_field", "To pole nie udostępnia słownika wyszukiwania.");
            RequireTableReadAccess(relation.Table);
            await RequireTableAllowedAsync(relation.Table, token, verified: true);
            // When the relation points back at the same table, the schema already read is reused.
            var schema = relation.Table == table
                ? physical
                : await ReadUtilityColumnsAsync(connection, transaction, info.Database, relation.Table, token);
            // The first relation column is the key and the remaining columns form the label. Every
            // one of these columns and every ordering column must exist, and the key must be an
            // integer type, or the call fails with 422.
            var id = relation.Columns[0];
            if (relation.Columns.Concat(relation.Order.Select(static term => term.Column))
                    .Any(name => !schema.ContainsKey(name)) ||
                !IntegerType(schema[id].Type))
            {
                throw new ApiException(422, "search_relation_schema", $"Pole „{relation.Field.Caption}” wymaga słownika {relation.Table} z całkowitym kluczem i kolumnami z XML.");
            }
            var predicate = NavigationPredicate.Compile(relation.Where, relation.Table, schema.Keys.ToArray());
            var quotedId = QuoteIdentifier(id);
            var columns = relation.Columns.Skip(1).Select(QuoteIdentifier).ToArray();
            // CONCAT_WS joins the label columns with spaces and skips NULLs, so columns Name and
            // City give "Acme Krakow".
            var label = $"TRIM(CONCAT_WS(' ',{string.Join(
                ',',
                columns.Select(static column => $"CAST({column} AS CHAR)"))}))";
            // An empty predicate becomes 1=1 so the extra AND clauses can always be appended.
            var filter = predicate.Sql.Length == 0 ? "1=1" : $"({predicate.Sql})";
            if (selected is not null)
            {
                // A selected id takes precedence over the text query and looks up that single row.
                filter += $" AND {quotedId}=@g5_relation_id";
            }
            else if (query.Length > 0)
            {
                // Text matches either a substring of the label or the key's exact text.
                filter += $" AND ({label} LIKE @g5_relation_text OR CAST({quotedId} AS CHAR)=@g5_relation_exact)";
            }
            var order = relation.Order.Select(term => QuoteIdentifier(term.Column) + (term.Descending ? " DESC" : " ASC")).ToList();
            // The key is appended when it is not already ordered, so rows with equal sort values
            // keep a fixed order under LIMIT.
            if (!relation.Order.Any(term => term.Column.Equals(id, StringComparison.OrdinalIgnoreCase)))
            {
                order.Add(quotedId);
            }
            // LIMIT 51 fetches one row beyond the 50 returned to detect more. Selected uses 2, so
            // a repeated id still reaches the duplicate check.
            await using var lookup = CreateCommand(
                connection,
                transaction,
                $"SELECT {quotedId},{label} FROM {Qualified(info.Database, relation.Table)} AS {QuoteIdentifier(relation.Table)} WHERE {filter} ORDER BY {string.Join(',', order)} LIMIT {(selected is null ? 51 : 2)}");
            foreach (var parameter in predicate.Parameters)
            {
                BusinessDb.AddWithValue(lookup.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
            }
            if (selected is not null)
            {
                BusinessDb.AddWithValue(lookup.Parameters, "@g5_relation_id", selected);
            }
            else if (query.Length > 0)
            {
                // Backslash is escaped first, then % and _, so user text matches literally; "50%"
                // becomes "%50\%%".
                BusinessDb.AddWithValue(lookup.Parameters, "@g5_relation_text", "%" + query.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
                BusinessDb.AddWithValue(lookup.Parameters, "@g5_relation_exact", query);
            }
            await using var rows = await MySqlReadLease.OpenAsync(lookup, token);
            var reader = rows.Reader;
            var entries = new List<NavigationFieldOption>();
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            while (await reader.ReadAsync(token))
            {
                // Rows whose key is NULL are skipped and are not counted.
                if (reader.IsDBNull(0))
                {
                    continue;
                }
                var identifier = SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding");
                var entryLabel = SqlTextValue.Value(reader.GetValue(1), "wartość tekstowa SQL", "database_text_encoding");
                // A repeated id or a label longer than ShowTableHeightLimit aborts the whole
                // lookup with 422.
                if (!identifiers.Add(identifier) || entryLabel.Length > ShowTableHeightLimit)
                {
                    throw new ApiException(422, "search_relation_shape", $"Słownik pola „{relation.Field.Caption}” zwrócił powtórzone ID albo za długi podpis.");
                }
                // An empty label falls back to the id as the shown text.
                entries.Add(new NavigationFieldOption(identifier, entryLabel.Length == 0 ? identifier : entryLabel));
            }
            // Returns the first 50 entries, and the flag is true only when a 51st row came back.
            return new NavigationSearchRelationsResult(Array.Empty<NavigationSearchRelation>(), entries.Take(50).ToArray(), entries.Count > 50);
        }, token);
    }
}
