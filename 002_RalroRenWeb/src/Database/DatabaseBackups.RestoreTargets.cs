/*
 * Checks and captures the table list for a backup export, and restores an uploaded backup file
 * either over the open database or into a new database beside it. Each step runs inside
 * _database.WithCapturedBackupAsync. The export identity read during capture is compared again
 * later, so a switch of the open database between capture and use raises GenerationChanged.
 * Restores first check that the job is still the one registered under its id. The current-database
 * path also re-hashes the file against the job's recorded SHA-256 before any data is touched.
 */
using System.Buffers.Binary;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using AngleSharp;
using AngleSharp.Html;
using AngleSharp.Html.Parser;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable {
    /// <summary>
    /// Checks the requested format and table selection against the open source, then returns the
    /// captured settings, table names and export identity. With them it returns a progress callback
    /// and a generation check for the copy step. The generation check ignores its arguments and
    /// only compares the identity captured here with the current one.
    /// </summary>
    private async Task<((DbConnectionRequest, ConnectionInfo, string[], string) Captured, Action<string, int, int, long, long, double> Progress, Func<DbConnectionRequest, ConnectionInfo, CancellationToken, Task<bool>> VerifyGeneration)> CaptureBackupAsync(DatabaseBackupRequest request, string progressId, CancellationToken token) {
        var captured = await _database.WithCapturedBackupAsync(async (settings, info, token) => {
            bool sqlServer = RelationalReadSource.NormalizeProtocol(settings.Protocol) == "MSSQL";
            // && binds tighter than ||. An SQL request on an external protocol other than MSSQL is
            // rejected. XML passes for every protocol, and SQL passes for MSSQL or non-external
            // protocols.
            if (request.Format is not ("sql" or "xml") || request.Format == "sql" && !sqlServer
                    && RelationalReadSource.IsExternal(settings.Protocol)) {
                throw new ApiException(400, "backup_format", "Wybierz dostępny format kopii: SQL lub migracja XML.");
            }
            await using var source = await RelationalReadSource.OpenAsync(settings, token);
            IReadOnlyList<RelationalReadSource.Table> tables = await source.TablesAsync(token);
            // For SQL Server SQL dumps only base tables remain, so views drop out before selection
            // even when the caller named them.
            if (sqlServer && request.Format == "sql") {
                tables = tables.Where(t => t.Kind == "BASE TABLE").ToArray();
            }
            // With no explicit list, SQL format takes every table and XML skips views. Mail tables
            // are always removed, and RAG tables are removed when the request asks. Both filters
            // also apply after an explicit list.
            var selected = (request.Tables is null ? tables.Where(table => request.Format == "sql" || table.Kind != "VIEW") : SelectTables(tables, request.Tables))
                .Where(table => !IsExcludedMailTable(table.PhysicalName)
                    && (!request.ExcludeRagTables || !IsRagTable(table.PhysicalName)))
                .Select(table => table.Name).ToArray();
            // The empty check runs after the exclusions, so a list naming only mail tables also
            // fails here.
            if (selected.Length == 0) {
                throw new ApiException(400, "backup_empty", "Wybierz tabele do kopii.");
            }
            if (request.Format == "sql" && !sqlServer) {
                // Source preparation runs only for SQL dumps from non-MSSQL servers, and it runs
                // inside the capture.
                await _database.PrepareSourceBackupAsync(token);
            }
            return (settings, info, selected, _database.BackupExportIdentity);
        }, token);
        Action<string, int, int, long, long, double> progress = (table, done, total, rows, bytes, tableFraction) =>
            ReportBackup(progressId, "running", "Kopiowanie: " + table, done, total, rows, bytes, tableFraction);
        Func<DbConnectionRequest, ConnectionInfo, CancellationToken, Task<bool>> verifyGeneration = (_, _, _) => {
            // A mismatch surfaces as the GenerationChanged error instead of a false result.
            if (captured.Item4 != _database.BackupExportIdentity) {
                throw GenerationChanged();
            }
            return Task.FromResult(true);
        };
        return (captured, progress, verifyGeneration);
    }

    /// <summary>
    /// Restores a job's file over the open user database inside one capture. For MariaDB and MySQL
    /// the data is staged in a scratch database passed to ReplaceDatabase. Other protocols go
    /// through MigrationRestore.ApplyToExistingAsync.
    /// </summary>
    private async Task<DatabaseRestoreResult> RestoreToCurrentDatabaseAsync(OwnedJob job, CurrentDatabaseRestoreRequest request, CancellationToken token) {
        return await _database.WithCapturedBackupAsync(async (settings, _, token) => {
            // This compares references, so a job removed or replaced under the same id since the
            // request began fails here.
            if (job != FindJob(request.JobId)) {
                throw JobMissing();
            }
            if (string.IsNullOrWhiteSpace(settings.Database) || SystemDatabase(settings.Database)) {
                throw new ApiException(403, "restore_target_invalid", "Otwórz istniejącą bazę użytkownika, aby odtworzyć do niej kopię.");
            }
            // The stream stays open with FileShare.Read through hashing and restore, so no writer
            // can open the file until the method returns.
            await using var file = new FileStream(job.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            string hash = await HashAsync(job.Path, token);
            if (hash != job.Public.Sha256) {
                throw new ApiException(409, "backup_job_changed", "Plik kopii zmienił się. Wybierz go ponownie.");
            }
            bool xml = job.Public.Format == "xml";
            // SQL dumps load only into MariaDB or MySQL. After this check the other-protocol
            // branch below therefore always has an XML plan.
            if (!xml && settings.Protocol is not ("MariaDB" or "MySQL")) {
                throw new ApiException(422, "restore_target_protocol", "Kopia SQL w tym formacie wymaga otwartej bazy MariaDB lub MySQL.") { IsValidation = true };
            }
            var plan = xml ? await MigrationRestore.PrepareAsync(job.Path, job.ArchivePassword, settings.Protocol, token) : null;
            DatabaseRestoreResult result;
            if (settings.Protocol is "MariaDB" or "MySQL") {
                // Format N gives 32 hex digits without hyphens, so each restore gets its own
                // scratch name, such as g5_restore_ followed by those digits.
                string scratch = "g5_restore_" + Guid.NewGuid().ToString("N");
                // The SQL is prepared for the scratch name before staging. A dump that is not
                // restorable is rejected with its warnings joined by spaces.
                PreparedSqlBackup? prepared = xml ? null : await ReadAndPrepareAsync(job.Path, scratch, token);
                if (prepared is not null && !prepared.Restorable) {
                    throw new ApiException(422, "backup_restore_unsupported", string.Join(" ", prepared.Warnings)) { IsValidation = true };
                }
                result = await ReplaceDatabase(settings, prepared, scratch, async (connection, stageToken) => {
                    if (plan is not null) {
                        await MigrationRestore.PopulateStageAsync(job.Path, job.ArchivePassword, settings.Protocol, connection, scratch, plan, stageToken);
                    } else {
                        // The with expression leaves the original settings unchanged and points
                        // only this load at the scratch database.
                        await LoadRestrictedSqlAsync(connection, settings with { Database = scratch }, prepared!.Sql, stageToken);
                    }
                }, token, plan);
            } else {
                result = await MigrationRestore.ApplyToExistingAsync(job.Path, job.ArchivePassword, settings, plan!, token);
            }
            // When the refresh reports restored application users, a re-login notice is appended
            // to the existing warnings.
            if (await _database.RefreshAfterRestoreAsync(result.ApplicationUsersRestored)) {
                result = result with { Warnings = result.Warnings.Concat(["Odtworzono konta użytkowników. Zaloguj się ponownie w tej bazie."]).ToArray() };
            }
            return result;
        }, token);
    }

    /// <summary>
    /// A new database is restored beside an open user database of MariaDB or MySQL, on its server.
    /// </summary>
    private static void RequireOpenWorkspace(DbConnectionRequest settings) {
        if (string.IsNullOrWhiteSpace(settings.Database) || SystemDatabase(settings.Database) || settings.Protocol is not ("MariaDB" or "MySQL")) {
            throw new ApiException(403, "restore_target_invalid", "Otwórz bazę użytkownika MariaDB lub MySQL, aby odtworzyć kopię do nowej bazy.");
        }
    }

    /// <summary>
    /// Restores an SQL backup into a newly named database on the same server. The workspace and its
    /// export identity are captured once, and the file is read and prepared outside any capture. A
    /// second capture then re-checks workspace, identity and job before handing the work to
    /// RestoreBackupTargetAsync.
    /// </summary>
    private async Task<DatabaseRestoreResult> RestoreBackupToNewDatabaseAsync(OwnedJob job, DatabaseRestoreRequest request, CancellationToken token) {
        string owner = await _database.WithCapturedBackupAsync((settings, _, _) => {
            RequireOpenWorkspace(settings);
            return Task.FromResult(_database.BackupExportIdentity);
        }, token);
        string target = request.TargetDatabase.Trim();
        // Preparation uses the trimmed name and the job's recorded hash, so the usual case needs
        // no second read of the file.
        PreparedSqlBackup prepared = await ReadAndPrepareAsync(job.Path, target, token, job.Public.Sha256);
        return await _database.WithCapturedBackupAsync(async (settings, _, token) => {
            RequireOpenWorkspace(settings);
            if (owner != _database.BackupExportIdentity) {
                throw GenerationChanged();
            }
            if (job != FindJob(request.JobId)) {
                throw JobMissing();
            }
            var result = await _database.RestoreBackupTargetAsync(settings, target, async (limited, canonical, restoreToken) => {
                // When the service reports a canonical name different from the trimmed target, the
                // SQL is prepared again for that name.
                PreparedSqlBackup backup = canonical == target
                    ? prepared
                    : await ReadAndPrepareAsync(job.Path, canonical, restoreToken, job.Public.Sha256);
                if (!backup.Restorable) {
                    throw new ApiException(422, "backup_restore_unsupported", string.Join(" ", backup.Warnings));
                }
                await RestoreManagedSqlAsync(limited, backup.Sql, restoreToken);
            }, token);
            // Both flags are fixed to true, and the fixed notice comes before the prepared
            // warnings.
            return new DatabaseRestoreResult(
                result.Database,
                true,
                true,
                result.Tables,
                result.Views,
                ["Odtworzono tabele i widoki w nowej bazie. Widoki używają SQL SECURITY INVOKER. Połącz się z tą bazą osobno.", .. prepared.Warnings]);
        }, token);
    }
}
