/*
 * Turns an incoming connection request into one that has passed validation and carries a password,
 * either typed by the user or read from the remembered-credentials store. After a login succeeds,
 * the same store is updated under keys derived from the connection details, with the password or
 * with null depending on the remember flag.
 */
namespace RalroRen.Web.Database;

public sealed class ConnectionCredentials(RememberedCredentials credentials)
{
    public Task<DbConnectionRequest> ResolveServerAsync(DbConnectionRequest? request, CancellationToken ct = default)
    {
        if (request is null) throw new ApiException(400, "invalid_connection", "Podaj dane połączenia.");
        // With no database and no saved password, validation runs on a copy whose Database is
        // "_catalog", and that copy is what is returned; a request without a database that asks
        // for the saved password goes on to ResolveAsync unchanged.
        if (string.IsNullOrWhiteSpace(request.Database) && !request.UseSavedPassword)
            return Task.FromResult(SqlConnectionPassword.Require(DatabaseSession.ValidateConnectionSettings(request with { Database = "_catalog" })));
        return ResolveAsync(request, ct);
    }

    public async Task<DbConnectionRequest> ResolveAsync(DbConnectionRequest request, CancellationToken ct = default)
    {
        DbConnectionRequest normalized = DatabaseSession.ValidateConnectionSettings(request);
        if (!request.UseSavedPassword) return SqlConnectionPassword.Require(normalized);
        // A typed password together with the saved-password option is rejected with a 400 error
        // rather than letting one silently win.
        if (request.Password.Length != 0) throw new ApiException(400, "ambiguous_password",
            "Wpisz hasło albo wybierz zapamiętane hasło.");
        // The lookup key comes from the validated request. A missing stored password becomes an
        // empty string and reaches SqlConnectionPassword.Require like a typed one.
        string? password = await credentials.ReadAsync(CredentialKey.ForDatabase(normalized), ct);
        return SqlConnectionPassword.Require(normalized with { Password = password ?? "" });
    }

    /// <summary>
    /// Writes under two keys, one from the request and one from the accepted ConnectionInfo, so
    /// either can find the entry later; when remember is false, null is passed instead of the
    /// password.
    /// </summary>
    public Task RememberAcceptedAsync(DbConnectionRequest details, ConnectionInfo connection, bool remember,
        CancellationToken ct = default) => credentials.SetAfterAuthenticationAsync(
        [CredentialKey.ForDatabase(details), CredentialKey.ForDatabase(connection)],
        remember ? details.Password : null,
        ct);

    /// <summary>Keeps the password of a saved profile's target, or drops it when remember is false.</summary>
    public Task RememberProfileAsync(DbConnectionRequest details, bool remember, CancellationToken ct = default) =>
        credentials.SetAfterAuthenticationAsync([CredentialKey.ForDatabase(details)], remember ? details.Password : null, ct);
}
