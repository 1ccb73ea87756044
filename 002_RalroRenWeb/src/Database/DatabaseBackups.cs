/*
 * Manages database backup jobs: it exports a connection's database to a file in a per-instance job
 * folder, accepts uploaded SQL, XML, .mig or .zip files as jobs, and sends restore requests on by
 * format. Every job sits in _jobs under a random hex id, together with the path of the file it
 * owns, and lapses JobLifetimeSeconds after creation. A manual export goes from ExportAsync
 * through ExportCoreAsync, which writes a signature and JSON header and then the SQL, to
 * PrepareSqlJobAsync, which runs the SQL check and hashes the file, and finally to Publish.
 * Automatic exports reuse ExportCoreAsync, copy the result into a separate local folder, and
 * record the save in _history. Uploads are published only if the session's BackupExportIdentity is
 * still the one captured at the start, and _shutdown cancels long uploads and restores.
 */
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
    /// <summary>
    /// 128 MiB, or 134,217,728 bytes. This caps uploaded .sql files, and it is also the largest
    /// file the in-app SQL check and restore will read.
    /// </summary>
    public const long MaximumUploadBytes = 128L * 1024 * 1024;
    /// <summary>
    /// 1 GiB cap for uploaded .xml, .mig and .zip files.
    /// </summary>
    public const long MaximumMigrationUploadBytes = 1024L * 1024 * 1024;
    private const long MaximumBackupBytes = 1024L * 1024 * 1024;
    private const int TimeoutSeconds = 120;
    /// <summary>
    /// Ten minutes. PrepareSqlJobAsync sets ExpiresAt to creation time plus this, and FindJob
    /// treats a job as missing from that instant on.
    /// </summary>
    private const int JobLifetimeSeconds = 600;
    private const string Scope = "Odtwarzanie: tabele InnoDB i widoki z kopii Meteoryt Desktop SQL v1. Triggery, procedury, funkcje, zdarzenia oraz inne silniki nie są jeszcze obsługiwane.";
    private const string ExternalAttachmentFiles = "Jeśli wybrano tabelę dk_attachments, kopia zawiera wszystkie jej rekordy i dane binarne. Pliki przechowywane w folderach lub na FTP wymagają osobnej kopii.";
    /// <summary>
    /// First line of every SQL export written by ExportCoreAsync. The next line is MetadataPrefix
    /// followed by the JSON header.
    /// </summary>
    internal const string Signature = "-- AsystentG5 SQL backup v1";
    internal const string LegacyAttachmentRows = "Starsza kopia zawiera tylko strukturę tabeli dk_attachments. W pliku nie ma jej rekordów ani danych binarnych.";
    internal const string MetadataPrefix = "-- G5-Metadata: ";
    private const string SqlTransport = "SQL jest tworzony przez aplikację przez bieżące połączenie z serwerem, również zdalnym. Nie wymaga programu dump ani klienta MariaDB.";
    private const string SqlServerSignature = "-- Meteoryt Desktop SQL Server backup v1";
    private const string SqlServerRestoreScope = "Odtwórz skrypt T-SQL w pustej bazie SQL Server za pomocą SSMS lub sqlcmd.";
    private const string SqlServerBackupScope = "Skrypt obejmuje wybrane tabele i wszystkie ich wiersze, zwykłe indeksy i relacje między wybranymi tabelami. Widoki, procedury, triggery i pliki załączników poza bazą wymagają osobnej kopii.";
    /// <summary>
    /// Wraps each batch of the T-SQL script so its body runs only while the transaction is still
    /// committable and the restore marker temp table exists.
    /// </summary>
    private const string SqlServerBatchStart = "IF XACT_STATE() = 1 AND OBJECT_ID(N'tempdb..#MeteorytBackupRestore') IS NOT NULL\nBEGIN";
    private const string SqlServerBatchEnd = "END;\nGO";
    private readonly DatabaseSession _database;
    private readonly string _directory;
    private readonly string _automaticDirectory;
    private readonly DatabaseBackupHistory _history;
    private readonly Timer _expiry;
    /// <summary>
    /// Keyed by the 48-character lowercase ids from NewJobId and compared ordinally. Each value
    /// pairs the public job with the owned file path.
    /// </summary>
    private readonly ConcurrentDictionary<string, OwnedJob> _jobs = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Keyed by the caller's 32-character hex progress id. TryAdd on this map is what rejects a
    /// second export with the same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, DatabaseBackupProgress> _progress = new();
    private int _disposed;
    private int _activeRestoreOperations;
    public DatabaseBackups(DatabaseSession database, IConfiguration configuration, DatabaseBackupHistory? history = null)
    {
        _database = database;
        _history = history ?? new(configuration);
        // Job files go into a new GUID subfolder, so instances sharing the configured folder never
        // write to the same paths.
        var directory = configuration["DatabaseBackupDirectory"] ?? ProductIdentity.LocalPath("backup-jobs");
        _directory = Path.Combine(Path.GetFullPath(directory), Guid.NewGuid().ToString("N"));
        _automaticDirectory = Path.GetFullPath(configuration["AutomaticDatabaseBackupDirectory"] ?? ProductIdentity.LocalPath("automatic-sql-backups"));
        // Paths starting with two backslashes (network shares) are refused for automatic copies.
        if (_automaticDirectory.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new ArgumentException("Automatyczne kopie wymagają lokalnego katalogu.");
        }

        // Calls SweepExpired once a minute, starting one minute after construction.
        _expiry = new(_ => SweepExpired(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        // Hands both automatic export paths to the session as callbacks, so the session starts
        // them and this class only carries them out.
        _database.RegisterAutomaticSqlBackup((request, info, ct) => ExportAutomaticAsync(request, info, ct));
        _database.RegisterSourceAutomaticSqlBackup((request, info, authorize, ct) => ExportAutomaticForSourceAsync(request, info, authorize, ct));
    }
    /// <summary>
    /// Passing null as the connection id leaves it to WithBackupConnectionAsync to choose the
    /// connection.
    /// </summary>
    public Task<DatabaseBackupOptions> GetOptionsAsync(CancellationToken ct = default, bool showRag = true) => _database.WithBackupConnectionAsync(null,
        (settings, info, token) => BackupOptionsAsync(showRag, settings, info, token), ct);
    public async Task<DatabaseBackupJob> ExportAsync(DatabaseBackupRequest request, CancellationToken ct = default)
    {
        if (request is null || string.IsNullOrEmpty(request.ConnectionId)) throw InvalidRequest();
        ThrowIfDisposed();
        var progressId = request.ProgressId ?? Guid.NewGuid().ToString("N");
        // The id must be exactly 32 lowercase hex characters, the Guid "N" form. "ABC…" in
        // uppercase, or an id with a trailing newline, is rejected because of \A and \z.
        if (!Regex.IsMatch(progressId, @"\A[a-f0-9]{32}\z")) throw InvalidRequest();
        // Settings, info, the table list and the export identity are all taken in one connection
        // scope, so they belong to the same session state. Item3 is the tables and Item4 the
        // identity.
        var captured = await _database.WithBackupConnectionAsync(request.ConnectionId, (settings, info, _) =>
            Task.FromResult((settings, info, request.Tables ?? [], _database.BackupExportIdentity)), ct).ConfigureAwait(false);
        if (!_progress.TryAdd(progressId, new(progressId, request.ConnectionId, captured.Item4, "running", "Przygotowywanie kopii…", 0, captured.Item3.Count, 0, 0, DateTimeOffset.UtcNow)))
            throw new ApiException(409, "backup_progress_exists", "Zadanie kopii już istnieje.");
        // Adapts the exporters' progress callback so every update goes to this progressId with
        // status "running".
        BackupProgressReporter report = (table, completed, total, rows, bytes, fraction) => ReportBackup(progressId, "running", table, completed, total, rows, bytes, fraction);
        DatabaseBackupJob? job = null;
        try
        {
            // Only the exact value "xml" picks the XML exporter. Any other format exports SQL, and
            // an empty table list becomes null, meaning the whole database.
            job = request.Format == "xml"
                ? await ExportXmlAsync(captured.settings, captured.info, captured.Item3, ct, report).ConfigureAwait(false)
                : await ExportCoreAsync(captured.settings, captured.info, ct, captured.Item3.Count == 0 ? null : captured.Item3, report).ConfigureAwait(false);
            // Runs a no-op through WithBackupConnectionAsync after the file is written. Any
            // exception it raises sends control to the catch below, so the new job is unpublished
            // and its file deleted before "completed" is reported.
            await _database.WithBackupConnectionAsync<bool>(request.ConnectionId, (_, _, _) => Task.FromResult(true), ct).ConfigureAwait(false);
            ReportBackup(progressId, "completed", "Kopia gotowa", captured.Item3.Count, captured.Item3.Count, GetProgressRows(progressId), job.SizeBytes);
            return job;
        }
        catch
        {
            // If the job was already published, it is taken out of _jobs and its file removed, so
            // a failed export leaves no downloadable job behind.
            if (job is not null && _jobs.TryRemove(job.JobId, out var failed)) DeleteOwnedFile(failed.Path);
            ReportBackup(progressId, "failed", "Kopia przerwana", 0, captured.Item3.Count, 0, 0);
            throw;
        }
    }
    private async Task<DatabaseBackupJob> ExportCoreAsync(
        DbConnectionRequest settings,
        ConnectionInfo info,
        CancellationToken token,
        IReadOnlyList<string>? tables = null,
        BackupProgressReporter? report = null)
    {
        // SQL Server connections go to their own exporter. The rest of this method writes SQL only
        // for the MySqlConnector path.
        if (RelationalReadSource.NormalizeProtocol(settings.Protocol) == "MSSQL")
            return await ExportSqlServerAsync(settings, info, tables, token, report).ConfigureAwait(false);
        Directory.CreateDirectory(_directory);
        var id = NewJobId();
        var path = Path.Combine(_directory, id + ".sql");
        try
        {
            // Warnings are gathered before any file is created, so a connection failure here
            // leaves nothing to clean up.
            var warnings = await ReadSqlBackupWarningsAsync(settings, token).ConfigureAwait(false);
            string[]? selected = null;
            if (tables is not null)
            {
                // Requested names are matched against the source's table list, and only the
                // physical names of the matches are exported.
                var source = await RelationalReadSource.OpenAsync(settings, token).ConfigureAwait(false);
                await using (source)
                    selected = SelectTables(await source.TablesAsync(token).ConfigureAwait(false), tables).Select(t => t.PhysicalName).ToArray();
                warnings.Add("Kopia zawiera wyłącznie wybrane tabele. Zależności widoków i relacje do pominiętych tabel mogą wymagać pełnej kopii.");
            }
            // CreateNew fails if the path already exists, and FileShare.None keeps other readers
            // out until the export is complete.
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, useAsync: true))
            {
                var header = Signature + "\n" + MetadataPrefix + JsonSerializer.Serialize(new BackupHeader(info.Database, DateTimeOffset.UtcNow, "included"), JsonOptions) + "\n";
                await file.WriteAsync(Encoding.UTF8.GetBytes(header), token).ConfigureAwait(false);
                await WriteManagedSqlAsync(settings, selected, file, token, report).ConfigureAwait(false);
            }
            // RegisterAsync already puts the job in _jobs. The replacement on the next line then
            // adds ExportedFrom, which MarkSavedAsync needs before it records history, so uploaded
            // jobs, which lack it, are never recorded.
            var job = await RegisterAsync(id, path, SafeFileName(info.Database) + ".sql", info, warnings, token).ConfigureAwait(false);
            _jobs[id] = _jobs[id] with { ExportedFrom = info };
            return job;
        }
        catch
        {
            // Deletes the partial or finished file on any failure, including a failed
            // registration.
            DeleteOwnedFile(path);
            throw;
        }
    }
    private async Task<string> ExportAutomaticAsync(
        DbConnectionRequest settings,
        ConnectionInfo info,
        CancellationToken ct)
    {
        ThrowIfDisposed();
        // The session's gate runs before anything is written.
        await _database.RequireAutomaticBackupExportAsync(info, ct).ConfigureAwait(false);
        var job = await ExportCoreAsync(settings, info, ct).ConfigureAwait(false);
        return await PublishAutomaticAsync(job, info, ct).ConfigureAwait(false);
    }

    internal async Task<string> ExportAutomaticForSourceAsync(
        DbConnectionRequest settings,
        ConnectionInfo info,
        Func<CancellationToken, Task> authorize,
        CancellationToken ct)
    {
        ThrowIfDisposed();
        // The caller's authorization is checked before the export and again by
        // PublishAutomaticAsync after the copy has been flushed.
        await authorize(ct).ConfigureAwait(false);
        var job = await ExportCoreAsync(settings, info, ct).ConfigureAwait(false);
        return await PublishAutomaticAsync(job, info, ct, authorize).ConfigureAwait(false);
    }

    private async Task<string> PublishAutomaticAsync(
        DatabaseBackupJob job,
        ConnectionInfo info,
        CancellationToken ct,
        Func<CancellationToken, Task>? authorize = null)
    {
        Directory.CreateDirectory(_automaticDirectory);
        // The name is the sanitized database name, a UTC stamp in yyyyMMdd-HHmmss form, and a
        // 32-character GUID, so two copies made in the same second still get different names.
        var destination = Path.Combine(
            _automaticDirectory,
            SafeFileName(info.Database) + "-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".sql");
        try
        {
            // Copies the job's file and leaves the job itself registered, so it stays downloadable
            // until it expires.
            await using var input = new FileStream(FindJob(job.JobId).Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            await using var file = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, FileOptions.Asynchronous);
            await input.CopyToAsync(file, ct).ConfigureAwait(false);
            await file.FlushAsync(ct).ConfigureAwait(false);
            if (authorize is not null)
            {
                // If the second authorization fails, the catch deletes the copy that was just
                // written.
                await authorize(ct).ConfigureAwait(false);
            }
        }
        catch
        {
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }

            throw;
        }

        // History is written only after the copy succeeded and authorization passed.
        await MarkSavedAsync(job.JobId, ct, "automatic").ConfigureAwait(false);
        return destination;
    }
    public async Task MarkSavedAsync(string jobId, CancellationToken ct = default, string sourceKind = "desktop")
    {
        var job = FindJob(jobId);
        // Jobs without ExportedFrom, which includes every uploaded file, return without touching
        // history.
        if (job.ExportedFrom is null) return;
        try
        {
            await _history.RecordAsync(job.ExportedFrom, job.Public.CreatedAt, sourceKind, ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Code == "backup_history_unavailable")
        {
            throw new ApiException(503, ex.Code, "Plik kopii zapisano, ale nie udało się zapisać jego daty w lokalnej historii kopii.", ex);
        }
    }
    public Task<DatabaseBackupJob> ImportJobAsync(Stream input, string fileName, CancellationToken ct = default)
        => ImportJobAsync(input, fileName, null, ct);
    public async Task<DatabaseBackupJob> ImportJobAsync(Stream input, string fileName, string? connectionId, CancellationToken ct = default, string? archivePassword = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ThrowIfDisposed();
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        // The extension, lowercased, decides both the size cap and the preparation path. ".SQL"
        // counts as ".sql".
        if (extension is not (".sql" or ".xml" or ".mig" or ".zip"))
            throw new ApiException(400, "backup_format", "Wybierz plik SQL, XML lub migrację .mig (ZIP).");
        // Passwords longer than 1024 characters are rejected before any file is written.
        if (archivePassword is { Length: > 1024 })
            throw new ApiException(400, "migration_password", "Hasło archiwum jest zbyt długie.");
        var captured = await _database.WithBackupConnectionAsync(connectionId, (_, info, _) => Task.FromResult((info, _database.BackupExportIdentity)), ct).ConfigureAwait(false);
        // Cancels when either the caller cancels or the service begins shutting down.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        var token = deadline.Token;
        Directory.CreateDirectory(_directory);
        var id = NewJobId();
        var path = Path.Combine(_directory, id + extension);
        OwnedJob job;
        try
        {
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, useAsync: true))
            {
                // A 200 MiB .mig upload passes the 1 GiB cap, while a 200 MiB .sql upload fails
                // with 413 as soon as the running total passes 128 MiB.
                await CopyBoundedAsync(input, file, extension == ".sql" ? MaximumUploadBytes : MaximumMigrationUploadBytes, token).ConfigureAwait(false);
            }

            // A file carrying the SQL Server script signature is refused with 422 here, because
            // only MySQL-style SQL is restored inside the application.
            if (extension == ".sql" && await HasSqlServerSignatureAsync(path, token).ConfigureAwait(false))
                throw new ApiException(422, "backup_mssql_restore", SqlServerRestoreScope);

            job = extension == ".sql"
                ? await PrepareSqlJobAsync(id, path, SafeFileName(Path.GetFileNameWithoutExtension(fileName)) + ".sql", captured.Item1, [], token).ConfigureAwait(false)
                : await PrepareMigrationJobAsync(id, path, fileName, captured.Item1, archivePassword, token).ConfigureAwait(false);
            // Publishing happens inside the job's connection scope, and only if the export
            // identity still equals the one captured before the upload. Otherwise
            // GenerationChanged is thrown and the catch deletes the file.
            return await _database.WithBackupConnectionAsync(job.Public.ConnectionId, (_, _, current) =>
            {
                current.ThrowIfCancellationRequested();
                if (!string.Equals(captured.Item2, _database.BackupExportIdentity, StringComparison.Ordinal)) throw GenerationChanged();
                return Task.FromResult(Publish(job));
            }, token).ConfigureAwait(false);
        }
        catch
        {
            DeleteOwnedFile(path);
            throw;
        }
    }
    public async Task<DatabaseBackupJob> GetJobAsync(string jobId, CancellationToken ct = default)
    {
        var job = FindJob(jobId);
        // The connection's backup generation must still be valid before job details are returned.
        await _database.ValidateBackupGenerationAsync(job.Public.ConnectionId, ct);
        return job.Public;
    }
    public async Task<Stream> OpenJobFileAsync(string jobId, CancellationToken ct = default)
    {
        var job = FindJob(jobId);
        await _database.ValidateBackupGenerationAsync(job.Public.ConnectionId, ct);
        try
        {
            // FileShare.Delete lets the job's file be deleted while this stream is still open. An
            // IOException on opening is reported as a missing job.
            return new FileStream(job.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81_920, useAsync: true);
        }
        catch (IOException)
        {
            throw JobMissing();
        }
    }
    public async Task DeleteJobAsync(string jobId, CancellationToken ct = default)
    {
        var job = FindJob(jobId);
        // Removal runs inside the job's connection scope. A job already removed by a concurrent
        // call or by the sweep is skipped without error.
        await _database.WithBackupConnectionAsync(job.Public.ConnectionId, (_, _, _) =>
        {
            if (_jobs.TryRemove(jobId, out var removed)) DeleteOwnedFile(removed.Path);
            return Task.FromResult(true);
        }, ct).ConfigureAwait(false);
    }
    public async Task<DatabaseRestoreResult> RestoreAsync(DatabaseRestoreRequest request, CancellationToken ct = default, DbConnectionRequest? migrationTarget = null)
    {
        if (request is null || string.IsNullOrEmpty(request.ConnectionId)) throw InvalidRequest();
        var job = FindJob(request.JobId);
        // Jobs in "xml" format go straight to migration restore and skip the test confirmation and
        // database name checks below.
        if (job.Public.Format == "xml") return await RestoreMigrationAsync(request, migrationTarget, ct).ConfigureAwait(false);
        if (!request.TestConfirmation) throw new ApiException(400, "test_confirmation_required", "Potwierdź odtworzenie kopii do nowej lokalnej bazy testowej.");
        var target = request.TargetDatabase?.ToLowerInvariant() ?? "";
        // The target name is lowercased first and must be "g5_" followed by 1 to 60 characters
        // from a to z, 0 to 9 or underscore. "G5_Test" passes as "g5_test", while "g5_" and
        // "g5_test-1" fail.
        if (!Regex.IsMatch(target, @"\Ag5_[a-z0-9_]{1,60}\z", RegexOptions.CultureInvariant)) throw new ApiException(400, "test_database_name", "Nazwa nowej bazy testowej musi zaczynać się od g5_ i zawierać tylko litery ASCII, cyfry lub podkreślenia.");
        // The job can only be restored through the connection it was created under.
        if (!string.Equals(job.Public.ConnectionId, request.ConnectionId, StringComparison.Ordinal)) throw GenerationChanged();
        await _database.ValidateBackupGenerationAsync(request.ConnectionId, ct).ConfigureAwait(false);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        return await RestoreBackupToNewDatabaseAsync(job, request with { TargetDatabase = target }, deadline.Token).ConfigureAwait(false);
    }
    private async Task<DatabaseBackupJob> RegisterAsync(string id, string path, string fileName, ConnectionInfo info, List<string> sourceWarnings, CancellationToken ct)
    {
        var job = await PrepareSqlJobAsync(id, path, fileName, info, sourceWarnings, ct).ConfigureAwait(false);
        return Publish(job);
    }

    private async Task<OwnedJob> PrepareSqlJobAsync(string id, string path, string fileName, ConnectionInfo info, List<string> sourceWarnings, CancellationToken ct)
    {
        var size = new FileInfo(path).Length;
        var restorable = false;
        string sourceDatabase;
        // Files at or under 128 MiB get the full SQL check against the placeholder
        // "g5_restore_preview". Larger files stay non-restorable and take their source name from
        // the connection.
        if (size <= MaximumUploadBytes)
        {
            var prepared = await ReadAndPrepareAsync(path, "g5_restore_preview", ct).ConfigureAwait(false);
            sourceDatabase = prepared.SourceDatabase;
            restorable = prepared.Restorable;
            sourceWarnings.AddRange(prepared.Warnings);
        }
        else
        {
            sourceDatabase = info.Database;
            sourceWarnings.Add("Pełna kopia przekracza obsługiwany w aplikacji limit odtwarzania SQL 128 MiB. Można ją zapisać i odtworzyć narzędziem serwera bazy danych.");
        }

        var now = DateTimeOffset.UtcNow;
        // The hash is lowercase hex SHA-256 of the stored file. Duplicate warnings are dropped,
        // keeping the order in which each first appeared.
        var job = new DatabaseBackupJob(id, fileName, size, sourceDatabase, info.ConnectedAt.ToString("O", CultureInfo.InvariantCulture), await HashAsync(path, ct).ConfigureAwait(false), restorable, sourceWarnings.Distinct().ToArray(), now, now.AddSeconds(JobLifetimeSeconds));
        return new OwnedJob(job, path);
    }
    private DatabaseBackupJob Publish(OwnedJob job)
    {
        ThrowIfDisposed();
        _jobs[job.Public.JobId] = job;
        return job.Public;
    }
    private static async Task<PreparedSqlBackup> ReadAndPrepareAsync(string path, string target, CancellationToken ct, string? expectedHash = null)
    {
        // Size is checked before reading and again on the bytes actually read, in case the file
        // grew in between.
        if (new FileInfo(path).Length > MaximumUploadBytes) throw new ApiException(413, "backup_size_limit", "Odtwarzanie SQL w aplikacji obsługuje pliki do 128 MiB. Większy plik odtwórz narzędziem serwera bazy danych.");
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            if (bytes.Length > MaximumUploadBytes) throw new ApiException(413, "backup_size_limit", "Odtwarzanie SQL w aplikacji obsługuje pliki do 128 MiB.");
            // HashAsync stores lowercase hex while ToHexString gives uppercase, so the comparison
            // ignores case.
            if (expectedHash is not null && !Convert.ToHexString(SHA256.HashData(bytes)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new ApiException(409, "backup_job_changed", "Plik zadania kopii zmienił się. Wybierz go ponownie.");
            // A strict decoder throws on any invalid UTF-8 byte, and the catch turns that into a
            // 422.
            var sql = new UTF8Encoding(false, true).GetString(bytes);
            return SqlBackupPreflight.Prepare(sql, target);
        }
        catch (DecoderFallbackException)
        {
            throw new ApiException(422, "backup_format_unsupported", "Kopia musi mieć format Meteoryt Desktop SQL v1 i kodowanie UTF-8.");
        }
    }
    private static async Task CopyBoundedAsync(Stream input, Stream output, long maximum, CancellationToken ct)
    {
        var buffer = new byte[81_920]; long total = 0; int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
        {
            // The limit is checked before a chunk is written, so the output never holds more than
            // maximum plus nothing. The message shows the limit in MiB, for example 1024 for
            // migrations. Callers delete the partial file.
            total += read; if (total > maximum) throw new ApiException(413, "backup_size_limit", $"Plik lub wynik kopii przekracza limit tej operacji: {maximum / 1048576} MiB.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
    }
    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false)).ToLowerInvariant();
    }
    private static async Task<List<string>> ReadSqlBackupWarningsAsync(DbConnectionRequest settings, CancellationToken ct)
    {
        List<string> warnings = [];
        // A separate, unpooled connection with a 5-second connect timeout and a 10-second command
        // timeout, used only for this check.
        await using var connection = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = settings.Host,
            Port = unchecked((uint)settings.Port),
            Database = settings.Database,
            UserID = settings.Username,
            Password = settings.Password,
            SslMode = Enum.Parse<MySqlSslMode>(settings.SslMode),
            Pooling = false,
            ConnectionTimeout = 5,
            DefaultCommandTimeout = 10,
            PersistSecurityInfo = false
        }.ConnectionString);
        await connection.OpenAsync(ct);
        // A read-only, repeatable-read transaction. It is rolled back at the end because nothing
        // is written.
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, true, ct);
        // BINARY makes the schema name comparison case-sensitive. Base tables with no engine or
        // any engine other than InnoDB are counted.
        await using var command = DatabaseSession.Command(connection, transaction, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE BINARY TABLE_SCHEMA=BINARY @database AND TABLE_TYPE='BASE TABLE' AND (ENGINE IS NULL OR ENGINE <> 'InnoDB')");
        BusinessDb.AddWithValue(command.Parameters, "@database", settings.Database);
        var nonInnoDb = await command.ExecuteScalarAsync(ct);
        if (Convert.ToInt64(nonInnoDb, CultureInfo.InvariantCulture) != 0)
        {
            warnings.Add("Baza zawiera tabele spoza InnoDB. Ich SQL jest eksportowany, ale aplikacja nie zapewnia dla nich spójnej migawki ani odtwarzania. Zaplanuj odtworzenie narzędziem serwera.");
        }

        // The attachment note is added on every SQL export, whatever the engine count.
        warnings.Add(ExternalAttachmentFiles);
        await transaction.RollbackAsync(ct);
        return warnings;
    }
    private OwnedJob FindJob(string id)
    {
        ThrowIfDisposed();
        // An expired job counts as missing even before the timer sweep removes it from the map.
        if (string.IsNullOrEmpty(id) || !_jobs.TryGetValue(id, out var job) || job.Public.ExpiresAt <= DateTimeOffset.UtcNow) throw JobMissing();
        return job;
    }
    /// <summary>
    /// 24 random bytes become 48 lowercase hex characters.
    /// </summary>
    private static string NewJobId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    /// <summary>
    /// Keeps the first 64 characters and turns everything except letters, digits, '-' and '_' into
    /// '_', so "my db.prod" becomes "my_db_prod". An empty name falls back to the brand name plus
    /// "-kopia".
    /// </summary>
    private static string SafeFileName(string name) { var v = new string(name.Take(64).Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray()); return v.Length == 0 ? ProductIdentity.Brand.Name + "-kopia" : v; }
}
