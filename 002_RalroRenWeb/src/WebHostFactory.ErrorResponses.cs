/*
 * Builds the JSON error responses for the web API and decides which API paths skip the license
 * check. Failures are recorded in the ErrorJournal once per request, tracked by the
 * ErrorRecordedKey item. RecordHttpException or MarkUserMessage run first and leave flags and the
 * failing exception in HttpContext.Items. Error then reads those items to choose between a
 * recorded error and a user-facing notice. It gives a database-owned exception to DatabaseSession
 * for script handling before it writes the body.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using System.Diagnostics.CodeAnalysis;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Mail;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
namespace RalroRen.Web;

public static partial class WebHostFactory
{
    /// <summary>
    /// Logout helper that never fails the logout because of the fiscal device: any error other than
    /// cancellation is journaled and swallowed, while cancellation still propagates to the caller.
    /// </summary>
    private static async Task DisconnectFiscal(
        FiscalService fiscal,
        ErrorJournal errors,
        CancellationToken ct)
    {
        try { await fiscal.DisconnectAsync(ct); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            errors.RecordException(error, "fiscal", "logout_disconnect", "fiscal_disconnect");
        }
    }

    /// <summary>
    /// True when the path matches any listed exemption; the negated chain of inequalities is false
    /// as soon as one entry matches. Under /api/profiles only paths not ending in "/connect" are
    /// exempt, so "/api/profiles/3" is exempt and "/api/profiles/3/connect" is not. That suffix
    /// test is ordinal and case-sensitive, unlike the PathString comparisons.
    /// </summary>
    private static bool LicenseExempt(PathString path) =>
        !(path != "/api/bootstrap" &&
        path != "/api/status" &&
        path != "/api/disconnect" &&
        path != "/api/backup/status" &&
        path != "/api/desktop/services-status" &&
        path != "/api/desktop/mariadb-installation" &&
        !path.StartsWithSegments("/api/desktop/ftp-installation") &&
        !path.StartsWithSegments("/api/desktop/app-updates") &&
        !path.StartsWithSegments("/api/desktop/database-windows") &&
        !path.StartsWithSegments("/api/desktop/publisher") &&
        !path.StartsWithSegments("/api/desktop/help") &&
        !path.StartsWithSegments("/api/tools/service") &&
        !path.StartsWithSegments("/api/desktop/service") &&
        path != "/api/logout" &&
        (!path.StartsWithSegments("/api/profiles") ||
            path.Value!.EndsWith("/connect", StringComparison.Ordinal)) &&
        !path.StartsWithSegments("/api/license") &&
        !path.StartsWithSegments("/api/help") &&
        !path.StartsWithSegments("/api/programs") &&
        !path.StartsWithSegments("/api/developer") &&
        path != "/api/tools/logs" &&
        path != "/api/tools/uptime" &&
        !path.StartsWithSegments("/api/settings/local") &&
        !path.StartsWithSegments("/api/settings/devices") &&
        !path.StartsWithSegments("/api/interface/languages") &&
        path != "/api/interface/preferences" &&
        path != "/api/desktop" &&
        path != "/api/desktop/shutdown" &&
        path != "/api/devices/fiscal/connection" &&
        path != "/api/devices/fiscal/discover" &&
        path != "/api/devices/fiscal/jobs" &&
        path != "/api/devices/fiscal/disconnect" &&
        !path.StartsWithSegments("/api/devices/fiscal/jobs") &&
        !path.StartsWithSegments("/api/errors"));

    /// <summary>
    /// Returns false for errors that are neither validation nor expected, leaving them to be
    /// recorded as real failures. The items set here make Error skip journaling and send the error
    /// as a notice or as field errors.
    /// </summary>
    private static bool MarkUserMessage(HttpContext context, ApiException error)
    {
        // A validation error with no field errors still gets an empty dictionary, so Error still
        // sees it as validation.
        if (ApiUserMessages.IsValidation(error))
            context.Items["form-validation"] = error.FieldErrors ?? new Dictionary<string, string>();
        else if (ApiUserMessages.IsExpected(error))
        {
            context.Items["operation-notice"] = true;
            if (error.PascalNotices is { } notices)
                context.Items["pascal-notices"] = notices;
        }
        else return false;
        return true;
    }
    /// <summary>
    /// Writes nothing once the response has started, the client has gone away or the host is
    /// shutting down.
    /// </summary>
    private static async Task Error(
        HttpContext context,
        int status,
        string code,
        string message,
        bool writeUnconfirmed = false)
    {
        if (context.Response.HasStarted ||
            context.RequestAborted.IsCancellationRequested ||
            context.RequestServices
                .GetRequiredService<IHostApplicationLifetime>()
                .ApplicationStopping.IsCancellationRequested) return;
        var formErrors = context.Items["form-validation"] as
            IReadOnlyDictionary<string, string>;
        ErrorReceipt? receipt = null;
        // Journals only real failures that RecordHttpException has not already recorded for this
        // request.
        if (!context.Items.ContainsKey("operation-notice") &&
            formErrors == null && !context.Items.ContainsKey(ErrorRecordedKey))
        {
            receipt = context.RequestServices.GetRequiredService<ErrorJournal>()
                .RecordDiagnostic("http", HttpOperation(context), code, message, status);
            context.Items[ErrorRecordedKey] = receipt;
            if (receipt.Persisted)
                context.Response.Headers["X-Error-Id"] = receipt.Id;
        }
        context.Response.StatusCode = status;
        var handled = false;
        // Both items exist only when RecordHttpException received an owner, so the database
        // session can run its exception handling for that source before the reply is built.
        if (context.Items[typeof(DatabaseSession.ExceptionOwner)] is
                DatabaseSession.ExceptionOwner source &&
            context.Items[typeof(Exception)] is Exception exception)
        {
            var lifecycle = await context.RequestServices
                .GetRequiredService<DatabaseSession>()
                .HandleSourceExceptionAsync(source, exception, context.RequestAborted);
            // On success the pending schema repair offer is dropped, because the structure was
            // already rebuilt and the user is told to retry.
            if (lifecycle?.Completed == true && lifecycle.StructureRebuilt)
            {
                context.Items.Remove(typeof(ListSchemaRepair));
                message += " Skrypt odbudował strukturę. Ponów operację w tym oknie.";
            }
            else if (lifecycle != null &&
                !lifecycle.Completed &&
                lifecycle.Diagnostics is { Count: > 0 })
            {
                message += " Skrypt fonexception nie zakończył obsługi błędu. " +
                    "Szczegóły zapisano w dzienniku.";
            }
            // When the handler reported the error, it is not turned into a notice; when it handled
            // it silently, the error becomes a notice.
            handled = lifecycle?.ReportRequested == true;
            if (lifecycle?.Completed == true && lifecycle.ExceptionHandled
                && !handled)
            {
                context.Items["operation-notice"] = true;
            }
        }
        // A notice decided after journaling still hides the error id: the header is removed and
        // the receipt is cleared, so no errorId or submission token is sent.
        var notice = context.Items.ContainsKey("operation-notice");
        if (notice || formErrors != null)
            context.Response.Headers.Remove("X-Error-Id");
        receipt = notice || formErrors != null
            ? null : context.Items[ErrorRecordedKey] as ErrorReceipt;
        var runtime = context.RequestServices
            .GetRequiredService<LegacyRuntimeMode>();
        ErrorIncident? incident = null;
        // Full incident details are attached only in debug mode or with the developer license, and
        // only for a persisted receipt; a failed lookup leaves incident null.
        if (runtime.DebugMode || context.RequestServices
                .GetRequiredService<LicenseService>().DeveloperEnabled)
            if (receipt?.Persisted == true)
                try
                {
                    incident = context.RequestServices
                        .GetRequiredService<ErrorJournal>().Get(receipt.Id);
                }
                catch { /* Zgłoszenie pozostaje bezpiecznym fallbackiem. */ }
        var submissionToken = receipt?.Persisted == true
            ? context.RequestServices.GetRequiredService<ErrorSubmissionService>()
                .Grant(receipt.Id)
            : null;
        // Every field is always present, null when unused, so the client can rely on one fixed
        // shape.
        await context.Response.WriteAsJsonAsync(new
        {
            error = message,
            errorCode = code,
            errorId = receipt?.Id,
            submissionToken,
            incident,
            repair = notice
                ? null
                : context.Items[typeof(ListSchemaRepair)] as ListSchemaRepair,
            handled,
            notice,
            userMessages = context.Items["pascal-notices"]
                as IReadOnlyList<PascalMessage>,
            unconfirmed = writeUnconfirmed,
            validation = formErrors != null,
            fieldErrors = formErrors
        }, context.RequestAborted);
    }

    /// <summary>
    /// Uses the route template, such as "GET /api/items/{id}", when an endpoint matched; otherwise
    /// it uses the redacted raw path, so ids in the URL do not split operations apart.
    /// </summary>
    private static string HttpOperation(HttpContext context)
    {
        var endpoint = context.GetEndpoint() is RouteEndpoint route
            ? route.RoutePattern.RawText
            : ErrorRedaction.Route(context.Request.Path.Value);
        return context.Request.Method + " " + endpoint;
    }

    private static void RecordHttpException(
        HttpContext context,
        Exception error,
        string code,
        int status,
        DatabaseSession.ExceptionOwner? owner = null)
    {
        // Records at most once per request, so a later Error call reuses this receipt instead of
        // journaling again.
        if (context.Items.ContainsKey(ErrorRecordedKey)) return;
        // The exception is stored for Error only with an owner, and this must happen before Error
        // runs.
        if (owner.HasValue)
        {
            context.Items[typeof(DatabaseSession.ExceptionOwner)] = owner.Value;
            context.Items[typeof(Exception)] = error;
        }
        var receipt = context.RequestServices.GetRequiredService<ErrorJournal>()
            .RecordException(error, "http", HttpOperation(context), code,
                status, context.TraceIdentifier);
        context.Items[ErrorRecordedKey] = receipt;
        // Headers can no longer change after the response has started, so the id is then only kept
        // in Items.
        if (receipt.Persisted && !context.Response.HasStarted)
            context.Response.Headers["X-Error-Id"] = receipt.Id;
    }
}
