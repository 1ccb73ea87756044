/*
 * Helpers for warehouse document lists and connection setup. WarehouseMaintenanceAsync accepts
 * only the 03_magazyn dk_dokumenty list. It runs the operation inside MutateAsync after
 * RequireWarehouseListAccessAsync confirms login and list permissions. Other members validate
 * connection settings, build unpooled MySQL server connections, look up locally created targets
 * and require send rights.
 */
using System.Data.Common;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    internal Task<T> WarehouseMaintenanceAsync<T>(
        IConfiguration configuration, NavigationItem definition,
        Func<DbConnection, DbTransaction, ConnectionInfo, ApplicationLoginResult, CancellationToken, Task<T>> operation,
        Func<bool> commitWhen, CancellationToken ct)
    {
        // Any other module or table is refused with 422 before a transaction is opened.
        if (definition.Module is not "03_magazyn" ||
            definition.Table is not "dk_dokumenty")
            throw new ApiException(422, "warehouse_list_scope", "Adapter dotyczy wyłącznie list dokumentów magazynowych.");
        // The operation runs after the access check in the same transaction, and commitWhen
        // decides whether MutateAsync commits.
        return MutateAsync(configuration, async (connection, transaction, info, token) =>
        {
            var application = await RequireWarehouseListAccessAsync(connection, transaction, info, definition, token);
            return await operation(connection, transaction, info, application, token);
        }, true, ct, commitWhen: commitWhen);
    }

    /// <summary>
    /// Requires an application login, then reads the child tables and permissions for the list's
    /// conditions and checks list access. Returns the login so callers can use the signed-in user.
    /// </summary>
    internal async Task<ApplicationLoginResult> RequireWarehouseListAccessAsync(
        DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        NavigationItem definition, CancellationToken token)
    {
        var application = _applicationSession
            ?? throw new ApiException(401, "navigation_login_required", "Zaloguj się do aplikacji, aby otworzyć moduł.");
        var tables = await ReadChildCatalogAsync(connection, transaction, info.Database, definition.Conditions,
            new[] { definition.Table }, token);
        var permissions = await ReadNavigationPermissionContextAsync(connection, transaction, info.Database,
            tables, application.User.Id, token, definition.Conditions);
        await RequireListAccessAsync(definition, tables, permissions, token);
        return application;
    }

    internal Task<T> WithWorkspaceAsync<T>(IConfiguration? configuration, string? expected,
        Func<WorkspaceContext, CancellationToken, Task<T>> action, CancellationToken ct)
        => ReadAsync(new WorkspaceAction<T> { Owner = this, configuration = configuration!, expected = expected!, action = action }
            .RunInWorkspaceAsync, ct);

    internal static DbConnectionRequest ValidateConnectionSettings(DbConnectionRequest request) => Validate(request);

    /// <summary>
    /// Only the host is lowercased in the key; port, database and user name must match exactly.
    /// </summary>
    internal bool IsCreatedLocalTarget(string host, int port, string database, string username) =>
        _createdLocalTargets.ContainsKey(
            new LocalWriteTarget(host.ToLowerInvariant(), port, database, username));

    /// <summary>Connection settings hold a validated mode name (None ... VerifyFull).</summary>
    private static MySqlSslMode ParseSslMode(string? mode) => Enum.Parse<MySqlSslMode>(mode ?? "Preferred", true);

    /// <summary>
    /// Builds a direct server connection without pooling, with a 5 s connect timeout, a 30 s
    /// command timeout, and local infile loading and user variables turned off. A database is
    /// selected only when selectDatabase is true.
    /// </summary>
    private static MySqlConnection ServerConnection(
        DbConnectionRequest settings, bool selectDatabase = false) => new(new MySqlConnectionStringBuilder
    {
        Server = settings.Host,
        Port = (uint)settings.Port,
        UserID = settings.Username,
        Password = settings.Password,
        Database = selectDatabase ? settings.Database : "",
        SslMode = ParseSslMode(settings.SslMode),
        Pooling = false,
        ConnectionTimeout = 5,
        DefaultCommandTimeout = 30,
        CancellationTimeout = 2,
        PersistSecurityInfo = false,
        AllowUserVariables = false,
        AllowLoadLocalInfile = false,
        AutoEnlist = false
    }.ConnectionString);

    /// <summary>
    /// Requires both write permission on the connection and a workspace role of 0; any other role
    /// gets 403.
    /// </summary>
    private async Task RequireOutbound(
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        IConfiguration? configuration, string scope, CancellationToken ct,
        bool discover = false)
    {
        // The workspace identity is resolved first, so its failures come before the permission
        // checks.
        var (_, role) = await WorkspaceIdentity(c, tx, info, scope, ct, discover);
        RequireWritePermission(configuration, info, true);
        if (role is not 0) throw new ApiException(403, "delivery_readonly", "To konto nie ma prawa wysyłania wiadomości.");
    }
}
