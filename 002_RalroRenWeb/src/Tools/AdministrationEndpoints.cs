/*
 * Registers the administration HTTP API under /api/tools as minimal-API routes. Each route is a
 * thin lambda that resolves its service from dependency injection, awaits one call and returns the
 * result as JSON. Two groups share the /api/tools prefix. The plain one serves the SQL workbench
 * and cache endpoints. The second runs a developer-access filter before every handler, so
 * diagnostics, maintenance and all schema planning and applying routes need developer mode.
 * Request records bind from the JSON body, and the CancellationToken is the request-aborted token.
 */
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Http;

namespace RalroRen.Web.Tools;

public static class AdministrationEndpoints
{
    public static void MapAdministrationEndpoints(this WebApplication app)
    {
        var tools = app.MapGroup("/api/tools");
        // Routes on this group have no developer filter: the SQL workbench routes and
        // /api/tools/admin/cache/clear.
        var admin = tools.MapGroup("/admin");
        // The filter resolves DeveloperAccess per request and calls RequireEnabled before next, so
        // a handler runs only if that call returns normally. An exception from it ends the request
        // before any service is touched.
        var developerTools = app.MapGroup("/api/tools").AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.RequestServices.GetRequiredService<DeveloperAccess>().RequireEnabled();
            return await next(context);
        });
        // This group is nested under the filtered group, so its routes resolve to
        // /api/tools/admin/... and also pass the developer filter. GET /maintenance here is a
        // different route from developerTools' /api/tools/maintenance.
        var developer = developerTools.MapGroup("/admin");

        admin.MapGet("/sql/status", async (SqlWorkbench sql, CancellationToken ct) => Results.Json(await sql.StatusAsync(ct)));
        // Missing after and waitMs query values become 0; the workbench takes the token before
        // waitMs.
        admin.MapGet("/sql/logs", async (string? connectionId, long? after, int? waitMs, SqlWorkbench sql, CancellationToken ct) => Results.Json(await sql.LogsAsync(connectionId, after ?? 0, ct, waitMs ?? 0)));
        admin.MapPost("/sql/capture", async (SqlCaptureRequest request, SqlWorkbench sql, CancellationToken ct) => Results.Json(await sql.CaptureAsync(request, ct)));
        admin.MapPost("/sql/clear", async (AdministrationConnectionRequest request, SqlWorkbench sql, CancellationToken ct) => Results.Json(await sql.ClearAsync(request, ct)));
        admin.MapPost("/sql/execute", async (SqlExecuteRequest request, SqlWorkbench sql, CancellationToken ct) => Results.Json(await sql.ExecuteAsync(request, ct)));
        admin.MapPost("/cache/clear", async (AdministrationCacheRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.ClearCachesAsync(request, ct)));
        // The current print job count is passed as the queued figure shown in diagnostics.
        developerTools.MapGet("/diagnostics", async (UtilityTools utility, PrintJobStore jobs, CancellationToken ct) => Results.Json(await utility.DiagnosticsAsync(jobs.Count, ct)));
        developerTools.MapGet("/maintenance", async (UtilityTools utility, CancellationToken ct) => Results.Json(await utility.MaintenanceAsync(ct)));

        // The group root, GET /api/tools/admin, returns the same status as /overview, but with the
        // injected UtilityTools and print store.
        developer.MapGet("", async (AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.StatusAsync(ct)));
        developer.MapGet("/overview", async (AdministrationTools administration, UtilityTools utility, PrintJobStore jobs, CancellationToken ct) => Results.Json(await administration.OverviewAsync(utility, jobs.Count, ct)));
        developer.MapGet("/modules", async (AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.ModulesAsync(ct)));
        developer.MapPost("/schema/plan", async (AdministrationPlanRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.PlanAsync(request, ct)));
        developer.MapPost("/schema/warehouse-foreign-key/plan", async (AdministrationConnectionRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.WarehouseForeignKeyPlanAsync(request, ct)));
        developer.MapPost("/schema/maintenance-table/plan", async (AdministrationMaintenanceTableRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.MaintenanceTablePlanAsync(request, ct)));
        developer.MapPost("/maintenance/defaults/plan", async (AdministrationConnectionRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.MaintenanceDefaultsPlanAsync(request, ct)));
        developer.MapPost("/schema/apply", async (AdministrationApplyRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.ApplyAsync(request, ct)));
        developer.MapGet("/maintenance", async (AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.MaintenanceCatalogAsync(ct)));
        developer.MapPost("/maintenance", async (AdministrationMaintenanceRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.MaintenanceAsync(request, ct)));
        developer.MapPost("/maintenance/quick", async (AdministrationConnectionRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.QuickMaintenanceAsync(request, ct)));
        developer.MapPost("/maintenance/attachments/rebuild", async (AdministrationConnectionRequest request, AdministrationTools administration, CancellationToken ct) => Results.Json(await administration.RebuildAttachmentsAsync(request, ct)));
    }
}
