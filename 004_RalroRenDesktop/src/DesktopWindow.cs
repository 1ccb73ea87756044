/*
 * Registers the local HTTP endpoints through which the page in the WebView asks its desktop window
 * to act: open another database window on a fresh loopback port, open or save help material, start
 * the remote-help installer, show the support window and report support replies. Handlers first
 * check the request shape and the window's shutdown, handle and navigation state, then move UI
 * work onto the form's thread with BeginInvoke. Error roots, the workspace root, the database
 * semaphore and the FTP server live on Shared so every window uses one instance, while interlocked
 * integer flags keep two requests from opening a window or running remote help at the same time.
 * Journal notices reach the page as web messages only when they belong to this process and this
 * window's origin.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using RalroRen.Web.Support;
using RalroRen.Web.Tools;
using RalroRen.Desktop.Ftp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    private void MapDatabaseWindows(WebApplication app)
    {
        // Only the first window sets the shared error root, so each spawned window's error folder
        // (see the path built below) nests under one directory.
        Shared.ErrorRoot ??= app.Services.GetRequiredService<ErrorJournal>().DirectoryPath;
        // The root is a "window-workspaces" folder beside the configured workspace settings file,
        // or beside the default one; each spawned window later gets its own JSON file in it.
        Shared.WorkspaceRoot ??= Path.Combine(Path.GetDirectoryName(Path.GetFullPath(app.Configuration["WorkspaceSettingsPath"] ?? ProductIdentity.LocalPath("workspace.json")))!, "window-workspaces");
        app.MapGet("/api/desktop/database-windows/initial", (HttpContext context) =>
        {
            RequireEmbeddedQuery(context);
            // Exchange hands the initial profile to the first caller only; any later call, such as
            // after a page reload, receives null.
            return Results.Json(new { profile = Interlocked.Exchange(ref _initialProfileClaimed, 1) == 0 ? _initialProfile : null });
        });
        app.MapPost("/api/desktop/database-windows", async (HttpContext context, OpenDatabaseWindowRequest request, DatabaseProfiles profiles, CancellationToken ct) =>
        {
            RequireEmbeddedQuery(context);
            if (_shutdownInProgress || !_navigationCompleted) throw new ApiException(StatusCodes.Status409Conflict, "desktop_not_ready", "Poczekaj na uruchomienie okna aplikacji.");
            // Flag goes from 0 to 1 for one request at a time; the finally below always resets it,
            // but a request rejected here never enters that try, so it cannot clear another
            // request's flag.
            if (Interlocked.CompareExchange(ref _openingDatabaseWindow, 1, 0) != 0) throw new ApiException(StatusCodes.Status409Conflict, "database_window_opening", "Trwa otwieranie nowego okna bazy.");
            try
            {
                // The profile is looked up in the current list on each request, so an id the page
                // kept from a stale list yields 404.
                var profile = (await profiles.GetAsync(ct)).FirstOrDefault(a => a.Id == request.ProfileId)
                    ?? throw new ApiException(StatusCodes.Status404NotFound, "profile_not_found",
                        "Nie znaleziono połączenia. Odśwież listę baz.");
                if (!profile.CanConnect) throw new ApiException(StatusCodes.Status422UnprocessableEntity, "database_window_unsupported", "Ten typ bazy nie jest obsługiwany.");
                // The selected program id, possibly null, is handed to the new window.
                int? program = app.Services.GetRequiredService<ProgramSelection>().SelectedId;
                // Running continuations asynchronously keeps the awaiting request from resuming
                // inline on the UI thread when the result is set inside BeginInvoke.
                var created = new TaskCompletionSource<DesktopWindow>(TaskCreationOptions.RunContinuationsAsynchronously);
                BeginInvoke(() =>
                {
                    try
                    {
                        // Rechecked on the UI thread because shutdown or cancellation can happen
                        // between queuing and running.
                        if (_shutdownInProgress || ct.IsCancellationRequested) { created.TrySetCanceled(ct); return; }
                        using var listener = new TcpListener(IPAddress.Loopback, 0);
                        // Binding to port 0 lets the OS choose a free loopback port; the listener
                        // is stopped at once so the new window's web host can bind that port
                        // itself.
                        listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
                        // One id names both the window's error folder and its workspace settings
                        // file, keeping them apart from every other window's.
                        string id = Guid.NewGuid().ToString("N");
                        string errors = Path.Combine(Shared.ErrorRoot!, "windows", id);
                        // Arguments are appended to this window's own, e.g. port 50123 adds
                        // "--port 50123" written with invariant digits; the spawned window skips
                        // the self-test and development profile seeding.
                        var options = _options with
                        {
                            Port = port,
                            WebArguments = [.. _options.WebArguments, "--port", port.ToString(CultureInfo.InvariantCulture), "--ErrorDirectory", errors, "--WorkspaceSettingsPath", Path.Combine(Shared.WorkspaceRoot, id + ".json"), "--SeedDevelopmentDatabaseProfile", "false"],
                            SelfTest = false
                        };
                        created.TrySetResult(_windows.Add(options, profile, program, false));
                    }
                    catch (Exception error) { created.TrySetException(error); }
                });
                // WaitAsync lets the request give up on cancellation without waiting for the UI
                // thread to run the queued work.
                DesktopWindow window = await created.Task.WaitAsync(ct);
                // A timeout after 45 seconds or a failed host start becomes a 503; cancellation
                // still propagates as OperationCanceledException.
                try { await window._hostReady.Task.WaitAsync(TimeSpan.FromSeconds(45), ct); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    throw new ApiException(StatusCodes.Status503ServiceUnavailable, "database_window_start_failed", "Nie udało się uruchomić nowego okna. Bieżące połączenie pozostało bez zmian.");
                }
                return Results.Json(new { ok = true, url = window._applicationUri.GetLeftPart(UriPartial.Authority), profileId = profile.Id });
            }
            finally { Interlocked.Exchange(ref _openingDatabaseWindow, 0); }
        });
    }

    /// <summary>
    /// One semaphore shared by every window serialises embedded database operations.
    /// </summary>
    private SemaphoreSlim _embeddedOperation => Shared.DatabaseOperation;

    private static void RequireEmbeddedQuery(HttpContext context)
    {
        if (context.Request.QueryString.HasValue) throw new ApiException(StatusCodes.Status400BadRequest,
            "embedded_request", "Prywatna baza nie przyjmuje parametrów w adresie żądania.");
    }

    private static void RequireEmptyEmbeddedRequest(HttpContext context)
    {
        RequireEmbeddedQuery(context);
        // Rejects a positive Content-Length and also requests the server detects as able to carry
        // a body, such as chunked ones without a length.
        if ((context.Request.ContentLength is > 0) || context.Features.Get<IHttpRequestBodyDetectionFeature>()?.CanHaveBody == true)
            throw new ApiException(StatusCodes.Status400BadRequest, "embedded_request", "Ta operacja prywatnej bazy nie przyjmuje treści żądania.");
    }

    /// <summary>
    /// Cached on first use; the running host's journal is preferred, otherwise one is built from
    /// appsettings.json, environment variables and this window's web arguments, so errors raised
    /// before the host exists are still recorded.
    /// </summary>
    private ErrorJournal WindowJournal => _windowErrorJournal ??= _application?.Services.GetRequiredService<ErrorJournal>()
        ?? new ErrorJournal(new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .AddCommandLine(_options.WebArguments).Build());

    private void LogWindowError(Exception error, string operation = "desktop_window")
    {
        DesktopErrors.Record(error, operation, WindowJournal);
    }

    private void NotifyDesktopError(ErrorJournalNotice notice)
    {
        // Notices are dropped until the page has navigated, and once the window is closing or its
        // handle is gone.
        if (!_navigationCompleted || _shutdownInProgress || IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            // BeginInvoke throws InvalidOperationException if the handle vanished after the check
            // above; the notice is then discarded.
            try { BeginInvoke(() => NotifyDesktopError(notice)); } catch (InvalidOperationException) { }
            return;
        }
        try
        {
            var submission = _application?.Services.GetRequiredService<ErrorSubmissionService>();
            var journal = _application?.Services.GetRequiredService<ErrorJournal>();
            if (submission is null || journal is null || _browser.CoreWebView2 is not { } browser) return;
            // Only notices from this window's own journal directory are forwarded, compared
            // case-insensitively as Windows paths are.
            if (!notice.Directory.Equals(journal.DirectoryPath, StringComparison.OrdinalIgnoreCase)) return;
            ErrorIncident incident = journal.Get(notice.Incident.Id);
            // The receipt carries a submission grant, so it is posted only for incidents from this
            // process and only while the browser shows this window's origin.
            if (incident.ProcessId != Environment.ProcessId || new Uri(browser.Source).GetLeftPart(UriPartial.Authority) != _applicationUri.GetLeftPart(UriPartial.Authority)) return;
            browser.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "asystent-error-receipt",
                id = incident.Id,
                grant = submission.Grant(incident.Id),
                message = incident.Message,
                source = incident.Source,
                operation = incident.Operation,
                occurredAt = incident.OccurredAt
            }));
        }
        catch
        {
        }
    }

    private LocalFtpServer? _ftpServer { get => Shared.Ftp; set => Shared.Ftp = value; }

    /// <summary>
    /// The server is created and initialised once for all windows, but its endpoints are mapped on
    /// every window's application.
    /// </summary>
    private async Task InitializeFtpInstallationAsync()
    {
        if (_ftpServer is null)
        {
            _ftpServer = new LocalFtpServer(
                _application!.Configuration["FtpInstallationPath"]
                    ?? ProductIdentity.LocalPath("FTP", "server.json"),
                ProductIdentity.DocumentsPath("FTP"));
            await _ftpServer.InitializeAsync(_lifetime.Token);
        }
        FtpInstallationEndpoints.MapFtpInstallation(_application!, _ftpServer, ChooseFtpDirectoryAsync);
    }

    private void MapHelpActions(WebApplication application)
    {
        application.MapPost("/api/desktop/navigation/global-shortcut", async (HttpContext context, GlobalShortcutRequest request, NavigationService navigation, CancellationToken ct) =>
        {
            RejectHelpQuery(context);
            if (_shutdownInProgress || !IsHandleCreated || IsDisposed) throw new ApiException(StatusCodes.Status409Conflict,
                "desktop_not_ready", "Poczekaj na uruchomienie okna aplikacji.");
            // The help file is opened through the shell; shell, IO and access failures are turned
            // into a 422 for the page.
            try { await navigation.OpenGlobalHelpFileAsync(request, AppContext.BaseDirectory, path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }), ct); }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                throw new ApiException(StatusCodes.Status422UnprocessableEntity, "source_help_open",
                    "Nie udało się otworzyć lokalnej instrukcji. Sprawdź obsługę plików CHM.");
            }
            return Results.Json(new { ok = true });
        });
        application.MapPost("/api/desktop/help/save", async (HttpContext context, SaveHelpReportRequest? request, HelpService help, CancellationToken ct) =>
        {
            RejectHelpQuery(context);
            HelpReport report = help.Report(request?.ReportId);
            // A null path means the save dialog was cancelled; the response then reports canceled
            // and no file is written.
            string? destination = await ChooseDatabaseFileAsync(true, report.FileName, ct, "txt", "Zapisz raport diagnostyczny");
            if (destination is null) return Results.Json(new { canceled = true, saved = false });
            help.Report(report.Id);
            // The reported byte count is the UTF-8 length, so a Polish letter like "ą" counts as 2
            // bytes.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(report.PreviewText);
            await using var source = new MemoryStream(bytes, writable: false);
            try { await BackupFileWriter.SaveAsync(source, destination, ct); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new ApiException(StatusCodes.Status422UnprocessableEntity, "help_report_write",
                    "Nie udało się zapisać raportu. Sprawdź dostęp do folderu.");
            }
            return Results.Json(new { canceled = false, saved = true, fileName = Path.GetFileName(destination), bytes = bytes.Length });
        });
        application.MapPost("/api/desktop/help/open", async (HttpContext context, OpenHelpResourceRequest? request, HelpService help, SupportLaunchService support, CancellationToken ct) =>
        {
            RejectHelpQuery(context);
            HelpResource resource = help.Resource(request?.ResourceId);
            if (_shutdownInProgress || !IsHandleCreated || IsDisposed) throw new ApiException(StatusCodes.Status409Conflict,
                "desktop_not_ready", "Poczekaj na uruchomienie okna aplikacji.");
            if (resource.Id == "remote-help")
            {
                // Only one download or launch runs at a time; a second request gets 409 with
                // operationInProgress so the page can tell it apart from a failure.
                if (Interlocked.Exchange(ref _remoteHelpRunning, 1) != 0) return Results.Conflict(new { code = "remote_help_busy", message = "Trwa pobieranie lub uruchamianie instalatora Metedesk.", operationInProgress = true });
                try
                {
                    bool launched = await RemoteHelpSetup.DownloadAndLaunchAsync(resource.Url, progress =>
                    {
                        // Progress arriving after the window began closing is dropped instead of
                        // touching a disposed form.
                        if (!_shutdownInProgress && !IsDisposed && IsHandleCreated) UpdateSourceProgress(progress);
                    }, ct);
                    // A false launch result is reported to the page as permission denied.
                    return Results.Json(new { ok = launched, permissionDenied = !launched });
                }
                finally { Interlocked.Exchange(ref _remoteHelpRunning, 0); }
            }
            try
            {
                string url = resource.Url;
                if (resource.Id == "support")
                {
                    // The support window needs the shared WebView2 environment, which does not
                    // exist until the browser has been initialised.
                    CoreWebView2Environment environment = _webEnvironment ?? throw new ApiException(StatusCodes.Status409Conflict,
                        "desktop_not_ready", "Poczekaj na uruchomienie aplikacji.");
                    SupportLaunch launch = await support.PrepareAsync(resource, SupportHardwareId.ReadAsync, ct);
                    // The window is shown on the UI thread, owned by this form; the response
                    // returns before it appears.
                    BeginInvoke(() => { if (!_shutdownInProgress && !IsDisposed) new SupportWindow(launch, environment).Show(this); });
                    return Results.Json(new { ok = true });
                }
                // Every other resource opens its URL in the default browser through the shell.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                throw new ApiException(StatusCodes.Status422UnprocessableEntity,
                    resource.Id == "support" ? "support_window_open" : "help_browser_open",
                    resource.Id == "support"
                        ? "Nie udało się otworzyć okna systemu zgłoszeń. Spróbuj ponownie."
                        : "Nie udało się otworzyć strony. Sprawdź domyślną przeglądarkę.");
            }
            return Results.Json(new { ok = true });
        });
        application.MapGet("/api/desktop/help/support-replies", async (HttpContext context, DatabaseSession database, SupportLaunchService support, SupportReplyCounter counter, CancellationToken ct) =>
        {
            RejectHelpQuery(context);
            // Without a connection the page gets empty counts and imported false, with no hardware
            // id read.
            if ((await database.GetStatusAsync(ct)).Connection is null) return Results.Json(new { earliestAt = (DateTimeOffset?)null, knownAt = (DateTimeOffset?)null, visibleCount = 0, hiddenCount = 0, imported = false });
            string hardware = await SupportHardwareId.ReadAsync(ct);
            DateTimeOffset? latest = await database.ReadAsync(async (connection, transaction, info, token) =>
            {
                // Table existence is checked first in the current schema, so a database without
                // support_replies yields null instead of a query error.
                await using var tables = DatabaseSession.Command(connection, transaction, """
                    SELECT 1
                    FROM information_schema.tables
                    WHERE table_schema=DATABASE() AND table_name='support_replies' LIMIT 1
                    """);
                if (await tables.ExecuteScalarAsync(token) is null) return null;
                await using var command = DatabaseSession.Command(connection, transaction, "SELECT MAX(ready_at) FROM support_replies WHERE hardware_id=@hardware");
                command.Parameters.AddWithValue("@hardware", hardware);
                // The stored DateTime is taken as UTC; NULL, when no reply matches the hardware
                // id, gives null.
                return await command.ExecuteScalarAsync(token) is DateTime value ? new DateTimeOffset(value, TimeSpan.Zero) : (DateTimeOffset?)null;
            }, ct);
            SupportReplySnapshot displayed = counter.Snapshot;
            // Imported means the newest reply in the database is not later than what the counter
            // has shown, e.g. latest 10:00 with KnownAt 10:05 is true, latest 10:10 is false.
            return Results.Json(new { earliestAt = counter.EarliestAt, knownAt = latest, visibleCount = displayed.VisibleCount, hiddenCount = displayed.HiddenCount, imported = latest.HasValue && displayed.KnownAt is not null && latest <= displayed.KnownAt });
        });
    }

    private static void RejectHelpQuery(HttpContext context)
    {
        // Any query parameter rejects the help and navigation requests with 400.
        if (context.Request.Query.Count != 0) throw new ApiException(StatusCodes.Status400BadRequest, "help_request_parameters_invalid", "Ta operacja nie przyjmuje parametrów URL.");
    }

    internal string LocalSettingsIdentity { get; private set; }
}
