/*
 * Serves a page of rows from one table of the connected database and builds the context menu for
 * the currency settings list. GetRowAsync runs its permission checks, catalogue lookup, key
 * discovery and row query inside one read-only repeatable-read transaction, which it always rolls
 * back at the end. Each cell in a row is turned into display text or null.
 * ReadSettingsCurrencyMenuAsync checks identity, table access and navigation conditions in order,
 * then adjusts the menu actions to match the licence.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<RowPreview> GetRowAsync(string? requestedTable, int limit, int offset, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // The transaction only holds a consistent snapshot for the reads, so the finally block
        // rolls it back rather than committing it.
        var transaction = await BeginMetadataTransactionAsync(connection, cancellationToken);
        try
        {
            await RequireDataReadLoginAsync(connection, transaction, _connectionInfo.Database, cancellationToken);
            // A blank or missing table name falls back to the default table, and any other name is
            // trimmed first.
            var table = string.IsNullOrWhiteSpace(requestedTable) ? TableInfo.DefaultTableFirst : requestedTable.Trim();
            RequireTableReadAccess(table);
            await RequireTableAllowedAsync(table, cancellationToken, true);

            var tables = await ReadCatalogAsync(connection, transaction, _connectionInfo.Database, cancellationToken);
            // The name must match a catalogue entry exactly, including case, before it is used in
            // the query text.
            if (!tables.Any(item => string.Equals(item.Name, table, StringComparison.Ordinal)))
                throw new ApiException(StatusCodes.Status400BadRequest, "unknown_table", "Wybranej tabeli nie ma w dostępnej bazie.");

            var keyColumns = await ReadPrimaryKeyAsync(connection, transaction, _connectionInfo.Database, table, cancellationToken);
            // An id column is looked for case-insensitively, first in the primary key and then
            // among the utility columns.
            var detectedId = keyColumns.FirstOrDefault(column => column.Equals("id", StringComparison.OrdinalIgnoreCase));
            if (detectedId is null)
            {
                var utilityColumns = await ReadUtilityColumnsAsync(connection, transaction, _connectionInfo.Database, table, cancellationToken);
                if (utilityColumns.TryGetValue("id", out var physical))
                    detectedId = physical.Name;
            }

            var orderColumns = new List<string>();
            if (detectedId is not null)
                orderColumns.Add(QuoteIdentifier(detectedId) + " DESC");
            // Key columns other than id follow in ascending order, so a key (id, line) gives ORDER
            // BY id DESC, line.
            orderColumns.AddRange(keyColumns.Where(column => detectedId is null || !column.Equals(detectedId, StringComparison.OrdinalIgnoreCase)).Select(QuoteIdentifier));
            // If there is neither a key nor an id column, the query has no ORDER BY clause.
            var orderBy = orderColumns.Count == 0 ? "" : " ORDER BY " + string.Join(", ", orderColumns);
            var sql = $"SELECT * FROM {QuoteIdentifier(_connectionInfo.Database)}.{QuoteIdentifier(table)}{orderBy} LIMIT @limit OFFSET @offset";
            await using var command = CreateCommand(connection, transaction, sql);
            // One extra row is requested to detect further pages: with limit 50 the query asks for
            // 51 rows, and a 51st row sets hasMore and is not returned.
            command.Parameters.AddWithValue("@limit", limit + 1);
            command.Parameters.AddWithValue("@offset", offset);
            var lease = await MySqlReadLease.OpenAsync(command, cancellationToken, "MariaDB/MySQL");
            await using var _ = lease;
            var reader = lease.Reader;
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            var rows = new List<IReadOnlyList<object?>>(limit);
            var hasMore = false;
            while (await reader.ReadAsync(cancellationToken))
            {
                // The extra row is detected here and never added to the result.
                if (rows.Count == limit)
                {
                    hasMore = true;
                    break;
                }
                var values = new object?[reader.FieldCount];
                for (var index = 0; index < values.Length; index++)
                {
                    if (reader.IsDBNull(index))
                    {
                        values[index] = null;
                    }
                    else if (reader.GetFieldType(index) == typeof(byte[]))
                    {
                        // With a null buffer, GetBytes returns the field length, so only the size
                        // is shown and the binary content is never loaded.
                        var bytes = reader.GetBytes(index, 0, null, 0, 0);
                        values[index] = $"[dane binarne: {bytes.ToString(CultureInfo.InvariantCulture)} B]";
                    }
                    else if (reader.GetFieldType(index) == typeof(decimal))
                    {
                        // Decimal columns go through the shared decimal formatter instead of
                        // FormatCell.
                        values[index] = BusinessDb.DecimalText(reader, index);
                    }
                    else
                    {
                        values[index] = FormatCell(reader.GetValue(index));
                    }
                }
                rows.Add(values);
            }
            return new RowPreview(table, names, rows, limit, offset, hasMore);
        }
        finally
        {
            // The rollback runs on success and on every exception, including the unknown_table
            // rejection.
            await transaction.RollbackAsync(cancellationToken);
            await transaction.DisposeAsync();
        }
    }

    /// <summary>A read-only repeatable-read transaction, so the catalogue and the rows are read at one point in time.</summary>
    private static async Task<DbTransaction> BeginMetadataTransactionAsync(DbConnection connection, CancellationToken ct)
        => await BusinessDb.BeginTransactionAsync(connection, System.Data.IsolationLevel.RepeatableRead, true, ct);

    private async Task<SettingsCurrencyMenu> ReadSettingsCurrencyMenuAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, string? expected, NavigationItem definition, LicenseStatus license, CancellationToken token)
    {
        // The last argument is true only when no expected value was supplied.
        await WorkspaceIdentity(connection, transaction, info, expected, token, expected == null);
        await RequireAdministrationIdentityAsync(connection, transaction, info, token, false);
        await RequireTableAllowedAsync("dk_waluty", token, true);

        // The conditions of the item and of all its context actions are merged and de-duplicated,
        // so a single permission lookup covers them all.
        var conditions = definition.Conditions.Concat(definition.ContextMenu.SelectMany(action => action.Conditions)).Distinct().ToArray();
        var permissions = await GetNavigationPermissionContextAsync(connection, transaction, info, token, conditions, "dk_waluty", null);
        var rejection = NavigationConditions.Rejection(definition.Conditions, license, permissions);
        // Access is refused if any item condition fails or the licence cannot be used, and the
        // condition's own message takes precedence.
        if (rejection is not null || !license.CanUse)
            throw new ApiException(StatusCodes.Status403Forbidden, "settings_currency_restricted", rejection ?? "Licencja nie udostępnia tej listy.");

        var actions = NavigationContextMenus.Context(definition.ContextMenu, license, permissions)
            .Select(action => license.ReadOnly ? action with { Supported = false, UnsupportedReason = "Bieżąca licencja pozwala tylko na podgląd." } : action)
            .ToArray();
        return new SettingsCurrencyMenu(WorkspaceScope(info), definition.Caption, actions);
    }
}
