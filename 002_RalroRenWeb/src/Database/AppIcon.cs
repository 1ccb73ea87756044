// The files mean this ConnectionInfo, not Microsoft.AspNetCore.Http.ConnectionInfo of the implicit usings.
global using ConnectionInfo = RalroRen.Web.Database.ConnectionInfo;
// DatabaseInfo and DatabaseConnectionInfo are the names some files give the same connection record.
global using DatabaseInfo = RalroRen.Web.Database.ConnectionInfo;
global using DatabaseConnectionInfo = RalroRen.Web.Database.ConnectionInfo;

namespace RalroRen.Web.Database;

public sealed record DbConnectionRequest(
    string Host,
    int Port,
    string Database,
    string Username,
    string Password,
    string SslMode = "Preferred")
{
    public string Host { get; init; } = Host;

    public int Port { get; init; } = Port;

    public string Database { get; init; } = Database;

    public string Username { get; init; } = Username;

    public string Password { get; init; } = Password;

    public string SslMode { get; init; } = SslMode;

    public string Protocol { get; init; } = "MariaDB";

    public bool RememberPassword { get; init; } = true;

    public bool UseSavedPassword { get; init; }

    public bool CreateMissingDatabase { get; init; }

    public bool InitializeEmptyDatabase { get; init; }

    public string? ProgressId { get; init; }

    internal FirebirdSnapshot? FirebirdCopy { get; init; }

    internal MySqlTlsFiles? MySqlTls { get; init; }

    internal uint? MySqlConnectionTimeoutSeconds { get; init; }

    internal string? SqlServerInstance { get; init; }

    /// <summary>The role of an external database login, matched against the approved profiles.</summary>
    internal string? Role { get; init; }

    /// <summary>
    /// Replaces the compiler-generated record ToString, which would print every property including
    /// Password, with a fixed text, so logging or interpolating a request never shows its
    /// credentials.
    /// </summary>
    public override string ToString() => "DbConnectionRequest { dane połączenia ukryte }";
}

/// <summary>
/// Each of the three paths may be null independently, so a caller can supply a CA file without a
/// client certificate and key.
/// </summary>
internal sealed record MySqlTlsFiles(string? CaFile, string? CertificateFile, string? KeyFile);

/// <summary>
/// Unlike DbConnectionRequest, this record has no password, so its default ToString and JSON form
/// expose only host, port, database, user, TLS mode, server version and connection time.
/// </summary>
public sealed record ConnectionInfo(
    string Host,
    int Port,
    string Database,
    string Username,
    string SslMode,
    string ServerVersion,
    DateTimeOffset ConnectedAt)
{
    public string Host { get; init; } = Host;
    public int Port { get; init; } = Port;
    public string Database { get; init; } = Database;
    public string Username { get; init; } = Username;
    public string SslMode { get; init; } = SslMode;
    public string ServerVersion { get; init; } = ServerVersion;
    public DateTimeOffset ConnectedAt { get; init; } = ConnectedAt;
    public string Protocol { get; init; } = "MariaDB";
    /// <summary>
    /// True only when RelationalReadSource.IsExternal accepts the Protocol and the connection is
    /// not flagged as the application database; an application database is therefore never
    /// read-only, whatever its protocol.
    /// </summary>
    public bool ReadOnly => RelationalReadSource.IsExternal(Protocol) && !ApplicationDatabase;
    /// <summary>
    /// Excluded from JSON in both directions, so a client sees ReadOnly already computed but cannot
    /// set this flag through a payload.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool ApplicationDatabase { get; init; }
    /// <summary>
    /// Omitted from JSON output while false, so the property appears only once it has been set to
    /// true.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool ProfileFolderSettingsRequested { get; init; }
}

public sealed record DatabaseRecovery(
    bool Reconnecting,
    int Attempts,
    int RetryAfterSeconds,
    bool WriteUnconfirmed);
