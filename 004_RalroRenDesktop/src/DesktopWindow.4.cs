using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Printing;
using RalroRen.Web.Support;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// Unknown JSON properties in the request body are rejected at deserialization instead of being
    /// silently ignored; the same attribute guards the other request records below.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record SaveDatabaseFileRequest(string JobId);

    /// <summary>
    /// Unlike its neighbours, this record tolerates unknown JSON members, and both properties have
    /// defaults.
    /// </summary>
    private sealed record OpenDatabaseFileRequest(
        string ConnectionId,
        string? ArchivePassword = null
    )
    {
        /// <summary>
        /// Replaces the generated record ToString so that logging the request never prints the
        /// archive password or the connection id.
        /// </summary>
        public override string ToString() => "OpenDatabaseFileRequest { dane ukryte }";
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record OpenDatabaseWindowRequest([property: JsonRequired] int ProfileId);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record EmbeddedDatabaseRequest(
        [property: JsonRequired] string Database
    )
    {
        /// <summary>
        /// Kept as an init property outside the primary constructor, so it may be absent from the
        /// JSON while Database stays required.
        /// </summary>
        public string? ProgressId { get; init; }
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record SaveHelpReportRequest(
        [property: JsonRequired] string ReportId
    );

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record OpenHelpResourceRequest(
        [property: JsonRequired] string ResourceId
    );

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record NativeFieldExternalRequest(
        string Kind,
        string Value
    );

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record NativeFieldPathRequest(
        string Kind
    );

    private sealed record PrintMailRequest(
        string JobId,
        bool Duplicate = false,
        string? Format = null
    );

    private sealed class DesktopNavigationException : Exception;

    private async Task<IResult> ExportAddonAsync(
        HttpContext context,
        ExportAddonRequest? request,
        CancellationToken ct)
    {
        if (request is null)
        {
            return Results.Ok(new { ok = false, reason = "Eksport komponentu został przerwany." });
        }

        AddonDraftPreview preview;
        string text;
        // Only validation and invalid-operation errors become a reason for the user; other
        // exceptions from building the draft propagate.
        try
        {
            preview = _services.AddonBuilder.BuildDraft(request);
            text = _services.AddonBuilder.BuildTemplateText(preview);
        }
        catch (ValidationException ex)
        {
            return Results.Ok(new { ok = false, reason = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return Results.Ok(new { ok = false, reason = ex.Message });
        }

        var localPath = await ShowSaveFileDialogAsync(
            preview.FileDialogFilter,
            preview.FileName,
            preview.Kind == "tab"
                ? BuildLocalizedStringResource("addon-builder.save.dialogTitle.Tab", "Eksportuj zakładkę jako szablon tabeli")
                : BuildLocalizedStringResource("addon-builder.save.dialogTitle.Field", "Eksportuj pole niestandardowe jako szablon"));
        // An empty or whitespace path is treated as the user cancelling the dialog, reported with
        // cancelled = true.
        if (string.IsNullOrWhiteSpace(localPath))
        {
            return Results.Ok(new { ok = false, cancelled = true, reason = "Eksport szablonu został anulowany." });
        }

        try
        {
            // Użytkownik sam wskazał miejsce i nazwę pliku - to plik uniwersalny do wgrania
            // na dowolny serwer FTP, więc zawsze w formacie UTF-8/CRLF z BOM, niezależnie od tego,
            // jak go przygotowano wewnętrznie.
            await File.WriteAllBytesAsync(
                localPath,
                RalroRen.Web.Tools.TemplateFileFormatter.FormatForUniversal(text),
                ct);
        }
        catch (Exception ex)
        {
            return Results.Ok(new { ok = false, reason = $"Nie udało się zapisać szablonu: {ex.Message}" });
        }

        return Results.Ok(new
        {
            ok = true,
            localPath,
        });
    }

    private async Task<IResult> GetSupportTeamOnlineAsync(
        HttpContext context,
        DatabaseSession database,
        SupportLaunchService support,
        SupportReplyCounter counter,
        CancellationToken ct)
    {
        var databaseStatus = database.GetStatus();
        // An unconnected database is the only failure here answered with 400; other negative
        // outcomes are 200 with ok = false, which the page must check.
        if (!databaseStatus.Ready)
        {
            return Results.BadRequest(new { ok = false, reason = "Baza nie jest połączona." });
        }

        // Returns a code the page can tell apart from the generic failure, while the request
        // itself still succeeds.
        if (!databaseStatus.SupportAvailable)
        {
            return Results.Ok(new
            {
                ok = false,
                code = DatabaseReadOnlyException.SupportUnavailableCode,
                reason = "Dział Wsparcia jest niedostępny w tej bazie.",
            });
        }

        var launch = await support.CreateLaunchAsync(ct);
        var replyStatus = await counter.GetStatusAsync(ct);
        // The result is discarded; the call runs before the counters are refreshed, and its order
        // relative to the refresh is kept.
        _ = await counter.EnsureCategoryAsync(ct);
        // Ticket counters are refreshed only for a logged-in bug tracker user; otherwise the
        // status read above is returned as is.
        if (replyStatus.LoggedIn)
        {
            await counter.RefreshTicketCountersNowAsync(ct);
        }

        return Results.Ok(new
        {
            ok = true,
            supportOnline = launch.SupportOnline,
            onlineUserCount = launch.OnlineUserCount,
            onlineUserLabel = replyStatus.LoggedIn
                ? launch.DisplayLabel
                : $"{launch.OnlineUserCount} {(launch.OnlineUserCount == 1 ? "zalogowany" : "zalogowanych")}",
            replyNotificationsAvailable = replyStatus.Available,
            replyNotificationStatus = replyStatus.Message,
            repliesReady = replyStatus.Ready,
            loggedInToBugTracker = replyStatus.LoggedIn,
            supportRepliesCount = replyStatus.SupportRepliesCount,
            blockedRepliesCount = replyStatus.BlockedRepliesCount,
            attentionRepliesCount = replyStatus.UnreadCount,
            isNewSupportReply = replyStatus.NewestIsSupport,
            launchUrl = launch.LaunchUrl,
        });
    }

    private async Task<IResult> PrintMailAsync(
        HttpContext context,
        PrintMailRequest? request,
        DatabaseSession db,
        PrintJobStore jobs,
        CancellationToken ct)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.JobId))
        {
            return Results.Ok(new { ok = false, reason = "Brak identyfikatora joba." });
        }

        // The job is consumed before printing, so a failed or cancelled print leaves nothing to
        // retry with the same JobId, and a second request for it returns "Job niepowiązany".
        var (content, title) = await jobs.ConsumeWithTitleAsync(request.JobId, ct);
        if (content is null)
        {
            return Results.Ok(new { ok = false, reason = "Job niepowiązany." });
        }

        var duplicate = request.Duplicate;
        // A missing Format falls back to "seamless", so older callers that send only JobId keep
        // the default layout.
        var seamless = ResolveSeamless(request.Format ?? "seamless");
        try
        {
            await PrintSinglePdfAsync(content, title, duplicate, seamless);
        }
        catch (OperationCanceledException)
        {
            return Results.Ok(new { ok = false, cancelled = true, reason = "Anulowano drukowanie." });
        }
        catch (InvalidOperationException ex)
        {
            return Results.Ok(new { ok = false, reason = ex.Message });
        }

        return Results.Ok(new { ok = true });
    }

    private async Task<IResult> PrintDirectAsync(
        HttpContext context,
        DirectPrintRequest? request,
        DatabaseSession database,
        PrintJobStore jobs,
        CancellationToken ct)
    {
        // A null Printer is rejected here because the plain-text print call receives it directly.
        if (request is null || string.IsNullOrWhiteSpace(request.JobId) || request.Printer is null)
        {
            return Results.Ok(new { ok = false, reason = "Brak identyfikatora joba lub drukarki." });
        }

        // As with mail printing, the job is taken out of the store before the printer is
        // contacted.
        var content = await jobs.ConsumeAsync(request.JobId, ct);
        if (content is null)
        {
            return Results.Ok(new { ok = false, reason = "Job niepowiązany." });
        }

        try
        {
            await PrinterInformation.PrintPlainTextAsync(request.Printer, content, ct);
        }
        catch (OperationCanceledException)
        {
            return Results.Ok(new { ok = false, cancelled = true, reason = "Anulowano drukowanie." });
        }
        catch (Exception ex)
        {
            return Results.Ok(new { ok = false, reason = ex.Message });
        }

        return Results.Ok(new { ok = true });
    }
}
