/*
 * Brings one desktop window from nothing to a loaded page. It builds the embedded web host,
 * prepares and starts the local MariaDB runtime when this is the primary window, and attaches
 * window callbacks, middleware and endpoints to the host. It then starts the host and creates a
 * WebView2 browser that navigates to the application address. Configuration values and endpoints
 * are set before the host starts, and the browser is created only after it has started. The
 * outcome is reported through _hostReady: a result once the host runs, cancellation when the
 * lifetime token is cancelled, or the error just before FailAndClose.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// Runs once per window; any step that throws ends in the catch blocks at the bottom rather
    /// than leaving a half-built window open.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            _application = WebHostFactory.Create(
                _options.WebArguments,
                AppContext.BaseDirectory,
                ConfigureServices);
            var configuration = _application.Configuration;
            // The ??= keeps a directory that already came from the web arguments or host
            // configuration, and fills it only when absent, using the same fallback as the
            // primary-window branch below.
            configuration["SourceDatabaseDirectory"] ??= _options.EmbeddedDataRoot ?? ProductIdentity.LocalPath("MariaDB");
            var localPreferences = _application.Services.GetRequiredService<LocalPreferences>();
            // A failed preferences load is logged and startup continues with whatever
            // localPreferences.Current then holds.
            RegisterLocalPreferences();
            try { await localPreferences.GetAsync(_lifetime.Token); }
            catch (ApiException error) { LogWindowError(error, "desktop_preferences"); }
            // Only the primary window installs, updates or starts the embedded database; other
            // windows skip this whole block.
            if (_primaryWindow)
            {
                var databaseDirectory = _options.EmbeddedDataRoot ?? ProductIdentity.LocalPath("MariaDB");
                InitializeMariaDbInstallation(databaseDirectory);
                _embeddedDatabase = NewEmbeddedDatabase(_mariaDbInstaller.BundledRuntime());
                // Only an explicit false preference turns the local database off; the embedded
                // option must also be enabled.
                var runtimeReady = _options.EmbeddedEnabled && localPreferences.Current.StartLocalDatabase != false;
                if (runtimeReady && !_windows.SetupUpdateRequired && _mariaDbSettings.AutomaticUpdates)
                {
                    // With automatic updates on and no setup update pending, startup waits for the
                    // full install run instead of starting the bundled runtime directly.
                    _mariaDbInstallTask = RunMariaDbInstallationAsync(deferRestart: true);
                    await _mariaDbInstallTask;
                }
                // Without an update at start, the runtime made above (the configured version when
                // it is installed) is started as it is.
                else if (runtimeReady && _embeddedDatabase.Available)
                {
                    try { await _embeddedDatabase.StartAsync(_lifetime.Token); }
                    catch (Exception error) { LogWindowError(error, "mariadb_startup"); }
                }
                // Either path above can leave the database not ready; the fallback then builds a
                // replacement runtime. The old instance is disposed before the new one is created,
                // and any failure here is only logged.
                if (runtimeReady && !_embeddedDatabase.Status.Ready)
                {
                    try
                    {
                        var prepared = await _mariaDbInstaller.FallbackAsync(_lifetime.Token);
                        await _embeddedDatabase.DisposeAsync();
                        _embeddedDatabase = NewEmbeddedDatabase(prepared);
                        if (_embeddedDatabase.Available)
                            await _embeddedDatabase.StartAsync(_lifetime.Token);
                    }
                    catch (Exception error) { LogWindowError(error, "mariadb_startup_fallback"); }
                }
            }
            _loading.Text = $"Uruchamianie {ProductIdentity.Brand.DisplayName}…";
            // Publishes the data location of whichever runtime ended up in _embeddedDatabase, so
            // the host sees it before it starts.
            _application.Configuration["SourceLocalDatabaseDataDirectory"] = _embeddedDatabase.Status.DataLocation;
            var licenseService = _application.Services.GetRequiredService<LicenseService>();
            var runtimeProgramId = await licenseService.GetDesktopStartupProgramAsync(_lifetime.Token);
            // A program reported by the license service wins over _initialProgram. Example:
            // runtime id null and _initialProgram 5 selects program 5, but plugins are not
            // initialized because the check below needs the runtime id.
            if ((runtimeProgramId ?? _initialProgram) is int selectedProgram)
                _application.Services.GetRequiredService<ProgramSelection>().Select(selectedProgram);
            if (runtimeProgramId is int launchedProgram && _primaryWindow)
                ProgramEndpoints.InitializePlugins(
                    _application.Services, launchedProgram, _lifetime.Token);
            // These four registrations hand the window's dialog, message, progress and settings UI
            // to the database session.
            _application.Services.GetRequiredService<DatabaseSession>()
                .RegisterLifecycleConfirmation(ShowDialog);
            _application.Services.GetRequiredService<DatabaseSession>()
                .RegisterLifecycleNotification(ShowMessage);
            _application.Services.GetRequiredService<DatabaseSession>()
                .RegisterLifecycleProgress(UpdateSourceProgress);
            _application.Services.GetRequiredService<DatabaseSession>()
                .RegisterLifecycleSettings(ShowLifecycleSettingsAsync);
            // Both middlewares are added before any endpoint is mapped and run in the order added.
            _application.Use(GuardLocalApi);
            _application.Use(InspectContextAsync);
            MapEmbeddedDatabase(_application);
            MapMariaDbInstallation(_application);
            MapDatabaseWindows(_application);
            MapMachineDatabaseProfiles(_application);
            // Awaited in the middle of the mappings, so later endpoints are registered only after
            // the FTP installation step finishes.
            await InitializeFtpInstallationAsync();
            MapServiceStatus();
            MapServiceMonitor(_application);
            MapDatabaseFileDialogs(_application);
            MapAddonFileExport(_application);
            MapHelpActions(_application);
            MapSourceBrowser(_application);
            MapNativeFieldActions(_application);
            MapAppUpdates(_application);
            MapPrintMail(_application);
            _application.MapPost("/api/desktop/shutdown", ShutdownApplication);
            // Capability flags the page can read to learn which desktop features this host offers.
            _application.MapGet("/api/desktop", () => Results.Json(new
            {
                fileDialogs = true,
                addonFileExport = true,
                serviceMonitor = true,
                serviceStatus = true,
                sourceBrowser = true,
                nativeFieldActions = true,
                appUpdates = true,
                popupWindows = true,
                databaseSelection = true,
                printMail = true,
                releaseChannel = "current"
            }));
            // The print job's preview opens in a window of its own; the page names the job only.
            _application.MapPost("/api/desktop/print", OpenPrintPreview);
            _application.MapPost("/api/desktop/print-close", ClosePrintPreviewAsync);
            _application.MapGet("/api/desktop/printers", async (
                DatabaseSession database, CancellationToken ct) =>
            {
                var status = await database.GetStatusAsync(ct);
                // Without an application session the request fails with 401 before any printer is
                // read.
                if (status.ApplicationSession is null)
                    throw new ApiException(401, "form_login_required",
                        "Zaloguj się przed wyborem drukarki.");
                // The printer catalog read is synchronous, so it runs on the thread pool instead
                // of the request thread.
                var printers = await Task.Run(WindowsPrinterCatalog.Read, ct);
                return Results.Json(new { printers });
            });
            _application.MapPost("/api/desktop/print-direct", PrintDirectJobAsync);
            _application.MapPost("/api/desktop/close", async (HttpContext context, DatabaseSession database, CancellationToken ct) =>
            {
                var requestedDatabase = context.Request.Query["database"].FirstOrDefault();
                // The caller must pass the id of the database connection the page was loaded for.
                // If the connection has changed since then, the request gets 409 and nothing is
                // closed. A missing query value never matches a non-null current id.
                if (!string.Equals((await database.GetApplicationLoginStatusAsync(ct)).ConnectionId, requestedDatabase, StringComparison.Ordinal))
                    return Results.Conflict(new { error = "database_origin_changed",
                        message = "Zakładka m8 nie jest już połączona z tą bazą. Ponów operację." });
                // The close is queued onto the UI thread and not awaited, so the page receives ok
                // before the window actually closes.
                InvokeAsync(CloseProgramWindowAsync);
                return Results.Json(new { ok = true });
            });
            _application.MapPost("/api/desktop/windows/close", async (HttpContext context, DatabaseSession database, CancellationToken ct) =>
            {
                var requestedDatabase = context.Request.Query["database"].FirstOrDefault();
                // Same connection-id check as the program-window close; on a mismatch nothing is
                // closed and 409 is returned.
                if (!string.Equals((await database.GetApplicationLoginStatusAsync(ct)).ConnectionId, requestedDatabase, StringComparison.Ordinal))
                    return Results.Conflict(new { error = "database_origin_changed",
                        message = "Sesja techniczna nie jest już połączona z tą bazą. Ponów operację." });
                InvokeAsync(CloseWindowsSilently);
                return Results.Json(new { ok = true });
            });
            // Every middleware and endpoint above must be in place before this call.
            await _application.StartAsync(_lifetime.Token);
            if (_primaryWindow)
                _windows.UsageStatistics?.RecordLaunch(
                    _application.Services.GetRequiredService<LicenseService>(),
                    _application.Services.GetRequiredService<ProgramSelection>().Current);
            _hostReady.TrySetResult();
            // _hostReady is already resolved here; a cancellation from this point on still ends in
            // the first catch block.
            _lifetime.Token.ThrowIfCancellationRequested();
            // Separate WebView2 profiles: a primary window opened from a program shortcut 7 uses
            // Program-7; any other window uses its port, such as 5123.
            var programDataId = _primaryWindow && _options.ShortcutProgramId is int shortcutProgram
                ? $"Program-{shortcutProgram}"
                : _options.Port.ToString();
            var userData = ProductIdentity.LocalPath("WebView2", programDataId);
            var webEnvironment = await CoreWebView2Environment
                .CreateAsync(userDataFolder: userData).WaitAsync(_lifetime.Token);
            _webEnvironment = webEnvironment;
            var controllerOptions = webEnvironment.CreateCoreWebView2ControllerOptions();
            // Private mode keeps browsing data of this profile off the disk.
            controllerOptions.IsInPrivateModeEnabled = true;
            await _browser.EnsureCoreWebView2Async(webEnvironment, controllerOptions)
                .WaitAsync(_lifetime.Token);
            _lifetime.Token.ThrowIfCancellationRequested();
            var core = _browser.CoreWebView2;
            // Title changes arrive from WebView2 and are marshalled to the UI thread. Example: an
            // empty title gives the caption "Brand — Brand", using the brand display name twice.
            core.DocumentTitleChanged += (_, _) => Invoke(() =>
            {
                var title = core.DocumentTitle;
                // The caption is left unchanged while the window is frameless. An empty page title
                // falls back to the brand name.
                if (_options.Frameless) return;
                Text = $"{(string.IsNullOrWhiteSpace(title) ? ProductIdentity.Brand.DisplayName : title)} — {ProductIdentity.Brand.DisplayName}";
            });
            // Page script cannot reach host objects.
            core.Settings.AreHostObjectsAllowed = false;
            _browserReload = new DesktopBrowserReload(
                _browser,
                error => Invoke(() => LogWindowError(error, "desktop_reload")));
            _browser.KeyDown += DesktopBrowserReload.HandleKeyDown;
            // The predicate lets context-menu handling depend on whether the current address lies
            // outside the claimed application origin.
            _contextMenus = new DesktopContextMenus(
                _browser,
                () => !IsClaimedApplicationOrigin(_browser.Source),
                error => Invoke(() => LogWindowError(error, "desktop_context_menu")));
            _scriptDialogs = new DesktopScriptDialogs(
                this,
                _browser,
                _applicationUri,
                error => Invoke(() => LogWindowError(error, "desktop_script_dialog")));
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            // A navigation is allowed for application addresses, about:blank, or a fragment-only
            // jump within the application page: same path and query, a non-empty fragment, and no
            // NUL, CR or LF in it.
            core.NavigationStarting += (_, navigation) =>
            {
                var target = new Uri(navigation.Uri);
                var fragment = target.Fragment;
                var sameDocument = target.GetLeftPart(UriPartial.Path) ==
                                   _applicationUri.GetLeftPart(UriPartial.Path) &&
                                   string.Equals(target.Query, _applicationUri.Query,
                                       StringComparison.Ordinal) &&
                                   !string.IsNullOrEmpty(fragment) &&
                                   fragment.IndexOfAny(['\0', '\r', '\n']) < 0;
                if (IsAllowedApplicationUri(target) || target.AbsoluteUri == "about:blank" ||
                    sameDocument)
                    return;
                // Every other navigation is cancelled; http and https targets open in the system's
                // default browser, and other schemes are dropped.
                navigation.Cancel = true;
                if (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp)
                    Process.Start(new ProcessStartInfo { FileName = target.AbsoluteUri, UseShellExecute = true });
            };
            // Prevent WebView2 popups, while target="_blank" still performs an
            // ordinary, allow-listed same-window navigation.
            core.NewWindowRequested += (_, request) =>
            {
                // Marking the request handled first means WebView2 never opens its own popup, even
                // when neither branch below acts.
                request.Handled = true;
                // Only user-initiated requests with an absolute URI are acted on. Branches are
                // tried in order: download, then same-window navigation to an allowed address.
                if (request.IsUserInitiated && Uri.TryCreate(request.Uri, UriKind.Absolute, out var uri))
                    if (DesktopUserFiles.IsLocalDownloadUri(uri, _applicationUri))
                    {
                        DesktopUserFiles.Download(webEnvironment, uri, this);
                        return;
                    }
                    else if (IsAllowedApplicationUri(uri) || uri.AbsoluteUri == "about:blank")
                        _browser.Source = uri;
            };
            // Voice typing opens /desktop/voice-typing as a new window; the handler above leaves it alone.
            core.NewWindowRequested += OnNewWindowRequested;
            // Runs on each new document but sets the flag only on the application origin's root
            // path. The origin is JSON-serialized so it becomes a quoted JavaScript string
            // literal.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "if (location.origin === " +
                JsonSerializer.Serialize(_applicationUri.GetLeftPart(UriPartial.Authority)) +
                " && location.pathname === '/') " +
                "window.meteorytWindowsVoiceTyping = true;");
            // On the shortcut, the window is activated and the browser focused before the
            // screenshot handler runs, all on the UI thread.
            await DesktopScreenshotShortcut.AttachAsync(
                core,
                _applicationUri,
                _windows.OpenWhenAllowed,
                () => Invoke(() =>
                {
                    Activate();
                    _browser.Focus();
                    OnScreenshotAccelerator();
                }));
            core.DownloadStarting += (_, download) => DesktopUserFiles.DownloadStarting(download, this);
            // Every permission request, such as camera or microphone, is denied without a prompt.
            core.PermissionRequested += (_, permission) =>
            {
                permission.State = CoreWebView2PermissionState.Deny;
                permission.Handled = true;
            };
            // Subscribing before Navigate ensures the first navigation's completion is observed.
            core.NavigationCompleted += NavigationCompleted;
            core.Navigate(_applicationUri.AbsoluteUri);
            // Self-test mode starts a timeout check for the first navigation and does not wait for
            // it.
            if (_options.SelfTest)
                _ = CheckNavigationTimeoutAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Only cancellation caused by the window's lifetime lands here; any other
            // OperationCanceledException goes to the general handler.
            _hostReady.TrySetCanceled();
        }
        catch (Exception error)
        {
            // Callers awaiting _hostReady receive the error before the window reports it and
            // closes.
            _hostReady.TrySetException(error);
            FailAndClose(error, "desktop_window");
        }
    }
}
