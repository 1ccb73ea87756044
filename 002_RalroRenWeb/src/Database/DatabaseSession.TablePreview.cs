/*
 * Serves paged row previews of one table, either through the session's own connection or, in
 * external read mode, through a RelationalReadSource. Both public methods go through
 * ReadTableAsync, which picks the path. On the native path each lambda checks the data-read login,
 * the table-read limit, the catalog and the allow list, then builds a SELECT with LIMIT and
 * OFFSET. Each query asks for one row more than the limit, so that extra row can mark the page as
 * truncated. Each cell comes back as null, a binary-length placeholder, decimal text or FormatCell
 * output.
 */
using MySqlConnector;

using System.Data;
using System.Data.Common;

using RalroRen.Web.Columns;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Reads one table through the external reader when the session reads another engine, and
    /// through the session connection otherwise. The read-only role's table limit applies to both.
    /// </summary>
    private Task<T> ReadTableAsync<T>(string table,
        Func<RelationalReadSource, CancellationToken, Task<T>> external,
        Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<T>> native)
    {
        // In native mode the table limit is not checked here, because each native lambda calls
        // RequireTableReadAccess itself, right after the data-read login check.
        if (!ExternalReadMode) return QueryAsync(native, CancellationToken.None);
        // The external path runs no lambda that could check the limit, so the limit is enforced
        // here before the read starts.
        RequireTableReadAccess(table);
        return ReadExternalAsync(external, CancellationToken.None);
    }

    /// <summary>
    /// Orders by the requested column, or else by an id column descending, and then by the
    /// remaining primary-key columns, so that offset paging walks a fixed order.
    /// </summary>
    public async Task<RowPreview> PreviewAsync(string table, int limit, int offset, string? sortColumn, bool descending)
        => await ReadTableAsync(
            table,
            (source, token) => source.PreviewAsync(table, limit, offset, sortColumn, descending, token),
            async (connection, transaction, info, token) =>
        {
            await RequireDataReadLoginAsync(connection, transaction, info.Database, token);
            RequireTableReadAccess(table);
            IReadOnlyList<TableInfo> tables = await ReadCatalogAsync(connection, transaction, info.Database, token);
            await RequireTableAllowedAsync(table, token, true);
            // The table name must match a catalog entry exactly (ordinal). A missing table is
            // reported as 404, but only after RequireTableAllowedAsync has accepted it.
            if (!tables.Any(t => t.Name == table))
            {
                throw new ApiException(404, "columns_table_missing", "Tej tabeli nie ma w bieżącej bazie.");
            }

            Dictionary<string, UtilityColumn> schema = await ReadUtilityColumnsAsync(
                connection, transaction, info.Database, table, token);
            // A sort column that is not in the schema is rejected with 400, before any caller text
            // can reach the SQL.
            if (sortColumn is not null && !schema.ContainsKey(sortColumn))
            {
                throw new ApiException(400, "columns_sort_invalid", "Tej kolumny nie ma w bieżącej tabeli.");
            }
            // With no requested sort, a column found under "id" becomes the default sort:
            // sortColumn takes its schema name and descending is forced to true. Without such a
            // column, only the primary keys order the rows.
            if (sortColumn is null && schema.TryGetValue("id", out UtilityColumn? idColumn))
            {
                sortColumn = idColumn.Name;
                descending = true;
            }
            IReadOnlyList<string> primaryKeys = await ReadPrimaryKeyAsync(
                connection, transaction, info.Database, table, token);

            var order = new List<string>();
            if (sortColumn is not null)
            {
                // The identifier is taken from the schema entry, not from the caller's string, and
                // is quoted before it goes into the ORDER BY clause.
                order.Add(QuoteIdentifier(schema[sortColumn].Name) + (descending ? " DESC" : " ASC"));
            }
            // A key equal to the sort column, compared without case, is skipped so that it is not
            // listed twice. For example, a sort on name DESC with key id gives name DESC, then id.
            order.AddRange(primaryKeys
                .Where(p => !p.Equals(sortColumn, StringComparison.OrdinalIgnoreCase))
                .Select(QuoteIdentifier));
            await using DbCommand command = CreateCommand(connection, transaction,
                $"SELECT * FROM {Qualified(info.Database, table)}"
                + (order.Count == 0 ? "" : $" ORDER BY {string.Join(',', order)}")
                + " LIMIT @limit OFFSET @offset");
            BusinessDb.AddWithValue(command.Parameters, "@limit", limit + 1); // +1: czy jest więcej
            BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
            await using DbDataReader reader = await command.ExecuteReaderAsync(token);
            string[] resultColumns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            List<IReadOnlyList<object?>> rows = [];
            var truncated = false;
            while (await reader.ReadAsync(token))
            {
                // For example, with limit 20 and offset 40 the query returns up to 21 rows
                // starting at row 41. When the 21st row arrives, truncated is set and that row is
                // dropped.
                if (rows.Count == limit)
                {
                    truncated = true;
                    break;
                }
                var row = new object?[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null
                        : reader.GetFieldType(i) == typeof(byte[])
                            ? $"[dane binarne: {reader.GetBytes(i, 0, null, 0, 0)} B]"  // długość = pojemność, bez ściągania danych
                            : reader.GetFieldType(i) == typeof(decimal) ? BusinessDb.DecimalText(reader, i) // współczynnik_g 4,723 — bez binarnego zaokrąglenia
                            : FormatCell(reader.GetValue(i));
                }
                rows.Add(row);
            }
            return new RowPreview(table, resultColumns, rows, limit, offset, truncated);
        });

    /// <summary>
    /// The same preview but with no caller sort: rows are ordered only by primary-key columns, and
    /// the external path gets a null sort. A table missing from the catalog raises
    /// InvalidOperationException instead of ApiException, and that check runs before
    /// RequireTableAllowedAsync.
    /// </summary>
    public async Task<RowPreview> PreviewUtilityAsync(string table, int limit, int offset)
        => await ReadTableAsync(
            table,
            (source, token) => source.PreviewAsync(table, limit, offset, null, false, token),
            async (connection, transaction, info, token) =>
        {
            await RequireDataReadLoginAsync(connection, transaction, info.Database, token);
            RequireTableReadAccess(table);
            IReadOnlyList<TableInfo> tables = await ReadCatalogAsync(connection, transaction, info.Database, token);
            if (!tables.Any(item => string.Equals(item.Name, table, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("Nie ma takiej tabeli w bieżącej bazie.");
            }
            await RequireTableAllowedAsync(table, token, true);

            IReadOnlyList<string> primaryKeys = await ReadPrimaryKeyAsync(connection, transaction, info.Database, table, token);
            // For a table without a primary key, no ORDER BY is emitted, so this query does not
            // fix the row order between pages.
            await using DbCommand command = CreateCommand(connection, transaction,
                $"SELECT * FROM {Qualified(info.Database, table)}"
                + (primaryKeys.Count == 0 ? "" : $" ORDER BY {string.Join(',', primaryKeys.Select(QuoteIdentifier))}")
                + " LIMIT @limit OFFSET @offset");
            BusinessDb.AddWithValue(command.Parameters, "@limit", limit + 1);
            BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
            // No separate read lease is taken here; the reader below runs in the read transaction.
            MySqlReadLease? lease = null;
            try
            {
                await using DbDataReader reader = await command.ExecuteReaderAsync(token);
                string[] columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                List<IReadOnlyList<object?>> rows = [];
                var truncated = false;
                while (await reader.ReadAsync(token))
                {
                    if (rows.Count == limit)
                    {
                        truncated = true;
                        break;
                    }
                    var row = new object?[reader.FieldCount];
                    for (var i = 0; i < row.Length; i++)
                    {
                        // Cells are converted the same way as in PreviewAsync: null, a placeholder
                        // carrying the binary length, decimal text or FormatCell output.
                        row[i] = reader.IsDBNull(i) ? null
                            : reader.GetFieldType(i) == typeof(byte[])
                                ? $"[dane binarne: {reader.GetBytes(i, 0, null, 0, 0)} B]"
                                : reader.GetFieldType(i) == typeof(decimal) ? BusinessDb.DecimalText(reader, i)
                                : FormatCell(reader.GetValue(i));
                    }
                    rows.Add(row);
                }
                return new RowPreview(table, columns, rows, limit, offset, truncated);
            }
            finally
            {
                if (lease is not null)
                {
                    await lease.DisposeAsync();
                }
            }
        });
}
