/*
 * Resolves and validates the target a backup is migrated into, re-checks that target just before
 * the restore runs, and builds the backup options offered for a connection. MigrationTargetAsync
 * derives the target settings from a chosen destination profile or the current settings.
 * CaptureMigrationTargetAsync pairs that result with the current export identity.
 * ApplyMigrationAsync recomputes both and aborts if either differs, so a target captured earlier
 * is not used after the state or job has changed. BackupOptionsAsync lists the tables and picks
 * the scopes, formats and warnings by engine.
 */
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Rag;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
    private async Task<(DbConnectionRequest Settings, bool OwnedTarget)> MigrationTargetAsync(DbConnectionRequest? destination, DatabaseRestoreRequest request, DbConnectionRequest settings, CancellationToken token)
    {
        DbConnectionRequest target = destination ?? settings;
        // With no requested protocol the target keeps its own engine; otherwise the requested name
        // is normalized first.
        string targetProtocol = request.TargetProtocol == null ? target.Protocol : RelationalReadSource.NormalizeProtocol(request.TargetProtocol);
        // Only SQLite may differ from the profile's engine, since it needs no server profile; for
        // example, a MariaDB profile with a MySQL target is rejected here.
        if (targetProtocol != "SQLite" && targetProtocol != target.Protocol)
        {
            throw new ApiException(400, "migration_target_protocol", "Wybierz zapisany profil zgodny z docelowym silnikiem.", null);
        }
        target = target with { Protocol = targetProtocol };
        if (string.IsNullOrWhiteSpace(request.TargetDatabase))
        {
            throw new ApiException(400, "migration_target_name", "Podaj nazwę nowej bazy lub ścieżkę nowego pliku SQLite.", null);
        }
        if (targetProtocol == "SQLite")
        {
            // For SQLite the profile's host, port and credentials are discarded, and the file path
            // in TargetDatabase becomes the database.
            target = new DbConnectionRequest("localhost", 0, request.TargetDatabase, "SQLite", "", "None") { Protocol = "SQLite" };
        }
        bool mySqlFamily = targetProtocol == "MariaDB" || targetProtocol == "MySQL";
        // Only MariaDB or MySQL targets that the database service reports as locally created count
        // as owned.
        bool ownedTarget = mySqlFamily && _database.IsCreatedLocalTarget(target.Host, target.Port, target.Database, target.Username);
        // Owned targets must be named g5_ followed by 1 to 60 ASCII letters, digits or
        // underscores; \A and \z anchor the whole string, so "g5_sales" passes while "g5-sales" or
        // "sales" fails.
        if (ownedTarget && !Regex.IsMatch(request.TargetDatabase, @"\Ag5_[A-Za-z0-9_]{1,60}\z"))
        {
            throw new ApiException(400, "embedded_database_name", "Baza na prywatnym serwerze aplikacji musi mieć nazwę g5_ i litery ASCII, cyfry lub podkreślenia.", null);
        }
        await _database.RequireMigrationTargetLicenseAsync(target, token);
        // The license check runs before validation, and the returned settings carry the requested
        // database name.
        return (DatabaseSession.ValidateConnectionSettings(target with { Database = request.TargetDatabase }), ownedTarget);
    }

    private async Task<((DbConnectionRequest Settings, bool OwnedTarget) Target, string Identity)> CaptureMigrationTargetAsync(DbConnectionRequest? destination, DatabaseRestoreRequest request, DbConnectionRequest settings, ConnectionInfo info, CancellationToken token)
    {
        (DbConnectionRequest Settings, bool OwnedTarget) target = await MigrationTargetAsync(destination, request, settings, token);
        return (target, _database.BackupExportIdentity);
    }

    private async Task<DatabaseRestoreResult> ApplyMigrationAsync(
        DbConnectionRequest? destination,
        DatabaseRestoreRequest request,
        ((DbConnectionRequest Settings, bool OwnedTarget) Target, string Identity) captured,
        OwnedJob job,
        string targetProtocol,
        MigrationPreparedRestore plan,
        DbConnectionRequest settings,
        ConnectionInfo info,
        CancellationToken token)
    {
        // A changed export identity means the state captured before the restore no longer holds.
        if (captured.Identity != _database.BackupExportIdentity)
        {
            throw GenerationChanged();
        }
        // The job must still be the same instance registered under JobId; a removed or replaced
        // job aborts the restore.
        if (!ReferenceEquals(job, FindJob(request.JobId)))
        {
            throw JobMissing();
        }
        (DbConnectionRequest Settings, bool OwnedTarget) target = await MigrationTargetAsync(destination, request, settings, token);
        // The target is recomputed and compared with the captured one, so a profile or ownership
        // change in between stops the restore.
        if (target.Settings != captured.Target.Settings || target.OwnedTarget != captured.Target.OwnedTarget)
        {
            throw GenerationChanged();
        }
        DbConnectionRequest targetSettings = target.Settings;
        DatabaseRestoreResult created = await MigrationRestore.ApplyAsync(job.Path, job.ArchivePassword, targetSettings, request.TargetDatabase, plan, token);
        if (target.OwnedTarget)
        {
            // Only owned targets are registered, using the database name that the restore result
            // reports.
            _database.RegisterCompletedMigrationTarget(targetSettings with
            {
                Database = created.Database
            });
        }
        // A SQLite profile is named after the file name alone, so "/data/new.db" becomes "new.db".
        string database = ((targetProtocol == "SQLite") ? Path.GetFileName(created.Database) : created.Database);
        return created with
        {
            Profile = new DatabaseProfileRequest(database[..Math.Min(database.Length, TimeoutSeconds)], targetProtocol, targetSettings.Host, targetSettings.Port, created.Database, targetSettings.Username, targetSettings.SslMode)
        };
    }

    private static async Task<DatabaseBackupOptions> BackupOptionsAsync(bool showRag, DbConnectionRequest settings, ConnectionInfo info, CancellationToken token)
    {
        // The read source is disposed when the method returns, after the options are built.
        await using RelationalReadSource source = await RelationalReadSource.OpenAsync(settings, token);
        IReadOnlyList<RelationalReadSource.Table> tables = await source.TablesAsync(token);
        // RAG tables are hidden unless showRag is set.
        DatabaseBackupTable[] backupTables = tables
            .Where((RelationalReadSource.Table table) => showRag || !IsRagTable(table.PhysicalName))
            .Select((RelationalReadSource.Table table) => BackupTable(table))
            .ToArray();
        string connectedAt = info.ConnectedAt.ToString("O", CultureInfo.InvariantCulture);
        // SQL Server offers both the restore and backup scopes, with the restore scope as the
        // default.
        if (source.Protocol == "MSSQL")
        {
            return new DatabaseBackupOptions(connectedAt, info.Database, true, SqlServerRestoreScope, new string[2] { SqlServerRestoreScope, SqlServerBackupScope }, new DatabaseBackupLimits(1073741824L, MaximumUploadBytes, TimeoutSeconds, JobLifetimeSeconds))
            {
                Tables = backupTables,
                SqlDetails = new string[1] { SqlServerBackupScope }
            };
        }
        // Other external engines get XML only, plus a note that the connection serves reading and
        // migration.
        if (RelationalReadSource.IsExternal(settings.Protocol))
        {
            return new DatabaseBackupOptions(connectedAt, info.Database, true, "XML migracyjny zawiera strukturę i dane wybranych tabel.", new string[1] { "Połączenie służy do odczytu i migracji. Formularze Pascala i zapis danych wymagają adapterów dla tego silnika." }, new DatabaseBackupLimits(1073741824L, MaximumUploadBytes, TimeoutSeconds, JobLifetimeSeconds))
            {
                Tables = backupTables,
                Formats = new string[1] { "xml" }
            };
        }
        // For the remaining engines, warnings read from the server come first, followed by the
        // transport note.
        List<string> values = await ReadSqlBackupWarningsAsync(settings, token);
        values.Add(SqlTransport);
        // RAG storage is queried only when RAG tables are shown, which avoids the extra round trip
        // otherwise.
        IReadOnlyList<RagStorageTable> ragTables = showRag
            ? await RagBackupStorageAsync(settings, token)
            : Array.Empty<RagStorageTable>();
        DatabaseBackupOptions databaseBackupOptions = new DatabaseBackupOptions(connectedAt, info.Database, true, Scope, values, new DatabaseBackupLimits(1073741824L, MaximumUploadBytes, TimeoutSeconds, JobLifetimeSeconds))
        {
            Tables = backupTables,
            Formats = new string[2] { "sql", "xml" },
            SqlDetails = new string[3]
            {
                Scope,
                ExternalAttachmentFiles,
                SqlTransport
            },
            RagTables = ragTables
        };
        return databaseBackupOptions;
    }
}
