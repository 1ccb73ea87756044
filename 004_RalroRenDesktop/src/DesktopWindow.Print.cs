using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RalroRen.Web.Database;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    private bool _screenshotQueued;

    /// <summary>
    /// The preview's mail button: the main window comes forward and its page is told which job to
    /// attach; the page then fetches the attachment from /api/desktop/print-mail.
    /// </summary>
    private void PreparePrintMail(string jobId, bool duplicate)
    {
        if (_shutdownInProgress || IsDisposed || _browser.CoreWebView2 is not { } browser) return;
        browser.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "desktop-print-mail", jobId, duplicate }));
        Activate();
        _browser.Focus();
    }

    /// <summary>
    /// The attachment of a print job for a mail: a PDF (or the mail HTML for format "html") of the
    /// preview being looked at, or of a hidden preview without a format. The preview is minimised so
    /// the mail can be written beside the main window.
    /// </summary>
    private void MapPrintMail(WebApplication app) => app.MapPost("/api/desktop/print-mail",
        async (HttpContext context, PrintMailRequest request, PrintJobStore jobs, CancellationToken ct) =>
        {
            RejectHelpQuery(context);
            if (request.Format is not (null or "pdf" or "html"))
                throw new ApiException(400, "print_mail_format", "Nieznany format załącznika wydruku.");
            var job = jobs.GetPrintable(request.JobId);
            if (_shutdownInProgress || IsDisposed) throw new ApiException(409, "desktop_not_ready", "Okno aplikacji jest zamykane.");
            var export = new PrintMailExport { request = request, job = job, owner = this };
            var (pdf, html) = await InvokeAsync(export.ExportAsync, ct);
            BeginInvoke(export.MinimizePreview);
            return Results.Json(new
            {
                jobId = job.Id,
                title = job.Title,
                pdf = pdf is null ? null : Convert.ToBase64String(pdf),
                html
            });
        });

    /// <summary>
    /// Takes a picture of this window once the current key press is handled and opens it for
    /// editing; false while one is pending or the window is closing.
    /// </summary>
    private bool QueueScreenshot()
    {
        if (_screenshotQueued || _shutdownInProgress || IsDisposed || !IsHandleCreated || WindowState == FormWindowState.Minimized)
            return false;
        _screenshotQueued = true;
        BeginInvoke(() =>
        {
            try
            {
                if (_shutdownInProgress || IsDisposed) return;
                // The browser draws outside Windows Forms, so the screen itself is copied.
                var bounds = RectangleToScreen(ClientRectangle);
                var image = new Bitmap(bounds.Width, bounds.Height);
                using (var graphics = Graphics.FromImage(image))
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                new ScreenshotWindow(image).Show(this);
            }
            catch (Exception error) { LogWindowError(error, "desktop_screenshot"); }
            finally { _screenshotQueued = false; }
        });
        return true;
    }

    /// <summary>
    /// Prints a job on the named Windows printer without a dialog, through a hidden preview; the
    /// session authorises the print once the page is loaded. A printer fault is answered with its
    /// reason rather than as an error.
    /// </summary>
    private async Task<IResult> PrintDirectJobAsync(DirectPrintRequest request, DatabaseSession database, PrintJobStore jobs, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.PrinterName) || request.PrinterName.Length > 260 ||
            request.PrinterName.IndexOfAny(['\0', '\r', '\n']) >= 0)
            throw new ApiException(400, "invalid_printer_name", "Wybierz drukarkę Windows.");
        var print = new DirectPrintJob
        {
            request = request,
            job = jobs.GetPrintable(request.JobId),
            database = database,
            ct = ct,
            jobs = jobs,
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            owner = this
        };
        if (!await Task.Run(print.PrinterExists, ct))
            throw new ApiException(404, "printer_unavailable", "Wybrana drukarka nie jest dostępna w systemie Windows.");
        if (_webEnvironment is null || _shutdownInProgress || IsDisposed)
            throw new ApiException(409, "desktop_not_ready", "Poczekaj na uruchomienie okna aplikacji.");
        BeginInvoke(print.Print);
        try { await print.completion.Task; }
        catch (InvalidOperationException error) { return Results.Json(new { ok = false, reason = error.Message }); }
        return Results.Json(new { ok = true });
    }

    /// <summary>
    /// A mail or text draft of an add-on saved to a file the user chooses: the message (eml) or its
    /// preview text (txt).
    /// </summary>
    private void MapAddonFileExport(WebApplication app) => app.MapPost("/api/desktop/addons/export",
        async (HttpContext context, ExportAddonRequest request, CancellationToken ct) =>
        {
            RejectHelpQuery(context);
            AddonDraftPreview preview = AddonDrafts.Preview(request.Kind, request.Draft);
            var (content, extension) = request.Format switch
            {
                "eml" when preview.Eml is not null => (preview.Eml, "eml"),
                "txt" => (preview.PreviewText, "txt"),
                _ => throw new ApiException(400, "addon_export_format", "Ten format eksportu nie jest dostępny.")
            };
            var name = string.Concat((preview.Title.Length > 0 ? preview.Title : "szablon")
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var destination = await ChooseDatabaseFileAsync(true, name + "." + extension, ct, extension, "Eksportuj szablon");
            if (destination is null) return Results.Json(new { cancelled = true, saved = false });
            var bytes = System.Text.Encoding.UTF8.GetBytes(content);
            await using var source = new MemoryStream(bytes, writable: false);
            try { await BackupFileWriter.SaveAsync(source, destination, ct); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new ApiException(422, "addon_export_write", "Nie udało się zapisać szablonu. Sprawdź dostęp do folderu.");
            }
            return Results.Json(new { cancelled = false, saved = true, fileName = Path.GetFileName(destination), bytes = bytes.Length });
        });
}
