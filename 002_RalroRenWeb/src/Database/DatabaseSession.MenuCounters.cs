/*
 * Reads and resets a per-user navigation counter row inside the caller's transaction. After access
 * is checked and the table's columns are confirmed, the matching row is locked with FOR UPDATE. A
 * positive count runs the script through SourceMenuCounter.Run, and the row is then zeroed with
 * check_time set to NOW(). Missing columns, no row or a non-positive count yield a zero result
 * without running the script.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Licensing;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<NavigationCounterResult> UpdateMenuCounterAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        NavigationItem item,
        NavigationCounterRequest request,
        LicenseStatus license,
        PascalRuntime runtime,
        string script,
        CancellationToken token)
    {
        string login = await RequireNavigationCounterAccessAsync(connection, transaction, info, item, request, license, token);
        string key = SourceMenuCounter.Key(item);
        var columns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_liczniki_mod", token);
        // A table lacking any required column is treated as having no counter instead of failing
        // the query.
        if (!SourceMenuCounter.RequiredColumns.All(columns.ContainsKey))
            return new NavigationCounterResult(key, 0, null);
        string table = Qualified(info.Database, "dk_liczniki_mod");
        // LIMIT 2 is enough to detect a duplicate owner row, and FOR UPDATE holds the lock until
        // the transaction ends.
        await using DbCommand select = CreateCommand(connection, transaction,
            $"SELECT id,licznik,UNIX_TIMESTAMP(check_time),check_time FROM {table} WHERE {CounterOwnerFilter} LIMIT 2 FOR UPDATE");
        BindCounterOwner(select, item, login);
        string id, timestamp, checkpoint;
        int count;
        await using (DbDataReader reader = await select.ExecuteReaderAsync(token))
        {
            if (!await reader.ReadAsync(token))
                return new NavigationCounterResult(key, 0, null);
            id = LoginText(reader.GetValue(0));
            // NumberStyles.None rejects signs and whitespace, so a negative or unparsable value
            // leaves count at 0 and returns at the check below.
            int.TryParse(LoginText(reader.GetValue(1)), NumberStyles.None, CultureInfo.InvariantCulture, out count);
            timestamp = LoginText(reader.GetValue(2));
            checkpoint = CounterCheckpoint(reader.GetValue(3));
            // A second row makes the owner ambiguous, so the call fails with 409 rather than
            // picking one.
            if (await reader.ReadAsync(token))
                throw new ApiException(409, "navigation_counter_duplicate", "Baza zawiera kilka liczników tej samej listy i użytkownika.");
        }
        if (count <= 0) return new NavigationCounterResult(key, 0, null);
        // The script runs before the reset, so it receives the previous timestamp and checkpoint.
        NavigationCounterResult result = SourceMenuCounter.Run(runtime, script, item, login, timestamp, checkpoint, token);
        await using DbCommand update = CreateCommand(connection, transaction,
            $"UPDATE {table} SET licznik=0,check_time=NOW() WHERE id=@id AND add_id_users=@user AND BINARY xmlid=BINARY @key AND BINARY tabela=BINARY @table AND IFNULL(typ,0)=0 AND IFNULL(idr,0)=0");
        BusinessDb.AddWithValue(update.Parameters, "@id", id);
        BindCounterOwner(update, item, login);
        // Any affected count other than one means the row no longer matches its id and owner, so
        // the script's result is dropped with a 409.
        return await update.ExecuteNonQueryAsync(token) == 1 ? result :
            throw new ApiException(409, "navigation_counter_changed", "Licznik zmienił się podczas odczytu.");
    }
}
