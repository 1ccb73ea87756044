using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RalroRen.Web.Database;
using RalroRen.Web.Printing;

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
}
