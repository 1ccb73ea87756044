/*
 * Maps five resource-planner endpoints under /api/resource-planners/{module}/{menu}/{planner}.
 * Each handler passes the route values, the request or query value and the cancellation token to
 * one service call and returns the result as JSON. Options is a GET with an optional scope query
 * value; read, permit, action and open are POSTs with JSON bodies. Action goes to
 * NavigationListActionService and open goes to FormService, while the other three use
 * NavigationService.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RalroRen.Web.Navigation;

/// <summary>
/// JSON body for the permit endpoint; it is passed whole to ResourcePlannerPermitAsync.
/// </summary>
internal sealed record ResourcePlannerPermitRequest(string Scope, string Fingerprint);

internal static class ResourcePlannerEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/resource-planners/{module}/{menu}/{planner}/options", async (string module, string menu,
            string planner, string? scope, NavigationService service, CancellationToken ct) =>
            Results.Json(await service.ResourcePlannerOptionsAsync(module, menu, planner, scope, ct)));
        app.MapPost("/api/resource-planners/{module}/{menu}/{planner}/read", async (string module, string menu,
            string planner, SourceResourcePlannerRead request, NavigationService service, CancellationToken ct) =>
            Results.Json(await service.ResourcePlannerReadAsync(module, menu, planner, request, ct)));
        // Unlike the other routes, the permit result is wrapped in an object under the key
        // "permit".
        app.MapPost("/api/resource-planners/{module}/{menu}/{planner}/permit", async (string module, string menu,
            string planner, ResourcePlannerPermitRequest request, NavigationService service, CancellationToken ct) =>
            Results.Json(new
            {
                permit = await service.ResourcePlannerPermitAsync(module, menu,
                    planner, request, ct)
            }));
        app.MapPost("/api/resource-planners/{module}/{menu}/{planner}/action", async (string module, string menu,
            string planner, SourceResourcePlannerActionRequest request, NavigationListActionService service,
            CancellationToken ct) => Results.Json(await service.ResourcePlannerActionAsync(module, menu, planner, request, ct)));
        app.MapPost("/api/resource-planners/{module}/{menu}/{planner}/open", async (string module, string menu,
            string planner, SourceResourcePlannerFormRequest request, FormService forms, CancellationToken ct) =>
            Results.Json(await forms.OpenResourcePlannerFormAsync(module, menu, planner, request, ct)));
    }
}
