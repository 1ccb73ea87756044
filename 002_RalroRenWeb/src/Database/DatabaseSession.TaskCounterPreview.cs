/*
 * Computes a preview of a navigation counter from the "dk_liczniki_mod" table and the
 * GooglePlanner task table, within the caller's connection and transaction. It first checks access
 * and that both tables have the needed columns, then reads the counter row owned by the item and
 * login. Depending on that row, it returns a fixed value, the stored value, or a fresh count of
 * tasks, each paired with a flag that the caller receives.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<TaskCounterPreview> PreviewTaskCounterAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        NavigationItem item,
        NavigationCounterRequest request,
        LicenseStatus license,
        bool forUpdate,
        CancellationToken token)
    {
        var login = await RequireNavigationCounterAccessAsync(connection, transaction, info, item, request, license, token);
        var key = SourceMenuCounter.Key(item);
        // Both tables are primed before their columns are read, so the checks below see current
        // column sets.
        await PrimeSourceColumnsAsync(connection, transaction, info.Database, ["dk_liczniki_mod", GooglePlanner], token);
        var formColumns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_liczniki_mod", token);
        // A missing required column yields a null counter instead of a query that would fail.
        if (!SourceMenuCounter.RequiredColumns.All(formColumns.ContainsKey) || !formColumns.ContainsKey("add_where"))
        {
            return new(null, false);
        }

        var taskColumns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, GooglePlanner, token);
        if (!taskColumns.ContainsKey("add_id_users") ||
            !taskColumns.ContainsKey("add_time") ||
            !taskColumns.ContainsKey("row_status"))
        {
            return new(null, false);
        }

        var form = Qualified(info.Database, "dk_liczniki_mod");
        string? recordId = null;
        int fallback = 0;
        // LIMIT 2 is enough to tell a unique owner row from a duplicated one. When forUpdate is
        // set, the row is locked until the transaction ends.
        await using (var command = CreateCommand(
            connection, transaction,
            $"SELECT id,COALESCE(licznik,0),add_where FROM {form} WHERE {CounterOwnerFilter} LIMIT 2" +
            (forUpdate ? " FOR UPDATE" : "")))
        {
            BindCounterOwner(command, item, login);
            await using var reader = await command.ExecuteReaderAsync(token);
            if (await reader.ReadAsync(token))
            {
                recordId = LoginText(reader.GetValue(0));
                // If licznik does not parse, fallback stays 0.
                int.TryParse(
                    LoginText(reader.GetValue(1)), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out fallback);
                var anonymous = !string.IsNullOrWhiteSpace(LoginText(reader.GetValue(2)));
                // A second matching row makes the owner ambiguous, so the value is 0 and the flag
                // is false.
                if (await reader.ReadAsync(token))
                {
                    return new(new(key, 0), false);
                }

                // A non-blank add_where returns the stored licznik clamped at 0, for example -3
                // becomes 0, without counting tasks.
                if (anonymous)
                {
                    return new(new(key, Math.Max(0, fallback)), false);
                }
            }
        }

        // With no row, the flag is true only when the form table can take a user_id.
        if (recordId == null)
        {
            return formColumns.ContainsKey("user_id")
                ? new(new(key, 0), true, login)
                : new(null, false);
        }

        // Counts live tasks (row_status 0) added by other users after the row's check_time, or
        // after the fixed floor date when check_time is null.
        var task = Qualified(info.Database, GooglePlanner);
        await using var summary = CreateCommand(connection, transaction,
            $"SELECT COUNT(*) FROM {task} AS task " +
            $"WHERE COALESCE(task.add_id_users,0)<>@user AND COALESCE(task.row_status,0)=0 " +
            $"AND task.add_time>'2000-12-30' AND task.add_time>COALESCE((SELECT check_time FROM {form} WHERE id=@id),'1900-12-30')");
        BusinessDb.AddWithValue(summary.Parameters, "@user", login);
        BusinessDb.AddWithValue(summary.Parameters, "@id", recordId);
        var value = await summary.ExecuteScalarAsync(token);
        var count = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        // The flag is true when the fresh count differs from the stored licznik, for example 5
        // against 3.
        return new(new(key, count), count != fallback, login, recordId);
    }
}
