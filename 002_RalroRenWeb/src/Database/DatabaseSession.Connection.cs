namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Opens the session on the given database. The connection test proves the login, the
    /// database and the licence first, so a failed attempt leaves the current connection in place.
    /// </summary>
    public async Task<ConnectionInfo> ConnectAsync(DbConnectionRequest request, CancellationToken ct)
    {
        var checkedRequest = SqlConnectionPassword.Require(Validate(request));
        var test = await TestConnectionAsync(checkedRequest, ct);
        await _gate.WaitAsync(ct);
        try
        {
            await CloseConnectionAsync();
            using (var connection = ServerConnection(checkedRequest with { Database = test.Database }, true))
                _connectionString = connection.ConnectionString;
            _sqlServerSettings = checkedRequest.Protocol == "MSSQL" ? checkedRequest : null;
            // SQLite, SQL Server and Firebird databases are read through RelationalReadSource.
            _externalSettings = RelationalReadSource.IsExternal(checkedRequest.Protocol) ? checkedRequest with { Database = test.Database } : null;
            _connectionInfo = new ConnectionInfo(checkedRequest.Host, checkedRequest.Port, test.Database,
                checkedRequest.Username, checkedRequest.SslMode, test.ServerVersion, DateTimeOffset.UtcNow)
                { Protocol = checkedRequest.Protocol };
            if (!RelationalReadSource.IsExternal(checkedRequest.Protocol)) CreateSessionPool(_connectionString);
            return _connectionInfo;
        }
        finally { _gate.Release(); }
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { await CloseConnectionAsync(); }
        finally { _gate.Release(); }
    }

    /// <summary>Runs the action with no connection open; nothing is reconnected afterwards.</summary>
    public Task<bool> WhileDisconnectedAsync(Func<bool> action, CancellationToken ct) =>
        WhileDisconnectedAsync(_ => Task.FromResult(action()), ct, false);

    /// <summary>
    /// Runs the operation with no connection open. With reconnect the previous connection is
    /// opened again afterwards, whether the operation succeeded or not.
    /// </summary>
    public async Task<T> WhileDisconnectedAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken ct, bool reconnect)
    {
        var previous = (await SharingConnectionAsync(ct)).Connection;
        var protocol = _connectionInfo?.Protocol ?? "MariaDB";
        await DisconnectAsync(ct);
        try { return await operation(ct); }
        finally
        {
            if (reconnect && previous is not null) await ConnectAsync(previous with { Protocol = protocol }, ct);
        }
    }

    /// <summary>
    /// Drops the connection; the caller holds the gate. The signed-in session closes first, with
    /// the modules' CloseDatabase event on the still open connection (DatabaseSession.SourceCron); then
    /// background work stops before the lease and the connection fields go, as in a restore.
    /// </summary>
    private async Task CloseConnectionAsync()
    {
        await CloseActiveSessionAsync();
        StopSourceCron();
        _lifecycleReady = false;
        _lifecycleValues.Clear();
        _sourceVariables = null;
        await ReleaseApplicationLeaseAsync();
        await DisposeSessionPoolAsync();
        _connectionString = null;
        _connectionInfo = null;
        _sqlServerSettings = null;
        _externalSettings = null;
        _applicationSession = null;
        AdvanceSchemaCatalogRevision(true);
    }

    /// <summary>
    /// The licence must allow the target before any connection is opened: a non-developer licence
    /// below edition 3 reaches only this program's own local databases or the hosts that the
    /// modules' CanOpenDatabase accepts.
    /// </summary>
    private async Task RequireConnectionLicenseAsync(DbConnectionRequest settings, CancellationToken ct)
    {
        var licenses = _licenses ?? throw new ApiException(403, "license_required", "Licencja nie zezwala na połączenie z bazą.");
        LegacyConnectionLicense.Require(settings, await licenses.StatusAsync(ct),
            IsCreatedLocalTarget(settings.Host, settings.Port, settings.Database, settings.Username), _startup);
    }

    /// <summary>Driver, network, TLS and timeout failures; the program's own errors pass through.</summary>
    private static bool IsProviderFailure(Exception error) =>
        error is System.Data.Common.DbException or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException or TimeoutException or IOException;

    /// <summary>
    /// While connecting, the failure is explained as a connection problem. Inside an open session
    /// a rejected statement (MySQL 1064) is a failed request; anything else means the connection
    /// was lost.
    /// </summary>
    private static ApiException TranslateFailure(Exception error, bool connecting)
    {
        if (connecting) return DatabaseConnectionErrors.Translate(error, "MySQL");
        if (error is MySqlConnector.MySqlException { Number: 1064 })
            return new ApiException(422, "database_query_rejected", "Serwer odrzucił składnię polecenia SQL. Sprawdź szczegóły diagnostyczne błędu.", error);
        return new ApiException(502, "database_connection_lost", "Połączenie z bazą zostało przerwane. Połącz się ponownie.", error);
    }
}
