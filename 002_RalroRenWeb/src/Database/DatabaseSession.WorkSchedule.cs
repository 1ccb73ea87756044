/*
 * Reads and edits a yearly work calendar kept in one table whose rows are told apart by a numeric
 * type and a user id. Saving checks the request, then inside a serializable transaction checks the
 * caller's role, reads the year with row locks and compares its revision hash. It then deletes or
 * inserts only the company working-day rows (typ 2, uid 0) that actually change, and returns a
 * fresh read. The detail query pages through staff and attaches each person's leave dates for one
 * day or one month. Small helpers convert hour values to minutes, bound the year, and build
 * outcome labels or SQL fragments.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Rag;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Company days off (typ 1), working days (typ 2) and each user's leave (typ 3, by uid); the
    /// program's scripts count its dates as holidays.
    /// </summary>
    private const string ScheduleTable = "dk_harmonogram";
    /// <summary>
    /// Column list handed to WorkspaceSchema by both the save path (write: true) and the detail
    /// path (write: false).
    /// </summary>
    private static readonly string[] ScheduleFields = ["id", "data", "typ", "uid", "opis"];

    /// <summary>
    /// Only role 0 may save. The Revision sent must equal the value last returned by ReadSchedule
    /// for the year, so two concurrent editors cannot both apply changes made against the same
    /// read.
    /// </summary>
    internal Task<WorkScheduleYear> SaveWorkspaceScheduleAsync(
        IConfiguration configuration,
        WorkScheduleSave request,
        CancellationToken ct)
    {
        CheckScheduleYear(request.Year);
        // A valid request has 1 to 366 non-null changes, all dated in the requested year with no
        // date repeated, plus a 64-character revision. That is the length of the hex SHA-256
        // string ReadSchedule returns.
        if (request.Changes is null ||
            request.Changes.Count == 0 || request.Changes.Count > 366 ||
            request.Revision?.Length != 64 ||
            request.Changes.Any(change =>
                change is null || change.Date.Year != request.Year) ||
            request.Changes.Select(change => change.Date).Distinct().Count() !=
            request.Changes.Count)
            throw new ApiException(400, "schedule_changes",
                "Podaj niepowtarzające się daty wybranego roku i aktualną wersję grafiku.");
        return MutateAsync(
            configuration,
            async (c, transaction, info, token) =>
            {
                DbTransaction? tx = transaction;
                var (identity, role) = await WorkspaceIdentity(
                    c, tx, info, request.Scope, token);
                if (role != 0)
                    throw new ApiException(403, "schedule_read_only",
                        "Zmiana dni firmowych wymaga uprawnień administratora.");
                await WorkspaceSchema(
                    c, tx, info, ScheduleTable, ScheduleFields,
                    token, write: true);
                // The locked read adds FOR UPDATE, so the rows used for the revision check stay
                // fixed until the transaction ends.
                var current = await ReadSchedule(
                    c, tx, info, request.Year, identity.User.Id, true, true, token);
                // The comparison is ordinal. Convert.ToHexString produces uppercase hex, so a
                // lowercased revision is rejected as changed.
                if (current.Revision != request.Revision)
                    throw new ApiException(409, "schedule_changed",
                        "Grafik zmienił się od odczytu. Odśwież go przed zapisem.");
                // ReadSchedule yields one entry for every day of the year, and every change date
                // was checked to lie in that year, so the indexer lookups below cannot miss.
                var days = current.Days.ToDictionary(day => day.Date);
                // Weekday days flagged National cannot be changed at all. On Saturday or Sunday
                // they may still be changed.
                if (request.Changes.Any(change =>
                        days[change.Date].National && !ScheduleWeekend(change.Date)))
                    throw new ApiException(422, "schedule_national_day",
                        "Dzień ustawowo wolny w tygodniu nie podlega edycji grafiku firmowego.");
                // Changes that already match the stored state are dropped. Re-sending an existing
                // working day therefore adds no second row, and an empty result writes nothing.
                var changes = request.Changes.Where(
                    change => days[change.Date].Company != change.Company).ToArray();
                string table = Qualified(info.Database, ScheduleTable);
                // The false pass deletes and the true pass inserts. Each pass builds a single
                // statement with one @dateN parameter per date, so no date text is put into the
                // SQL.
                foreach (bool enable in new[] { false, true })
                {
                    DateOnly[] dates = changes.Where(change => change.Company == enable)
                        .Select(change => change.Date).ToArray();
                    if (dates.Length == 0) continue;
                    string[] names = dates.Select(
                        (_, index) => "@date" + index).ToArray();
                    // For example, two enabled dates give "INSERT ... VALUES
                    // (@date0,2,0),(@date1,2,0)". The delete removes every typ 2, uid 0 row on the
                    // listed dates, duplicates included.
                    string sql = enable
                        ? "INSERT INTO " + table + " (data,typ,uid) VALUES " +
                          string.Join(',', names.Select(name => "(" + name + ",2,0)"))
                        : "DELETE FROM " + table + " WHERE typ=2 AND uid=0 " +
                          "AND data IN (" + string.Join(',', names) + ")";
                    await using var command = Command(c, tx, sql);
                    for (int index = 0; index < dates.Length; index++)
                        BusinessDb.AddWithValue(
                            command.Parameters, names[index],
                            dates[index].ToDateTime(TimeOnly.MinValue));
                    await command.ExecuteNonQueryAsync(token);
                }
                // Re-read without locks so the caller gets the new revision to send with its next
                // save.
                return await ReadSchedule(
                    c, tx, info, request.Year, identity.User.Id, true, false, token);
            },
            transactional: true,
            ct,
            isolationLevel: IsolationLevel.Serializable);
    }

    /// <summary>
    /// With day null the window is the whole month: 2024, month 2 covers Feb 1 to Mar 1, end
    /// excluded. With a day it covers that day only. Staff are paged 100 at a time starting at
    /// offset.
    /// </summary>
    internal Task<WorkScheduleDetail> WorkspaceScheduleDetailAsync(
        string scope,
        int year,
        int month,
        int? day,
        int offset,
        CancellationToken ct)
    {
        CheckScheduleYear(year);
        // The || short-circuits, so DaysInMonth only runs once month is known to be 1–12. A null
        // day makes both lifted comparisons false, so it passes.
        if (month is < 1 or > 12 || day < 1 || day >
            DateTime.DaysInMonth(year, month) ||
            offset is < 0 or > 100000)
            throw new ApiException(400, "schedule_date",
                "Wybierz poprawny miesiąc lub dzień grafiku.");
        var start = new DateTime(year, month, day ?? 1);
        DateTime end = day.HasValue ? start.AddDays(1) : start.AddMonths(1);
        return QueryAsync(async (c, transaction, info, token) =>
        {
            DbTransaction? tx = transaction;
            var (identity, role) = await WorkspaceIdentity(
                c, tx, info, scope, token);
            await WorkspaceSchema(
                c, tx, info, ScheduleTable, ScheduleFields, token, write: false);
            var users = await WorkspaceSchema(
                c, tx, info, "dk_users",
                new[] { "id", "ida", "login", "imie", "nazwisko", "status", "visdel" },
                token, write: false);
            // The end-date and hour columns are optional. They are only referenced when
            // WorkspaceSchema reports them, otherwise NULLs are selected in their place.
            string active = users.ContainsKey("data_koniec")
                ? " AND (data_koniec>=CURRENT_DATE OR data_koniec='1900-12-30')" : "";
            string times = users.ContainsKey("godz_start") &&
                           users.ContainsKey("godz_koniec")
                ? "godz_start,godz_koniec" : "NULL,NULL";
            // A caller whose role is not 0 sees only their own row through @uid.
            string filter = " WHERE ida>0 AND COALESCE(visdel,0)<=0 " +
                            "AND (status IS NULL OR status<10)" + active +
                            (role == 0 ? "" : " AND id=@uid");
            var staff = new List<WorkScheduleEmployee>();
            await using (var command = Command(
                c, tx,
                "SELECT id,login,imie,nazwisko," + times + " FROM " +
                    Qualified(info.Database, "dk_users") + filter +
                    " ORDER BY nazwisko,imie,id LIMIT 101 OFFSET @offset"))
            {
                BusinessDb.AddWithValue(command.Parameters, "@uid", identity.User.Id);
                BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
                await using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                {
                    // The display name is imie plus nazwisko. If both are blank it falls back to
                    // login.
                    string name = (LoginText(reader.GetValue(2)) + " " +
                                   LoginText(reader.GetValue(3))).Trim();
                    staff.Add(new WorkScheduleEmployee(
                        LoginText(reader.GetValue(0)),
                        name.Length == 0 ? LoginText(reader.GetValue(1)) : name,
                        ScheduleMinute(reader.GetValue(4)),
                        ScheduleMinute(reader.GetValue(5)), Array.Empty<DateOnly>()));
                }
            }
            // The 101st row only signals that more staff exist. It is dropped so the page holds at
            // most 100.
            bool more = staff.Count > 100;
            if (more) staff.RemoveAt(100);
            // Returning here also keeps the next query from being built with an empty IN () list.
            if (staff.Count == 0)
                return new WorkScheduleDetail(Array.Empty<WorkScheduleEmployee>(), false);
            string[] names = staff.Select(
                (_, index) => "@user" + index).ToArray();
            // Leave dates are keyed by uid text with ordinal comparison, matching the employee Id
            // strings. DISTINCT collapses repeated leave rows for the same day.
            var vacations = new Dictionary<string, List<DateOnly>>(StringComparer.Ordinal);
            await using (var command = Command(
                c, tx,
                "SELECT DISTINCT uid,data FROM " + Qualified(info.Database, ScheduleTable) +
                " WHERE typ=3 AND data>=@start AND data<@end AND uid IN (" +
                string.Join(',', names) + ") ORDER BY uid,data"))
            {
                BusinessDb.AddWithValue(command.Parameters, "@start", start);
                BusinessDb.AddWithValue(command.Parameters, "@end", end);
                for (int index = 0; index < names.Length; index++)
                    BusinessDb.AddWithValue(
                        command.Parameters, names[index],
                        staff[index].Id);
                await using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                {
                    string owner = LoginText(reader.GetValue(0));
                    if (!vacations.TryGetValue(owner, out var values))
                        vacations.Add(owner, values = []);
                    values.Add(DateOnly.FromDateTime(reader.GetDateTime(1)));
                }
            }
            // Each employee record is copied with its leave dates. Staff without leave rows get an
            // empty array.
            return new WorkScheduleDetail(staff.Select(person => person with
            {
                Vacations = vacations.GetValueOrDefault(person.Id) ?? []
            }).ToArray(), more);
        }, ct);
    }

    /// <summary>
    /// Builds a bitmask per date: typ 1 sets 1, typ 2 sets 2, typ 3 sets 4. A date with a company
    /// day off and the user's leave gets 1|4 = 5.
    /// </summary>
    private static async Task<WorkScheduleYear> ReadSchedule(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        int year,
        string user,
        bool editable,
        bool locked,
        CancellationToken ct)
    {
        var start = new DateTime(year, 1, 1);
        DateTime end = start.AddYears(1);
        var flags = new Dictionary<DateOnly, int>();
        // The revision text starts with the year. Then each typ 1 or 2 row adds
        // dayOfYear/type/id/hash-of-opis;. For example, Jan 6 typ 1 id 5 adds "6/1/5/…;". Leave
        // rows are left out, so a user's own leave never invalidates a company-calendar save.
        var revision = new StringBuilder().Append(year).Append(':');
        await using var command = Command(
            c, tx,
            "SELECT data,typ,id,COALESCE(SHA2(opis,256),'') FROM " +
                Qualified(info.Database, ScheduleTable) +
                " WHERE data>=@start AND data<@end AND ((typ=1 AND COALESCE(uid,0)=0) " +
                "OR (typ=2 AND uid=0) OR (typ=3 AND uid=@uid)) " +
                "ORDER BY data,typ,id LIMIT 4097" + (locked ? " FOR UPDATE" : ""));
        BusinessDb.AddWithValue(command.Parameters, "@uid", user);
        BusinessDb.AddWithValue(command.Parameters, "@start", start);
        BusinessDb.AddWithValue(command.Parameters, "@end", end);
        int rows = 0;
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                // The query fetches 4097 rows, so exceeding 4096 raises an error instead of
                // silently truncating the year and its revision.
                if (++rows > 4096)
                    throw new ApiException(422, "schedule_limit",
                        "Grafik roku zawiera ponad 4096 pozycji. Sprawdź powtórzone dni.");
                var date = DateOnly.FromDateTime(reader.GetDateTime(0));
                int type = Convert.ToInt32(
                           reader.GetValue(1), CultureInfo.InvariantCulture);
                flags[date] = flags.GetValueOrDefault(date) | (1 << (type - 1));
                if (type != 3)
                    revision.Append(date.DayOfYear).Append('/').Append(type).Append('/')
                        .Append(LoginText(reader.GetValue(2))).Append('/').Append(
                            LoginText(reader.GetValue(3))).Append(';');
            }
        var days = new List<WorkScheduleDay>();
        // Every date of the year gets an entry, 365 or 366, whether or not it has rows.
        for (DateOnly day = DateOnly.FromDateTime(start);
             day.Year == year; day = day.AddDays(1))
        {
            int value = flags.GetValueOrDefault(day);
            days.Add(new WorkScheduleDay(
                day, (value & 1) != 0, (value & 2) != 0, (value & 4) != 0));
        }
        return new WorkScheduleYear(
            year,
            Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(revision.ToString()))),
            editable, days);
    }

    /// <summary>
    /// Parses an hour value with invariant culture and returns minutes. Values outside 0–24 or
    /// unparsable values give null. For example, "7.5" gives 450 and 24 gives 1440; 0.175 gives
    /// 10.5, rounded away from zero to 11.
    /// </summary>
    internal static int? ScheduleMinute(object value)
    {
        if (!decimal.TryParse(
                LoginText(value), NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal hours) ||
            hours < 0m || hours > 24m) return null;
        return (int)Math.Round(hours * 60, MidpointRounding.AwayFromZero);
    }

    private static bool ScheduleWeekend(DateOnly date) =>
        date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
    private static void CheckScheduleYear(int year)
    {
        // Both the save and detail entry points call this before touching the database.
        if (year is < 2004 or > 2099)
            throw new ApiException(400, "schedule_year",
                "Wybierz rok od 2004 do 2099.");
    }
    /// <summary>
    /// A null execution has a null Status and so lands in the first arm. The null-forgiving
    /// operator in the last arm therefore only runs on a non-null execution.
    /// </summary>
    internal static string LifecycleOutcome(
        DatabaseLifecycleExecution? execution) => execution?.Status switch
        {
            null or "hook_absent" or "not_authorized" => "skipped",
            "cancelled" => "failed",
            _ => execution!.Completed ? "completed" : "warning"
        };
    /// <summary>
    /// Returns the column name, or throws an invalid-record error naming the missing field by its
    /// label.
    /// </summary>
    internal static string RequiredColumn(
        string? column,
        string label) =>
        column ?? throw AssistantRecordRead.Invalid(
            "Ta lista nie udostępnia pola „" + label + "”.");

    /// <summary>
    /// The expression is inserted verbatim inside the CONVERT call, so callers must pass SQL they
    /// built themselves.
    /// </summary>
    internal static string Utf8Convert(string expression) =>
        "CONVERT(" + expression + " USING utf8mb4)";
}
