/*
 * Supplies the handlers that the embedded web server and the WebView2 browser call on the desktop
 * window: saving and importing database backup files through native file dialogs, registering
 * desktop services, request middleware, print preview windows, and browser navigation and popup
 * filtering. Many handlers run off the UI thread, so they check `_shutdownInProgress` and
 * `IsDisposed` and then move window work onto the UI thread with Invoke, BeginInvoke or
 * InvokeAsync. Shared state such as `_printPreview`, `_applicationUri` and `_webEnvironment` ties
 * the print preview, navigation and voice-typing handlers to the window's lifetime.
 */
using System.Text.Json.Serialization;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Printing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// The job is fetched first so its file name can seed the save dialog. A name ending in ".xml"
    /// in any letter case selects the "xml" download kind; other names pass null.
    /// </summary>
    private async Task<IResult> SaveDatabaseFileAsync(
        SaveDatabaseFileRequest request,
        DatabaseBackups backups,
        CancellationToken ct)
    {
        var job = await backups.GetJobAsync(request.JobId, ct);
        var destination = await ChooseDatabaseFileAsync(
            true,
            job.FileName,
            ct,
            downloadKind: job.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "xml" : null,
            dialogTitle: "Zapisz kopię bazy danych");
        // If the dialog is dismissed, the method returns before the job file is opened, and the
        // job is not marked saved.
        if (destination is null) return Results.Json(new { cancelled = true, saved = false });

        // The job stream is opened only after a destination is chosen. `await using` disposes it
        // when the method returns, including on the error path.
        await using var source = await backups.OpenJobFileAsync(request.JobId, ct);
        try
        {
            await BackupFileWriter.SaveAsync(source, destination, ct);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(422, "backup_file_write", "Nie udało się zapisać pliku kopii. Sprawdź folder i ilość wolnego miejsca.");
        }
        // The job is marked saved only after the write succeeds, so a failed write leaves it
        // unmarked.
        await backups.MarkSavedAsync(request.JobId, ct, "desktop");
        return Results.Json(new { cancelled = false, saved = true, fileName = Path.GetFileName(destination), sizeBytes = job.SizeBytes });
    }

    private async Task<IResult> OpenDatabaseFileAsync(
        OpenDatabaseFileRequest request,
        DatabaseBackups backups,
        DatabaseSession database,
        CancellationToken ct)
    {
        // The first check rejects a request before any dialog is shown.
        await RequireFileConnectionAsync(database, request.ConnectionId, ct);
        var sourcePath = await ChooseDatabaseFileAsync(false, "", ct, downloadKind: "migration");
        if (sourcePath is null) return Results.Json(new { cancelled = true });
        // The check is repeated after the dialog returns, so the import is checked against the
        // connection state after the user's wait, not only the state before it.
        await RequireFileConnectionAsync(database, request.ConnectionId, ct);
        try
        {
            // The file is opened read-only with shared reads, a 64 KB buffer and sequential
            // asynchronous I/O. The archive password from the request is passed through to the
            // import.
            await using var source = new FileStream(
                sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var result = await backups.ImportJobAsync(
                source, Path.GetFileName(sourcePath), request.ConnectionId , ct,
                request.ArchivePassword);
            return Results.Json(result);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(422, "backup_file_read", "Nie udało się odczytać wybranego pliku kopii lub migracji. Sprawdź dostęp do pliku.");
        }
    }

    /// <summary>
    /// Statistics are registered only when present, and shared profiles only for a machine-wide
    /// install.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(_windows.ProgramAssignment);
        var statistics = _windows.UsageStatistics;
        if (statistics is not null)
            services.AddSingleton(statistics);
        if (_windows.MachineInstall)
            services.AddSingleton(DesktopMachineInstallation.SharedProfiles());
    }

    /// <summary>
    /// Invoke blocks the calling thread until the dialog closes. The first argument is the text and
    /// the second the title, and the dialog result is cast to int.
    /// </summary>
    private int ShowDialog(IReadOnlyList<object?> arguments)
        => (int)Invoke(() => DesktopMessageDialog.Show(
            this,
            Convert.ToString(arguments[0]) ?? string.Empty,
            Convert.ToString(arguments[1]) ?? ProductIdentity.Brand.DisplayName,
            showCancel: true));

    private void ShowMessage(Web.Pascal.PascalMessage message)
    {
        Invoke(() => DesktopMessageDialog.Show(
            this,
            message.Text,
            message.Title ?? ProductIdentity.Brand.DisplayName,
            developerOnly: message.DeveloperOnly));
    }

    /// <summary>
    /// The callbacks are registered before `next` runs, and `OnCompleted` defers them until the
    /// response has finished. Each callback therefore acts after the client has its reply.
    /// </summary>
    private async Task InspectContextAsync(HttpContext context, RequestDelegate next)
    {
        if (context.Request.Path == "/api/license/developer")
        {
            context.Response.OnCompleted(() =>
            {
                // BeginInvoke queues the menu refresh on the UI thread without blocking the
                // request. The refresh is skipped once shutdown has begun or the form is disposed.
                if (!_shutdownInProgress && !IsDisposed)
                    BeginInvoke(() => _contextMenus?.RefreshDeveloper());
                return Task.CompletedTask;
            });
        }
        if (HttpMethods.IsPost(context.Request.Method)
            && (context.Request.Path == "/api/logout"
                || context.Request.Path == "/api/disconnect"))
        {
            context.Response.OnCompleted(() =>
            {
                var statusCode = context.Response.StatusCode;
                // Document windows close only after a 2xx logout or disconnect; an error status
                // leaves them open.
                if (statusCode is >= 200 and < 300)
                    RequestDocumentWindowsClose();
                return Task.CompletedTask;
            });
        }
        await next(context);
    }

    /// <summary>
    /// Returns a snapshot for the page. `printPreviewReady` is false and `printPreviewJob` is null
    /// when no preview window exists.
    /// </summary>
    private IResult ReadState() => Results.Json(new
    {
        shell = "desktop",
        ready = _navigationCompleted,
        title = ProductIdentity.Brand.DisplayName,
        printPreviewReady = _printPreview?.Ready == true,
        printPreviewJob = _printPreview?.JobId,
    });

    private IResult OpenPrintPreview(
        OpenPrintRequest request,
        PrintJobStore jobs,
        Web.Programs.ProgramSelection programs)
    {
        // The job is looked up before the readiness check, so a bad job id fails even while the
        // window is still starting.
        var job = jobs.GetPrintable(request.JobId);
        if (_webEnvironment is null || _shutdownInProgress)
            throw new ApiException(409, "desktop_not_ready", "Poczekaj na uruchomienie okna aplikacji.");
        // Self-test runs use no preferences; otherwise the selected program id is used, falling
        // back to 63 when none is selected.
        var preferences = _options.SelfTest
            ? null
            : PrintPreviewPreferences.ForProgram(
                programs.SelectedId ?? 63,
                _application!.Configuration);
        // The window is built later on the UI thread, and 202 returns immediately. Any existing
        // preview is closed first, and FormClosed clears the field when the window goes away.
        BeginInvoke(() =>
        {
            if (_shutdownInProgress || IsDisposed) return;
            _printPreview?.Close();
            _printPreview = new PrintPreviewWindow(
                job, _applicationUri, _webEnvironment, PreparePrintMail, QueueScreenshot,
                defaultSend: false, preferences: preferences);
            _printPreview.FormClosed += (_, _) => _printPreview = null;
            _printPreview.Show(this);
        });
        return Results.Accepted(value: new { status = "opening", job = job.Id });
    }

    private async Task<IResult> ClosePrintPreviewAsync(OpenPrintRequest request)
    {
        // The id must be 32 hex digits without hyphens (the "N" format), otherwise the request
        // gets 400. During shutdown the method reports closed=false without touching the UI.
        if (!Guid.TryParseExact(request.JobId, "N", out _))
            throw new ApiException(400, "print_job_id", "Niepoprawny identyfikator podglądu.");
        if (_shutdownInProgress || IsDisposed) return Results.Ok(new { closed = false });
        var closed = await InvokeAsync(() =>
            PrintPreviewClosure.Close(_printPreview, request.JobId));
        return Results.Ok(new { closed });
    }

    private IResult ShutdownApplication(HttpContext context)
    {
        // The close waits until the 202 reply has been sent.
        context.Response.OnCompleted(() =>
        {
            RequestClose();
            return Task.CompletedTask;
        });
        return Results.Accepted();
    }

    private IResult ReturnToClientApplication(HttpContext context)
    {
        context.Response.OnCompleted(() =>
        {
            RequestDocumentWindowsClose();
            return Task.CompletedTask;
        });
        return Results.Accepted();
    }

    private void OnReloadFailed(Exception error) => LogWindowError(error, "desktop_browser_reload");

    private void OnBrowserKeyDown(object? sender, KeyEventArgs args)
    {
        // Only Ctrl+Alt+P is handled, and the key press is suppressed only when a screenshot was
        // actually queued.
        if (args.KeyData != (Keys.Control | Keys.Alt | Keys.P)) return;
        if (QueueScreenshot()) args.SuppressKeyPress = true;
    }

    private bool IsResetEnabled()
        => _application!.Services.GetRequiredService<Web.Licensing.LicenseService>().DeveloperEnabled;

    private void OnInspectFailed(Exception error) => LogWindowError(error, "desktop_inspect");

    private void OnScriptDialogFailed(Exception error) => LogWindowError(error, "desktop_script_dialog");

    private void OnNavigationStarting(
        object? sender,
        CoreWebView2NavigationStartingEventArgs navigation)
    {
        // Navigation is cancelled unless the target is absolute, has no query, and matches
        // `_applicationUri` up to the path. GetLeftPart drops the fragment, so the application URI
        // plus "#top" is allowed. The same URI plus "?a=1" is cancelled for its query, and a
        // different path is cancelled because the left part no longer matches.
        navigation.Cancel = !Uri.TryCreate(
                navigation.Uri,
                UriKind.Absolute,
                out var target)
            || target.Query.Length > 0
            || !string.Equals(
                target.GetLeftPart(UriPartial.Path),
                _applicationUri.AbsoluteUri,
                StringComparison.Ordinal);
    }

    private void OnNewWindowRequested(
        object? sender,
        CoreWebView2NewWindowRequestedEventArgs request)
    {
        // Handled is set before any check, so no new window is ever created; only the voice-typing
        // address goes on to the checks below.
        request.Handled = true;
        if (request.Uri != new Uri(_applicationUri, "/desktop/voice-typing").AbsoluteUri) return;
        // Voice typing starts only for a user-initiated request from the application document
        // while this window is in the foreground and not shutting down.
        if (!request.IsUserInitiated || _shutdownInProgress
            || !DesktopScriptDialogs.IsApplicationDocument(
                _applicationUri, request.OriginalSourceFrameInfo.Source)
            || !WindowsVoiceTyping.IsForeground(Handle)) return;
        // A hint is shown only when the browser has focus and Start fails. Without focus, the
        // request is silently dropped.
        if (_browser.ContainsFocus && !WindowsVoiceTyping.Start())
            BeginInvoke(() => DesktopMessageDialog.Show(
                this, "Ustaw kursor w polu tekstowym i naciśnij klawisze Windows + H.",
                "Dyktowanie", showCancel: false));
    }

    /// <summary>
    /// IsHandleCreated is tested before Handle, because reading Handle on an uncreated form would
    /// create it.
    /// </summary>
    private bool IsWindowsTranscriptionForeground() => !_shutdownInProgress && !IsDisposed
        && IsHandleCreated && WindowsVoiceTyping.IsForeground(Handle);

    private void OnScreenshotAccelerator() => QueueScreenshot();

    private void BringToFromSecondInstance()
    {
        if (_shutdownInProgress) return;
        // The window is restored first so that a minimized window can then be activated.
        DesktopPlatform.ShowWindowNative(Handle, DesktopNativeMethods.SwRestore);
        TransientFocusWindow.ActivateMain(this);
    }

    /// <summary>
    /// These request records reject unknown JSON properties and require every listed property to be
    /// present.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record ExportAddonRequest(
        [property: JsonRequired] string Kind,
        [property: JsonRequired] Web.Tools.AddonDraftRequest Draft,
        [property: JsonRequired] string Format);
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record AppVersionRequest([property: JsonRequired] string Version);
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record AppUpdateCancelRequest([property: JsonRequired] Guid DownloadId);
    /// <summary>
    /// Pairs a download id with the token source used to cancel it; Cancellation can hold the task
    /// of a cancellation in progress.
    /// </summary>
    private sealed record AppUpdateTransfer(Guid Id, CancellationTokenSource Scope)
    {
        public Task? Cancellation { get; set; }
    }

}
