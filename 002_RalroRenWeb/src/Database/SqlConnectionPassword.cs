namespace RalroRen.Web.Database;

/// <summary>
/// The password rule of a connection: at most 4096 characters, and a server login needs one.
/// SQLite and Firebird files and SQL Server logins of the Windows user may go without.
/// </summary>
internal static class SqlConnectionPassword
{
    internal static DbConnectionRequest Require(DbConnectionRequest request)
    {
        if (request.Password is null || request.Password.Length > 4096)
            throw new ApiException(400, "invalid_password", "Nieprawidłowe hasło połączenia.") { IsValidation = true };
        var passwordless = request.Protocol is "SQLite" or "Firebird" || request.Protocol == "MSSQL" && request.Username == "Windows";
        if (!passwordless && request.Password.Length == 0)
            throw new ApiException(400, "database_password_missing", "Podaj hasło użytkownika bazy danych.") { IsValidation = true };
        return request;
    }
}
