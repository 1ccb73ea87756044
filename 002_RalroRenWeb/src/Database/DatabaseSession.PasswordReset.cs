/*
 * Resets an application user's password to a temporary one, runs the session's guarded read, write
 * and administration operations, and serves campaign, backup, restore and print callers. Most
 * entry points wait on the shared _gate semaphore and release it in finally, so they run one at a
 * time against the open connection. _connectionString, _connectionInfo and _applicationSession are
 * read under that gate to decide whether a caller's view of the connection still holds; a mismatch
 * fails with an ApiException, or GenerationChanged for backups. Writes pass RequireWritePermission
 * first, and MutateAsync adds deadlock retries, staged attachment cleanup and the scripts'
 * permission callbacks around each attempt.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using MySqlConnector;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Sets a random temporary password for one application user, using an SQL account supplied by
    /// a developer rather than the session's own account. It validates the request, opens a
    /// separate connection with those credentials, and checks that the server reports the same
    /// identity. One serializable transaction then writes the hash with an already-expired term,
    /// adds a dk_logs entry and reads the row back before committing. The plain temporary password
    /// is returned once, with a flag telling whether a remembered password on this computer was
    /// forgotten.
    /// </summary>
    public async Task<ApplicationPasswordResetResult> ResetApplicationPasswordAsync(
        ApplicationPasswordReset request, DeveloperAccess developer, CancellationToken ct)
    {
        // The grant captured here is compared by reference just before commit, so a grant that was
        // disabled or replaced while the reset ran aborts it.
        var grant = developer.RequireEnabled();
        // Request limits: the user id must pass IsLoginId; the connection id must be 1 to 64
        // characters; the SQL username must be non-blank, at most 128 characters and not "Windows"
        // in any letter case; the password must be 1 to 4096 characters.
        if (request is null || !IsLoginId(request.UserId)
            || string.IsNullOrEmpty(request.ConnectionId) || request.ConnectionId.Length > 64
            || string.IsNullOrWhiteSpace(request.SqlUsername) || request.SqlUsername.Length > 128
            || request.SqlUsername.Equals("Windows", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(request.SqlPassword) || request.SqlPassword.Length > 4096)
                throw RenewalNotice("password_reset_request",
                    "Wybierz użytkownika i podaj login oraz hasło konta SQL.");
        // Held until the outer finally, so no sign-in, mutation or backup on this session can
        // change the connection while the reset runs.
        await _gate.WaitAsync(ct);
        try
        {
            // The assignment inside the condition binds info only on the path that reaches it. The
            // reset fails with 409 when nothing is connected, when any application user is signed
            // in on this session, or when the caller's connection id no longer matches the open
            // connection.
            ConnectionInfo info = _connectionString is null ||
                (info = _connectionInfo!) is null || _applicationSession is not null ||
                !string.Equals(request.ConnectionId, ConnectionId(info),
                    StringComparison.Ordinal)
                ? throw new ApiException(409, "login_connection_changed",
                    "Sesja się zmieniła. Otwórz ponownie okno logowania.", null)
                    { IsValidation = true }
                : info;
            if (_schemaConfiguration is null)
                throw RenewalNotice("password_reset_unsupported",
                    "Ta baza nie udostępnia resetowania haseł.");
            // Checked against the schema configuration, with the license write check required.
            RequireWritePermission(_schemaConfiguration, info, true);
            if (_licenses is not null) await _licenses.RequireWriteAsync(ct);
            // Built from the request's SQL credentials, so the identity check and every write
            // below run as that account.
            await using var connection = PasswordResetConnection(info, request);
            // Only DbException is mapped to the credential message; any other failure while
            // opening propagates unchanged.
            try { await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct); }
            catch (DbException) { throw RenewalNotice("password_reset_sql_auth",
                "Nie udało się potwierdzić konta SQL w wybranej bazie. Sprawdź login, hasło i dostęp do bazy. Połączenie zdalne wymaga zaufanego certyfikatu serwera SQL."); }
            // "T7" followed by 24 uppercase hex characters (the false argument), which makes a
            // 26-character password with 96 random bits.
            string temporay = "T7" + RandomNumberGenerator
                .GetHexString(24, false);
            string hash;
            try
            {
                // Serializable isolation keeps the user row read below stable until the update and
                // readback in the same transaction.
                await using var transaction = await BusinessDb.BeginTransactionAsync(
                    connection, IsolationLevel.Serializable, false, ct);
                LoginSchema schema = await ReadLoginSchemaAsync(connection, transaction,
                    info.Database, ct);
                ApplicationSql db = schema.Db;
                // ORIGINAL_LOGIN returns the bare login on SQL Server. MySQL's CURRENT_USER
                // returns "user@host", so the text after the last '@' is cut off:
                // "admin@localhost" gives "admin". The name is then compared without case on SQL
                // Server and exactly on MySQL.
                await using (var identity = db.Command(db.SqlServer
                    ? "SELECT ORIGINAL_LOGIN()" : "SELECT CURRENT_USER()"))
                {
                    string raw = Convert.ToString(await identity.ExecuteScalarAsync(ct),
                        CultureInfo.InvariantCulture) ?? "";
                    int separator = db.SqlServer ? -1 : raw.LastIndexOf('@');
                    string actingUser = separator < 0 ? raw : raw[..separator];
                    if (!actingUser.Equals(request.SqlUsername, db.SqlServer
                        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        throw RenewalNotice("password_reset_sql_identity",
                            "Serwer SQL nie potwierdził podanej tożsamości konta.");
                }
                // A schema diagnostic, or a dk_users table without the haslotermin column, makes
                // the reset unsupported.
                if (schema.Diagnostic is not null
                    || !schema.UserColumns.ContainsKey("haslotermin"))
                    throw RenewalNotice("password_reset_unsupported",
                        "Tabela dk_users musi obsługiwać hasła i ich termin ważności.");
                // A null result means the account is inactive or cannot sign in with a password.
                LoginUser user = await ReadLoginUserAsync(schema, request.UserId, true, ct)
                    ?? throw RenewalNotice("password_reset_user",
                        "Wybrane konto jest nieaktywne lub nie obsługuje logowania hasłem.");
                // WHERE 1=0 returns no row. The query only fails if dk_logs is missing or
                // unreadable, and that DbException surfaces as the write message before anything
                // is written.
                await using (var log = db.Command(db.Select("1", db.Table("dk_logs") + " WHERE 1=0", 1)))
                    await log.ExecuteScalarAsync(ct);
                // Both tables must be transactional, otherwise a rollback could not undo the
                // password update or the log entry.
                await RequirePasswordResetStorageAsync(db, info.Database, "dk_users", ct);
                await RequirePasswordResetStorageAsync(db, info.Database, "dk_logs", ct);
                hash = HashNewApplicationPassword(temporay);
                // The WHERE clause repeats the id, active-user and status 0 or 9 conditions, so a
                // row that changed since it was read updates nothing. The 2001-01-01 term counts
                // as expired, which the readback below insists on.
                await using (var update = db.Command($"UPDATE {db.Table("dk_users")} SET " +
                    $"{schema.User("haslo", "NULL")}={db.Parameter("hash")}, " +
                    $"{schema.User("haslotermin", "NULL")}={db.Parameter("expiry")} " +
                    $"WHERE {schema.User("id", "NULL")}={db.Parameter("id")} " +
                    $"AND {ActiveUsers(schema)} AND {schema.User("status", "NULL")} IN (0,9)",
                    ("hash", hash), ("expiry", new DateTime(2001, 1, 1)), ("id", user.Id)))
                {
                    // Exactly one row must change. Zero means the user no longer matched, and more
                    // than one would not match a single account.
                    int updated = await update.ExecuteNonQueryAsync(ct);
                    if (updated != 1) throw RenewalNotice("password_reset_record_changed",
                        "Wybrane konto zmieniło się podczas resetowania hasła.");
                    // The log table's actual columns are read so the optional columns below are
                    // set only when they exist.
                    var columns = await ReadUtilityColumnsAsync(connection, transaction,
                        info.Database, "dk_logs", ct);
                    // The name is cut to 150 characters: a 200-character name is stored as its
                    // first 150.
                    var values = new Dictionary<string, object?>
                    {
                        ["typ"] = 1,
                        ["tabela"] = "dk_users",
                        ["id_dotyczy"] = user.Id,
                        ["add_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ["dotyczy"] = user.Name.Length <= 150 ? user.Name : user.Name[..150],
                        ["opis"] = "Ustawiono hasło tymczasowe. Konto SQL: " + request.SqlUsername
                    };
                    // add_id_users is 0 and id_users_nazwa holds at most the first 60 characters
                    // of the SQL login.
                    if (columns.ContainsKey("add_id_users")) values["add_id_users"] = 0;
                    if (columns.ContainsKey("id_users_nazwa"))
                        values["id_users_nazwa"] = request.SqlUsername.Length <= 60
                            ? request.SqlUsername : request.SqlUsername[..60];
                    // Column names and parameter names are both built from values.Keys, so each
                    // column lines up with its value.
                    await using var log = db.Command($"INSERT INTO {db.Table("dk_logs")} " +
                        $"({string.Join(",", values.Keys.Select(db.Quote))}) VALUES " +
                        $"({string.Join(",", values.Keys.Select(db.Parameter))})",
                        values.Select(item => (item.Key, item.Value)).ToArray());
                    int logged = await log.ExecuteNonQueryAsync(ct);
                    if (logged != 1) throw RenewalNotice("password_reset_audit",
                        "Baza nie potwierdziła zapisu w dzienniku dk_logs. Hasło pozostaje bez zmian.");
                    // The readback needs the stored hash to match, ignoring letter case, and the
                    // stored term to count as expired.
                    LoginUser? changed = await ReadLoginUserAsync(schema, request.UserId, true, ct);
                    if (changed is null || !string.Equals(changed.Password, hash,
                        StringComparison.OrdinalIgnoreCase) || !IsLegacyPasswordExpired(changed))
                        throw RenewalNotice("password_reset_readback",
                            "Baza nie zapisała poprawnie hasła tymczasowego i jego terminu ważności.");
                    // Last check before commit. A changed developer grant leaves the transaction
                    // uncommitted, so it is rolled back on disposal.
                    if (!ReferenceEquals(grant, developer.RequireEnabled()))
                        throw RenewalNotice("password_reset_developer_changed",
                            "Uprawnienia developera zmieniły się podczas resetowania hasła.");
                    // After a failed or cancelled commit the outcome is unknown, so the message
                    // points the user to the log entry before any retry.
                    try { await transaction.CommitAsync(ct); }
                    catch (Exception error) when (error is DbException or OperationCanceledException)
                    {
                        throw RenewalNotice("password_reset_commit",
                            "Baza nie potwierdziła wyniku resetu hasła. Sprawdź wpis w dzienniku przed ponowieniem.");
                    }
                }
            }
            catch (DbException) { throw RenewalNotice("password_reset_write",
                "Reset hasła wymaga odczytu i zapisu w dk_users oraz wpisu w dzienniku dk_logs. Sprawdź uprawnienia konta SQL i strukturę tych tabel."); }
            // hash now holds the plain temporary password, which goes back to the caller; the
            // database keeps only the hash written above.
            hash = temporay;
            // Runs after commit, so failing to forget a remembered password never undoes the
            // reset.
            bool forgot = await ForgetChangedApplicationPasswordAsync(info,
                request.UserId, ct);
            return new ApplicationPasswordResetResult(hash, forgot);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Forgets the password remembered on this computer for the user whose password was reset;
    /// false when none was remembered or the store cannot be reached.
    /// </summary>
    private async Task<bool> ForgetChangedApplicationPasswordAsync(ConnectionInfo info, string userId, CancellationToken ct)
    {
        // Returns false with no credential store. An ApiException that IsUnavailable classifies
        // also gives false; any other error propagates.
        if (_rememberedCredentials is null) return false;
        try { return await _rememberedCredentials.ForgetAsync(CredentialKey.ForApplication(info, userId), ct); }
        catch (ApiException error) when (RememberedCredentials.IsUnavailable(error)) { return false; }
    }

    /// <summary>
    /// A 503 raised when an operation delegate is null.
    /// </summary>
    private static ApiException UninitializedCatalog() => new(503, "catalog_uninitialized",
        "Program nie zakończył przygotowania połączenia. Ponów operację za chwilę.");

    /// <summary>
    /// SQL Server works only on Windows, through ODBC built from the session settings with the
    /// supplied login and password. On other systems MSSQL falls through to the unsupported error.
    /// MariaDB and MySQL reuse the session's connection string with the supplied credentials. Any
    /// host that is not loopback must present a fully verified certificate.
    /// </summary>
    private DbConnection PasswordResetConnection(ConnectionInfo info,
        ApplicationPasswordReset request)
    {
        if (info.Protocol == "MSSQL" && OperatingSystem.IsWindows())
        {
            var sql = SessionSettings(info) with
            {
                Username = request.SqlUsername, Password = request.SqlPassword
            };
            // SQL Server takes its host from the parsed session settings, while MySQL below uses
            // info.Host.
            if (!IsPasswordResetLoopback(SqlServerEndpoint.Parse(sql).Host))
                sql = sql with { SslMode = "VerifyFull" };
            return new System.Data.Odbc.OdbcConnection(RelationalReadSource
                .MssqlConnectionString(sql, false, true));
        }
        if (info.Protocol is not ("MariaDB" or "MySQL"))
            throw RenewalNotice("password_reset_unsupported",
                "Reset hasła jest dostępny dla baz MariaDB, MySQL i SQL Server.");
        // Pooling is off, so the connection opened with the supplied password is not kept in a
        // pool after disposal.
        var builder = new MySqlConnectionStringBuilder(_connectionString)
        {
            UserID = request.SqlUsername, Password = request.SqlPassword,
            Pooling = false
        };
        if (!IsPasswordResetLoopback(info.Host))
            builder.SslMode = MySqlSslMode.VerifyFull;
        return new MySqlConnection(builder.ConnectionString);
    }

    private static bool IsPasswordResetLoopback(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        host is "127.0.0.1" or "::1";

    /// <summary>
    /// Fails unless the table is a transactional base table. On SQL Server the table must sit in
    /// dbo of the current database and report "BASE TABLE"; the positional '?' placeholder suits
    /// the ODBC connection. On MySQL, BINARY makes schema and table names match in exact case, and
    /// the engine must be InnoDB. A missing table gives null, which also fails.
    /// </summary>
    private static async Task RequirePasswordResetStorageAsync(
        ApplicationSql db, string database, string table, CancellationToken ct)
    {
        await using var storage = db.SqlServer
            ? db.Command("SELECT TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_CATALOG=DB_NAME() AND TABLE_SCHEMA=N'dbo' AND TABLE_NAME=?",
                ("table", table))
            : db.Command("SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE BINARY TABLE_SCHEMA=BINARY @database AND BINARY TABLE_NAME=BINARY @table AND TABLE_TYPE='BASE TABLE'",
                ("database", database), ("table", table));
        string? value = Convert.ToString(await storage.ExecuteScalarAsync(ct),
            CultureInfo.InvariantCulture);
        if (!string.Equals(value, db.SqlServer ? "BASE TABLE" : "InnoDB",
            StringComparison.OrdinalIgnoreCase))
            throw RenewalNotice("password_reset_storage",
                "Reset hasła wymaga transakcyjnej tabeli " + table + ".");
    }

    /// <summary>
    /// Fingerprints the server, database, signed-in user and branch, so a campaign bound to one of
    /// them no longer matches after any of them changes. It needs a signed-in session.
    /// </summary>
    private string CampaignBinding(ConnectionInfo info) =>
        Tools.OutboundJournal.Fingerprint(new
        {
            info.Host, info.Port, info.Database,
            UserId = _applicationSession!.User.Id, BranchId = _applicationSession.Branch?.Id
        });

    /// <summary>
    /// Runs the outbound check inside the read path, then returns the binding for the current
    /// sign-in.
    /// </summary>
    internal Task<string> CampaignAuthorizeAsync(IConfiguration configuration,
        string scope, CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
    {
        await RequireOutbound(c, tx, info, configuration, scope, token);
        return CampaignBinding(info);
    }, ct);

    internal Task<IReadOnlyList<string>> CampaignBlacklistAsync(
        IConfiguration configuration, string scope, IReadOnlyList<string> recipients,
        CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
    {
        await RequireOutbound(c, tx, info, configuration, scope, token);
        if ((await ReadChildCatalogAsync(c, tx, info.Database, [], ["dk_blacklist"], token)).Count == 0)
            return (IReadOnlyList<string>)[];
        await WorkspaceSchema(c, tx, info, "dk_blacklist", ["id", "email"], token);
        await using var cmd = Command(c, tx,
            "SELECT email FROM " + Qualified(info.Database, "dk_blacklist") +
            " WHERE email IN (" + string.Join(',', recipients.Select((_, i) => "@e" + i)) + ")");
        for (int i = 0; i < recipients.Count; i++)
            BusinessDb.AddWithValue(cmd.Parameters, "@e" + i, recipients[i]);
        var result = new List<string>();
        await using var rows = await cmd.ExecuteReaderAsync(token);
        while (await rows.ReadAsync(token)) result.Add(LoginText(rows[0]));
        return result;
    }, ct);

    /// <summary>
    /// Needs write permission from the license and the outbound check; the extra flag is true only
    /// when no scope is given. It reads the company name and logo from the dk_company row with id
    /// 1, and a missing row leaves an empty name and logo.
    /// </summary>
    internal Task<(string Scope, CampaignBrand Brand, string Binding)> CampaignIdentityAsync(
        IConfiguration configuration, string? scope, CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
    {
        if (_licenses is not null) await _licenses.RequireWriteAsync(token);
        await RequireOutbound(c, tx, info, configuration, scope, token, scope is null);
        var columns = await WorkspaceSchema(c, tx, info, "dk_company", ["id", "nazwa"], token);
        // The logo and its size are selected only when the table has a logo column. A logo over
        // 1,000,000 bytes comes back as NULL, while its size is still reported.
        await using var cmd = Command(c, tx, "SELECT nazwa" +
            (columns.ContainsKey("logo") ? ",CASE WHEN OCTET_LENGTH(logo)<=1000000 THEN logo ELSE NULL END AS logo,OCTET_LENGTH(logo) AS logo_size" : "") +
            " FROM " + Qualified(info.Database, "dk_company") + " WHERE id=1");
        await using var row = await cmd.ExecuteReaderAsync(token);
        string name = "", logo = "", warning = "";
        if (await row.ReadAsync(token))
        {
            name = LoginText(row[0]);
            // A 1,500,000-byte logo gives NULL in column 1 and 1,500,000 in column 2, so the
            // result carries a warning and no logo.
            if (row.FieldCount > 2 && !row.IsDBNull(2) && Convert.ToInt64(row[2]) > 1_000_000)
                warning = "Logo firmy jest większe niż 1 MB. Zmniejsz je w danych firmy.";
            if (row.FieldCount > 1 && !row.IsDBNull(1) && row[1] is byte[] value && value.Length > 0)
            {
                // A logo that Prepare rejects with NotSupportedException becomes a warning instead
                // of an error.
                try { logo = LegacyCompanyPrintImages.Prepare("logo", value).Source; }
                catch (NotSupportedException) { warning = "Logo firmy wymaga obrazu JPEG do 1 MB. Uzupełnij je w danych firmy."; }
            }
        }
        return (WorkspaceScope(info), new CampaignBrand(name, logo, warning), CampaignBinding(info));
    }, ct);

    /// <summary>
    /// Describes the signed-in user, sign-in time and branch as JSON; every field is null when no
    /// one is signed in.
    /// </summary>
    internal string BackupExportIdentity => JsonSerializer.Serialize(new
    {
        UserId = _applicationSession?.User.Id,
        SignedInAt = _applicationSession?.LoggedInAt,
        BranchId = _applicationSession?.Branch?.Id
    });

    /// <summary>
    /// Runs a backup or restore operation under the gate, with the connection settings as they
    /// stand now. The caller's connection id is checked first, and a restore is refused while a
    /// user is signed in.
    /// </summary>
    internal async Task<T> WithBackupConnectionAsync<T>(string? connectionId,
        Func<DbConnectionRequest, ConnectionInfo, CancellationToken, Task<T>> operation,
        CancellationToken ct, bool restoring = false)
    {
        if (operation is null) throw UninitializedCatalog();
        await _gate.WaitAsync(ct);
        try
        {
            DbConnectionRequest settings;
            ConnectionInfo info;
            // Any change of connection, a restore while a user is signed in, or SQL Server on a
            // non-Windows host is reported as a changed backup generation. The caller treats all
            // of these alike. A null id stands for the connection open now.
            if (_connectionString is null ||
                (info = _connectionInfo!) is null ||
                connectionId is not null && !string.Equals(connectionId, ConnectionId(info), StringComparison.Ordinal) ||
                (restoring && _applicationSession is not null) ||
                (SessionSettings(info).Protocol == "MSSQL" && !OperatingSystem.IsWindows()))
                throw DatabaseBackups.GenerationChanged();
            settings = SessionSettings(info);
            // An empty username is passed on as "Windows".
            if (settings.Username.Length == 0) settings = settings with { Username = "Windows" };
            return await operation(settings, info, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Runs a backup operation on the connection open now.</summary>
    internal Task<T> WithCapturedBackupAsync<T>(Func<DbConnectionRequest, ConnectionInfo, CancellationToken, Task<T>> operation,
        CancellationToken ct) => WithBackupConnectionAsync(null, operation, ct);

    /// <summary>
    /// The operation does nothing, so only the generation checks run: a mismatch throws and a match
    /// completes.
    /// </summary>
    internal Task ValidateBackupGenerationAsync(string connectionId, CancellationToken ct)
        => WithBackupConnectionAsync(connectionId,
            (_, _, _) => Task.FromResult(true), ct);

    /// <summary>
    /// Checks, without the gate, that an automatic export still belongs to the connection it was
    /// scheduled for (same ConnectedAt), that a user is signed in, that the application lease is
    /// valid, and that export is permitted. The transaction only hosts these checks and is rolled
    /// back.
    /// </summary>
    internal async Task RequireAutomaticBackupExportAsync(
        ConnectionInfo expected, CancellationToken ct)
    {
        if (_connectionString is null ||
            _connectionInfo?.ConnectedAt != expected.ConnectedAt)
            throw DatabaseBackups.GenerationChanged();
        var identity = _applicationSession ?? throw new ApiException(401,
            "export_login_required", "Zaloguj się przed eksportem.", null);
        await using var connection = SessionConnection();
        await SqlServerEndpoint.OpenBusinessAsync(connection, _connectionInfo!, ct);
        await using var transaction = await BusinessDb.BeginTransactionAsync(connection,
            IsolationLevel.RepeatableRead, true, ct);
        await ValidateApplicationLeaseAsync(connection, transaction, ct);
        await RequireApplicationExportAsync(connection, transaction, expected,
            new DatabaseStatus(true, expected,
                Interlocked.Read(ref _catalogRevision), identity), ct);
        await transaction.RollbackAsync(ct);
    }

    /// <summary>
    /// Creates the new database on the open connection's server and lets import fill it, with the
    /// name the server gave it. A database that already exists is never used; one created here is
    /// dropped again when the import fails. The open session stays on its own database.
    /// </summary>
    internal async Task<RestoredBackupTarget> RestoreBackupTargetAsync(
        DbConnectionRequest settings, string target,
        Func<DbConnectionRequest, string, CancellationToken, Task> import,
        CancellationToken ct)
    {
        // Uses a server-level connection built from the settings, not the session's own
        // connection.
        await using var server = ServerConnection(settings);
        await server.OpenAsync(ct);
        try
        {
            // The new database always uses utf8mb4 with utf8mb4_unicode_ci. MySQL error 1007 (the
            // database already exists) becomes a 409, so an existing database is never reused.
            await using (var create = Command(server, null, "CREATE DATABASE " + Identifier(target) + " CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci"))
                await create.ExecuteNonQueryAsync(ct);
        }
        catch (MySqlException error) when (error.Number == 1007)
        {
            throw new ApiException(409, "database_exists", "Baza o tej nazwie już istnieje. Wybierz inną nazwę.", error);
        }
        // The server may store the name in another letter case; the import and the result use its name.
        await server.ChangeDatabaseAsync(target, ct);
        string canonical;
        await using (var selected = Command(server, null, "SELECT DATABASE()"))
            canonical = Convert.ToString(await selected.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) ?? target;
        try
        {
            await import(settings with { Database = canonical }, canonical, ct);
            // Counts base tables and views in the imported database. SUM of a boolean counts the
            // true rows, and COALESCE turns an empty schema into 0.
            await using var count = Command(server, null,
                "SELECT COALESCE(SUM(TABLE_TYPE='BASE TABLE'),0),COALESCE(SUM(TABLE_TYPE='VIEW'),0) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db");
            BusinessDb.AddWithValue(count.Parameters, "@db", canonical);
            await using var reader = await count.ExecuteReaderAsync(ct);
            await reader.ReadAsync(ct);
            return new RestoredBackupTarget(canonical, Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture));
        }
        catch
        {
            // Any failure from the import or the count drops the created database.
            // CancellationToken.None lets the drop run even after a cancelled import, a failed
            // drop is ignored, and the original error is rethrown.
            try
            {
                await using var drop = Command(server, null, "DROP DATABASE " + Identifier(canonical));
                await drop.ExecuteNonQueryAsync(CancellationToken.None);
            }
            catch (DbException) { }
            throw;
        }
    }

    /// <summary>
    /// Clears cached schema data and advances the catalog revision after every restore. When users
    /// were restored while someone was signed in, it also signs that user out: it stops the source
    /// cron, resets lifecycle state and releases the application lease. The result tells the caller
    /// that sign-in is needed again.
    /// </summary>
    internal async Task<bool> RefreshAfterRestoreAsync(bool usersRestored)
    {
        bool signInAgain = usersRestored && _applicationSession is not null;
        if (signInAgain)
        {
            _applicationSession = null;
            StopSourceCron();
            _lifecycleReady = false;
            _lifecycleValues.Clear();
            await ReleaseApplicationLeaseAsync();
        }
        ClearReadSchemaCache();
        _sourceVariables = null;
        AdvanceSchemaCatalogRevision(true);
        return signInAgain;
    }

    public void RegisterOwnedEmbeddedTarget(string host, int port, string database, string username)
    {
        if (host != "127.0.0.1" || port is < 1024 or > 65535 || username != "root" ||
            !Regex.IsMatch(database, @"\Ag5_[A-Za-z0-9_]{1,60}\z"))
            throw new ApiException(403, "embedded_target", "Nieprawidłowa baza prywatnego serwera programu.", null);
        _createdLocalTargets.TryAdd(new LocalWriteTarget(host, port, database, username), 0);
    }

    internal Task<T> QueryAsync<T>(Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<T>> operation, CancellationToken ct)
        => ReadAsync(operation, ct);

    /// <summary>
    /// Same read path as QueryAsync, with ReadAsync's extra flag set for navigation forms.
    /// </summary>
    internal Task<T> QueryNavigationFormAsync<T>(
        Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<T>> operation, CancellationToken ct)
        => ReadAsync(operation, ct, true);

    /// <summary>
    /// Runs a write under the gate after the license, connection and write permission checks. It
    /// commits when transactional and then runs the callbacks: afterCommit only when commitWhen
    /// allows it, and afterSuccess always. Only MySQL deadlocks (error 1213) in transactional mode
    /// are retried.
    /// </summary>
    internal async Task<T> MutateAsync<T>(IConfiguration configuration,
        Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<T>> operation,
        bool transactional, CancellationToken ct, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted,
        Func<bool>? commitWhen = null, Action? afterCommit = null,
        Action? afterSuccess = null, Func<IDisposable>? prepareCommit = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_licenses?.ReadOnly == true) throw LicenseService.ReadOnlyFailure(null);
            var info = _connectionInfo ?? throw new ApiException(401, "config_required", "Najpierw skonfiguruj i przetestuj połączenie z bazą.", null);
            RequireWritePermission(configuration, info);
            if (operation is null) throw UninitializedCatalog();
            using var trace = TraceSqlScope();
            await using var connection = SessionConnection();
            await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct);
            for (int attempt = 0; ; attempt++)
            {
                // Each attempt has its own transaction and commit preparation, so a deadlock
                // victim (nothing of it committed) runs again, up to 5 times, after 100, 200 ... ms.
                DbTransaction? transaction = transactional ? await connection.BeginTransactionAsync(isolationLevel, ct) : null;
                // The attempt is the mutation scope of its attachment and gallery uploads: the
                // files they stored are kept once it commits and removed again otherwise.
                using var attachments = transaction is null ? null : BindSourceAttachmentOperation(connection, transaction, info, ct);
                try
                {
                    // Created per attempt and disposed after the commit, so the commit preparation
                    // covers both the operation and its commit.
                    using var precommit = transactional ? prepareCommit?.Invoke() : null;
                    // The scripts' permission checks (PascalPermissionScope) answer from this
                    // session and transaction while the operation runs.
                    using var permissions = PascalPermissionScope.Bind(
                        (op, table, id) => CheckPascalPermissionAsync(connection, transaction, info, op, table, id, ct).GetAwaiter().GetResult(),
                        (op, table, ids) => CheckPascalPermissionsAsync(connection, transaction, info, op, table, ids, ct).GetAwaiter().GetResult());
                    var result = await operation(connection, transaction, info, ct);
                    // commitWhen is evaluated before the commit; it only decides whether
                    // afterCommit runs, and the transaction commits either way.
                    bool save = commitWhen?.Invoke() ?? true;
                    if (transaction is not null) await transaction.CommitAsync(ct);
                    attachments?.PreserveStagedFiles();
                    if (save) afterCommit?.Invoke();
                    afterSuccess?.Invoke();
                    return result;
                }
                catch (MySqlException error) when (transactional && attempt < 5 && error.Number == 1213)
                {
                    // Waits 100 ms times the attempt number: 100, 200, 300, 400 and 500 ms, so the
                    // operation runs at most six times.
                    await Task.Delay(100 * (attempt + 1), ct);
                }
                finally
                {
                    if (attachments is not null) await attachments.DiscardStagedFilesAsync();
                    // Disposing a transaction that was not committed rolls it back before the next
                    // attempt starts.
                    if (transaction is not null) await transaction.DisposeAsync();
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs an administration operation of the signed-in Administrator on the expected connection,
    /// outside a transaction, since schema changes commit on their own. An operation that changes
    /// the database (changesLog) needs write permission; any other checks its own target.
    /// </summary>
    internal async Task<T> AdministrationOperationAsync<T>(IConfiguration configuration, string? expectedConnectionId,
        bool changesLog, Func<DbConnection, ConnectionInfo, CancellationToken, Task<T>> operation, CancellationToken ct)
    {
        // Each run first checks the expected connection generation and the signed-in
        // Administrator, on the connection the operation will use.
        async Task<T> Run(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, CancellationToken token)
        {
            RequireAdministrationGeneration(info, expectedConnectionId);
            await RequireAdministrationIdentityAsync(connection, transaction, info, token);
            return await operation(connection, info, token);
        }
        // changesLog operations go through MutateAsync without a transaction, which adds the
        // license and write permission checks and the deadlock-free single run.
        if (changesLog) return await MutateAsync(configuration, Run, false, ct);
        await _gate.WaitAsync(ct);
        try
        {
            var info = _connectionInfo ?? throw new ApiException(401, "config_required", "Najpierw skonfiguruj i przetestuj połączenie z bazą.", null);
            using var trace = TraceSqlScope();
            await using var connection = SessionConnection();
            await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct);
            return await Run(connection, null, info, ct);
        }
        finally { _gate.Release(); }
    }

    // Ujawnia tylko odpowiedź walidacji tej samej przyczyny SQL, która polecenie zatrzymuje podczas użytkowania; błędy infrastruktury i brak połączenia nie są komunikatami użytkownika.
    internal static bool IsDataValidationFailure(MySqlException error) =>
        error.Number is 1048 or 1062 or 1264 or 1265 or 1292 or 1364
            or 1366 or 1406 or 1451 or 1452 or 3819 or 4025
        || error.Number == 1644 && ((DbException)error).SqlState == "45000";

    /// <summary>
    /// Checks in this order: the license read-only state (when required), then server permissions
    /// mode, then a registered local target, then the test-database settings. For example,
    /// WritableTestDatabase "demo", no WritableTestPort set (so 3306) and host "LOCALHOST" allow
    /// writes to demo on port 3306; any other database, port or host is refused with 403.
    /// </summary>
    internal void RequireWritePermission(IConfiguration configuration,
        ConnectionInfo info, bool licenseWriteRequired = true)
    {
        if (licenseWriteRequired && _licenses?.ReadOnly == true)
            throw LicenseService.ReadOnlyFailure(null);
        if (UsesServerWritePermissions(configuration)) return;
        // An owned local target created by the application is writable without the test-database settings.
        if (IsCreatedLocalTarget(info.Host, info.Port, info.Database, info.Username))
            return;
        string? database = configuration["WritableTestDatabase"];
        bool allowed = !string.IsNullOrWhiteSpace(database) &&
            string.Equals(info.Database, database, StringComparison.Ordinal) &&
            info.Port == configuration.GetValue("WritableTestPort", 3306) &&
            info.Host.ToLowerInvariant() is "localhost" or "127.0.0.1" or "::1";
        if (!allowed) throw new ApiException(403, "write_not_authorized", "Zapis jest włączony wyłącznie dla wskazanej lokalnej bazy testowej.", null);
    }

    /// <summary>
    /// An unknown DatabaseWriteAccess value throws instead of falling back to either mode.
    /// </summary>
    internal static bool UsesServerWritePermissions(IConfiguration configuration)
    {
        // Without an explicit mode, writes are limited to the local test database.
        string mode = configuration["DatabaseWriteAccess"] ?? "LocalTest";
        if (mode.Equals("ServerPermissions", StringComparison.OrdinalIgnoreCase)) return true;
        if (mode.Equals("LocalTest", StringComparison.OrdinalIgnoreCase)) return false;
        throw new ApiException(403, "write_not_authorized", "Nieznany tryb uprawnień zapisu w konfiguracji programu.", null);
    }

    /// <summary>
    /// Every command built here gets the session's CommandTimeoutSeconds.
    /// </summary>
    internal static DbCommand Command(DbConnection c, DbTransaction? tx, string sql)
        => BusinessDb.Command(sql, c, tx, CommandTimeoutSeconds);
    internal static string Identifier(string name) => QuoteIdentifier(name);
    public DatabasePreparationStatus GetPreparationProgress(string id) => _preparationProgress.Read(id);
    internal DatabasePreparationJournal.Operation BeginPreparation(
        string? id, bool login = false)
    {
        return _preparationProgress.Begin(id, login);
    }

    /// <summary>
    /// Runs only the print permission check in the read path; the empty object returned carries no
    /// data.
    /// </summary>
    public Task AuthorizeDirectPrintAsync(CancellationToken ct = default) =>
        QueryAsync<object?>(async (c, tx, info, token) =>
    {
        await RequireApplicationPrintAsync(c, tx, info, token);
        return new { };
    }, ct);
}
