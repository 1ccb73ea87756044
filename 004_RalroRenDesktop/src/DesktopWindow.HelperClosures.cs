/*
 * Holds the state and handlers behind the desktop window's callbacks: database install progress,
 * file and folder pickers, print preview mail export, direct printing, the service monitor window,
 * document title sync, and the app update HTTP endpoints. Work from background threads and HTTP
 * requests reaches the UI thread through BeginInvoke on the owning window. Shared window state is
 * read or replaced under the owner's locks (_mariaDbStateGate, _appUpdateGate). Nearly every
 * handler first checks _shutdownInProgress and IsDisposed, so nothing touches the window while it
 * is closing.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Printing;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Licensing;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// A single shared Instance supplies the instance methods below, and static fields of matching
    /// delegate types sit beside them to hold delegates built from those methods.
    /// </summary>
    [Serializable]
    private sealed class CachedLambdas
    {
        public static readonly CachedLambdas Instance = new();
        public CachedLambdas()
        {
        }
        internal bool HasG5Prefix( string n)
        {
                // Ordinal comparison ignores culture, so "g5_orders" matches while "G5_orders"
                // does not.
                return n.StartsWith("g5_", StringComparison.Ordinal);
        }
        public static Func<string,bool> HasG5PrefixCache;
        internal bool IsNotControl( char c)
        {
                // Used as a character filter that keeps everything except control characters.
                return !char.IsControl(c);
        }
        public static Func<char,bool> IsNotControlCache;
        internal char ToFileNameChar( char c)
        {
                // Replaces any character the file system forbids in a file name with '_'; on
                // Windows "raport:1" becomes "raport_1". The invalid-character array is fetched
                // again on every call.
                return Path.GetInvalidFileNameChars().Contains(c) ? '_' : c;
        }
        public static Func<char,char> ToFileNameCharCache;
        /// <summary>
        /// A 401 is thrown before any printer enumeration when no application session exists. The
        /// catalog read runs on the thread pool so the request thread is not blocked; the token
        /// only prevents the read from starting.
        /// </summary>
        internal async Task<IResult> ListPrintersAsync( DatabaseSession database,  CancellationToken ct)
        {
                if ((await database.GetStatusAsync(ct)).ApplicationSession is null)
                    throw new ApiException(401, "form_login_required",
                        "Zaloguj się przed wyborem drukarki.");
                return Results.Json(new { printers =
                    await Task.Run(WindowsPrinterCatalog.Read, ct) });
        }
        /// <summary>
        /// Refuses every WebView2 permission request. Setting Handled stops the default permission
        /// prompt from appearing.
        /// </summary>
        internal void DenyPermission( object a,  Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs permission)
        {
                permission.State = CoreWebView2PermissionState.Deny;
                permission.Handled = true;
        }
        public static Func<bool> FalseCache;
        public static Action<string> TextActionCache;
        public static EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs> DenyPermissionCache;
        public static Func<int,string,Microsoft.AspNetCore.Http.HttpContext,RalroRen.Web.Database.DatabaseProfiles,System.Threading.CancellationToken,Task<Microsoft.AspNetCore.Http.IResult>> ProfileRequestCache;
        public static Func<string,string,string,RalroRen.Web.Forms.DirectoryPreviewRequest,RalroRen.Web.Forms.FormService,System.Threading.CancellationToken,Task<Microsoft.AspNetCore.Http.IResult>> DirectoryPreviewCache;
        public static Func<RalroRen.Web.Database.DatabaseSession,System.Threading.CancellationToken,Task<Microsoft.AspNetCore.Http.IResult>> ListPrintersCache;
        public static Func<bool,Task> BoolTaskCache;
    }

    /// <summary>
    /// Times each install stage. stage stays null until the first report, and phases and clock must
    /// be assigned before Report is first called.
    /// </summary>
    private sealed class MariaDbProgressReporter
    {
        public DesktopWindow owner;
        public bool startup;
        public string stage;
        public List<object> phases;
        public Stopwatch clock;
        public TimeSpan phaseStarted;
        public MariaDbProgressReporter()
        {
        }
        internal void Report( MariaDbInstallProgress progress)
        {
                // A finished stage is recorded only when a different stage arrives. For example,
                // "download" at 0 s, again at 3 s, then "extract" at 5 s adds {download, 5} and
                // restarts the phase clock at 5 s. The final stage is never added here.
                if (stage != progress.Stage) { if (stage != null) phases.Add(new
                                        {
                    Stage = stage,
                    Seconds = (clock.Elapsed - phaseStarted).TotalSeconds
                }); phaseStarted = clock.Elapsed; stage = progress.Stage; }
                        // The whole record is replaced inside the lock, so readers holding the
                        // same lock see the stage, percent and byte counts from one report
                        // together.
                        lock (owner._mariaDbStateGate)
                        {
                            owner._mariaDbInstallState = owner._mariaDbInstallState with
                        {
                            Stage = progress.Stage,
                            Message = progress.Message,
                            Percent = progress.Percent,
                            CompletedBytes = progress.CompletedBytes,
                            TotalBytes = progress.TotalBytes,
                            UpdatedAt = DateTimeOffset.UtcNow
                        };
                }
                // The on-screen indicator is updated only during startup. BeginInvoke needs a
                // created handle, and it posts without waiting, so the installer thread is not
                // held up by the UI.
                if (startup && owner.IsHandleCreated && !owner.IsDisposed)
                    owner.BeginInvoke(new Action(new MariaDbProgressUpdate { progress = progress, reporter = this }.Apply));
        }
        internal void ReportInitialization( string message,  System.Nullable<int> percent)
        {
                // Initialization messages go through Report as the "initialization" stage, so they
                // also take part in the phase timing.
                Report(new MariaDbInstallProgress("initialization", message, percent));
        }
    }

    /// <summary>
    /// Carries one progress report to the UI thread, where it updates the loading label and
    /// progress bar.
    /// </summary>
    private sealed class MariaDbProgressUpdate
    {
        public MariaDbInstallProgress progress;
        public DesktopWindow.MariaDbProgressReporter reporter;
        public MariaDbProgressUpdate()
        {
        }
        internal void Apply()
        {
                {
                        if (!reporter.owner._shutdownInProgress)
                        {
                            reporter.owner._loading.Text = progress.Message;
                            // A null percent switches the bar to marquee and sets Value to 0. Any
                            // other percent must lie within the bar's Minimum..Maximum, or setting
                            // Value throws.
                            reporter.owner._installationProgress.Style = progress.Percent is null
                                ? ProgressBarStyle.Marquee
                                : ProgressBarStyle.Continuous;
                            reporter.owner._installationProgress.Value = progress.Percent ?? 0;
                        }
                        return;
                }
        }
    }

    /// <summary>
    /// Completes choice with the chosen path, with null when the user closes the dialog, with
    /// cancellation on shutdown or a cancelled token, and with the exception if the dialog fails.
    /// </summary>
    private sealed class FileDialogChoice
    {
        public TaskCompletionSource<string> choice;
        public CancellationToken ct;
        public DesktopWindow owner;
        public string kind;
        public FileDialogChoice()
        {
        }
        internal void Cancel()
        {
                {
                        // Try-methods let this cancellation race safely with Show. Whichever sets
                        // the task first wins, and the later call does nothing.
                        choice.TrySetCanceled(ct);
                        return;
                }
        }
        internal void Show()
        {
                {
                        try
                        {
                            // Checked again on the UI thread, because the window or token may have
                            // changed after Show was posted.
                            if (owner._shutdownInProgress || owner.IsDisposed || ct.IsCancellationRequested) { choice.TrySetCanceled(); return; }
                            // "file" opens a single-file picker. Any other kind opens a folder
                            // browser that hides the new-folder button.
                            if (kind == "file")
                            {
                                using var dialog = new OpenFileDialog
                                {
                                    Title = "Wybierz plik",
                                    Filter = "Wszystkie pliki (*.*)|*.*",
                                    Multiselect = false,
                                    CheckFileExists = true,
                                    RestoreDirectory = true
                                };
                                choice.TrySetResult(dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null);
                            }
                            else
                            {
                                using var dialog = new FolderBrowserDialog
                                {
                                    Description = "Wybierz folder",
                                    UseDescriptionForTitle = true,
                                    ShowNewFolderButton = false
                                };
                                choice.TrySetResult(dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null);
                            }
                        }
                        catch (Exception exception) { choice.TrySetException(exception); }
                        finally { Interlocked.Exchange(ref owner._fileDialogBusy, 0); }
                        return;
                }
        }
    }

    /// <summary>
    /// Produces the mail attachment for a print job as either PDF bytes or HTML. Exactly one
    /// element of the returned pair is non-null.
    /// </summary>
    private sealed class PrintMailExport
    {
        public DesktopWindow.PrintMailRequest request;
        public PrintJob job;
        public DesktopWindow owner;
        public PrintMailExport()
        {
        }
        internal async ValueTask<(byte[] Pdf, String? Html)> ExportAsync( CancellationToken token)
        {
                        if (owner._shutdownInProgress || owner.IsDisposed)
                            throw new OperationCanceledException(token);
                        // With a format set, the export must come from the preview that is
                        // currently open. If that preview is gone, cannot export, or shows another
                        // job, a 409 is thrown. "pdf" gives bytes; any other format gives HTML.
                        if (request.Format is not null)
                        {
                            var preview = owner._printPreview;
                            if (preview is null || preview.IsDisposed || !preview.CanExport || preview.JobId != job.Id)
                                throw new ApiException(409, "print_mail_preview_changed",
                                    "Podgląd wydruku zmienił się. Wybierz opcję poczty z bieżącego okna.");
                            if (request.Format == "pdf")
                                return (await preview.ExportMailPdfAsync(token), null);
                            return (null, await preview.ExportMailHtmlAsync());
                        }
                        // With no format, a hidden preview is built just to render the PDF, and
                        // the using declaration disposes it afterwards.
                        using var temporaryPreview = new PrintPreviewWindow(
                            job, owner._applicationUri, owner._webEnvironment, duplicate: request.Duplicate);
                        return (await temporaryPreview.PrepareMailPdfAsync(owner, token), null);
        }
        /// <summary>
        /// Minimizes the open preview only when it still shows this job, then brings the main
        /// window to the front.
        /// </summary>
        internal void MinimizePreview()
        {
                {
                        var preview = owner._printPreview;
                        if (preview is not null && !preview.IsDisposed && preview.JobId == job.Id)
                            preview.WindowState = FormWindowState.Minimized;
                        owner.Activate();
                        return;
                }
        }
    }

    /// <summary>
    /// Handles the HTTP request that opens the service monitor. The request is validated here, and
    /// the window itself is opened later on the UI thread.
    /// </summary>
    private sealed class ServiceMonitorEndpoint
    {
        public DesktopWindow owner;
        public WebApplication app;
        public FormClosedEventHandler monitorClosed;
        public ServiceMonitorEndpoint()
        {
        }
        internal IResult Open( HttpContext context,  RalroRen.Web.Tools.ServiceSqliteRecovery recovery)
        {
                // Access is checked now for the request and again in ServiceMonitorOpening.Run
                // when the window actually opens.
                DesktopWindow.RequireEmptyEmbeddedRequest(context);
                recovery.RequireAccess();
                CoreWebView2Environment environment = owner._webEnvironment ?? throw new ApiException(409, "desktop_not_ready", "Poczekaj na uruchomienie aplikacji.");
                if (owner._shutdownInProgress || owner.IsDisposed) throw new ApiException(409, "desktop_not_ready", "Okno jest zamykane.");
                        // The 202 response is returned before the window exists. Failures on the
                        // UI side are only logged.
                        owner.BeginInvoke(new Action(new ServiceMonitorOpening { recovery = recovery, environment = environment, endpoint = this }.Run));
                return Results.Accepted(value: new { accepted = true });
        }
        /// <summary>
        /// When the monitor window closes, the live trace's CaptureService is called with false and
        /// a callback that always returns false.
        /// </summary>
        internal void OnMonitorClosed( object a,  System.Windows.Forms.FormClosedEventArgs b)
        {
                app.Services.GetRequiredService<SqlLiveTrace>().CaptureService(false, () => false);
        }
    }

    private sealed class ServiceMonitorOpening
    {
        public RalroRen.Web.Tools.ServiceSqliteRecovery recovery;
        public Microsoft.Web.WebView2.Core.CoreWebView2Environment environment;
        public DesktopWindow.ServiceMonitorEndpoint endpoint;
        public ServiceMonitorOpening()
        {
        }
        internal void Run()
        {
                {
                        if (endpoint.owner._shutdownInProgress || endpoint.owner.IsDisposed) return;
                        try
                        {
                            recovery.RequireAccess();
                            // A monitor that is already open is restored and focused, so at most
                            // one monitor window exists.
                            if (endpoint.owner._serviceMonitor is { IsDisposed: false })
                            {
                                endpoint.owner._serviceMonitor.WindowState = FormWindowState.Normal;
                                endpoint.owner._serviceMonitor.Activate();
                                return;
                            }
                            endpoint.owner._serviceMonitor = new ServiceMonitorWindow(new Uri(endpoint.owner._applicationUri, "/live-monitor.html"), environment, endpoint.owner.Icon);
                            // ??= keeps one handler delegate in the endpoint and reuses it for
                            // every monitor window it opens.
                            endpoint.owner._serviceMonitor.FormClosed += endpoint.monitorClosed ??= endpoint.OnMonitorClosed;
                            endpoint.owner._serviceMonitor.Show(endpoint.owner);
                        }
                        catch (Exception exception) { endpoint.owner.LogWindowError(exception, "service_monitor_open"); }
                        return;
                }
        }
    }

    /// <summary>
    /// Copies the WebView2 page title onto the window caption.
    /// </summary>
    private sealed class DocumentTitleSync
    {
        public CoreWebView2 core;
        public DesktopWindow owner;
        public DocumentTitleSync()
        {
        }
        internal void OnTitleChanged( object a,  object b)
        {
                if (owner._shutdownInProgress || owner.IsDisposed) return;
                var title = core.DocumentTitle;
                // Blank titles, titles longer than 600 characters, and titles containing control
                // characters are ignored, so the previous caption stays. A 601-character title is
                // dropped.
                if (!string.IsNullOrWhiteSpace(title) && title.Length <= 600 && !title.Any(char.IsControl))
                    owner.Text = title;
        }
    }

    /// <summary>
    /// Runs one direct print through a preview window and reports the outcome through completion.
    /// </summary>
    private sealed class DirectPrintJob
    {
        public DirectPrintRequest request;
        public PrintJob job;
        public DatabaseSession database;
        public CancellationToken ct;
        public PrintJobStore jobs;
        public TaskCompletionSource completion;
        public DesktopWindow owner;
        public Func<Task>? authorize;
        public DirectPrintJob()
        {
        }
        internal bool PrinterExists()
        {
                #pragma warning disable CA1416
                return WindowsPrinterCatalog.Contains(request.PrinterName);
        }
        /// <summary>
        /// Because this is async void, every outcome is routed into completion. Callers await
        /// completion.Task rather than this method.
        /// </summary>
        internal async void Print()
        {
                        try
                        {
                            if (owner._shutdownInProgress || owner.IsDisposed) throw new OperationCanceledException();
                            using var preview = new PrintPreviewWindow(job, owner._applicationUri, owner._webEnvironment);
                            // The preview receives AuthorizeAsync as a callback, and ??= caches
                            // the delegate in authorize.
                            await preview.PrintDirectAsync(owner, request.PrinterName, authorize ??= AuthorizeAsync, ct);
                            completion.TrySetResult();
                        }
                        catch (OperationCanceledException) { completion.TrySetCanceled(); }
                        catch (Exception exception) { completion.TrySetException(exception); }
        }
        internal async Task AuthorizeAsync()
        {
            await database.AuthorizeDirectPrintAsync(ct);
            // Reference comparison: if the store no longer maps the job id to this exact job, the
            // preview is treated as expired and printing fails.
            if (jobs.Get(request.JobId) != job)
                throw new InvalidOperationException("Podgląd wygasł. Przygotuj etykiety ponownie.");
        }
    }

    /// <summary>
    /// Posted to the UI thread so module lifecycle progress is applied by UpdateSourceProgress
    /// there.
    /// </summary>
    private sealed class SourceProgressUpdate
    {
        public DesktopWindow owner;
        public RalroRen.Web.Modules.ModuleLifecycleProgress progress;
        public SourceProgressUpdate()
        {
        }
        internal void Apply()
        {
                owner.UpdateSourceProgress(progress);
        }
    }

    private sealed partial class AppUpdateEndpoints
    {
        public DesktopWindow owner;
        public WebApplication application;
        public Func<Task>? callback;
        public Func<Task>? secondCallback;
        public AppUpdateEndpoints()
        {
        }
        /// <summary>
        /// Returns the update only when it is strictly newer than the running version: 1.4.0
        /// against 1.3.9 is returned, an equal version gives null. Version.Parse throws on a
        /// malformed version string.
        /// </summary>
        internal async Task<IResult> GetUpdateAsync( HttpContext context,  CancellationToken ct)
        {
                DesktopWindow.RejectHelpQuery(context);
                var update = await owner._appUpdates.GetPublisherUpdateAsync(owner._windows.SetupUpdateRequired, ct);
                return Results.Json(new { update = update is not null && Version.Parse(update.Version) > Version.Parse(UtilityTools.Version) ? update : null });
        }
        internal async Task<IResult> GetAnnouncementsAsync( HttpContext context,  CancellationToken ct)
        {
                DesktopWindow.RejectHelpQuery(context);
                return Results.Json(await owner._appUpdates.GetPublisherAnnouncementsAsync(ct));
        }
        /// <summary>
        /// Middleware: only POST requests whose path starts database work check for a required
        /// update. If one is found, the notice is thrown and the request never reaches the next
        /// handler.
        /// </summary>
        internal async Task RequireUpdateAsync( HttpContext context,  RequestDelegate next)
        {
                PublisherUpdate? required = null;
                if (HttpMethods.IsPost(context.Request.Method) && DesktopWindow.StartsDatabaseWork(context.Request.Path))
                    required = await owner._appUpdates.GetRequiredPublisherUpdateAsync(
                        UtilityTools.Version, owner._windows.SetupUpdateRequired, context.RequestAborted);
                if (required is not null) throw DesktopWindow.RequiredUpdateNotice(required);
                await next(context);
        }
        internal IResult GetState( HttpContext context,  RalroRen.Web.Licensing.LicenseService license)
        {
                DesktopWindow.RejectHelpQuery(context);
                return Results.Json(owner.AppUpdatesState(license.DeveloperEnabled));
        }
        internal IResult StartUpdate( HttpContext context,  RalroRen.Web.Licensing.LicenseService license)
        {
                DesktopWindow.RejectHelpQuery(context);
                owner.StartAppUpdateJob();
                return Results.Accepted(value: owner.AppUpdatesState(license.DeveloperEnabled));
        }
        internal IResult StartVersionUpdate( HttpContext context,  DesktopWindow.AppVersionRequest request,  RalroRen.Web.Licensing.LicenseService license)
        {
                DesktopWindow.RejectHelpQuery(context);
                owner.RequirePersonalUpdate();
                // The requested version must match, by exact string, a listed version that can be
                // downloaded. Otherwise a 422 is returned.
                if (request.Version is null || !owner._appUpdates.Versions(false).Any(v => v.Version == request.Version && v.CanDownload))
                    throw new ApiException(422, "update_version_unavailable", "To wydanie nie jest dostępne do pobrania.");
                owner.StartAppUpdateJob(request.Version);
                return Results.Accepted(value: owner.AppUpdatesState(license.DeveloperEnabled));
        }
        internal IResult StartInstallerUpdate( HttpContext context,  DesktopWindow.AppVersionRequest request,  RalroRen.Web.Licensing.LicenseService license)
        {
                DesktopWindow.RejectHelpQuery(context);
                // An installer-based update is allowed only when the setup requires an update and
                // an installer address exists for the requested version.
                if (!owner._windows.SetupUpdateRequired || request.Version is null || owner._appUpdates.InstallerUri(request.Version, "MeteorytDesktop") is null)
                    throw new ApiException(422, "update_installer_unavailable", "Instalator tej wersji nie jest dostępny.");
                owner.StartAppUpdateJob(request.Version, true);
                return Results.Accepted(value: owner.AppUpdatesState(license.DeveloperEnabled));
        }
        internal IResult CancelDownload( HttpContext context,  DesktopWindow.AppUpdateCancelRequest request,  RalroRen.Web.Licensing.LicenseService license)
        {
                DesktopWindow.RejectHelpQuery(context);
                // Cancellation happens only when a transfer is active and the request names the
                // current cancellable download. A stale or mismatched id changes nothing, but the
                // current state is still returned with 202.
                lock (owner._appUpdateGate)
                    if (owner._appUpdateTransfer is DesktopWindow.AppUpdateTransfer transfer && request.DownloadId == owner.CancellableDownloadId)
                    {
                        owner._appUpdateProgress = owner._appUpdateProgress with { Stage = "cancelling", Message = "Anulowanie pobierania…" };
                        // The stage is set to "cancelling" before CancelAsync starts, and the
                        // returned task is stored on the transfer.
                        transfer.Cancellation = transfer.Scope.CancelAsync();
                    }
                return Results.Accepted(value: owner.AppUpdatesState(license.DeveloperEnabled));
        }
        /// <summary>
        /// Asks the window to close and returns an already completed task, so callers expecting a
        /// Task can use it directly.
        /// </summary>
        internal Task CloseWindow()
        { owner.RequestClose(); return Task.CompletedTask; }
    }
}
