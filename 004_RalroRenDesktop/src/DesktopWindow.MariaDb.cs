using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RalroRen.Web;
using RalroRen.Web.Database;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// Reads the MariaDB settings of this window's host and sets up the installer over the database
    /// folder; only the primary window runs the private database.
    /// </summary>
    private void InitializeMariaDbInstallation(string databaseDirectory)
    {
        _mariaDbSettings = MariaDbSettings.FromConfiguration(_application!.Configuration);
        _mariaDbInstaller = new MariaDbInstaller(databaseDirectory, _mariaDbSettings);
    }

    private EmbeddedDatabase NewEmbeddedDatabase(MariaDbPrepared? runtime) =>
        new(runtime, _options.EmbeddedDataRoot ?? ProductIdentity.LocalPath("MariaDB"), _options.EmbeddedPort);

    /// <summary>
    /// The installation started at window start shows its progress on the splash screen; a restart
    /// of a running server on another version is deferred to the next start.
    /// </summary>
    private Task RunMariaDbInstallationAsync(bool deferRestart) => InstallMariaDbAsync(deferRestart);

    /// <summary>The current state with the time the running installation has taken so far.</summary>
    private MariaDbInstallState MariaDbInstallationState()
    {
        lock (_mariaDbStateGate)
            return _mariaDbInstallState with
            {
                ElapsedSeconds = _mariaDbInstallClock?.Elapsed.TotalSeconds ?? 0
            };
    }

    private void LogMariaDbInstall(MariaDbInstallProgress progress) => _mariaDbInstaller.Log(progress);

    /// <summary>
    /// GET reads the installation state; POST starts an installation unless one is running, and
    /// answers at once with the state it starts from.
    /// </summary>
    private void MapMariaDbInstallation(WebApplication app)
    {
        app.MapGet("/api/desktop/mariadb-installation", (HttpContext context) =>
        {
            RequireEmbeddedQuery(context);
            return Results.Json(MariaDbInstallationState());
        });
        app.MapPost("/api/desktop/mariadb-installation", (HttpContext context) =>
        {
            RequireEmptyEmbeddedRequest(context);
            if (!_primaryWindow || _mariaDbInstaller is null)
                throw new ApiException(409, "mariadb_installation_window", "MariaDB instaluje się tylko z głównego okna programu.");
            lock (_mariaDbStateGate)
            {
                if (_mariaDbInstallState.Busy || _mariaDbInstallTask is { IsCompleted: false })
                    throw new ApiException(409, "mariadb_installation_busy", "Instalacja MariaDB już trwa.");
                _mariaDbInstallState = _mariaDbInstallState with { Busy = true, Stage = "configuration" };
            }
            _mariaDbInstallTask = InstallMariaDbAsync(false);
            return Results.Accepted(value: MariaDbInstallationState());
        });
    }
}
