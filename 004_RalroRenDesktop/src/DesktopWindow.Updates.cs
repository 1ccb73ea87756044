using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Tools;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// Program updates: the version list, downloading a version or the setup program, starting a
    /// downloaded version or the setup program after the window closes, and the publisher's notices.
    /// The catalog address is the AppUpdates:CatalogUrl setting.
    /// </summary>
    private void MapAppUpdates(WebApplication app)
    {
        _appUpdates ??= new AppUpdateManager(ProductIdentity.LocalPath("Updates"), AppContext.BaseDirectory,
            ProductIdentity.DesktopExecutable,
            Uri.TryCreate(app.Configuration["AppUpdates:CatalogUrl"], UriKind.Absolute, out var catalog) ? catalog : null);
        var endpoints = new AppUpdateEndpoints { owner = this, application = app };
        app.Use(endpoints.RequireUpdateAsync);
        app.MapGet("/api/desktop/app-updates", endpoints.GetState);
        app.MapPost("/api/desktop/app-updates/check", endpoints.StartUpdate);
        app.MapPost("/api/desktop/app-updates/download", endpoints.StartVersionUpdate);
        app.MapPost("/api/desktop/app-updates/installer", endpoints.StartInstallerUpdate);
        app.MapPost("/api/desktop/app-updates/cancel", endpoints.CancelDownload);
        app.MapPost("/api/desktop/app-updates/activate", (HttpContext context, AppVersionRequest request, LicenseService license) =>
        {
            RejectHelpQuery(context);
            RequirePersonalUpdate();
            if (!_appUpdates.Versions(false).Any(view => IsActivatableVersion(view, request)))
                throw new ApiException(422, "update_version_inactive", "Tej wersji nie można teraz uruchomić.");
            lock (_appUpdateGate)
            {
                if (_appUpdateBusy) throw new ApiException(409, "update_busy", "Poczekaj na zakończenie pobierania aktualizacji.");
                _appUpdateActivation = request.Version;
            }
            // The window closes once the answer is sent; the chosen version starts after it.
            context.Response.OnCompleted(endpoints.callback ??= endpoints.CloseWindow);
            return Results.Accepted(value: AppUpdatesState(license.DeveloperEnabled));
        });
        app.MapPost("/api/desktop/app-updates/setup", (HttpContext context, LicenseService license) =>
        {
            RejectHelpQuery(context);
            lock (_appUpdateGate)
            {
                if (_preparedSetup is null || _appUpdateBusy)
                    throw new ApiException(409, "update_installer_missing", "Najpierw pobierz instalator wybranej wersji.");
                _applySetupOnClose = true;
            }
            context.Response.OnCompleted(endpoints.secondCallback ??= endpoints.CloseWindow);
            return Results.Accepted(value: AppUpdatesState(license.DeveloperEnabled));
        });
        app.MapGet("/api/desktop/publisher/update", endpoints.GetUpdateAsync);
        app.MapGet("/api/desktop/publisher/announcements", endpoints.GetAnnouncementsAsync);
    }

    /// <summary>What the update page shows; a developer also sees revoked versions.</summary>
    private object AppUpdatesState(bool developer)
    {
        lock (_appUpdateGate)
            return new
            {
                currentVersion = UtilityTools.Version,
                progress = _appUpdateProgress,
                busy = _appUpdateBusy,
                downloadId = CancellableDownloadId,
                setupRequired = _windows.SetupUpdateRequired,
                installerReady = _preparedSetup is not null,
                versions = _appUpdates.Versions(developer)
            };
    }

    /// <summary>
    /// Starts checking the list (no version), downloading a version or downloading its setup program;
    /// one job at a time, and only a download can be cancelled on its own.
    /// </summary>
    private void StartAppUpdateJob(string? version = null, bool installer = false)
    {
        AppUpdateTransfer? transfer;
        lock (_appUpdateGate)
        {
            if (_appUpdateBusy) throw new ApiException(409, "update_busy", "Trwa inna operacja aktualizacji.");
            _appUpdateBusy = true;
            transfer = version is null ? null : new AppUpdateTransfer(Guid.NewGuid(), CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token));
            _appUpdateTransfer = transfer;
            _appUpdateProgress = new AppUpdateProgress(version is null ? "checking" : "starting",
                version is null ? "Sprawdzanie dostępnych wersji…" : "Przygotowywanie pobierania…");
        }
        _appUpdateTask = UseAppUpdateAsync(transfer, version, installer);
    }

    private Guid? CancellableDownloadId => _appUpdateTransfer?.Id;

    /// <summary>Versions are switched in the program only on a copy installed for the current user.</summary>
    private void RequirePersonalUpdate()
    {
        if (_windows.SetupUpdateRequired)
            throw new ApiException(409, "update_setup_required", "Tę instalację aktualizuje instalator programu.");
    }

    /// <summary>The requests that open or connect a database, which a required update stops.</summary>
    private static bool StartsDatabaseWork(PathString path) =>
        path == "/api/connect" || path == "/api/login" || path == "/api/desktop/database/connect" ||
        path == "/api/desktop/files/open-database" || path == "/api/desktop/files/open-demo" ||
        path.StartsWithSegments("/api/profiles") && path.Value!.EndsWith("/connect", StringComparison.Ordinal);

    private static ApiException RequiredUpdateNotice(PublisherUpdate update) =>
        new(426, "update_required", string.IsNullOrWhiteSpace(update.Message)
            ? "Zaktualizuj program do wersji " + (update.DisplayVersion ?? update.Version) + ", aby pracować z bazą danych."
            : update.Message);

    private void UpdateAppProgress(AppUpdateProgress progress)
    {
        lock (_appUpdateGate) _appUpdateProgress = progress;
    }

    /// <summary>One line per update operation in the updates folder: what, how long, how it ended.</summary>
    private static async Task WriteAppUpdateTimingAsync(string operation, string? version, Stopwatch started, string stage, Exception? failure)
    {
        var path = ProductIdentity.LocalPath("Updates", "timings.log");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.AppendAllTextAsync(path, JsonSerializer.Serialize(new
        {
            at = DateTimeOffset.UtcNow,
            operation,
            version,
            seconds = started.Elapsed.TotalSeconds,
            stage,
            failure = failure?.GetType().Name
        }) + Environment.NewLine);
    }

    /// <summary>
    /// Records the chosen version and leaves it, or the prepared setup program, to be started once
    /// the windows are gone.
    /// </summary>
    private void CommitAppActivation()
    {
        if (_appUpdateActivation is { } version)
        {
            Task.Run(() => _appUpdates.SelectAsync(version, CancellationToken.None)).GetAwaiter().GetResult();
            var executable = Task.Run(() => _appUpdates.SelectedExecutableAsync()).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("Wybrana wersja programu nie jest dostępna.");
            _windows.UpdateExecutable = executable;
            _windows.UpdateArguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
        }
        if (_applySetupOnClose && _preparedSetup is not null)
            _windows.SetupAfterClose = _preparedSetup;
    }
}
