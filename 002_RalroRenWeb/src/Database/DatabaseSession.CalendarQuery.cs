/*
 * Builds a workspace calendar from the task table in one database session: a per-day count of
 * tasks for the visible grid, plus one page of tasks that overlap the listed range. Task start and
 * end dates come from a shared subquery that merges current date columns with legacy Unix-second
 * columns and applies the live-task, owner, search and status filters. Day counts are computed as
 * +1/-1 changes per date and then summed day by day. Status names are read from an optional lookup
 * table, and every command gets the same parameters from one local binder.
 */
using System.Data.Common;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// The workspace calendar: a running count of active tasks for every grid day and one page of
    /// up to 200 tasks of the listed range. Role 0 sees every task unless only its own are asked
    /// for.
    /// </summary>
    private async Task<CalendarMonth> WorkspaceCalendarQueryAsync(DbConnection connection, DbTransaction? transaction,
        ConnectionInfo info, string scope, bool mine, int offset, string? search, int? status, DateTime rangeStart,
        DateTime rangeEnd, DateTime gridStart, DateTime gridEnd, CancellationToken token)
    {
        var (identity, personId) = await WorkspaceIdentity(connection, transaction, info, scope, token);
        // The returned column map decides whether the optional progress column is selected, and it
        // is passed to the owner and live-task filter helpers.
        var columns = await WorkspaceSchema(connection, transaction, info, GooglePlanner,
            ["id", "tytul", "status", "data_od", "data_do", "termin_start", "termin_koniec", "id_opiekun", "wykonawcy"], token);
        var statuses = new List<CalendarStatus>();
        // If the status table is missing or restricted, the error is swallowed and tasks come back
        // without status names.
        try
        {
            await WorkspaceSchema(connection, transaction, info, "dk_statusy_zad", ["sid", "nazwa"], token);
            await using var statusCommand = Command(connection, transaction,
                $"SELECT sid,MAX(nazwa) FROM {Qualified(info.Database, "dk_statusy_zad")} GROUP BY sid ORDER BY sid LIMIT 1000");
            await using var reader = await statusCommand.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
                statuses.Add(new CalendarStatus(Convert.ToInt32(reader.GetValue(0)), LoginText(reader.GetValue(1))));
        }
        catch (ApiException ex) when (ex.Code is "workspace_schema" or "program_table_restricted")
        {
        }

        var starts = CoalesceColumns("data_od", "termin_start");
        // A task with no end date ends on its start, so it counts as a one-day task.
        var ends = $"COALESCE({CoalesceColumns("data_do", "termin_koniec")},{starts})";
        // With mine false and personId 0, no owner filter is applied and every task is visible.
        var owner = !mine && personId == 0 ? "" : CalendarTaskOwner(columns, personId == 0);
        var active = CalendarTaskLive(columns);
        var text = (string.IsNullOrWhiteSpace(search) ? "" : " AND LOCATE(@search,tytul)>0") +
            (status.HasValue ? " AND status=@status" : "");
        var progress = columns.ContainsKey("postep") ? "postep" : "NULL";
        // GREATEST keeps an end that falls before its start from being reported earlier than the
        // start.
        var task = $"SELECT id,tytul,status,{progress} AS progress,{starts} AS starts,GREATEST({ends},{starts}) AS ends FROM {Qualified(info.Database, GooglePlanner)} WHERE 1=1{active}{owner}{text}";
        // Each task overlapping the grid adds +1 on its first visible day and -1 on the day after
        // its last visible day, with the end capped at the grid's last day. For example, with a
        // grid from the 1st to the 8th, a task running from the 3rd to the 5th gives +1 on the 3rd
        // and -1 on the 6th.
        await using var delta = Command(connection, transaction,
            $"SELECT DATE(GREATEST(starts,@gridStart)) d,COUNT(*) n FROM ({task}) p WHERE starts<@gridEnd AND ends>=@gridStart GROUP BY d " +
            $"UNION ALL SELECT DATE_ADD(DATE(LEAST(ends,DATE_SUB(@gridEnd,INTERVAL 1 DAY))),INTERVAL 1 DAY) d,-COUNT(*) n FROM ({task}) p WHERE starts<@gridEnd AND ends>=@gridStart GROUP BY d");
        Bind(delta);
        BusinessDb.AddWithValue(delta.Parameters, "@gridStart", gridStart);
        BusinessDb.AddWithValue(delta.Parameters, "@gridEnd", gridEnd);
        var changes = new Dictionary<DateTime, long>();
        // The two UNION halves can return the same date, so their values are added together rather
        // than overwritten.
        await using (var reader = await delta.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token)) changes[reader.GetDateTime(0)] = changes.GetValueOrDefault(reader.GetDateTime(0)) + Convert.ToInt64(reader.GetValue(1));
        var days = new List<CalendarDay>();
        long busy = 0;
        // A running sum of the changes gives the number of tasks active on each grid day; in the
        // example above, the 3rd through the 5th read 1.
        for (var day = gridStart; day < gridEnd; day = day.AddDays(1))
        {
            busy += changes.GetValueOrDefault(day);
            days.Add(new CalendarDay(day.ToString("yyyy-MM-dd"), busy));
        }
        // The total counts every matching task in the listed range, not just the current page.
        await using var count = Command(connection, transaction, $"SELECT COUNT(*) FROM ({task}) p WHERE starts<@end AND ends>=@start");
        Bind(count);
        var total = Convert.ToInt64(await count.ExecuteScalarAsync(token));
        await using var command = Command(connection, transaction,
            $"SELECT id,tytul,starts,ends,status,progress FROM ({task}) p WHERE starts<@end AND ends>=@start ORDER BY starts,id LIMIT 201 OFFSET @offset");
        Bind(command);
        BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
        var tasks = new List<CalendarTask>();
        await using (var reader = await command.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token))
            {
                // Status names are looked up from the loaded list, and progress is clamped to the
                // range 0–100, or null when it is absent.
                var taskStatus = Convert.ToInt32(reader.GetValue(4));
                tasks.Add(new CalendarTask(reader.GetInt64(0), LoginText(reader.GetValue(1)), reader.GetDateTime(2).ToString("yyyy-MM-dd'T'HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture), reader.GetDateTime(3).ToString("yyyy-MM-dd'T'HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture), taskStatus, statuses.FirstOrDefault(item => item.Id == taskStatus)?.Name,
                    reader.IsDBNull(5) ? null : Math.Clamp(Convert.ToInt32(reader.GetValue(5)), 0, 100)));
            }
        return new CalendarMonth(days, tasks.Take(200).ToArray(), tasks.Count > 200) { Total = total, Offset = offset, Statuses = statuses };

        // A date column is read unless it is empty or a placeholder before 1902; then the legacy
        // Unix-seconds column stands in.
        static string CoalesceColumns(string current, string legacy) =>
            $"(CASE WHEN {current} IS NULL OR {current}<='1901-12-30' THEN FROM_UNIXTIME(NULLIF({legacy},0)) ELSE {current} END)";

        // Every filter parameter is bound even when its clause is absent, so one binder serves all
        // three commands.
        void Bind(DbCommand command)
        {
            BusinessDb.AddWithValue(command.Parameters, "@uid", identity.User.Id);
            // The user id is wrapped in semicolons and % wildcards, forming a LIKE pattern that
            // matches it inside a semicolon-separated list.
            BusinessDb.AddWithValue(command.Parameters, "@executor", "%;" + identity.User.Id + ";%");
            BusinessDb.AddWithValue(command.Parameters, "@search", search ?? "");
            BusinessDb.AddWithValue(command.Parameters, "@status", status);
            BusinessDb.AddWithValue(command.Parameters, "@start", rangeStart);
            BusinessDb.AddWithValue(command.Parameters, "@end", rangeEnd);
        }
    }
}
