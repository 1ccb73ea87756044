/*
 * Maps three desktop POST endpoints for local database files, and each one calls requireRequest
 * before doing anything else. Browse lets the user choose a file and proves it opens without
 * touching the session. Open-database prepares the chosen file, opens it into the shared session,
 * saves and marks the profile, and clears print jobs. Open-demo does the same for a configured
 * SQLite copy. FileSettings derives the protocol from the file extension for all three.
 */
namespace RalroRen.Web.Database;

public static class DatabaseFileBrowserEndpoints
{
    public static void MapSqliteFileBrowser(this WebApplication app, Func<CancellationToken, Task<string?>> choose, Action<HttpContext> requireRequest)
    {
        app.MapPost("/api/desktop/files/browse-database", async (HttpContext context, DatabaseSession database, CancellationToken ct) =>
        {
            requireRequest(context);
            // A null path from the chooser means the user cancelled, and nothing is opened or
            // checked.
            if (await choose(ct) is not { } path) return Results.Json(new { cancelled = true, path = (string?)null });
            var settings = FileSettings(path);
            if (settings.Protocol == "Firebird") await database.TestConnectionAsync(settings, ct);
            else { await using var source = await RelationalReadSource.OpenAsync(settings, ct); await source.TablesAsync(ct); }
            return Results.Json(new { cancelled = false, path, protocol = settings.Protocol });
        });

        app.MapPost("/api/desktop/files/open-database", async (HttpContext context, DatabaseSession database, DatabaseProfiles profiles,
            Pascal.PascalRuntime runtime, Printing.PrintJobStore jobs, CancellationToken ct) =>
        {
            requireRequest(context);
            var sourcePath = await choose(ct);
            var selected = SourceProfileFileOpen.Prepare(runtime, app.Configuration["MergedModulesPath"], sourcePath, ct);
            // A null from Prepare is reported as a cancelled choice.
            if (selected is null) return Results.Json(new { cancelled = true });
            var connection = await database.OpenLocalFileAsync(FileSettings(selected), ct);
            // Only the profile steps are guarded. If OpenLocalFileAsync itself throws, no
            // disconnect is attempted here.
            try
            {
                var saved = await profiles.RememberLocalFileAsync(connection, ct);
                await profiles.MarkOpenedAsync(connection, ct, saved.Database);
                jobs.Clear();
                return Results.Json(new { cancelled = false, connection });
            }
            catch
            {
                // Uses CancellationToken.None so the session is still closed when the request was
                // cancelled. The bare throw then rethrows the original error.
                await database.DisconnectAsync(CancellationToken.None);
                throw;
            }
        });

        app.MapPost("/api/desktop/files/open-demo", async (HttpContext context, DatabaseSession database,
            Pascal.PascalRuntime runtime, Printing.PrintJobStore jobs, CancellationToken ct) =>
        {
            requireRequest(context);
            var source = app.Configuration["DemoDatabaseFile"];
            // The demo path must be non-blank, fully qualified and end in .sqlite, compared
            // case-insensitively. A relative name such as demo.sqlite is rejected with a 422
            // validation error.
            if (string.IsNullOrWhiteSpace(source)
                || !Path.IsPathFullyQualified(source)
                || !Path.GetExtension(source).Equals(".sqlite", StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "profile_demo_unavailable", "Brak skonfigurowanej kopii demonstracyjnej SQLite.") { IsValidation = true };
            source = RelationalReadSource.ValidateSqlitePath(source);
            SourceProfileFileOpen.PrepareDemo(runtime, app.Configuration["MergedModulesPath"], source, ct);
            var connection = await database.OpenLocalFileAsync(FileSettings(source), ct);
            jobs.Clear();
            return Results.Json(new { connection });
        });
    }

    private static DbConnectionRequest FileSettings(string path)
    {
        // Only a .fdb extension, in any letter case, selects Firebird. Any other extension is
        // treated as SQLite. For example, shop.FDB opens as Firebird.
        var protocol = Path.GetExtension(path).Equals(".fdb", StringComparison.OrdinalIgnoreCase) ? "Firebird" : "SQLite";
        return new DbConnectionRequest("localhost", 0, path, protocol, "", "None") { Protocol = protocol };
    }
}
