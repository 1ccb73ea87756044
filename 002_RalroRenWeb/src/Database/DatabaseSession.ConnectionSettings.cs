using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Checks and normalises connection settings before any network or file access: the protocol
    /// name, a local path for SQLite and Firebird files, and for servers the host, port, database,
    /// user and the TLS mode as a MySqlSslMode name. The password is checked by its own rule.
    /// </summary>
    private static DbConnectionRequest Validate(DbConnectionRequest request)
    {
        if (request is null) throw new ApiException(400, "invalid_connection", "Podaj dane połączenia.");
        var protocol = RelationalReadSource.NormalizeProtocol(request.Protocol);
        if (protocol is "SQLite" or "Firebird")
        {
            var path = RelationalReadSource.ValidateLocalDatabasePath(request.Database?.Trim() ?? "", protocol,
                protocol == "SQLite" ? "sqlite_path" : "invalid_database");
            return request with { Protocol = protocol, Database = path, Host = request.Host?.Trim() ?? "", Username = request.Username?.Trim() ?? "" };
        }
        // SQL Server names may be longer than the 64 characters of MariaDB databases and the 80 of
        // its user names.
        var sqlServer = protocol == "MSSQL";
        var host = request.Host?.Trim() ?? "";
        if (host.Length is 0 or > 255 || host.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
            throw Invalid("invalid_host", "Podaj adres serwera bazy danych bez spacji.");
        if (request.Port is < 1 or > 65535)
            throw Invalid("invalid_port", "Podaj port serwera od 1 do 65535.");
        var database = request.Database?.Trim() ?? "";
        if (database.Length == 0 || database.Length > (sqlServer ? 128 : 64) || database.Any(char.IsControl))
            throw Invalid("invalid_database", "Podaj nazwę bazy danych.");
        var username = request.Username?.Trim() ?? "";
        if (username.Length == 0 || username.Length > (sqlServer ? 128 : 80) || username.Any(char.IsControl))
            throw Invalid("invalid_username", "Podaj nazwę użytkownika bazy danych.");
        if (!Enum.TryParse<MySqlSslMode>(request.SslMode?.Trim(), true, out var ssl) || !Enum.IsDefined(ssl)
            || int.TryParse(request.SslMode, out _))
            throw Invalid("invalid_ssl", "Wybierz tryb szyfrowania połączenia: None, Preferred, Required, VerifyCA lub VerifyFull.");
        return request with { Protocol = protocol, Host = host, Database = database, Username = username, SslMode = ssl.ToString() };

        static ApiException Invalid(string code, string message) => new(400, code, message) { IsValidation = true };
    }
}
