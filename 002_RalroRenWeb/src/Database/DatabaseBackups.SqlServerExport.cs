/*
 * Exports a SQL Server database as a self-contained T-SQL restore script, and also replays
 * prepared SQL on a MySQL connection, sizes RAG tables and tracks job progress.
 * ExportSqlServerAsync opens the source and an output file, picks the base tables and hands them
 * to WriteSqlServerScriptAsync. That writer emits a guarded transactional header, schemas, then
 * per table a CREATE TABLE and batched INSERTs, then all indexes, checks and foreign keys, and
 * finally a commit-or-rollback footer. Column metadata drives both the SELECT projection and how
 * each value is written, so SqlServerProjection and WriteSqlServerValueAsync must agree on type
 * groups. Progress lives in the shared _progress dictionary: ReportBackup writes it and
 * ProgressAsync reads it.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Numerics;
using System.Text;
using MySqlConnector;
using RalroRen.Web.Rag;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
    /// <summary>
    /// Runs every statement from SqlBackupPreflight.Statements in order on one connection, so the
    /// session setting made first applies to all of them. A MySqlException from any statement stops
    /// the loop and leaves later statements unrun.
    /// </summary>
    private async Task RestoreManagedSqlAsync(DbConnectionRequest settings, string preparedSql, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        // The two-minute limit covers the whole restore, not each statement, and the linked source
        // also fires on service shutdown.
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            await using var connection = BackupConnection(settings);
            await connection.OpenAsync(timeout.Token);
            await using var setup = new MySqlCommand("SET SESSION default_storage_engine=InnoDB", connection);
            await setup.ExecuteNonQueryAsync(timeout.Token);
            foreach (var statement in SqlBackupPreflight.Statements(preparedSql))
            {
                await using var command = new MySqlCommand(statement, connection);
                await command.ExecuteNonQueryAsync(timeout.Token);
            }
        }
        catch (OperationCanceledException error) when (!ct.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate unchanged; only the timeout
            // or shutdown become a 504.
            throw new ApiException(504, "restore_failed", "Odtwarzanie SQL przekroczyło limit czasu lub zostało przerwane.", error);
        }
        catch (MySqlException error)
        {
            throw new ApiException(502, "restore_failed", "Nie potwierdzono pełnego importu SQL. Istniejące bazy pozostają bez zmian.", error);
        }
    }

    /// <summary>
    /// Matches the prefix in any letter case. The default export uses it to leave these tables out.
    /// </summary>
    public static bool IsRagTable(string name) => name.StartsWith("g5_rag_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 0 for an unknown job or one already swept away.
    /// </summary>
    private long GetProgressRows(string id) => _progress.TryGetValue(id, out var p) ? p.Rows : 0L;

    /// <summary>
    /// Only updates a job that is already registered and never creates one. The `with` copy keeps
    /// fields it does not set, such as Owner and ConnectionId.
    /// </summary>
    private void ReportBackup(string id, string stage, string message, int tables, int total, long rows, long bytes, double tableFraction = 0)
    {
        if (_progress.TryGetValue(id, out var current))
            _progress[id] = current with
            {
                Stage = stage,
                Message = message,
                Tables = tables,
                TotalTables = total,
                Rows = rows,
                Bytes = bytes,
                TableFraction = tableFraction,
                UpdatedAt = DateTimeOffset.UtcNow
            };
        // Every report also drops any job, not just this one, whose last update is over ten
        // minutes old; ProgressAsync then answers 404 for it.
        foreach (var stale in _progress.Where(x => x.Value.UpdatedAt < DateTimeOffset.UtcNow.AddMinutes(-10))) _progress.TryRemove(stale.Key, out _);
    }

    /// <summary>
    /// Checks inside a backup connection callback, so the stored ConnectionId can be compared with
    /// the current connection's ConnectedAt in the same round-trip "O" format. A wrong owner or
    /// connection gets the same 404 as a missing job.
    /// </summary>
    public Task<DatabaseBackupProgress> ProgressAsync(string id, CancellationToken ct) =>
        _database.WithBackupConnectionAsync(null, (_, info, _) =>
        {
            if (!_progress.TryGetValue(id, out var progress) ||
                progress.Owner != _database.BackupExportIdentity ||
                progress.ConnectionId != info.ConnectedAt.ToString("O", CultureInfo.InvariantCulture))
                throw new ApiException(404, "backup_progress_missing", "Nie znaleziono zadania kopii.");
            return Task.FromResult(progress);
        }, ct, false);

    private static async Task<IReadOnlyList<RagStorageTable>> RagBackupStorageAsync(DbConnectionRequest settings, CancellationToken ct)
    {
        await using var connection = BackupConnection(settings);
        await connection.OpenAsync(ct);
        // COALESCE turns NULL sizes or row counts into 0, so GetInt64 never meets a DBNull. For
        // InnoDB, TABLE_ROWS is only an estimate.
        await using var query = new MySqlCommand("SELECT TABLE_NAME,COALESCE(DATA_LENGTH,0),COALESCE(INDEX_LENGTH,0),COALESCE(TABLE_ROWS,0) FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND LEFT(TABLE_NAME,7)='g5_rag_' ORDER BY TABLE_NAME", connection);
        query.Parameters.AddWithValue("@db", settings.Database);
        var result = new List<RagStorageTable>();
        await using var reader = await query.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(new RagStorageTable(reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3)));
        return result;
    }

    private async Task<DatabaseBackupJob> ExportSqlServerAsync(DbConnectionRequest settings, ConnectionInfo info, IReadOnlyList<string>? selected, CancellationToken ct, BackupProgressReporter report)
    {
        Directory.CreateDirectory(_directory);
        var id = NewJobId();
        // FileMode.CreateNew below throws instead of overwriting if a file with this job id
        // already exists.
        var path = Path.Combine(_directory, id + ".sql");
        // More warnings may be added during the export; duplicates are removed by Distinct when
        // the job is published.
        var warnings = new List<string> { SqlServerRestoreScope, SqlServerBackupScope };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        var token = timeout.Token;
        try
        {
            await using var source = await RelationalReadSource.OpenAsync(settings, token);
            // This inner block closes the file before the length and hash are read from disk
            // below.
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                // Wraps the file in MigrationWriteStream with a limit of 1,073,741,824 bytes (1
                // GiB).
                await using var bounded = new MigrationWriteStream(file, 1073741824L);
                // Writes a UTF-8 byte order mark and throws on invalid characters rather than
                // replacing them. Because the writer is declared last, it is disposed first and
                // flushes into the wrapper before the wrapper closes.
                await using var writer = new StreamWriter(bounded, new UTF8Encoding(true, true), 65536, leaveOpen: true);
                var tables = await source.TablesAsync(token);
                // Only base tables are exported; views are skipped.
                var allTables = tables.Where(t => t.Kind == "BASE TABLE").ToArray();
                // With no explicit selection, RAG tables and excluded mail tables are left out; an
                // explicit list goes through SelectTables.
                var selectedTables = selected is null
                    ? allTables.Where(t => !IsRagTable(t.PhysicalName) && !IsExcludedMailTable(t.PhysicalName)).ToArray()
                    : SelectTables(allTables, selected);
                if (selectedTables.Count == 0) throw new ApiException(422, "backup_empty", "Brak tabel do zapisania w kopii SQL Server.");
                await WriteSqlServerScriptAsync(source, selectedTables, writer, bounded, warnings, report, token);
                await writer.FlushAsync(token);
            }
            var reported = DateTimeOffset.UtcNow;
            return Publish(new OwnedJob(new DatabaseBackupJob(id, SafeFileName(info.Database) + ".sql", new FileInfo(path).Length, info.Database, info.ConnectedAt.ToString("O", CultureInfo.InvariantCulture), await HashAsync(path, token), false, warnings.Distinct().ToArray(), reported, reported.AddMinutes(10)), path, null) { ExportedFrom = info });
        }
        catch (Exception error)
        {
            // Every failure deletes the partial file first. A timeout or shutdown becomes a 504
            // and a DbException becomes a 502. Anything else, including the caller's cancellation,
            // is rethrown unchanged.
            DeleteOwnedFile(path);
            if (error is OperationCanceledException && !ct.IsCancellationRequested)
                throw new ApiException(504, "backup_failed", "Kopia SQL Server przekroczyła limit czasu. Nie zapisano niepełnego pliku.", error);
            if (error is DbException)
                throw new ApiException(502, "backup_failed", "Nie ukończono kopii SQL Server. Sprawdź połączenie oraz prawa SELECT i VIEW DEFINITION dla zaznaczonych tabel.", error);
            throw;
        }
    }

    private static async Task WriteSqlServerScriptAsync(RelationalReadSource source, IReadOnlyList<RelationalReadSource.Table> tables, StreamWriter writer, Stream output, List<string> warnings, BackupProgressReporter? report, CancellationToken ct)
    {
        await writer.WriteLineAsync(SqlServerSignature);
        await writer.WriteLineAsync("-- " + SqlServerRestoreScope);
        await writer.WriteLineAsync("-- " + SqlServerBackupScope);
        // The header proceeds only in a user database (system databases have ids 1 to 4), with no
        // open transaction and no user tables. It then opens one transaction and creates a temp
        // marker table that the footer looks for. XACT_ABORT ON makes any failing statement doom
        // that transaction.
        await writer.WriteLineAsync("SET XACT_ABORT ON;\nSET QUOTED_IDENTIFIER ON;\nSET ANSI_NULLS ON;\nSET ANSI_PADDING ON;\nSET ANSI_WARNINGS ON;\nSET ARITHABORT ON;\nSET CONCAT_NULL_YIELDS_NULL ON;\nSET NUMERIC_ROUNDABORT OFF;\nIF DB_ID() > 4 AND @@TRANCOUNT = 0 AND NOT EXISTS (SELECT 1 FROM sys.tables WHERE is_ms_shipped = 0)\nBEGIN\n    BEGIN TRANSACTION;\n    CREATE TABLE #MeteorytBackupRestore (active bit);\nEND\nELSE\n    RAISERROR(N'Wybierz pustą bazę użytkownika i nowe połączenie.', 16, 1);\nGO");
        // Each schema other than dbo is created through EXEC, because CREATE SCHEMA must be the
        // only statement in its batch.
        foreach (var schema in tables.Select(t => t.Schema).Distinct(StringComparer.Ordinal).Where(s => s != "dbo"))
        {
            var sql = "CREATE SCHEMA " + source.Quote(schema);
            await WriteSqlServerBatchAsync(writer, $"IF SCHEMA_ID({SqlServerLiteral(schema)}) IS NULL EXEC({SqlServerLiteral(sql)});");
        }
        // Passed to SqlServerForeignKeysAsync as the set of exported table names.
        var tableNames = tables.Select(t => t.Name).ToHashSet(StringComparer.Ordinal);
        var extraSql = new List<string>();
        var foreignKeys = new List<string>();
        var rows = 0L;
        for (var index = 0; index < tables.Count; index++)
        {
            var table = tables[index];
            ct.ThrowIfCancellationRequested();
            // Position counts bytes already handed to the stream, so it can lag behind text still
            // buffered in the StreamWriter.
            report?.Invoke(table.Name, index, tables.Count, rows, output.Position, 0);
            var columns = await SqlServerColumnsAsync(source, table, ct);
            await WriteSqlServerBatchAsync(writer, "CREATE TABLE " + table.Name + " (\n" + string.Join(",\n", columns.Select(c => "    " + c.Declaration)) + "\n);");
            // SQL Server lists rowversion columns under the type name timestamp.
            if (columns.Any(c => c.Type == "timestamp")) warnings.Add("Wartości kolumn rowversion są nadawane na nowo przez SQL Server podczas odtwarzania.");
            rows += await WriteSqlServerRowsAsync(source, table, columns, writer, output, index, tables.Count, rows, report, ct);
            extraSql.AddRange(await SqlServerIndexesAndChecksAsync(source, table, warnings, ct));
            foreignKeys.AddRange(await SqlServerForeignKeysAsync(source, table, tableNames, warnings, ct));
            report?.Invoke(table.Name, index + 1, tables.Count, rows, output.Position, 0);
        }
        // Indexes, checks and foreign keys are written only after all data, with every foreign key
        // after every index and check. As a result, no insert depends on the order in which tables
        // are loaded.
        foreach (var sql in extraSql.Concat(foreignKeys))
        {
            ct.ThrowIfCancellationRequested();
            await WriteSqlServerBatchAsync(writer, sql);
        }
        // If the marker table exists, a doomed transaction (XACT_STATE -1) is rolled back, and a
        // committable one (1) drops the marker and commits.
        await writer.WriteLineAsync("IF OBJECT_ID(N'tempdb..#MeteorytBackupRestore') IS NOT NULL\nBEGIN\n    IF XACT_STATE() = -1 ROLLBACK TRANSACTION;\n    ELSE IF XACT_STATE() = 1\n    BEGIN\n        DROP TABLE #MeteorytBackupRestore;\n        COMMIT TRANSACTION;\n    END\nEND;\nGO");
    }

    private static async Task<IReadOnlyList<SqlServerColumn>> SqlServerColumnsAsync(RelationalReadSource source, RelationalReadSource.Table table, CancellationToken ct)
    {
        // Takes the major version, e.g. "15.0.2000.5" gives 15.
        var major = int.Parse(source.Version.Split('.')[0], CultureInfo.InvariantCulture);
        // These sys columns exist only from major version 13, and is_memory_optimized only from
        // 12, so older servers must not reference them. The final CASE returns 1 for columns using
        // features the script cannot recreate.
        var temporary = major >= 13 ? " OR t.temporal_type <> 0 OR c.generated_always_type <> 0 OR c.encryption_type IS NOT NULL" : "";
        if (major >= 12) temporary += " OR t.is_memory_optimized = 1";
        var query = "SELECT c.name, y.name, c.max_length, c.precision, c.scale, c.collation_name, c.is_nullable,\n       CONVERT(varchar(64), i.seed_value), CONVERT(varchar(64), i.increment_value),\n       CONVERT(varchar(64), i.last_value), d.name, d.definition, cc.definition, cc.is_persisted,\n       c.is_computed, c.is_rowguidcol, ISNULL(i.is_not_for_replication, 0),\n       CASE WHEN y.is_user_defined = 1 OR c.is_filestream = 1 OR c.is_sparse = 1 OR c.is_column_set = 1\n            OR c.xml_collection_id <> 0 OR c.rule_object_id <> 0 OR (c.default_object_id <> 0 AND d.object_id IS NULL) " + temporary + "       THEN 1 ELSE 0 END\nFROM sys.tables t\nJOIN sys.columns c ON c.object_id = t.object_id\nJOIN sys.types y ON y.user_type_id = c.user_type_id\nLEFT JOIN sys.identity_columns i ON i.object_id = c.object_id AND i.column_id = c.column_id\nLEFT JOIN sys.default_constraints d ON d.object_id = c.default_object_id\nLEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id\nWHERE t.object_id = OBJECT_ID(?, N'U')\nORDER BY c.column_id";
        var result = await ReadSqlServerMetadataAsync(source, table, query, r => SqlServerColumnFromRow(source, table, r), ct);
        // No columns means the table disappeared after it was listed, so the export fails as a
        // schema change.
        return result.Count == 0 ? throw SchemaChanged() : result;
    }

    private static async Task<long> WriteSqlServerRowsAsync(RelationalReadSource source, RelationalReadSource.Table table, IReadOnlyList<SqlServerColumn> columns, StreamWriter writer, Stream output, int tableIndex, int tableCount, long previousRows, BackupProgressReporter? report, CancellationToken ct)
    {
        // Non-insertable columns are neither selected nor written.
        var insertable = columns.Where(c => c.Insertable).ToArray();
        var identity = insertable.SingleOrDefault(c => c.IdentityIncrement is not null);
        // A table without insertable columns is restored with DEFAULT VALUES, and selecting the
        // constant 1 still yields one reader row per source row.
        var prefix = insertable.Length == 0 ? "INSERT INTO " + table.Name + " DEFAULT VALUES;" : $"INSERT INTO {table.Name} ({string.Join(',', insertable.Select(c => source.Quote(c.Name)))}) VALUES (";
        var projected = insertable.Length == 0 ? "1" : string.Join(',', insertable.Select(c => SqlServerProjection(source.Quote(c.Name), c.Type)));
        var buffer = new byte[32768];
        await using var command = source.Command("SELECT " + projected + " FROM " + table.Name);
        // Cancelling the token also cancels the running server command, so the reader does not
        // wait for the query to finish.
        using var cancellation = ct.Register(command.Cancel);
        // SequentialAccess requires each row's columns to be read once, in order, which the value
        // loop does.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
        long rows = 0, batchStart = 0;
        var inBatch = false;
        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            // A batch opens only when a row arrives, so an empty table writes no INSERT batch.
            if (!inBatch)
            {
                await writer.WriteLineAsync(SqlServerBatchStart);
                if (identity != null) await writer.WriteLineAsync("SET IDENTITY_INSERT " + table.Name + " ON;");
                batchStart = output.Position;
                inBatch = true;
            }
            await writer.WriteAsync(prefix);
            for (var i = 0; i < insertable.Length; i++)
            {
                if (i != 0) await writer.WriteAsync(',');
                await WriteSqlServerValueAsync(reader, i, insertable[i].Type, writer, buffer, ct);
            }
            await writer.WriteLineAsync(insertable.Length == 0 ? "" : ");");
            rows++;
            // Ends a batch every 500 rows or once it reaches 4 MiB (4 << 20 = 4,194,304 bytes).
            // For example, 1,200 small rows give batches of 500, 500 and 200. IDENTITY_INSERT is
            // switched off at each batch end, since only one table per session may have it on.
            if (rows % 500 == 0 || output.Position - batchStart >= 4L << 20)
            {
                if (identity != null) await writer.WriteLineAsync("SET IDENTITY_INSERT " + table.Name + " OFF;");
                await writer.WriteLineAsync(SqlServerBatchEnd);
                report?.Invoke(table.Name, tableIndex, tableCount, previousRows + rows, output.Position, 0);
                inBatch = false;
            }
        }
        if (inBatch)
        {
            if (identity != null) await writer.WriteLineAsync("SET IDENTITY_INSERT " + table.Name + " OFF;");
            await writer.WriteLineAsync(SqlServerBatchEnd);
        }
        // If no rows were exported, the reseed adds one increment because the new table is still
        // empty. Example: last 41, increment 1, no rows gives RESEED 42, so the next insert gets
        // 42. With rows it reseeds to 41, and the next value is also 42. BigInteger handles
        // decimal(38) identities.
        var last = identity?.IdentityLast;
        if (last is not null)
        {
            if (rows == 0) last = (BigInteger.Parse(last, CultureInfo.InvariantCulture) + BigInteger.Parse(identity!.IdentityIncrement!, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
            await WriteSqlServerBatchAsync(writer, $"DBCC CHECKIDENT ({SqlServerLiteral(table.Name)}, RESEED, {last}) WITH NO_INFOMSGS;");
        }
        return rows;
    }

    private static bool SqlServerBinary(string type) => type is "binary" or "varbinary" or "image";
    private static bool SqlServerText(string type) => type is "char" or "text" or "varchar" or "sysname" or "nchar" or "ntext" or "nvarchar" or "xml";
    private static bool SqlServerDate(string type) => type is "date" or "time" or "smalldatetime" or "datetime" or "datetime2" or "datetimeoffset";

    /// <summary>
    /// Text goes to nvarchar and then to bytes, yielding UTF-16 that is written as hex. This avoids
    /// quoting and code-page issues. Money style 2 keeps four decimals without separators, date
    /// style 126 is ISO 8601, and float or real stay native so they can be read as double or float.
    /// </summary>
    private static string SqlServerProjection(string name, string type) => type switch
    {
        "float" or "real" => name,
        "money" or "smallmoney" => "CONVERT(varchar(100)," + name + ",2)",
        _ when SqlServerDate(type) => "CONVERT(varchar(100)," + name + ",126)",
        _ when SqlServerText(type) => "CONVERT(varbinary(max),CONVERT(nvarchar(max)," + name + "))",
        _ when SqlServerBinary(type) => "CONVERT(varbinary(max)," + name + ")",
        _ => "CONVERT(varchar(100)," + name + ")"
    };

    private static async Task WriteSqlServerValueAsync(DbDataReader row, int index, string type, StreamWriter writer, byte[] buffer, CancellationToken ct)
    {
        if (await row.IsDBNullAsync(index, ct)) { await writer.WriteAsync("NULL"); return; }
        if (SqlServerBinary(type) || SqlServerText(type))
        {
            var text = SqlServerText(type);
            // Style 1 in CONVERT to xml keeps insignificant whitespace.
            if (type == "xml") await writer.WriteAsync("CONVERT(xml,");
            if (text) await writer.WriteAsync("CONVERT(nvarchar(max),");
            await writer.WriteAsync("0x");
            long offset = 0; int count;
            // Reads the value in 32 KiB chunks, two hex characters per byte, and stops on an empty
            // or short chunk.
            while ((count = (int)row.GetBytes(index, offset, buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                await writer.WriteAsync(Convert.ToHexString(buffer.AsSpan(0, count)));
                offset += count;
                if (count < buffer.Length) break;
            }
            if (text) await writer.WriteAsync(')');
            if (type == "xml") await writer.WriteAsync(",1)");
        }
        else if (type == "float") await writer.WriteAsync("CONVERT(float," + SqlServerLiteral(row.GetDouble(index).ToString("R", CultureInfo.InvariantCulture)) + ")");
        else if (type == "real") await writer.WriteAsync("CONVERT(real," + SqlServerLiteral(row.GetFloat(index).ToString("R", CultureInfo.InvariantCulture)) + ")");
        else if (SqlServerDate(type) || type == "uniqueidentifier") await writer.WriteAsync(SqlServerLiteral(row.GetString(index)));
        else await writer.WriteAsync(row.GetString(index));
    }
}
