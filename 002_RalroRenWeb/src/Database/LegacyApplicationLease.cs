/*
 * Holds one license seat as a row in dk_session and keeps that row fresh for as long as the lease
 * lives. AcquireAsync takes a named database lock for the database and serial, then counts the
 * active rows in a serializable transaction. When reclaim is set it deletes those rows, and it
 * then inserts this lease's row plus a login log entry before handing its open connection to the
 * new lease. The constructor starts a loop that renews the row; HeartbeatAsync and DisposeAsync
 * share that connection through a one-slot semaphore. ValidateAsync lets other operations confirm
 * the row still exists and is fresh, and the first reason the lease ended is kept.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed class LegacyApplicationLease : IAsyncDisposable
{
    /// <summary>
    /// A row counts as active while its czas_sys lies within this many seconds of the database
    /// clock; acquire, heartbeat and validation all apply it through ActiveSince.
    /// </summary>
    public const int ActiveSeconds = 300;
    /// <summary>
    /// After construction it is read or replaced only while _connectionGate is held, because
    /// HeartbeatAsync swaps in a new connection after a transport failure.
    /// </summary>
    private DbConnection _connection;
    private readonly ConnectionInfo _target;
    private readonly string _connectionString;
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    /// <summary>
    /// Kept as 0 or 1 for Interlocked and Volatile access; 1 makes the next heartbeat reopen the
    /// connection and shortens the loop delay to 3 seconds.
    /// </summary>
    private int _transportUnavailable;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _table;
    private readonly string _serial;
    private readonly string _user;
    private readonly string _owner;
    private readonly ErrorJournal _errors;
    private readonly ApplicationIdentity _identity;
    private readonly string _branch;
    private readonly Task _heartbeat;
    /// <summary>
    /// Holds an EndReason as an int; End writes it only while it is still zero, so the first
    /// recorded reason is kept.
    /// </summary>
    private int _endReason;
    /// <summary>
    /// Set once by DisposeAsync, so a second dispose returns at once and HeartbeatAsync refuses to
    /// run afterwards.
    /// </summary>
    private int _disposed;

    public bool TransportUnavailable => Volatile.Read(ref _transportUnavailable) != 0;

    public long Id { get; }
    public bool Ended => Volatile.Read(ref _endReason) != 0;

    /// <summary>
    /// None maps to null, and EndedError then falls back to its generic text.
    /// </summary>
    internal string? EndNotice => (EndReason)Volatile.Read(ref _endReason) switch
    {
        EndReason.Released => "Zwolniono stanowisko licencji używane przez tę sesję. Mogło to nastąpić po potwierdzeniu zwolnienia stanowisk na innym komputerze. Połącz się z bazą i zaloguj ponownie.",
        EndReason.Expired => "Sesja wygasła, ponieważ stanowisko nie odnowiło jej w ciągu 5 minut. Połącz się z bazą i zaloguj ponownie.",
        EndReason.Unavailable => "Program utracił sesję licencji. Połącz się z bazą i zaloguj ponownie.",
        _ => null
    };

    private enum EndReason
    {
        None = 0,
        Released = 1,
        Expired = 2,
        Unavailable = 3
    }

    private LegacyApplicationLease(
        DbConnection connection,
        string connectionString,
        ConnectionInfo target,
        string table,
        string serial,
        ApplicationIdentity user,
        string branch,
        string owner,
        long id,
        ErrorJournal? errors)
    {
        _connection = connection;
        _connectionString = connectionString;
        _target = target;
        _table = table;
        _serial = serial;
        _user = user.Id;
        _owner = owner;
        _identity = user;
        _branch = branch;
        Id = id;
        _errors = errors;
        // Started last so every field the loop reads is already set; its first await is a delay,
        // so construction returns without touching the database.
        _heartbeat = KeepAliveAsync();
    }

    public static async Task<LegacyApplicationLease?> AcquireAsync(
        string connectionString,
        ConnectionInfo info,
        LicenseSessionEntitlement entitlement,
        ApplicationIdentity user,
        string branch,
        bool reclaim,
        ErrorJournal? errors,
        CancellationToken ct)
    {
        // Developer entitlements take no seat, so the caller gets null and no connection is
        // created.
        if (entitlement.Developer)
            return null;
        // Seat counts outside 1 to 999 are rejected before any connection exists.
        if (entitlement.Seats is < 1 or > 999)
            throw new ApiException(403, "license_seats_invalid", "Licencja ma niepoprawną liczbę stanowisk.");

        DbConnection connection = OpenProvider(info.Protocol, connectionString);
        // This wrapper has no transaction; it runs the schema checks and the guard lock, which
        // must outlive the transaction begun later.
        var db = new ApplicationSql(connection, null, info.Database, 5);
        string session = db.Table("dk_session");
        // Every process using the same database name and serial derives the same lock name, so
        // logins for one license run one at a time. The NUL separator keeps database "ab" with
        // serial "c" apart from "a" with "bc". The 64-character hex hash is cut to 48, giving a
        // 56-character name within MySQL's 64-character lock-name limit.
        string guard = "g5-seat-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.Database + "\0" + entitlement.Serial)))[..48];
        // Tracks whether the guard is held, so the catch block releases it only then.
        bool locked = false;
        try
        {
            await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct);
            HashSet<string> columns = await ColumnsAsync(db, info.Database, "dk_session", ct);
            string[] required = ["id", "idu", "czas", "czas_sys", "serial", "dane"];
            if (required.Any(column => !columns.Contains(column)))
                throw new ApiException(422, "license_session_schema", "Tabela dk_session nie zawiera pól wymaganych do kontroli licencji. Sprawdź synchronizację XML.");
            await RequireTransactionalTablesAsync(db, info.Database, ct);

            // sp_getapplock returns 0 or more when granted, and that is mapped to 1; GET_LOCK
            // returns 1 when granted. Both wait up to 2 seconds. The lock belongs to the session,
            // not the transaction, so it must be released explicitly. A null result converts to 0
            // and counts as busy.
            string guardSql = db.SqlServer
                ? "DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=?, @LockMode='Exclusive', @LockOwner='Session', @LockTimeout=2000; SELECT CASE WHEN @result>=0 THEN 1 ELSE 0 END"
                : "SELECT GET_LOCK(@guard, 2)";
            await using (DbCommand acquire = db.Command(guardSql, ("guard", guard)))
            {
                object? result = await acquire.ExecuteScalarAsync(ct);
                if (Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture) != 1)
                    throw new ApiException(409, "license_session_busy", "Inne stanowisko właśnie się loguje. Spróbuj ponownie.");
                locked = true;
            }

            // The serializable transaction, together with the locking select below, makes the
            // count and the insert one atomic step.
            await using DbTransaction tx = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var work = new ApplicationSql(connection, tx, info.Database, 5);
            // When an akey column exists, only rows with an empty or null akey count as seats,
            // both here and in the reclaim delete; the new row is given an empty akey so it counts
            // too.
            string currentSession = columns.Contains("akey") ? " AND (akey='' OR akey IS NULL)" : "";
            string active = "serial=" + work.Parameter("serial") + " AND czas_sys>=" + ActiveSince(work) + currentSession;
            int activeCount = 0;
            // Rows are read one at a time instead of with COUNT so that the locking select holds
            // each active row until commit.
            await using (DbCommand count = work.Command(LockedSelect(work, session, active, locked: true), ("serial", entitlement.Serial)))
            await using (DbDataReader reader = await count.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct))
                    activeCount++;

            // With Seats=3 and three active rows, the license is full. Reclaim then deletes every
            // active row for the serial, not just one. Those other leases later find their row
            // gone and end as Released.
            if (activeCount >= entitlement.Seats)
            {
                if (!reclaim)
                    throw new ApiException(409, "license_seat_limit", "Limit stanowisk tej licencji został osiągnięty. Spróbuj po zwolnieniu miejsca. Po przerwaniu pracy programu miejsce zwalnia się po 5 minutach od ostatniego odnowienia sesji. Administrator może zwolnić aktywne stanowiska po potwierdzeniu.");
                await using DbCommand reclaimCommand = work.Command($"DELETE FROM {session} WHERE {active}", ("serial", entitlement.Serial));
                await reclaimCommand.ExecuteNonQueryAsync(ct);
            }

            // A fresh token per lease, stored in dane; Owned matches a row only when id, user,
            // serial and this token all agree.
            string owner = "G5:" + Guid.NewGuid().ToString("N");
            var values = new Dictionary<string, object?>
            {
                ["idu"] = user.Id,
                ["czas"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["serial"] = entitlement.Serial,
                ["dane"] = owner
            };
            if (columns.Contains("nazwa"))
                values["nazwa"] = user.Name;
            if (columns.Contains("ip"))
                values["ip"] = info.Host;
            if (columns.Contains("iph"))
                values["iph"] = "G5/" + Environment.MachineName;
            if (columns.Contains("akey"))
                values["akey"] = "";

            // The parameters list and the column list are built in the same order. czas_sys and
            // the optional time columns take a literal CURRENT_TIMESTAMP instead of a parameter.
            var parameters = values.Keys.Select(work.Parameter).ToList();
            var columnsSql = values.Keys.Select(work.Quote).ToList();
            columnsSql.Add(work.Quote("czas_sys"));
            parameters.Add("CURRENT_TIMESTAMP");
            foreach (string optional in new[] { "add_time", "modyf_time" })
                if (columns.Contains(optional))
                {
                    columnsSql.Add(work.Quote(optional));
                    parameters.Add("CURRENT_TIMESTAMP");
                }
            var insert = "INSERT INTO " + session + " (" + string.Join(',', columnsSql) + ") VALUES (" + string.Join(',', parameters) + ")";
            // SQL Server returns the new identity in the same batch; the MySQL path reads
            // LastInsertedId, and its cast relies on OpenProvider having created a
            // MySqlConnection.
            await using DbCommand start = work.Command(insert + (work.SqlServer ? "; SELECT CAST(SCOPE_IDENTITY() AS bigint)" : ""), values.Select(pair => (pair.Key, pair.Value)).ToArray());
            long id;
            if (work.SqlServer)
            {
                object? identity = await start.ExecuteScalarAsync(ct);
                id = Convert.ToInt64(identity, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                await start.ExecuteNonQueryAsync(ct);
                id = ((MySqlCommand)start).LastInsertedId;
            }
            // A missing identity converts to 0 and is rejected here; throwing before commit rolls
            // the insert back.
            if (id <= 0)
                throw new ApiException(422, "license_session_schema", "Tabela sesji nie przydzieliła identyfikatora.");

            // Kind 4 writes the login entry in the same transaction, so a logging failure also
            // removes the new seat.
            await LogAsync(work, info.Database, user, branch, 4, ct);

            await tx.CommitAsync(ct);

            // The guard is released only after commit, so the next waiting login sees the
            // committed row. CancellationToken.None keeps caller cancellation from skipping the
            // release.
            await using (DbCommand release = ReleaseGuard(db, guard))
            {
                await release.ExecuteScalarAsync(CancellationToken.None);
                locked = false;
            }

            // The open connection now belongs to the lease, which reuses it for heartbeats and the
            // final delete.
            return new LegacyApplicationLease(connection, connectionString, info, session, entitlement.Serial, user, branch, owner, id, errors);
        }
        catch
        {
            // The guard is released only if it was taken and the connection is still open. The
            // connection is disposed in every case, even when the release throws. The disposed
            // transaction rolls back anything not committed.
            if (locked && connection.State == ConnectionState.Open)
                try
                {
                    await using DbCommand release = ReleaseGuard(db, guard);
                    await release.ExecuteScalarAsync(CancellationToken.None);
                }
                finally
                {
                    await connection.DisposeAsync();
                }
            else
            {
                await connection.DisposeAsync();
            }
            throw;
        }
    }

    /// <summary>
    /// Other operations call this with their own connection. No row means Released and a stale row
    /// means Expired, and either case throws. When lockForWrite is set, the row stays locked in the
    /// caller's transaction, so a concurrent reclaim or logout waits until that operation finishes.
    /// </summary>
    public async Task ValidateAsync(
        DbConnection connection,
        DbTransaction? transaction,
        CancellationToken ct,
        bool lockForWrite = false)
    {
        if (Ended)
            throw EndedError();
        // The row lock lasts only as long as a transaction, so a write check without one would
        // protect nothing.
        if (lockForWrite && transaction is null)
            throw new ArgumentException("A writable lease check requires its operation transaction.", nameof(transaction));
        var db = new ApplicationSql(connection, transaction, connection.Database, 5);
        // The CASE returns 0 for a stale row, while a missing row gives a null result, so the two
        // end reasons can be told apart.
        string activeExpression = "CASE WHEN czas_sys>=" + ActiveSince(db) + " THEN 1 ELSE 0 END";
        await using DbCommand check = db.Command(
            LockedSelect(db, _table, Owned(db), lockForWrite, activeExpression),
            OwnerParameters());
        object? result = await check.ExecuteScalarAsync(ct);
        if (result is null)
            End(EndReason.Released);
        else if (Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture) == 0)
            End(EndReason.Expired);
        // The code checks Ended instead of throwing directly, so if another reason was recorded
        // first, its message is the one reported.
        if (Ended)
            throw EndedError();
    }

    /// <summary>
    /// Transient failures are swallowed, so a 45-second rhythm gets several retries before the
    /// 300-second expiry. The loop ends on cancellation from DisposeAsync or on a
    /// license_session_ended error, whose reason is already recorded. It also ends when Ended turns
    /// true. Any other error ends the lease as Unavailable and is journaled.
    /// </summary>
    private async Task KeepAliveAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Waiting on _stop.Token lets DisposeAsync interrupt the delay immediately instead
                // of waiting up to 45 seconds.
                await Task.Delay(TimeSpan.FromSeconds(TransportUnavailable ? 3 : 45), _stop.Token);
                try
                {
                    await HeartbeatAsync(_stop.Token);
                }
                catch (Exception error) when (IsTransientHeartbeatFailure(error))
                {
                    // One unlucky connection must not destroy a valid session.
                    // Keep the session alive until its real five-minute deadline.
                }
                if (Ended)
                    break;
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (ApiException error) when (error.Code == "license_session_ended")
        {
        }
        catch (Exception error)
        {
            End(EndReason.Unavailable);
            _errors?.RecordException(error, "login", "session/heartbeat", "license_session_heartbeat");
        }
    }

    public async Task HeartbeatAsync(CancellationToken ct = default)
    {
        // Checked again after the gate is acquired, because DisposeAsync may have run while this
        // call was waiting.
        if (Ended || Volatile.Read(ref _disposed) != 0)
            throw EndedError();
        await _connectionGate.WaitAsync(ct);
        try
        {
            if (Ended || Volatile.Read(ref _disposed) != 0)
                throw EndedError();
            // Reconnects when the last attempt marked the transport down or the connection is not
            // open; the old connection is disposed first.
            if (TransportUnavailable || _connection.State != ConnectionState.Open)
            {
                await _connection.DisposeAsync();
                _connection = OpenProvider(_target.Protocol, _connectionString);
                await SqlServerEndpoint.OpenBusinessAsync(_connection, _target, ct);
            }

            var db = new ApplicationSql(_connection, null, _connection.Database, 5);
            // The SQL Server expression builds Unix seconds as whole days since the Unix epoch
            // times 86400 plus seconds since UTC midnight. For example, 2 days and 10 seconds
            // gives 172810.
            string clock = db.SqlServer
                ? "DATEDIFF(day,'19700101',GETUTCDATE())*CAST(86400 AS bigint)+DATEDIFF(second,CONVERT(date,GETUTCDATE()),GETUTCDATE())"
                : "UNIX_TIMESTAMP()";
            // Only this lease's row, and only while it is still fresh, is renewed. An expired row
            // is not revived.
            await using DbCommand update = db.Command($"UPDATE {_table} SET czas={clock},czas_sys=CURRENT_TIMESTAMP WHERE {Owned(db)} AND czas_sys>={ActiveSince(db)}", OwnerParameters());
            int rows = await update.ExecuteNonQueryAsync(ct);
            // When nothing was updated, ValidateAsync decides whether the row is gone or stale and
            // throws accordingly.
            if (rows == 0)
                await ValidateAsync(_connection, null, ct);
            // A successful renewal returns the loop to its 45-second interval and skips
            // reconnecting next time.
            Interlocked.Exchange(ref _transportUnavailable, 0);
        }
        catch (Exception error) when (IsTransientHeartbeatFailure(error))
        {
            Interlocked.Exchange(ref _transportUnavailable, 1);
            throw;
        }
        catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
        {
            Interlocked.Exchange(ref _transportUnavailable, 1);
            throw;
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _stop.Cancel();
        // The loop finishes with a catch-all handler, so awaiting it ensures no heartbeat is
        // running before the gate is taken.
        await _heartbeat;
        await _connectionGate.WaitAsync();
        Exception? cleanupError = null;
        try
        {
            if (_connection.State == ConnectionState.Open)
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(3));
                try
                {
                    await using DbTransaction tx = await _connection.BeginTransactionAsync(timeout.Token);
                    var db = new ApplicationSql(_connection, tx, _connection.Database, 5);
                    await using DbCommand release = db.Command($"DELETE FROM {_table} WHERE {Owned(db)}", OwnerParameters());
                    // Kind 5 logs the logout only when a row was actually deleted, in the same
                    // transaction as the delete.
                    if ((await release.ExecuteNonQueryAsync(timeout.Token)) != 0)
                        await LogAsync(db, _connection.Database, _identity, _branch, 5, timeout.Token);
                    await tx.CommitAsync(timeout.Token);
                }
                catch (Exception error) when (DatabaseTransportFailure.Is(error))
                {
                }
                catch (Exception error)
                {
                    _errors?.RecordException(error, "login", "session/logout", "license_session_cleanup");
                }
            }
        }
        catch (Exception error)
        {
            // Failures outside the inner handlers are held until cleanup finishes, then rethrown
            // with their original stack.
            cleanupError = error;
        }
        finally
        {
            // This takes effect only if no earlier reason was recorded.
            End(EndReason.Unavailable);
            await _connection.DisposeAsync();
            _stop.Dispose();
            // The gate is released but not disposed; later heartbeat calls fail at the disposed
            // check.
            _connectionGate.Release();
        }
        if (cleanupError is not null)
            ExceptionDispatchInfo.Capture(cleanupError).Throw();
    }

    /// <summary>
    /// MSSQL uses ODBC and only on Windows; every other protocol value uses MySqlConnector. The
    /// connection is returned unopened.
    /// </summary>
    private static DbConnection OpenProvider(string protocol, string connectionString)
    {
        if (protocol == "MSSQL")
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();
            return new OdbcConnection(connectionString);
        }
        return new MySqlConnection(connectionString);
    }

    /// <summary>
    /// Computed on the database clock, so application clock skew does not affect freshness; the
    /// MySQL form reads DATE_SUB(CURRENT_TIMESTAMP, INTERVAL 300 SECOND).
    /// </summary>
    private static string ActiveSince(ApplicationSql db) => db.SqlServer
        ? "DATEADD(second,-" + ActiveSeconds + ",CURRENT_TIMESTAMP)"
        : "DATE_SUB(CURRENT_TIMESTAMP, INTERVAL " + ActiveSeconds + " SECOND)";

    /// <summary>
    /// SQL Server takes UPDLOCK,HOLDLOCK as a table hint after the table name, while MySQL takes
    /// FOR UPDATE at the end; unlocked calls produce a plain select.
    /// </summary>
    private static string LockedSelect(ApplicationSql db, string table, string where, bool locked, string projection = "id")
        => "SELECT " + projection + " FROM " + table + (locked && db.SqlServer ? " WITH (UPDLOCK,HOLDLOCK)" : "") + " WHERE " + where + (locked && !db.SqlServer ? " FOR UPDATE" : "");

    /// <summary>
    /// This must use the same name and the Session owner as the acquire, or the lock stays held.
    /// </summary>
    private static DbCommand ReleaseGuard(ApplicationSql db, string guard)
        => db.Command(db.SqlServer
            ? "EXEC sys.sp_releaseapplock @Resource=?, @LockOwner='Session'"
            : "SELECT RELEASE_LOCK(@guard)", ("guard", guard));

    /// <summary>
    /// The parameter names must match those supplied by OwnerParameters.
    /// </summary>
    private static string Owned(ApplicationSql db)
        => "id=" + db.Parameter("id") + " AND idu=" + db.Parameter("user") + " AND serial=" + db.Parameter("serial") + " AND dane=" + db.Parameter("owner");

    private (string, object?)[] OwnerParameters() =>
        [("id", Id), ("user", _user), ("serial", _serial), ("owner", _owner)];

    /// <summary>
    /// Covers transport loss, command timeouts, MySQL lock-wait timeout 1205 and deadlock 1213, and
    /// SQL Server deadlock victim 1205 and lock timeout 1222.
    /// </summary>
    private static bool IsTransientHeartbeatFailure(Exception error)
        => DatabaseTransportFailure.Is(error)
            || DatabaseCommandTimeout.Is(error)
            || (error is MySqlException { Number: 1205 or 1213 })
            || (error is OdbcException odbc && odbc.Errors.Cast<OdbcError>().Any(item => item.NativeError is 1205 or 1222));

    private void End(EndReason reason)
        => Interlocked.CompareExchange(ref _endReason, (int)reason, 0);

    /// <summary>
    /// KeepAliveAsync recognizes this code and stops quietly.
    /// </summary>
    internal ApiException EndedError()
        => new(401, "license_session_ended", EndNotice ?? "Połącz się z bazą i zaloguj ponownie.");

    /// <summary>
    /// On SQL Server only the dbo schema of the current database is searched and the database
    /// argument is unused. The returned set ignores case.
    /// </summary>
    private static async Task<HashSet<string>> ColumnsAsync(ApplicationSql db, string database, string table, CancellationToken ct)
    {
        await using DbCommand command = db.SqlServer
            ? db.Command("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=N'dbo' AND TABLE_NAME=?", ("table", table))
            : db.Command("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@database AND TABLE_NAME=@table", ("database", database), ("table", table));
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(ct))
            names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>
    /// Writes through the caller's wrapper, and therefore inside its transaction. Kind 4 gets the
    /// login text and any other kind gets the logout text. The dk_logs schema is checked on every
    /// call.
    /// </summary>
    private static async Task LogAsync(ApplicationSql db, string database, ApplicationIdentity user, string branch, int kind, CancellationToken ct)
    {
        HashSet<string> columns = await ColumnsAsync(db, database, "dk_logs", ct);
        string[] required = ["typ", "tabela", "id_dotyczy", "add_time", "opis", "dotyczy"];
        if (required.Any(column => !columns.Contains(column)))
            throw new ApiException(422, "license_session_schema", "Tabela dk_logs nie zawiera pól wymaganych do dziennika logowania. Sprawdź synchronizację XML.");

        var values = new Dictionary<string, object?>
        {
            ["typ"] = kind,
            ["tabela"] = "dk_users",
            ["id_dotyczy"] = user.Id,
            ["add_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["dotyczy"] = user.Name,
            ["opis"] = kind == 4 ? "Zalogowanie użytkownika." : "Wylogowanie użytkownika."
        };
        if (columns.Contains("id_users_nazwa")) values["id_users_nazwa"] = user.Name;
        if (columns.Contains("add_id_users")) values["add_id_users"] = user.Id;
        if (columns.Contains("id_oddzial")) values["id_oddzial"] = branch ?? "0";

        string sql = "INSERT INTO " + db.Table("dk_logs") + " (" + string.Join(',', values.Keys.Select(db.Quote)) + ") VALUES (" + string.Join(',', values.Keys.Select(db.Parameter)) + ")";
        await using DbCommand log = db.Command(sql, values.Select(pair => (pair.Key, pair.Value)).ToArray());
        await log.ExecuteNonQueryAsync(ct);
    }

    private static async Task RequireTransactionalTablesAsync(ApplicationSql db, string database, CancellationToken ct)
    {
        await using DbCommand command = db.SqlServer
            ? db.Command("SELECT name FROM sys.tables WHERE schema_id=SCHEMA_ID(N'dbo') AND name IN (N'dk_session',N'dk_logs')")
            : db.Command("SELECT TABLE_NAME,ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@database AND TABLE_NAME IN ('dk_session','dk_logs')", ("database", database));
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        int found = 0;
        while (await reader.ReadAsync(ct))
        {
            // Each MySQL table must use InnoDB, so a rollback also undoes the seat insert and the
            // log entry.
            if (!db.SqlServer && (reader.IsDBNull(1) || !reader.GetString(1).Equals("InnoDB", StringComparison.OrdinalIgnoreCase)))
                throw new ApiException(422, "license_session_schema", "Kontrola stanowisk i dziennik logowania wymagają tabel InnoDB, aby błędy wycofywały całą operację.");
            found++;
        }
        // Table names are unique in the schema, so 2 means both tables were found.
        if (found != 2)
            throw new ApiException(422, "license_session_schema", "Brakuje źródłowych tabel sesji lub dziennika logowania.");
    }
}
