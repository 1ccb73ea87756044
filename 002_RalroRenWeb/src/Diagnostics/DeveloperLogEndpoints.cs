/*
 * Maps four minimal-API routes for developer logs: one toggles capture for a session, one polls
 * captured lines, one downloads them as a text file, and one forwards them through
 * DeveloperLogDelivery. Every route first rejects the empty GUID. Download and send both call
 * Snapshot, which merges the session capture with recent fiscal support entries, using the lower
 * bound that the capture reports. Validation failures surface as a 400 ApiException flagged as
 * validation.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using RalroRen.Web.Database;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Diagnostics;

/// <summary>
/// Unknown JSON properties make deserialization fail, so a read body with extra fields is refused.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record DeveloperLogAction(
    string Action,
    string Module,
    string Menu,
    string Item,
    string Control);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record DeveloperLogRead(
    long After,
    DeveloperLogAction[] Actions);

internal static class DeveloperLogEndpoints
{
    internal static void MapDeveloperLogs(this WebApplication app)
    {
        app.MapPost("/api/developer/logs/capture", (DeveloperLogToggle request, DeveloperLogCapture logs) =>
        {
            RequireId(request.Id);
            logs.Set(request.Id, request.Enabled, request.ToDisk);
            return Results.NoContent();
        });

        app.MapPost(
            "/api/developer/logs/{id:guid}/read",
            async (Guid id, HttpContext context, DeveloperLogCapture logs, CancellationToken ct) =>
            {
                RequireId(id);
                // A declared length over 12 KiB is refused at once; the cap set below also limits
                // bodies without a declared length, when the server still allows the cap to
                // change.
                if (context.Request.ContentLength is > 12_288)
                    throw Invalid();
                var limit = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (limit is { IsReadOnly: false })
                    limit.MaxRequestBodySize = 12_288;
                var read = await context.Request.ReadFromJsonAsync<DeveloperLogRead>(ct) ?? throw Invalid();
                var actions = read.Actions ?? [];
                // After must not be negative, and there may be at most 24 actions; each needs an
                // Action identifier of 1–100 characters, and Module, Menu, Item and Control must
                // be null or identifier-shaped.
                if (read.After < 0 || actions.Length > 24 ||
                    actions.Any(action => action is null || !Identifier(action.Action) || !OptionalId(action.Module) ||
                        !OptionalId(action.Menu) || !OptionalId(action.Item) || !OptionalId(action.Control)))
                    throw Invalid();
                return Results.Json(logs.Read(id, read.After, actions));
            });

        app.MapGet("/api/developer/logs/{id:guid}/download", (
            Guid id,
            DeveloperLogCapture logs,
            FiscalDiagnosticLog fiscal) =>
        {
            RequireId(id);
            var entries = Snapshot(id, logs, fiscal);
            // Each entry is formatted with DeveloperLogCapture.Line and joined by the platform
            // newline; the file name uses local server time.
            var text = string.Join(Environment.NewLine, entries.Select(DeveloperLogCapture.Line));
            return Results.File(
                Encoding.UTF8.GetBytes(text),
                "text/plain; charset=utf-8",
                $"Meteoryt-developer-{DateTime.Now:yyyy-MM-dd-HHmmss}.log");
        });

        app.MapPost("/api/developer/logs/{id:guid}/send", async (
            Guid id,
            DeveloperLogCapture logs,
            FiscalDiagnosticLog fiscal,
            DeveloperLogDelivery sender,
            CancellationToken ct) =>
        {
            RequireId(id);
            var entries = Snapshot(id, logs, fiscal);
            return Results.Json(await sender.SendAsync(entries, ct));
        });
    }

    private static DeveloperLogEntry[] Snapshot(Guid id, DeveloperLogCapture logs, FiscalDiagnosticLog fiscal)
    {
        var session = logs.Snapshot(id, out var lowerBound);
        // Support entries are fetched for the current UTC time and bounded by the capture's lower
        // bound.
        var support = fiscal.SupportEntries(DateTimeOffset.UtcNow, 180_000, 475, lowerBound);
        if (support.Length == 0)
            return session;
        var limit = DeveloperLogDelivery.MaximumSnapshotLines;
        // Session fiscal lines are dropped in favour of the support set, and the newest session
        // lines fill the remaining room: with 75 support entries, the last 525 session entries
        // plus those 75, ordered by At, make 600.
        return session
            .Where(entry => entry.Source != "fiscal")
            .TakeLast(limit - support.Length)
            .Concat(support)
            .OrderBy(entry => entry.At)
            .ToArray();
    }

    private static bool Identifier(string? value) =>
        value is { Length: > 0 and <= 100 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private static bool OptionalId(string? value) => value is null || Identifier(value);

    /// <summary>
    /// The guid route constraint accepts Guid.Empty, so it is rejected here.
    /// </summary>
    private static void RequireId(Guid id) { if (id == Guid.Empty) throw Invalid(); }

    private static ApiException Invalid() => new(400, "developer_log_request", "Nieprawidłowe dane żądania logów.")
    { IsValidation = true };
}
