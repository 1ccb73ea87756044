/*
 * Keeps uploaded backup jobs on disk between preflight and confirmation, and replays a confirmed
 * job into the currently open MySQL database. The restore entry point checks that the request
 * matches its job, caps the work with a ten-minute deadline, and counts itself in
 * `_activeRestoreOperations` so expiry sweeps leave staged files alone. The helpers below read
 * schema metadata, check triggers and foreign keys before a rename, rebuild staged view
 * definitions, create a throwaway account limited to the staging schema, and open unpooled
 * connections. Jobs and their files are removed by expiry sweeps, by `Dispose`, or once a finished
 * restore finds its job unregistered.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using MySqlConnector;

namespace RalroRen.Web.Database;

/// <summary>Owns short-lived, non-executable artifacts between preflight and explicit confirmation.</summary>
public sealed partial class DatabaseBackups : IDisposable
{
    private static ApiException InvalidRequest() => new(400, "invalid_backup_request", "Podaj identyfikator bieżącego połączenia i zadania kopii.");
    /// <summary>
    /// Also used after disposal, so a request that arrives during shutdown gets the same 404 as an
    /// expired job.
    /// </summary>
    private static ApiException JobMissing() => new(404, "backup_job_not_found", "Zadanie kopii nie istnieje lub wygasło. Wybierz plik ponownie.");
    /// <summary>
    /// A 409 for a job whose recorded connection id differs from the one the request names.
    /// </summary>
    internal static ApiException GenerationChanged() => new(409, "backup_connection_changed", "Połączenie z bazą zmieniło się. Otwórz ponownie operację kopii.");
    private void ThrowIfDisposed()
    {
        // `_disposed` only ever goes from 0 to 1, so a volatile read is enough to see a finished
        // `Dispose` from another thread.
        if (Volatile.Read(ref _disposed) != 0)
            throw JobMissing();
    }

    /// <summary>
    /// Deletion is best effort: a file that is locked or not permitted is left behind and no error
    /// reaches the caller.
    /// </summary>
    private static void DeleteOwnedFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void SweepExpired()
    {
        // Expiry is a cleanup policy, not permission to delete a staged database
        // while another request still owns its private temporary connection.
        if (Volatile.Read(ref _activeRestoreOperations) > 0) return;
        // Only the thread whose `TryRemove` wins deletes the file, so a job expiring during a
        // concurrent sweep is deleted once.
        foreach (var item in _jobs)
            if (item.Value.Public.ExpiresAt <= DateTimeOffset.UtcNow && _jobs.TryRemove(item.Key, out var removed))
                DeleteOwnedFile(removed.Path);
    }

    public void Dispose()
    {
        // The exchange makes disposal run once; a second or concurrent call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _shutdown.Cancel();
        _expiry.Dispose();
        foreach (var item in _jobs.Values)
            DeleteOwnedFile(item.Path);
        _jobs.Clear();
        // The non-recursive delete removes the directory only when it is empty; if a file could
        // not be deleted, the IOException is swallowed and the directory stays.
        try { if (Directory.Exists(_directory)) Directory.Delete(_directory, false); }
        catch (IOException) { }
        _shutdown.Dispose();
    }

    public async Task<DatabaseRestoreResult> RestoreCurrentAsync(
        CurrentDatabaseRestoreRequest request,
        CancellationToken ct = default)
    {
        // Null requests and empty connection ids are rejected before any job lookup.
        if (request?.ConnectionId is not { Length: > 0 })
            throw InvalidRequest();
        if (!request.ConfirmReplacement)
            throw new ApiException(
                400,
                "restore_confirmation_required",
                "Potwierdź zastąpienie danych w otwartej bazie.")
            { IsValidation = true };

        var job = FindJob(request.JobId);
        // The job remembers the connection it was prepared for; a different id means the open
        // database changed since preflight.
        if (job.Public.ConnectionId != request.ConnectionId)
            throw GenerationChanged();
        if (!job.Public.Restorable)
            throw new ApiException(
                422,
                "backup_restore_unsupported",
                string.Join(' ', job.Public.Warnings))
            { IsValidation = true };

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            ct, _shutdown.Token);
        // The deadline fires on caller cancellation, on shutdown, or after ten minutes, whichever
        // comes first.
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        Interlocked.Increment(ref _activeRestoreOperations);
        try
        {
            return await RestoreToCurrentDatabaseAsync(job, request, deadline.Token);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new ApiException(
                504,
                "restore_timeout",
                "Odtwarzanie kopii przekroczyło limit czasu.",
                exception);
        }
        finally
        {
            Interlocked.Decrement(ref _activeRestoreOperations);
            // A job still registered keeps its file for later sweeps or `Dispose`; once it is gone
            // from `_jobs`, nothing else tracks the file, so it is removed here.
            if (!_jobs.ContainsKey(request.JobId))
                DeleteOwnedFile(job.Path);
        }
    }

    private static bool SystemDatabase(string name)
    {
        // The match ignores case, so "MySQL" and "TEMPDB" are treated as system databases too.
        var lower = name.ToLowerInvariant();
        return lower is "mysql" or "model" or "sys" or "information_schema"
            or "performance_schema" or "master" or "tempdb" or "msdb";
    }

    private static string SqlName(string schema, string name) =>
        DatabaseSession.Identifier(schema) + "." + DatabaseSession.Identifier(name);

    private static async Task ExecuteAsync(
        MySqlConnection connection,
        string sql,
        CancellationToken ct = default,
        params (string Name, object? Value)[] parameters)
    {
        // Parameters are bound by name, and the params array may be empty for statements with no
        // placeholders.
        await using var command = new MySqlCommand(sql, connection);
        foreach (var parameter in parameters)
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        await command.ExecuteNonQueryAsync(ct);
    }

    private async Task LoadRestrictedSqlAsync(
        MySqlConnection connection,
        DbConnectionRequest stage,
        string sql,
        CancellationToken ct)
    {
        await using var probe = new MySqlCommand("SELECT USER()", connection);
        var identity = (string)(await probe.ExecuteScalarAsync(ct))!;
        // USER() returns "user@host"; taking text after the last '@' means a string with no '@'
        // yields the whole value as host.
        var separator = identity.LastIndexOf('@');
        var host = identity[(separator + 1)..];
        // The host is embedded between quotes in the account literal, so only letters, digits,
        // '-', '.' and ':' are allowed; '%' wildcards and quotes are rejected.
        if (host.Length == 0 || !host.All(ch =>
            char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or ':'))
            throw new ApiException(
                422,
                "restore_account_host",
                "Serwer nie podał jednoznacznego adresu klienta dla tymczasowego konta odtwarzania.");

        // Ten random bytes give twenty hex digits, so names look like "g5r_" plus 20 characters.
        var username = "g5r_" +
            Convert.ToHexString(RandomNumberGenerator.GetBytes(10));
        var account = $"'{username}'@'{host}'";
        // 48 uppercase hex characters plus "a$1" add a lowercase letter and a symbol the hex alone
        // never contains.
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)) + "a$1";
        await ExecuteAsync(
            connection,
            "CREATE USER " + account + " IDENTIFIED BY @password",
            ct,
            ("@password", password));
        try
        {
            var escapedSchema = DatabaseSession.Identifier(
                stage.Database.Replace("_", "\\_", StringComparison.Ordinal));
            await ExecuteAsync(
                connection,
                $"GRANT SELECT, INSERT, UPDATE, DELETE, CREATE, DROP, INDEX, ALTER, " +
                $"CREATE VIEW, SHOW VIEW, LOCK TABLES, REFERENCES ON {escapedSchema}.* TO {account}",
                ct);
            await RestoreManagedSqlAsync(
                stage with { Username = username, Password = password }, sql, ct);
        }
        finally
        {
            // The account is dropped with no cancellation token so it is removed even when the
            // restore failed or timed out.
            await ExecuteAsync(connection, "DROP USER " + account, CancellationToken.None);
        }
    }

    private static async Task<Dictionary<string, RestoreObject>> RestoreObjectsAsync(
        MySqlConnection connection,
        string schema,
        StringComparer comparer,
        CancellationToken ct)
    {
        // `Add` throws if two names are equal under the comparer, for example "Orders" and
        // "orders" with a case-insensitive comparer.
        var objects = new Dictionary<string, RestoreObject>(comparer);
        await using var query = new MySqlCommand(
        "SELECT TABLE_NAME,TABLE_TYPE,COALESCE(ENGINE,'') FROM INFORMATION_SCHEMA.TABLES " +
        "WHERE BINARY TABLE_SCHEMA=BINARY @db ORDER BY TABLE_NAME", connection);
        query.Parameters.AddWithValue("@db", schema);
        await using var reader = await query.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var name = reader.GetString(0);
            objects.Add(name, new RestoreObject(
                name,
                reader.GetString(1),
                reader.GetString(2)));
        }
        return objects;
    }

    private static async Task ValidateRenameAsync(
        MySqlConnection connection,
        string database,
        HashSet<string> moving,
        CancellationToken ct)
    {
        await using var triggers = new MySqlCommand(
            "SELECT EVENT_OBJECT_TABLE FROM INFORMATION_SCHEMA.TRIGGERS " +
            "WHERE BINARY TRIGGER_SCHEMA=BINARY @db", connection);
        triggers.Parameters.AddWithValue("@db", database);
        await using (var reader = await triggers.ExecuteReaderAsync(ct))
        {
            // Any trigger defined on a table in the moving set stops the swap before any rename
            // runs.
            while (await reader.ReadAsync(ct))
                if (moving.Contains(reader.GetString(0)))
                    throw new ApiException(
                        422,
                        "restore_target_triggers",
                        $"Tabela {reader.GetString(0)} ma triggery. Aplikacja nie może jej bezpiecznie podmienić.")
                    { IsValidation = true };
        }

        await using var foreignKeys = new MySqlCommand(
        "SELECT TABLE_SCHEMA,TABLE_NAME,REFERENCED_TABLE_SCHEMA,REFERENCED_TABLE_NAME\n" +
        "  FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE\n" +
        " WHERE REFERENCED_TABLE_NAME IS NOT NULL " +
        "AND (BINARY TABLE_SCHEMA=BINARY @db OR BINARY REFERENCED_TABLE_SCHEMA=BINARY @db)",
            connection);
        foreignKeys.Parameters.AddWithValue("@db", database);
        await using var keys = await foreignKeys.ExecuteReaderAsync(ct);
        while (await keys.ReadAsync(ct))
        {
            var sourceIn = moving.Comparer.Equals(
                keys.GetString(0), database) &&
                moving.Contains(keys.GetString(1));
            var targetIn = moving.Comparer.Equals(
                keys.GetString(2), database) &&
                moving.Contains(keys.GetString(3));
            // A key is rejected when exactly one end is moving: with orders→customers and only
            // orders moving, sourceIn is true and targetIn false. Both ends moving, or neither,
            // passes.
            if (sourceIn != targetIn)
                throw new ApiException(
                    422,
                    "restore_foreign_key_scope",
                    $"Powiązanie {keys.GetString(0)}.{keys.GetString(1)} → " +
                    $"{keys.GetString(2)}.{keys.GetString(3)} przekracza zakres podmiany. Odtwórz powiązane tabele razem.")
                { IsValidation = true };
        }
    }

    private static async Task<RestoreView?> ReadStagedViewAsync(
        MySqlConnection connection,
        string scratch,
        string target,
        string name,
        CancellationToken ct)
    {
        await using var command = new MySqlCommand(
            "SHOW CREATE VIEW " + SqlName(scratch, name), connection);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            throw new ApiException(
                409,
                "restore_view_definition",
                $"Nie udało się odczytać definicji widoku {name}.");
        // The view text is wrapped in the same header format as an uploaded backup so it can go
        // through the normal preflight.
        var header = JsonSerializer.Serialize(
            new BackupHeader(scratch, DateTimeOffset.UtcNow, "excluded"),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var sql = "-- AsystentG5 SQL backup v1\n-- G5-Metadata: " + header + "\n" +
            reader.GetString(1) + ";";
        // Revalidate the generated object, including its optional database
        // qualifier, rather than trusting MySQL's create_statement column.
        var prepared = SqlBackupPreflight.Prepare(sql, target);
        // Preflight must accept the statement and find exactly one view, which `Single` then
        // relies on.
        if (!prepared.Restorable || prepared.Views != 1)
            throw new ApiException(
                422,
                "restore_view_definition",
                $"Nie można odtworzyć definicji widoku {name}. " +
                string.Join(" ", prepared.Warnings));
        return new RestoreView(
            name,
            SqlBackupPreflight.Statements(prepared.Sql).Single(),
            reader.GetString(3));
    }

    private static Task RenameAsync(MySqlConnection connection,
        IEnumerable<(string From, string To)> moves) =>
        ExecuteAsync(connection, "RENAME TABLE " + string.Join(',',
            moves.Select(move => move.From + " TO " + move.To)), CancellationToken.None);

    /// <summary>
    /// Pooling is off so connections under the temporary account are closed rather than kept; an
    /// unknown `SslMode` string makes `Enum.Parse` throw.
    /// </summary>
    private static MySqlConnection BackupConnection(DbConnectionRequest settings) => new(new MySqlConnectionStringBuilder
    {
        Server = settings.Host, Port = (uint)settings.Port, Database = settings.Database,
        UserID = settings.Username, Password = settings.Password,
        SslMode = Enum.Parse<MySqlSslMode>(settings.SslMode), Pooling = false,
        ConnectionTimeout = 5, DefaultCommandTimeout = (uint)TimeSpan.FromMinutes(2).TotalSeconds,
        AllowZeroDateTime = true, TreatTinyAsBoolean = false,
        GuidFormat = MySqlGuidFormat.Char36, AllowLoadLocalInfile = false, AllowUserVariables = true
    }.ConnectionString);
}
