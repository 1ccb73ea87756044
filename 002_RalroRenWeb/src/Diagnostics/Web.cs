/*
 * Serves the error journal over HTTP: it stores UI activity history, takes and checks client error
 * reports, lets developers list journaled incidents and sent reports, and runs a token-guarded
 * flow to preview, send and submit one report. A client report is size-capped and validated before
 * ErrorJournal records it. When the journal persists the report, the response carries a submission
 * token, and each submission endpoint checks that token from the X-Error-Report-Token header
 * before doing anything else. A logger provider sends host log entries at Error level and above
 * into the same journal. Two records describe a Pascal invocation and its arguments, each with
 * truncation flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Diagnostics;

/// <summary>
/// Disallow makes deserialization throw a JsonException when the clear request has any JSON
/// property other than Scope.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
file sealed record SentErrorReportClear(string Scope);

public static class ErrorJournalEndpoints
{
    public static void MapErrorJournalEndpoints(this WebApplication app)
    {
        app.MapGet("/api/errors/activity", (DatabaseSession database) =>
        {
            return Results.Json(database.UiActivityStatus());
        });
        app.MapPost("/api/errors/activity", async (HttpContext context, DatabaseSession database,
            CancellationToken ct) =>
        {
            // A declared length over the cap gets a 413 before any body is read. A request with no
            // Content-Length has a null length, so the comparison is false and the body-size limit
            // below is what applies.
            if (context.Request.ContentLength > 16_000)
                throw new ApiException(413, "ui_activity_size",
                    "Historia aktywności przekracza limit rozmiaru.");
            // Lowering the server's body limit also covers chunked bodies. This step is skipped if
            // the feature is absent or already read-only.
            if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
                limit.MaxRequestBodySize = 16_000;
            var report = await context.Request.ReadFromJsonAsync<UiActivityRequest>(ct)
                ?? throw new ApiException(400, "ui_activity_history", "Brakuje historii aktywności.");
            return Results.Json(await database.RecordUiActivityAsync(report, ct));
        });
        app.MapPost("/api/errors/client", async (
            HttpContext context, ErrorJournal journal, ErrorSubmissionService submissions,
            LicenseService license, LegacyRuntimeMode mode, CancellationToken ct) =>
        {
            if (context.Request.ContentLength > 20_000)
                throw new ApiException(413, "error_report_size", "Raport błędu przekracza limit rozmiaru.");
            if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
                limit.MaxRequestBodySize = 20_000;
            var report = await context.Request.ReadFromJsonAsync<ClientErrorReport>(ct)
                ?? throw new ApiException(400, "error_report_invalid", "Brakuje raportu błędu interfejsu.");
            // Source must be one of the four listed values, and Operation must be present with at
            // most 240 characters. For the other fields, null counts as length 0. For example, a
            // null Code passes, while a Stack of 12,001 characters is rejected with 400.
            if (report.Source is not ("error" or "unhandledrejection" or "network" or "ui")
                || string.IsNullOrEmpty(report.Operation)
                || report.Operation.Length > 240
                || (report.Code?.Length ?? 0) > 100
                || (report.Message?.Length ?? 0) > 2_000
                || (report.Stack?.Length ?? 0) > 12_000
                || (report.ErrorType?.Length ?? 0) > 100)
                throw new ApiException(400, "error_report_invalid", "Niepoprawny format raportu błędu interfejsu.");
            var receipt = journal.RecordClient(report);
            // Full incident details are returned only for a persisted report, and only when the
            // developer license, debug mode or turbo mode is on. In every other case details is
            // null.
            var incident = receipt.Persisted && (license.DeveloperEnabled
                || mode.DebugMode || mode.Turbo) ? journal.Get(receipt.Id) : null;
            // A token is granted only for a persisted receipt, since a report that was not
            // persisted has nothing to submit later. The submission endpoints check this same
            // token.
            return Results.Json(new
            {
                id = receipt.Id,
                persisted = receipt.Persisted,
                submissionToken = receipt.Persisted ? submissions.Grant(receipt.Id) : null,
                details = incident,
            });
        });
        app.MapGet("/api/errors", (int? limit, ErrorJournal journal,
            DeveloperAccess access) =>
        {
            access.RequireEnabled();
            // When the query string has no limit, the list defaults to 100 entries.
            return Results.Json(journal.List(limit ?? 100));
        });
        app.MapGet("/api/errors/{id}", (string id, ErrorJournal journal,
            DeveloperAccess access) =>
        {
            access.RequireEnabled();
            return Results.Json(journal.Get(id));
        });
        app.MapGet("/api/errors/sent", async (
            int? offset, bool? summary, bool? refresh,
            HttpContext context, DeveloperAccess access,
            ErrorSubmissionService submissions, CancellationToken ct) =>
        {
            access.RequireEnabled();
            // no-store stops caches from serving an old list of sent reports.
            context.Response.Headers.CacheControl = "no-store";
            // Each flag is true only when the query value is exactly true, so a missing flag means
            // false. A missing offset means 0.
            return Results.Json(await submissions.ListSentAsync(
                offset ?? 0, summary is true, refresh is true, ct));
        });
        app.MapPost("/api/errors/sent/clear", async (
            HttpContext context, DeveloperAccess access,
            ErrorSubmissionService submissions, CancellationToken ct) =>
        {
            access.RequireEnabled();
            var request = await ReadSubmission<SentErrorReportClear>(context, ct);
            submissions.ClearSent(request.Scope);
            return Results.NoContent();
        });
        app.MapPost("/api/errors/{id}/submission/preview", async (
            string id, HttpContext context, ErrorSubmissionService submissions,
            DatabaseSession database, CancellationToken ct) =>
        {
            // Access is checked before the body is read, so a request with a wrong or missing
            // token fails without being parsed.
            await submissions.RequireAccessAsync(
                id, (string?)context.Request.Headers["X-Error-Report-Token"], database, ct);
            var input = await ReadSubmission<ErrorSubmissionInput>(context, ct);
            return Results.Json(submissions.Preview(id, input, null));
        });
        app.MapPost("/api/errors/{id}/submission/send", async (
            string id, HttpContext context, ErrorSubmissionService submissions,
            DatabaseSession database, CancellationToken ct) =>
        {
            await submissions.RequireAccessAsync(
                id, (string?)context.Request.Headers["X-Error-Report-Token"], database, ct);
            var request = await ReadSubmission<ErrorSubmissionSend>(context, ct);
            var result = await submissions.SendAsync(id, request, ct);
            return Results.Json(result);
        });
        app.MapPost("/api/errors/{id}/submission/submit", async (
            string id, HttpContext context, ErrorSubmissionService submissions,
            DatabaseSession database, CancellationToken ct) =>
        {
            await submissions.RequireAccessAsync(
                id, (string?)context.Request.Headers["X-Error-Report-Token"], database, ct);
            // Submit reads no body; it acts only on the report id and the token check above.
            var result = await submissions.SubmitAsync(id, ct);
            return Results.Json(result);
        });
    }

    /// <summary>
    /// Shared by the submission endpoints, with a 24,000-byte cap applied in two steps, as for
    /// client reports. A body that is the JSON literal null deserializes to null and gets a 400.
    /// </summary>
    private static async Task<T> ReadSubmission<T>(HttpContext context, CancellationToken ct)
    {
        if (context.Request.ContentLength > 24_000)
            throw new ApiException(413, "error_report_size", "Zgłoszenie przekracza limit rozmiaru.");
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
            limit.MaxRequestBodySize = 24_000;
        return await context.Request.ReadFromJsonAsync<T>(ct)
            ?? throw new ApiException(400, "error_submission_input", "Brakuje danych zgłoszenia.");
    }
}

/// <summary>
/// Every logger it creates writes into the one ErrorJournal it was given, and the provider holds
/// nothing that needs disposing.
/// </summary>
public sealed class ErrorJournalLoggerProvider : ILoggerProvider
{
    private readonly ErrorJournal journal;

    public ErrorJournalLoggerProvider(ErrorJournal journal) => this.journal = journal;

    public ILogger CreateLogger(string categoryName) => new JournalLogger(journal, categoryName);

    public void Dispose()
    {
    }

    private sealed class JournalLogger : ILogger
    {
        private readonly ErrorJournal journal;
        private readonly string source;

        public JournalLogger(ErrorJournal journal, string category)
        {
            this.journal = journal;
            source = category;
        }

        /// <summary>
        /// Scopes are not tracked, so scope data never reaches the journal.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Only Error and Critical pass; every lower level is ignored by Log.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Error;

        public void Log<TState>(
            LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            // The code comes only from the event id. For example, event id 0 gives "log_0".
            var code = $"log_{eventId.Id}";
            if (exception is not null)
            {
                // An entry with an exception is recorded through RecordException and returns
                // early, so it does not also produce the diagnostic entry below.
                journal.RecordException(exception, "host", source, code);
                return;
            }
            // Neither state nor formatter is used, so the logged message text never reaches the
            // journal.
            journal.RecordDiagnostic("host", source, code,
                "Host zgłosił błąd bez wyjątku. Treść logu pominięta, aby nie zapisywać danych żądania.");
        }
    }
}

/// <summary>
/// Truncated is an init-only flag that defaults to false unless the code building the record sets
/// it.
/// </summary>
public sealed record ErrorPascalArgument(
    string Name,
    string Type,
    string Value)
{
    public bool Truncated { get; init; }
}

/// <summary>
/// ActionKey and Caption are optional, and ArgumentsTruncated defaults to false unless set at
/// construction.
/// </summary>
public sealed record ErrorPascalInvocation(
    string UnitName,
    string Function,
    IReadOnlyList<ErrorPascalArgument> Arguments)
{
    public string? ActionKey { get; init; }
    public string? Caption { get; init; }
    public bool ArgumentsTruncated { get; init; }
}
