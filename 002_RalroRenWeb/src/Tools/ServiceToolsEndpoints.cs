/*
 * Maps the service-tools HTTP endpoints: a status probe for the service developer grant, SQLite
 * recovery planning and applying, a polling monitor and a switch for SQL capture. The recovery and
 * monitor routes hand work to ServiceSqliteRecovery, SqlLiveTrace, UtilityRuntime and
 * ErrorJournal. The monitor is cursor-based: each response returns cursors that the client sends
 * back to receive only newer entries.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Tools;

public static class ServiceToolsEndpoints
{
    public static void MapServiceTools(this WebApplication app)
    {
        app.MapGet("/api/tools/service/status", (DeveloperAccess access, IConfiguration configuration) =>
        {
            var lanService = configuration.GetValue<bool>("LanRemoteSession");
            var current = access.Current;
            // Granted only when LAN remote sessions are off and an enabled grant exists whose
            // source is "service"; expiresAt is still reported when not granted.
            var granted = !lanService && current is not null && current.Enabled && current.Source == "service";
            return Results.Json(new { granted, expiresAt = current?.ExpiresAt });
        });
        app.MapPost("/api/tools/service/sqlite/plan", async (ServiceRecoveryRequest request, ServiceSqliteRecovery recovery, CancellationToken ct) =>
        {
            return Results.Json(await recovery.PlanAsync(request, ct));
        });
        app.MapPost("/api/tools/service/sqlite/apply", async (ServiceRecoveryApply request, ServiceSqliteRecovery recovery, CancellationToken ct) =>
        {
            return Results.Json(await recovery.ApplyAsync(request, ct));
        });
        app.MapGet("/api/tools/service/monitor", (long? sqlAfter, long? httpAfter, string? errorAfter, bool? paused, ServiceSqliteRecovery recovery,
            SqlLiveTrace trace, UtilityRuntime runtime, ErrorJournal errors) =>
        {
            // Access is checked before the paused shortcut, so a paused client still learns
            // whether its grant is valid.
            var access = recovery.RequireAccess();
            if (paused == true) return Results.Json(new { access });
            if (sqlAfter is < 0 || httpAfter is < 0) throw new ApiException(400, "monitor_cursor", "Nieprawidłowy znacznik logu.");
            var since = httpAfter ?? 0;
            // Commands are kept only when their sequence is strictly after the cursor; with
            // httpAfter 10 and sequences 9, 11 and 12, only 11 and 12 return.
            var commands = runtime.SnapshotLogs().Where(entry => entry.Sequence > since).OrderBy(entry => entry.Sequence).ToArray();
            var incidents = ErrorJournal.RecentFor(errors.DirectoryPath).ToList();
            // An absent or unknown errorAfter gives index -1, so paging starts at the first
            // incident.
            var errorIndex = string.IsNullOrEmpty(errorAfter) ? -1 : incidents.FindIndex(entry => entry.Id == errorAfter);
            var errorsPage = incidents.Skip(errorIndex + 1).Take(50).Select(entry =>
                new ErrorJournalEntry(entry.Id, entry.OccurredAt, entry.Version, entry.Source, entry.Operation, entry.Code,
                    entry.Status, entry.Message, entry.Exceptions.FirstOrDefault()?.Type)).ToArray();
            return Results.Json(new
            {
                access,
                sql = trace.ReadService(sqlAfter ?? 0),
                commands,
                commandCursor = commands.LastOrDefault()?.Sequence ?? since,
                errors = errorsPage,
                errorCursor = errorsPage.LastOrDefault()?.Id ?? errorAfter
            });
        });
        app.MapPost("/api/tools/service/monitor/capture", (MonitorCapture request, ServiceSqliteRecovery recovery, DeveloperAccess access, SqlLiveTrace trace) =>
        {
            var grant = recovery.RequireAccess();
            trace.CaptureService(request.Enabled, () =>
            {
                // The capture keeps running only while the current service session equals the
                // grant taken at start; a failed check counts as ended.
                try { return access.RequireServiceSession() == grant; } catch (ApiException) { return false; }
            });
            return Results.Json(new { enabled = request.Enabled });
        });
    }

    public sealed record MonitorCapture(bool Enabled);
}
