using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// The private database: its status, starting, stopping and recovering its server, the list of
    /// its g5_ databases and connecting this window to one of them.
    /// </summary>
    private void MapEmbeddedDatabase(WebApplication app)
    {
        app.MapGet("/api/desktop/database", (HttpContext context) =>
        {
            RequireEmbeddedQuery(context);
            return GetEmbeddedDatabaseStatus();
        });
        app.MapGet("/api/desktop/database/databases", ListEmbeddedDatabasesAsync);
        app.MapPost("/api/desktop/database/connect", (EmbeddedDatabaseRequest request, HttpContext context, DatabaseSession database,
            DatabaseProfiles profiles, PrintJobStore jobs, CancellationToken ct) =>
            OpenEmbeddedDatabaseAsync(request, context, database, profiles, jobs, ct));
        app.MapPost("/api/desktop/database/{action}", (string action, HttpContext context, DatabaseSession database,
            LicenseService licenses, PascalRuntime runtime, CancellationToken ct) =>
            ChangeEmbeddedDatabaseServiceAsync(action, context, database, licenses, runtime, ct));
    }

    /// <summary>
    /// Only the primary window runs the private server, a recovery needs developer access, and the
    /// server is stopped only while no other database window depends on it.
    /// </summary>
    private void ValidateEmbeddedServiceAction(string action, PascalRuntime runtime, LicenseService licenses)
    {
        if (!_primaryWindow || _embeddedDatabase is null)
            throw new ApiException(409, "embedded_window", "Prywatną bazą zarządza główne okno programu.");
        if (action == "recover" && !licenses.DeveloperEnabled)
            throw new ApiException(403, "embedded_recovery_forbidden", "Odzyskiwanie bazy wymaga dostępu serwisowego.");
        if (action != "start" && _windows.WindowCount > 1)
            throw new ApiException(409, "embedded_windows_open", "Zamknij pozostałe okna baz przed zatrzymaniem prywatnego serwera.");
    }

    /// <summary>
    /// Before the server goes down, the document windows of this window are closed, so none of them
    /// keeps working on a connection that is about to end.
    /// </summary>
    private Task OnEmbeddedServiceChanging(string action, PascalRuntime runtime, LicenseService licenses, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        RequestDocumentWindowsClose();
        return Task.CompletedTask;
    }

    /// <summary>The service log monitor window and the SQLite recovery file pickers.</summary>
    private void MapServiceMonitor(WebApplication app)
    {
        var endpoint = new ServiceMonitorEndpoint { owner = this, app = app };
        app.MapPost("/api/desktop/service", (HttpContext context, ServiceSqliteRecovery recovery) => endpoint.Open(context, recovery));
        app.MapPost("/api/desktop/service/browse-sqlite", SelectRecoveryDatabaseAsync);
        app.MapPost("/api/desktop/service/sqlite-target", ChooseRecoveryTargetAsync);
    }

    /// <summary>
    /// Saving and opening files through this window's dialogs: database backups, database files,
    /// list exports and source exports.
    /// </summary>
    private void MapDatabaseFileDialogs(WebApplication app)
    {
        app.MapSqliteFileBrowser(ChooseApplicationDatabaseAsync, RequireEmptyEmbeddedRequest);
        app.MapPost("/api/desktop/backups/save", (SaveDatabaseFileRequest request, DatabaseBackups backups, CancellationToken ct) =>
            SaveDatabaseFileAsync(request, backups, ct));
        app.MapPost("/api/desktop/backups/open", (OpenDatabaseFileRequest request, DatabaseBackups backups, DatabaseSession database,
            CancellationToken ct) => OpenDatabaseFileAsync(request, backups, database, ct));
        app.MapPost("/api/desktop/navigation/{module}/{menu}/{item}/save", SaveNavigationCsvAsync);
        app.MapPost("/api/desktop/source-export", SaveSourceExportAsync);
    }

    /// <summary>
    /// A backup or migration file is opened only into the connection the page names: this session
    /// must still be connected, and to the same connection (its id is the moment it connected).
    /// </summary>
    private static async Task RequireFileConnectionAsync(DatabaseSession database, string connectionId, CancellationToken ct)
    {
        var status = await database.GetStatusAsync(ct);
        if (status.Connection is not { } connection)
            throw new ApiException(409, "database_not_connected", "Połącz się z bazą przed otwarciem pliku kopii.");
        if (connection.ConnectedAt.ToString("O", CultureInfo.InvariantCulture) != connectionId)
            throw new ApiException(409, "connection_changed", "Połączenie z bazą zmieniło się. Odśwież stronę i spróbuj ponownie.");
    }
}
