/*
 * Turns a configured provider name into the database engine enum and defines the status record
 * passed around after connecting, including a per-session scope hashed from connection and login
 * details. Small records describe listed tables and company identifiers.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Forms;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Database;

public enum DatabaseProvider {
    MariaDb,
    Firebird
}

public static class DatabaseProviders {
    public static DatabaseProvider Parse(string value) {
        // Trims and upper-cases first, so " mariadb " and "MariaDB" both match; any other text,
        // including empty, throws.
        return value.Trim().ToUpperInvariant() switch {
            "MARIADB" => DatabaseProvider.MariaDb,
            "FIREBIRD" => DatabaseProvider.Firebird,
            _ => throw new InvalidOperationException($"Unsupported Database:Provider '{value}'.")
        };
    }
}

public sealed record DatabaseStatus(
    bool Connected,
    ConnectionInfo? Connection,
    long CatalogRevision = 0,
    ApplicationLoginResult? ApplicationSession = null) {
    public DatabaseRecovery? Recovery { get; init; }
    public string? LicenseSessionNotice { get; init; }
    public SourceNoModalRefreshCommand? LifecycleListRefresh { get; init; }

    public IReadOnlyList<SourceCronToast> CronToasts { get; init; } = [];

    public string? SourceThreadScope => ThreadScopeFor(
        Connection,
        ApplicationSession);

    /// <summary>
    /// Yields null until both a connection and a login exist. Otherwise a new connect time, login
    /// time, user or branch changes the hash and so gives a new scope.
    /// </summary>
    internal static string? ThreadScopeFor(
        ConnectionInfo? connection,
        ApplicationLoginResult? application) {
        if (connection is null || application is null) {
            return null;
        }
        var value = System.Text.Json.JsonSerializer.Serialize(
            new {
                Started = connection.ConnectedAt,
                Logged = application.LoggedInAt,
                User = application.User.Id,
                Branch = application.Branch?.Id
            });
        // Output is always 64 uppercase hex characters: 32 SHA-256 bytes at two characters each.
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(value)));
    }
}

public sealed record TableInfo(string Name, string Kind)
{
    /// <summary>The table a data preview opens when none is named: the users table every program database has.</summary>
    public const string DefaultTableFirst = "dk_users";
}

public sealed record CompanyIdentity(string Nip, string? Regon);
