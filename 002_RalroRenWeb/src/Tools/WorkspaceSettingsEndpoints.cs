/*
 * Maps GET and POST on one route for the workspace location. Both handlers run inside
 * database.WithWorkspaceAsync, which hands them the scope and generation for the current session.
 * GET passes null as the context, and POST passes the context string from the request.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Tools;

public static class WorkspaceSettingsEndpoints
{
    public static void MapWorkspaceSettings(this WebApplication app)
    {
        app.MapGet("/api/settings/workspace", async (DatabaseSession database, WorkspaceSettings settings, IConfiguration configuration, CancellationToken ct) =>
            await database.WithWorkspaceAsync(configuration, null, async (context, token) =>
            {
                var generation = context.Generation;
                return new WorkspaceSettingsResult(generation, await settings.GetAsync(context.Scope, token));
            }, ct));

        app.MapPost("/api/settings/workspace", async (WorkspaceSaveRequest request, DatabaseSession database, WorkspaceSettings settings, NavigationCatalog navigation, IConfiguration configuration, CancellationToken ct) =>
        {
            // The context must have the form of the hashes WorkspaceSettings produces: exactly 64
            // hex characters.
            if (request?.Location is null || request.Context is not { Length: 64 } || !request.Context.All(char.IsAsciiHexDigit))
                throw new ApiException(400, "workspace_request_invalid", "Podaj bieżącą sesję i miejsce w aplikacji.");
            request.Location.Validate();
            // A navigation location is saved only for a catalog item that is supported, is not
            // navigate-only and has a table.
            if (request.Location.Kind == "navigation")
            {
                var item = navigation.Get(request.Location.Module, request.Location.Menu, request.Location.Item);
                if (!item.Supported || item.NavigateOnly || item.Table is null) throw new ApiException(422, "workspace_navigation_unavailable", "To miejsce w menu nie jest dostępne.");
            }
            return await database.WithWorkspaceAsync(configuration, request.Context, async (context, token) =>
            {
                var generation = context.Generation;
                // The response pairs the current generation with the location that was saved.
                return new WorkspaceSettingsResult(generation, await settings.SaveAsync(context.Scope, request.Location, token));
            }, ct);
        });
    }
}
