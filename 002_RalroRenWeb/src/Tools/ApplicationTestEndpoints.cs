/*
 * Registers the developer application-test HTTP routes, each a thin wrapper that resolves
 * ApplicationTestService and returns its result as JSON. Omitted query values get defaults (offset
 * 0, limit 100, export format json), and all other values are passed through unchanged.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RalroRen.Web.Database;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace RalroRen.Web.Tools;

public static class ApplicationTestEndpoints
{
    public static void MapApplicationTestEndpoints(
        this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/developer/application-test",
            (int? offset, int? limit, string? query, string? status, string? result, DateOnly? checkedFrom, DateOnly? checkedTo, ApplicationTestService test) =>
                Results.Json(test.Status(offset ?? 0, limit ?? 100, query, status, result, checkedFrom, checkedTo)));
        app.MapPost("/api/developer/application-test/start",
            (ApplicationTestService test) => Results.Json(test.Start()));
        app.MapPost("/api/developer/application-test/refresh",
            (ApplicationTestService test) => Results.Json(test.RefreshCatalog()));
        app.MapPost("/api/developer/application-test/retry",
            (ApplicationTestFilter filter, ApplicationTestService test) => Results.Json(test.Retry(filter)));
        app.MapPost("/api/developer/application-test/cancel",
            (ApplicationTestService test) => Results.Json(test.Cancel()));
        // Returns 204 with no body, since opening the folder yields no result.
        app.MapPost("/api/developer/application-test/report-folder",
            (ApplicationTestService test) => { test.OpenReportDirectory(); return Results.NoContent(); });
        app.MapGet("/api/developer/application-test/issues",
            (int? offset, int? limit, string? query, string? state, ApplicationTestService test) =>
                Results.Json(test.Issues(offset ?? 0, limit ?? 100, query, state)));
        app.MapPost("/api/developer/application-test/issues/refresh",
            (ApplicationTestService test) => Results.Json(test.RefreshIssues()));
        // The export comes back as a JSON object holding the file name, content type and text, not
        // as a file download.
        app.MapGet("/api/developer/application-test/issues/export",
            (string? format, ApplicationTestService test) => Results.Json(test.ExportIssues(format ?? "json")));
    }
}
