/*
 * Writes a previously reviewed plugin text change into one field of the list's table. The review
 * is run again and must match the fingerprint the client approved. The affected rows are then
 * locked with SELECT ... FOR UPDATE and checked against their reviewed "before" text. Only after
 * that is each row updated. Any mismatch raises the same "changed" error.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns how many rows were written, which equals the number of reviewed changes.
    /// </summary>
    public async Task<int> ApplyPluginTextAsync(DbConnection c, DbTransaction? transaction, ConnectionInfo info,
        DesktopListDefinition list, LicenseStatus license, PascalRuntime runtime, string scriptRoot,
        PreparedPascalPlugin plugin, WarehousePluginRequest request, CancellationToken token)
    {
        var currentTransaction = transaction;
        // A read-only license, or a list without the "edit" action, is refused before any query
        // runs.
        if (license.ReadOnly || !list.Actions.Contains("edit", StringComparer.Ordinal))
            throw new ApiException(403, "plugin_text_forbidden", "Bieżąca lista nie udostępnia zapisu.");
        var review = await ReviewPluginTextAsync(c, currentTransaction, info, list, license, runtime, scriptRoot, plugin, request, token);
        // A different fingerprint means the data or request changed since the client's review, and
        // an empty change set also aborts.
        if (review.Fingerprint != request.Review || review.Changes.Count == 0)
            throw PluginTextChanged();
        var table = list.Table;
        await FormService.RequireTransactionalTable(c, currentTransaction, info.Database, table, token);
        var ids = review.Changes.Select(change => change.Id).ToArray();
        if (!await CheckPascalPermissionsAsync(c, currentTransaction, info, 2, table, ids, token))
            throw new ApiException(403, "plugin_text_forbidden", "Brak prawa edycji tych rekordów.");
        var qualified = Qualified(info.Database, table);
        var field = QuoteIdentifier(request.Field);
        // Each id gets its own parameter, so three changes give "IN (@id0,@id1,@id2)".
        var parameters = ids.Select((_, index) => $"@id{index}").ToArray();
        // ToDictionary throws on a duplicate id, so the ids checked below are distinct.
        var changes = review.Changes.ToDictionary(change => change.Id, StringComparer.Ordinal);
        await using (var read = Command(c, currentTransaction,
                         $"SELECT id,{field} FROM {qualified} WHERE id IN ({string.Join(',', parameters)}) ORDER BY id FOR UPDATE"))
        {
            for (var index = 0; index < ids.Length; index++)
                BusinessDb.AddWithValue(read.Parameters, parameters[index], ids[index]);
            await using var rows = await read.ExecuteReaderAsync(token);
            var seen = 0;
            while (await rows.ReadAsync(token))
            {
                // An unexpected id, a NULL field, or text differing from Before aborts the apply.
                if (!changes.TryGetValue(Id(rows), out var change) || rows.IsDBNull(1) || SqlTextValue.Read(rows, 1) != change.Before)
                    throw PluginTextChanged();
                seen++;
            }
            // Fewer rows than ids means some reviewed record no longer exists.
            if (seen != ids.Length)
                throw PluginTextChanged();
        }
        await using (var update = Command(c, currentTransaction, $"UPDATE {qualified} SET {field}=@value WHERE id=@id"))
        {
            // Both parameters are created once and reused for every change.
            var id = BusinessDb.Add(update.Parameters, "@id", DbType.Int64);
            var value = BusinessDb.Add(update.Parameters, "@value", DbType.String);
            foreach (var change in review.Changes)
            {
                id.Value = long.Parse(change.Id, CultureInfo.InvariantCulture);
                value.Value = change.After;
                // Each update must affect exactly one row, or the apply fails.
                if (await update.ExecuteNonQueryAsync(token) != 1)
                    throw PluginTextChanged();
            }
        }
        return review.Changes.Count;
    }
}
