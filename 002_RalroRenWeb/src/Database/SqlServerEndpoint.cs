using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;

namespace RalroRen.Web.Database;

/// <summary>
/// Where a business connection goes and the check that it arrived there: the ODBC Server value
/// of a SQL Server target (host,port or host\instance) and, after opening, that the server put
/// the session in the database that was asked for.
/// </summary>
internal static class SqlServerEndpoint
{
    internal sealed record Endpoint(string Host, int Port, string? Instance);

    internal static Endpoint Parse(DbConnectionRequest request)
    {
        var host = request.Host.Trim();
        // A named instance may come with the host as host\instance or in SqlServerInstance.
        var split = host.IndexOf('\\');
        if (split >= 0) return new(host[..split], request.Port, host[(split + 1)..]);
        return new(host, request.Port, string.IsNullOrWhiteSpace(request.SqlServerInstance) ? null : request.SqlServerInstance.Trim());
    }

    /// <summary>The ODBC Server value: a named instance is found by name, otherwise host and port.</summary>
    internal static string ConnectionTarget(DbConnectionRequest request)
    {
        var endpoint = Parse(request);
        return endpoint.Instance is { Length: > 0 } instance
            ? endpoint.Host + "\\" + instance
            : endpoint.Host + "," + endpoint.Port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Opens the session's connection when it is closed and checks its database.</summary>
    internal static async Task OpenBusinessAsync(DbConnection connection, ConnectionInfo info, CancellationToken ct)
    {
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(ct);
        await VerifyDatabaseAsync(connection, info.Database, ct);
    }

    internal static Task VerifyAsync(DbConnection connection, DbConnectionRequest request, CancellationToken ct)
        => VerifyDatabaseAsync(connection, request.Database, ct);

    /// <summary>
    /// The current database must be exactly the requested one; a login whose default database
    /// replaced it, or a server that ignored it, is refused before anything is read.
    /// </summary>
    private static async Task VerifyDatabaseAsync(DbConnection connection, string database, CancellationToken ct)
    {
        // File databases have no server-side database name to compare.
        if (connection is not (OdbcConnection or MySqlConnector.MySqlConnection)) return;
        await using var command = connection.CreateCommand();
        command.CommandText = connection is OdbcConnection ? "SELECT DB_NAME()" : "SELECT DATABASE()";
        command.CommandTimeout = 10;
        var current = Convert.ToString(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        if (!string.Equals(current, database, StringComparison.Ordinal))
            throw new ApiException(409, "database_connection_changed", "Serwer otworzył inną bazę danych niż wybrana. Sprawdź nazwę bazy i domyślną bazę użytkownika.");
    }
}
