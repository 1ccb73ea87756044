/*
 * Builds the window's startup shell and handles its lifecycle, and registers the local HTTP
 * endpoints that need desktop features: service status, source browser windows, and file pickers
 * for recovery and exports. OnShown starts startup; NavigationCompleted swaps the loading label
 * for the browser, while FailAndClose or the 30-second navigation timeout ends with exit code 1
 * instead. Calls from other threads are marshalled through BeginInvoke or Invoke, and checks on
 * _shutdownInProgress and IsDisposed stop work on a window that is closing. Export handlers take a
 * session snapshot before the file dialog and compare it afterwards, so a login that changed
 * meanwhile aborts the write.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;
using static RalroRen.Web.ProductIdentity;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// Constant false, so any code reading this flag sees minimizing as disabled.
    /// </summary>
    internal static bool WindowMinimizingEnabled => false;

    private DesktopSharedServices Shared => _windows.Shared;
    /// <summary>
    /// Reads and writes the slot on the shared services object, so an assignment here replaces the
    /// database for every window sharing that object.
    /// </summary>
    private EmbeddedDatabase? _embeddedDatabase
    {
        get => Shared.Database;
        set => Shared.Database = value;
    }
    /// <summary>
    /// Stays at its default 0 unless FailAndClose sets it to 1.
    /// </summary>
    internal int ExitCode { get; private set; }
    private readonly object _appUpdateGate = new();
    private AppUpdateProgress _appUpdateProgress = new("idle", "Sprawdź dostępne wersje programu.", 0, null);
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting the host-ready signal from running inline
    /// on the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource _hostReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Its token ends the wait in CheckNavigationTimeoutAsync; the source is disposed in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds one progress dialog per progress Kind, compared ordinally; an entry is created on its
    /// first visible update and removed and disposed when an update reports it hidden.
    /// </summary>
    private readonly Dictionary<string, (Form Window, Label Message, ProgressBar Bar)> _sourceProgressWindows = new(StringComparer.Ordinal);
    private readonly DesktopAttachmentFiles _attachmentFiles = new();
    /// <summary>
    /// Registers two status providers, for the embedded database and for FTP, and passes
    /// RequireEmbeddedQuery along with them.
    /// </summary>
    private void MapServiceStatus()
    {
        LocalServiceStatus.MapLocalServiceStatus(
            _application!,
            () =>
            {
                EmbeddedDatabaseStatus? current;
                // Reading the status can throw InvalidOperationException; that is treated as no
                // status, so the state falls back to "starting" or "stopped".
                try { current = _embeddedDatabase?.Status; }
                catch (InvalidOperationException) { current = null; }
                MariaDbInstallState install = MariaDbInstallationState();
                // A recovery pipe takes precedence: the state becomes "process", host and port are
                // null, and the message names the pipe.
                var legacy = current?.RecoveryPipe;
                return new LocalServiceInstance(
                    "private-mariadb",
                    "database",
                    "MariaDB aplikacji",
                    legacy is not null ? "process" : current?.Ready == true ? "running" : install.Busy ? "starting" : "stopped",
                    legacy is null ? current?.Host ?? "127.0.0.1" : null,
                    legacy is null ? current?.Port ?? _options.EmbeddedPort : null,
                    _embeddedDatabase?.ProcessId,
                    legacy is not null ? "Odzyskiwanie InnoDB · potok lokalny " + legacy
                        : current?.Ready == true ? "Prywatna instancja · wersja " + current.Version
                        : install.Busy ? install.Message
                        : "Prywatna instancja nie jest uruchomiona.");
            },
            () =>
            {
                // The state is "running", then "stopped" if installed, else "not_installed"; host,
                // port and the start-mode message appear only when installed, and no process id is
                // given.
                var current = _ftpServer?.State;
                return new LocalServiceInstance(
                    "local-ftp", "ftp", "FTP aplikacji",
                    current?.Running == true ? "running" : current?.Installed == true ? "stopped" : "not_installed",
                    current?.Installed == true ? current.Host : null,
                    current?.Installed == true ? current.Port : null, null,
                    current?.Installed == true
                        ? (current.AutoStart ? "Automatyczny start włączony" : "Start ręczny")
                        : "Skonfiguruj serwer w Opcje → Instalacja FTP.");
            },
            RequireEmbeddedQuery);
    }
    /// <summary>
    /// Opens a prepared source document: external documents go to the system's default handler,
    /// internal ones to a SourceBrowserWindow on the shared WebView2 environment; both paths answer
    /// 202.
    /// </summary>
    private void MapSourceBrowser(WebApplication app) => app.MapPost(
        "/api/desktop/source-browser",
        async (HttpContext http, SourceBrowserRequest request,
            SourceBrowserStore browsers, DatabaseSession database, CancellationToken ct) =>
        {
            // Any query parameter is rejected with 400, so the request can only name the window
            // through the body's id.
            if (http.Request.Query.Count > 0) throw new ApiException(400, "source_browser_parameters", "Podaj identyfikator przygotowanego okna.");
            DatabaseStatus status = await database.GetStatusAsync(ct);
            // Looks up the prepared document by id, together with the current database status.
            var document = browsers.Take(request.Id, status);
            if (document.External)
            {
                if (_shutdownInProgress || IsDisposed) throw new ApiException(409, "desktop_not_ready", "Poczekaj na uruchomienie aplikacji.");
                // The URL is normalized before the shell opens it; launch failures are mapped to
                // 422.
                string normalized = SourceExternalUrl.Normalize(document.Url);
                try { Process.Start(new ProcessStartInfo(normalized) { UseShellExecute = true }); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    throw new ApiException(422, "source_browser_open", "Nie udało się otworzyć adresu. Sprawdź domyślną przeglądarkę.");
                }
                return Results.Accepted(value: new { opened = true });
            }
            // Internal windows need the environment created during startup; until it exists the
            // request gets 409.
            CoreWebView2Environment environment = _webEnvironment
                ?? throw new ApiException(409, "desktop_not_ready", "Poczekaj na uruchomienie aplikacji.");
            if (_shutdownInProgress || IsDisposed) throw new ApiException(409, "desktop_not_ready", "Poczekaj na uruchomienie aplikacji.");
            // The window is created on the UI thread; the request returns without waiting for it.
            BeginInvoke(() =>
            {
                if (!_shutdownInProgress && !IsDisposed)
                    new SourceBrowserWindow(document, environment).Show(this);
            });
            return Results.Accepted(value: new { opened = true });
        });
    internal DesktopWindow(DesktopOptions options, DesktopApplicationContext windows, DatabaseProfile initialProfile, int? initialProgram, bool primaryWindow)
    {
        _options = options;
        _windows = windows;
        _initialProfile = initialProfile;
        _initialProgram = initialProgram;
        _primaryWindow = primaryWindow;
        // Subscribes to the static journal event, so errors recorded anywhere reach this window's
        // notifier.
        ErrorJournal.Recorded += NotifyDesktopError;
        // Local address built from the configured port; OpenDeveloperAccessAsync checks the
        // current document against it.
        _applicationUri = new Uri($"http://127.0.0.1:{options.Port}/");
        Text = $"{Brand.DisplayName} v {UtilityTools.DisplayVersion} · wybierz program";
        StartPosition = FormStartPosition.CenterScreen;
        // Sizes are clamped to the primary working area, assuming 1360×900 when there is no
        // primary screen; a 1280×720 area gives a 1280×720 window and a 720×480 minimum.
        Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1360, 900);
        MinimumSize = new Size(Math.Min(720, area.Width), Math.Min(480, area.Height));
        Size = new Size(Math.Min(1360, area.Width), Math.Min(900, area.Height));
        FormBorderStyle = FormBorderStyle.Sizable;
        ControlBox = true;
        MaximizeBox = true;
        MinimizeBox = true;
        BackColor = Color.FromArgb(21, 32, 47);
        _applicationIcon = CreateApplicationIcon();
        Icon = _applicationIcon;
        _loading = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Uruchamianie " + Brand.DisplayName + "…",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(220, 231, 243),
            Font = new Font("Segoe UI", 16)
        };
        // Stays hidden until navigation succeeds; its background uses the form color and dropping
        // external content is disabled.
        _browser = new WebView2
        {
            Dock = DockStyle.Fill,
            Visible = false,
            DefaultBackgroundColor = BackColor,
            AllowExternalDrop = false
        };
        Controls.Add(_browser);
        Controls.Add(_loading);
        // Thin bottom bar on a 0–100 scale, hidden once navigation completes.
        _installationProgress = new ProgressBar
        {
            Dock = DockStyle.Bottom,
            Height = 5,
            Maximum = 100
        };
        Controls.Add(_installationProgress);
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        // Ctrl+Alt+P is consumed when it is a key repeat or when a screenshot is queued; otherwise
        // it falls through to base handling.
        if (keyData == (Keys.Control | Keys.Alt | Keys.P) && (DesktopScreenshotShortcut.IsRepeat(message) || QueueScreenshot()))
            return true;
        if (keyData == (Keys.Control | Keys.Alt | Keys.B) && _navigationCompleted && !_shutdownInProgress)
        {
            // Bit 30 of LParam is set for auto-repeated key-down messages, so only the first press
            // toggles access while repeats are still consumed.
            if (((long)message.LParam & 0x4000_0000L) == 0) BeginInvoke(OpenDeveloperAccessAsync);
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }
    /// <summary>
    /// An async void handler, so every exception is caught here and logged unless the window is
    /// closing; the script runs only while the application's own document is loaded.
    /// </summary>
    private async void OpenDeveloperAccessAsync()
    {
        if (IsDisposed || _shutdownInProgress) return;
        try
        {
            var core = _browser.CoreWebView2;
            if (core is not null && DesktopScriptDialogs.IsApplicationDocument(_applicationUri, core.Source))
                await core.ExecuteScriptAsync("window.asystentDeveloperAccess?.toggle()");
        }
        catch (Exception ex)
        {
            if (!IsDisposed && !_shutdownInProgress)
                LogWindowError(ex, "desktop_developer_shortcut");
        }
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Needs the native handle, hence it runs after base.OnHandleCreated.
        NativeMethods.UseDarkTitleBar(Handle);
    }
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The startup task is stored in _startup before it is awaited, so other code can observe
        // it.
        _startup = StartAsync();
        await _startup;
    }
    private void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_shutdownInProgress)
            return;
        // Fails on transport errors or HTTP status outside 200–399; a 404 closes the window, while
        // a 302 passes.
        if (!e.IsSuccess || e.HttpStatusCode is < 200 or >= 400)
        {
            FailAndClose(new DesktopNavigationException());
            return;
        }
        _navigationCompleted = true;
        PostRequiredPreferenceHint();
        // Replays incidents already in the journal folder, so errors recorded before the browser
        // appeared are still shown.
        ErrorJournal? journal = _application?.Services.GetRequiredService<ErrorJournal>();
        if (journal is not null)
            foreach (var incident in ErrorJournal.RecentFor(journal.DirectoryPath))
                NotifyDesktopError(new ErrorJournalNotice(journal.DirectoryPath, incident));
        _loading.Visible = false;
        _installationProgress.Visible = false;
        _browser.Visible = true;
        _browser.BringToFront();
        _browser.Focus();
        // In self-test mode the first successful navigation ends the run, leaving ExitCode at 0.
        if (_options.SelfTest)
            Close();
    }
    private void UpdateSourceProgress(ModuleLifecycleProgress progress)
    {
        if (IsDisposed) return;
        // Invoke blocks the caller until the UI thread has applied the update.
        if (InvokeRequired) { Invoke(() => UpdateSourceProgress(progress)); return; }
        if (!progress.Visible)
        {
            if (_sourceProgressWindows.Remove(progress.Kind, out var closing)) closing.Window.Dispose();
            return;
        }
        if (!_sourceProgressWindows.TryGetValue(progress.Kind, out var item))
        {
            Form window = new() { Text = progress.Title, ClientSize = new Size(430, 90), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, ShowInTaskbar = false };
            Label message = new() { Left = 12, Top = 12, Width = 406, Height = 30, AutoEllipsis = true };
            ProgressBar bar = new() { Left = 12, Top = 48, Width = 406, Height = 24, Maximum = 1000 };
            window.Controls.AddRange([message, bar]);
            item = (window, message, bar);
            _sourceProgressWindows.Add(progress.Kind, item);
            window.Show(this);
        }
        // An empty title is replaced by a generic wait caption.
        item.Window.Text = progress.Title.Length > 0 ? progress.Title : "Proszę czekać...";
        item.Message.Text = progress.Info;
        // Maps the position onto 0–1000; with Minimum 0, Maximum 50 and Position 20 the bar gets
        // 1000·20/50 = 400. A zero range switches to marquee.
        double range = (double)progress.Maximum - progress.Minimum;
        item.Bar.Style = range == 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        item.Bar.Value = range == 0 ? 0
            : (int)Math.Clamp(1000 * ((double)progress.Position - progress.Minimum) / range, 0, 1000);
    }
    private async Task CheckNavigationTimeoutAsync()
    {
        try
        {
            // If the wait ends with navigation still incomplete, the window fails; a cancellation
            // is swallowed only when the lifetime token was the one cancelled.
            await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token);
            if (!_navigationCompleted && !_shutdownInProgress)
                FailAndClose(new DesktopNavigationException());
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }
    internal void FailAndClose(Exception error, string operation = "desktop_window")
    {
        // Only the first failure is reported, and none during shutdown.
        if (_failureReported || _shutdownInProgress)
            return;
        _failureReported = true;
        ExitCode = 1;
        // Self-test only logs; otherwise the error dialog is shown with a submission service when
        // the web application exists.
        if (_options.SelfTest) LogWindowError(error, operation);
        else DesktopErrors.Show(error, this, operation, WindowJournal, _application?.Services.GetRequiredService<ErrorSubmissionService>());
        // Close is posted rather than called, so it runs after the current handler returns.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(Close);
    }
    internal void RequestActivation()
    {
        try
        {
            // Safe to call from other threads; InvalidOperationException from BeginInvoke when the
            // handle disappears between the check and the call is ignored.
            if (!IsDisposed && IsHandleCreated) BeginInvoke(ActivateFromRequest);
        }
        catch (InvalidOperationException) { }
    }
    private void RequestClose()
    {
        try
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(CloseExplicitly);
        }
        catch (InvalidOperationException) { }
    }
    private void RequestDocumentWindowsClose()
    {
        try
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(() =>
            {
                if (_shutdownInProgress || IsDisposed) return;
                // Closes every owned form, including windows shown with this window as owner, and
                // clears the print preview reference.
                foreach (Form owned in OwnedForms) owned.Close();
                _printPreview = null;
            });
        }
        catch (InvalidOperationException) { }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_tray is not null)
            {
                // The tray icon is hidden before disposal so it leaves the notification area.
                _tray.Visible = false;
                _tray.ContextMenuStrip?.Dispose();
                _tray.Dispose();
            }
            _appUpdates?.Dispose();
            _browserReload?.Dispose();
            _attachmentFiles.Dispose();
            _lifetime.Dispose();
            _applicationIcon.Dispose();
        }
        base.Dispose(disposing);
    }
    private static Icon CreateApplicationIcon()
    {
        using Stream stream = typeof(DesktopWindow).Assembly.GetManifestResourceStream("MeteorytDesktop.ApplicationIcon")
            ?? throw new InvalidOperationException("Application icon resource is missing.");
        using Icon icon = new(stream);
        // Returns a clone so the icon does not depend on the resource stream disposed at the end
        // of this method.
        return (Icon)icon.Clone();
    }
    private Task<string?> ChooseApplicationDatabaseAsync(CancellationToken ct) => ChooseDatabaseFileAsync(false, "", ct, "database", null);
    private async Task<IResult> SelectRecoveryDatabaseAsync(HttpContext context, ServiceSqliteRecovery recovery, CancellationToken ct)
    {
        RequireEmptyEmbeddedRequest(context);
        // The grant is read before and after the dialog; a different value means the service login
        // changed, and the request fails with 409.
        long grant = recovery.RequireAccess();
        string? selected = await ChooseDatabaseFileAsync(false, "", ct, "sqlite", null);
        if (recovery.RequireAccess() != grant)
            throw new ApiException(409, "service_session_changed", "Logowanie serwisowe zmieniło się podczas wybierania pliku.");
        // Cancelling the dialog returns cancelled=true without touching the recovery service.
        return selected is null ? Results.Json(new { cancelled = true }) : Results.Json(await recovery.SelectAsync(selected, ct));
    }
    private async Task<IResult> ChooseRecoveryTargetAsync(HttpContext context, CancellationToken ct)
    {
        RequireEmptyEmbeddedRequest(context);
        string? destination = await ChooseDatabaseFileAsync(
            true, "odtworzona.baz", ct, "sqlite-target", "Wybierz nowy plik docelowy SQLite");
        // Only a new file is accepted; the path is returned without being created.
        if (destination is not null && File.Exists(destination))
            throw new ApiException(409, "database_exists", "Plik już istnieje. Wybierz nową nazwę pliku SQLite.");
        return Results.Json(new { cancelled = destination is null, path = destination });
    }
    private async Task<IResult> SaveNavigationCsvAsync(string module, string menu, string item, NavigationCsvRequest request, NavigationListActionService navigation, DatabaseSession database, CancellationToken ct)
    {
        // Snapshot of the session that started the export, compared after the dialog.
        DatabaseStatus owner = await database.GetStatusAsync(ct);
        await navigation.CheckCsvAsync(module, menu, item, request, ct);
        string? destination = await ChooseDatabaseFileAsync(
            true,
            "eksport." + request.Format,
            ct,
            request.Format,
            "Zapisz dane — " + request.Format.ToUpperInvariant());
        if (destination is null) return Results.Json(new { cancelled = true, saved = false });
        DatabaseStatus saving = await database.GetStatusAsync(ct);
        // Connection time, login time, user id and branch id must all match, otherwise the export
        // is refused with 409.
        if (saving.Connection?.ConnectedAt != owner.Connection?.ConnectedAt
            || saving.ApplicationSession?.LoggedInAt != owner.ApplicationSession?.LoggedInAt
            || saving.ApplicationSession?.User.Id != owner.ApplicationSession?.User.Id
            || saving.ApplicationSession?.Branch?.Id != owner.ApplicationSession?.Branch?.Id)
            throw new ApiException(409, "export_scope_changed", "Sesja zmieniła się podczas wybierania pliku. Uruchom eksport ponownie.");
        using NavigationCsvFile file = await navigation.PrepareCsvAsync(module, menu, item, request, ct);
        // Size is taken from the prepared file before it is copied and is reported back to the
        // page.
        long size = file.SizeBytes;
        try
        {
            await using Stream source = file.OpenRead();
            await BackupFileWriter.SaveAsync(source, destination, ct);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { throw new ApiException(422, "csv_file_write", "Nie udało się zapisać pliku CSV. Sprawdź dostęp do folderu i wolne miejsce."); }
        return Results.Json(new { cancelled = false, saved = true, fileName = Path.GetFileName(destination), bytes = size, rows = file.Rows });
    }
    private async Task<IResult> SaveSourceExportAsync(SourceExportRequest request, FormService forms, CancellationToken ct)
    {
        await forms.SourceExportColumnsAsync(request, ct);
        SourceExportOptions formats = await forms.SourceExportsAsync(new Dictionary<string, string>(), ct);
        // Single throws when no format has the requested id.
        SourceExportDefinition format = formats.Formats.Single(item => item.Id == request.Id);
        if (format.SmsForm is not null)
        {
            SmsExportOptions options = await forms.SmsExportOptionsAsync(request, ct, true);
            // SMS exports ask for a parent folder, suggesting a name with today's date, and unpack
            // the archive into a folder there.
            string? parent = await ChooseLocalPathAsync(() => "Eksport SMS " + DateTime.Today.ToString("yyyy-MM-dd"), ct);
            if (parent is null) return Results.Json(new { cancelled = true, saved = false });
            using var batch = await forms.PrepareSourceExportAsync(request, ct);
            try
            {
                await using Stream archive = batch.OpenRead();
                string folder = await SmsExportFolder.SaveAsync(archive, parent, batch.Rows, ct);
                return Results.Json(new { cancelled = false, saved = true, fileName = folder, rows = batch.Rows });
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            { throw new ApiException(422, "sms_export_folder", "Nie udało się zapisać plików SMS. Sprawdź folder i wolne miejsce."); }
        }
        // Other formats use a save dialog with the format's file name, extension and caption.
        string? destination = await ChooseDatabaseFileAsync(
            true, FormService.SourceExportFileName(format, request), ct,
            format.Extension, "Zapisz eksport — " + format.Caption);
        if (destination is null) return Results.Json(new { cancelled = true, saved = false });
        using var file = await forms.PrepareSourceExportAsync(request, ct);
        long size = file.SizeBytes;
        try
        {
            await using Stream archive = file.OpenRead();
            await BackupFileWriter.SaveAsync(archive, destination, ct);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { throw new ApiException(422, "export_file_write", "Nie udało się zapisać eksportu. Sprawdź folder i wolne miejsce."); }
        return Results.Json(new { cancelled = false, saved = true, fileName = Path.GetFileName(destination), bytes = size, rows = file.Rows });
    }
}
