/*
 * Builds one month of a task calendar from the task and taskStatus tables, and adds a helper that
 * reports whether workspace tables pass the schema check. CalendarAsync runs the same filtered
 * task query twice, plus a count with the same filter. The first pass counts tasks per grid day
 * for badges, the second lists each task as its own day row, and the count gives the total. Filter
 * SQL is built from fixed fragments chosen by scope, mine and the task table's columns, while user
 * values are bound as parameters by BindTaskFilters.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using MimeKit;
using SystemNetMailMessage = System.Net.Mail.MailMessage;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable {
    /// <summary>
    /// Checks the given program tables without failing the caller. A missing, restricted or
    /// inaccessible table yields false instead of an error.
    /// </summary>
    private async Task<bool> HasWorkspaceSchemaAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, (string Key, string[] Columns)[] tables, CancellationToken token) {
        try {
            // Tables are checked in order and the first failure ends the loop. An ApiException
            // with any other code, or any other exception, still reaches the caller.
            foreach (var (key, columns) in tables)
                await WorkspaceSchema(c, tx, info, key, columns, token);
            return true;
        }
        catch (ApiException ex) when (ex.Code is "workspace_schema" or "program_table_restricted" or "module_access_denied")
        {
            return false;
        }
    }

    public async Task<CalendarMonth> CalendarAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, ApplicationLoginResult identity, string scope, bool mine, string? search, int? status, DateTime gridStart, DateTime gridEnd, DateTime rangeStart, DateTime rangeEnd, int offset, CancellationToken token) {
        // The result is used below as a column lookup, so the status filter is only added when the
        // task table has an id_taskStatus column.
        var columns = await WorkspaceSchema(c, tx, info, "task", Cols("id_task"), token);
        var statuses = new List<CalendarStatus>();
        var statusSql = "select id_taskStatus, name, color, visible from taskStatus order by sort, id_taskStatus";
        using (var cmd = Command(c, tx, statusSql))
        using (var reader = await cmd.ExecuteReaderAsync(token))
            while (statuses.Count < Math.Min(Limits.MaxCalendarStatuses, AppConstants.MaximumCalendarStatuses + 1) && await reader.ReadAsync(token)) {
                statuses.Add(new(BusinessDb.Int(reader, "id_taskStatus", 0), BusinessDb.String(reader, "name", 64), BusinessDb.String(reader, "color", 7), BusinessDb.Bool(reader, "visible")));
            }
        // Maps each calendar day to the number of tasks that touch it, capped at
        // Limits.MaxCalendarBadgeCount.
        var days = new Dictionary<DateTime, long>();
        // Selects tasks that overlap the range: they start before rangeEnd and end at or after
        // rangeStart. Any other scope value adds no scrap filter. An empty search matches every
        // row.
        var sql = $"""
select id_task as id_task, name as name, description as description, id_taskStatus as id_taskStatus, executor as executor, startTime as startTime, endTime as endTime, startTask as startTask
from task
where ({scope switch { "private"=>"scrap=1", "company"=>"scrap=0", _=>"1=1" }})
  and ({(mine ? "executor like @executor" : "1=1")})
  and (@search='' or task.id_task like concat('%',@search,'%') or task.name like concat('%',@search,'%') or task.description like concat('%',@search,'%'))
  and ({(columns.ContainsKey("id_taskStatus") ? "(@status is null or id_taskStatus=@status)" : "1=1")})
  and startTime < @end and endTime >= @start
order by startTime, id_task
""";
        using (var cmd = Command(c, tx, sql)) {
            BindTaskFilters(cmd);
            BusinessDb.AddWithValue(cmd.Parameters, "@start", rangeStart);
            BusinessDb.AddWithValue(cmd.Parameters, "@end", rangeEnd);
            using var reader = await cmd.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) {
                var start = BusinessDb.Date(reader, "startTime") ?? rangeStart;
                var end = BusinessDb.Date(reader, "endTime") ?? start;
                // A task that ends at or before rangeStart stops counting at rangeStart. Otherwise
                // its end day is included.
                var last = end < rangeStart || (end <= rangeStart && start < rangeEnd) ? rangeStart : end.Date;
                // Each day from the start day to the end day is clipped to the grid and gets one
                // more task. For example, a task from the 5th at 10:00 to the 7th at 09:00 adds
                // one to the 5th, 6th and 7th.
                for (var d = Max(start.Date, gridStart); d <= Min(last, gridEnd); d = d.AddDays(1))
                    days[d.Date] = Math.Min((days.TryGetValue(d.Date, out var count) ? count : 0) + 1, Limits.MaxCalendarBadgeCount);
            }
        }
        var monthRows = new List<CalendarDay>();
        // Same filter and order as the badge query, but each task is read in full.
        using var dayCommand = Command(c, tx, $"""
select id_task as id_task, name as name, description as description, id_taskStatus as id_taskStatus, executor as executor, startTime as startTime, endTime as endTime, startTask as startTask
from task
where ({scope switch { "private"=>"scrap=1", "company"=>"scrap=0", _=>"1=1" }}) and ({(mine ? "executor like @executor" : "1=1")}) and (@search='' or task.id_task like concat('%',@search,'%') or task.name like concat('%',@search,'%') or task.description like concat('%',@search,'%')) and ({(columns.ContainsKey("id_taskStatus") ? "(@status is null or id_taskStatus=@status)" : "1=1")}) and startTime < @end and endTime >= @start
order by startTime, id_task
""");
        BindTaskFilters(dayCommand);
        BusinessDb.AddWithValue(dayCommand.Parameters, "@start", rangeStart); BusinessDb.AddWithValue(dayCommand.Parameters, "@end", rangeEnd);
        // database ends up describing only the last task read, because each row overwrites it. It
        // stays null when no task matches.
        long total = 0; string? database = null;
        {
            using var reader = await dayCommand.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) {
                var line = new CalendarTask(BusinessDb.Int(reader, "id_task", 0), BusinessDb.String(reader, "name", 128), BusinessDb.String(reader, "description", 2048), BusinessDb.Int(reader, "id_taskStatus", 0), BusinessDb.String(reader, "executor", 512), BusinessDb.Date(reader, "startTime"), BusinessDb.Date(reader, "endTime"), BusinessDb.Date(reader, "startTask"));
                database = $"calendar:{line.Id}:{line.Name}:{line.Description}:{line.StatusId}:{line.Executor}:{line.Start:O}:{line.End:O}:{line.UserStart:O}";
                // Each task becomes its own day row, keyed by its start date. A task with no start
                // uses rangeStart's date.
                monthRows.Add(new((line.Start ?? rangeStart).Date, new[]{line}));
            }
        }
        // Counts every match in the range, not just the page, so the total does not depend on
        // offset.
        using (var cmd = Command(c, tx, $"select count(*) as total from task where ({scope switch { "private"=>"scrap=1", "company"=>"scrap=0", _=>"1=1" }}) and ({(mine ? "executor like @executor" : "1=1")}) and (@search='' or task.id_task like concat('%',@search,'%') or task.name like concat('%',@search,'%') or task.description like concat('%',@search,'%')) and ({(columns.ContainsKey("id_taskStatus") ? "(@status is null or id_taskStatus=@status)" : "1=1")}) and startTime < @end and endTime >= @start"))
        { BindTaskFilters(cmd); BusinessDb.AddWithValue(cmd.Parameters, "@start", rangeStart); BusinessDb.AddWithValue(cmd.Parameters, "@end", rangeEnd); using var reader = await cmd.ExecuteReaderAsync(token); if (await reader.ReadAsync(token)) total = Convert.ToInt64(reader["total"]); }
        var today = DateTime.Today;
        var badges = new Dictionary<DateTime, int>();
        // Days are ranked today, then tomorrow, then yesterday, then the rest, and only the first
        // Limits.MaxCalendarBadgeDays are kept. Each count is clamped to at least 1.
        foreach (var pair in days.OrderByDescending(pair => Priority(pair.Key)).Take(Limits.MaxCalendarBadgeDays)) badges[pair.Key]=(int)Math.Max(1L,Math.Min(pair.Value,Limits.MaxCalendarBadgeCount));
        // One row past the page size is taken, so the code can tell whether a next page exists.
        var rows = monthRows.OrderBy(row=>row.Day).ThenBy(row=>row.Tasks[0].Start).Skip(offset).Take(Limits.MaxCalendarTasksPerResponse+1).ToList();
        var nextOffset = 0;
        if (rows.Count>Limits.MaxCalendarTasksPerResponse)
        {
            var next = rows[Limits.MaxCalendarTasksPerResponse];
            nextOffset = offset + Limits.MaxCalendarTasksPerResponse;
            rows = rows.Take(Limits.MaxCalendarTasksPerResponse).ToList();
            // Rows that share a day with the first row left out are dropped, so one day is split
            // across two pages only when it fills the whole page. The next page then begins at that
            // day, and nextOffset goes back by one for each dropped row.
            while(rows.Count>0 && rows[0].Day != next.Day && rows[^1].Day == next.Day) { rows.RemoveAt(rows.Count-1); nextOffset-=1; }
        }
        // The cache key joins today's date with the last task's fields. nextOffset stays 0 when
        // there is no further page.
        return new(statuses, badges, rows, false, gridStart.Month==today.Month && gridStart.Year==today.Year, true, Math.Max(0, total), nextOffset, CachedUntil: $"{today:yyyy-MM-dd}|{database}");DateTime Max(DateTime a,DateTime b)=>a>b?a:b;DateTime Min(DateTime a,DateTime b)=>a<b?a:b;int Priority(DateTime d)=>d==today?4:d==today.AddDays(1)||d.Date==today.Date.AddDays(1)?3:d==today.AddDays(-1)?2:1;
        void BindTaskFilters(DbCommand command) {
            BusinessDb.AddWithValue(command.Parameters, "@uid", identity.User.Id);
            // Matches executor values that contain the user id between semicolons.
            BusinessDb.AddWithValue(command.Parameters, "@executor", "%;" + identity.User.Id + ";%");
            // A null or blank search becomes an empty string, which turns off the search clause.
            BusinessDb.AddWithValue(command.Parameters, "@search", search?.Trim() ?? "");
            // A null status is sent as DBNull, so the status filter lets every row through.
            BusinessDb.AddWithValue(command.Parameters, "@status", (object?)status ?? DBNull.Value);
        }
    }
}
