/*
 * Exposes a local FTP server's state over HTTP under one path and forwards install, start, stop,
 * test and directory-picking requests to it, returning each result as JSON. Every handler first
 * calls RequireRequest, which turns unexpected input into a 400 ApiException before the server or
 * callback is touched. The directory route delegates to the supplied chooseDirectory callback
 * rather than the server.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace RalroRen.Desktop.Ftp;

public static class FtpInstallationEndpoints
{
    public static void MapFtpInstallation(this WebApplication app, LocalFtpServer server, Func<CancellationToken, Task<string?>> chooseDirectory)
    {
        app.MapGet("/api/desktop/ftp-installation", (HttpContext context) =>
        {
            RequireRequest(context);
            return Results.Json(server.State);
        });

        // The body is bound to FtpInstallationRequest, so unknown JSON properties are rejected
        // during binding.
        app.MapPost("/api/desktop/ftp-installation", async (HttpContext context, FtpInstallationRequest request, CancellationToken ct) =>
        {
            RequireRequest(context);
            return Results.Json(await server.InstallAsync(request, ct));
        });

        app.MapPost("/api/desktop/ftp-installation/start", async (HttpContext context, CancellationToken ct) =>
        {
            RequireRequest(context, empty: true);
            return Results.Json(await server.StartAsync(ct));
        });

        app.MapPost("/api/desktop/ftp-installation/stop", async (HttpContext context, CancellationToken ct) =>
        {
            RequireRequest(context, empty: true);
            return Results.Json(await server.StopAsync(ct));
        });

        app.MapPost("/api/desktop/ftp-installation/test", async (HttpContext context, CancellationToken ct) =>
        {
            RequireRequest(context, empty: true);
            return Results.Json(await server.TestAsync(ct));
        });

        app.MapPost("/api/desktop/ftp-installation/directory", async (HttpContext context, CancellationToken ct) =>
        {
            RequireRequest(context, empty: true);
            var directory = await chooseDirectory(ct);
            // A null result from the picker yields canceled true with directory null; any string,
            // even an empty one, counts as chosen.
            return Results.Json(new { canceled = directory is null, directory });
        });
    }

    private static void RequireRequest(HttpContext context, bool empty = false)
    {
        // A query string fails on every route; with empty set, a positive Content-Length or a body
        // the server detects as possible (such as chunked transfer without a length) also fails,
        // so action routes take no payload.
        if (context.Request.QueryString.HasValue || (empty && ((context.Request.ContentLength ?? 0) > 0 || context.Features.Get<IHttpRequestBodyDetectionFeature>()?.CanHaveBody == true)))
        {
            throw new global::RalroRen.Web.Database.ApiException(400, "ftp_request", "Nieprawidłowe parametry operacji FTP.");
        }
    }
}
