/*
 * Exports selected tables to a migration XML file, registers it as a downloadable job, and
 * restores such files into a new target. Export reads each table's columns, row count and rows
 * from a relational source and streams them through a size-bounded XmlWriter, reporting progress
 * as it goes. The finished file is read back, hashed and published before it enters the shared
 * _jobs map. Restore looks up that job and captures the target under one backup connection. It
 * then re-checks the file hash, prepares a plan, and applies it under a second connection. Both
 * paths turn timeouts and server or file failures into ApiException codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using MySqlConnector;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups
{
    /// <summary>
    /// Returns the published job, with its warnings, once the whole file has been written and read
    /// back.
    /// </summary>
    private async Task<DatabaseBackupJob> ExportXmlAsync(DbConnectionRequest settings, ConnectionInfo info,
        IReadOnlyList<string> requested, CancellationToken ct, BackupProgressReporter report)
    {
        Directory.CreateDirectory(_directory);
        var id = NewJobId();
        var path = Path.Combine(_directory, id + ".xml");
        // Cancels on caller cancellation, service shutdown, or two minutes. The catch filter below
        // uses this to tell a timeout or shutdown (504) apart from the caller's own cancellation.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        var token = deadline.Token;
        var warnings = new List<string>();
        try
        {
            await using (var source = await RelationalReadSource.OpenAsync(settings, token))
            {
                // RAG tables are rejected before the empty check. A selection that contains only
                // RAG tables therefore gets the 422 code, not "select a table".
                var tables = SelectTables(await source.TablesAsync(token), requested);
                if (tables.Any(t => IsRagTable(t.PhysicalName)))
                    throw new ApiException(422, "rag_backup_sql_required",
                        "Tabele RAG z natywnymi wektorami zapisuj w formacie SQL. Dla XML zaznacz opcję pominięcia tabel RAG.");
                if (tables.Count == 0) throw new ApiException(400, "backup_tables", "Zaznacz co najmniej jedną tabelę.");
                if (tables.Any(t => !t.Transactional))
                    warnings.Add("Wybrano tabele spoza InnoDB. Przy równoczesnym zapisie przez inne programy nie można " +
                                 "zagwarantować wspólnego punktu w czasie; eksport wykonaj po zatrzymaniu zapisów do bazy.");
                // CreateNew throws if the path already exists, so an existing file is never
                // overwritten.
                await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
                // Every XML byte passes through this wrapper, which gets a limit of 1,073,741,824
                // bytes (1 GiB).
                using (var bounded = new MigrationWriteStream(file, 1024L * 1024 * 1024))
                using (var xml = XmlWriter.Create(bounded, new XmlWriterSettings
                             {
                                 Async = true,
                                 Encoding = new UTF8Encoding(false, true),
                                 NewLineHandling = NewLineHandling.Entitize,
                                 Indent = true,
                                 CloseOutput = false,
                                 CheckCharacters = true
                             }))
                {
                    await xml.WriteStartDocumentAsync();
                    await xml.WriteStartElementAsync(null, "export", null);
                    await WriteXmlElement(xml, "datetime", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    await WriteXmlElement(xml, "database", Path.GetFileName(info.Database));
                    await WriteXmlElement(xml, "version", "3");
                    await WriteXmlElement(xml, "tables", tables.Count.ToString(CultureInfo.InvariantCulture));
                    await WriteXmlElement(xml, "program_version", typeof(DatabaseBackups).Assembly.GetName().Version?.ToString() ?? "");
                    await WriteXmlElement(xml, "protocol", settings.Protocol);
                    await WriteXmlElement(xml, "migration_format", "1");

                    // XML is allowed to read different tables at different InnoDB transaction
                    // times. MyISAM tables have no useful transaction snapshot; exports must be
                    // taken after application writes stop when fully consistent results matter.
                    long completedRows = 0;
                    var completedTables = 0;
                    foreach (var table in tables)
                    {
                        token.ThrowIfCancellationRequested();
                        // Reports progress at table start with a fraction of 0. file.Position
                        // counts bytes already flushed, so it can lag behind what the writer has
                        // buffered.
                        report(table.Name, completedTables, tables.Count, completedRows, file.Position, 0);
                        var columns = await source.ColumnsAsync(table, token);
                        await xml.WriteStartElementAsync(null, "table", null);
                        await WriteXmlElement(xml, "name", table.PhysicalName);
                        await WriteXmlElement(xml, "schema", table.Schema);
                        await WriteXmlElement(xml, "description", "");
                        await WriteXmlElement(xml, "kind", table.Kind);
                        if (table.WithoutRowId) await WriteXmlElement(xml, "without_rowid", "true");
                        if (columns.Any(column => column.Generated))
                            warnings.Add($"Tabela {table.PhysicalName}: kolumny obliczane przeniesiono jako wartości; wyrażenia obliczeń nie są odtwarzane.");
                        await xml.WriteStartElementAsync(null, "describe", null);
                        foreach (var column in columns)
                        {
                            await xml.WriteStartElementAsync(null, "field", null);
                            await WriteXmlElement(xml, "name", column.Name);
                            await WriteXmlElement(xml, "type", column.Type);
                            await WriteXmlElement(xml, "auto_increment", column.AutoIncrement ? "true" : "false");
                            await WriteXmlElement(xml, "nullable", column.Nullable ? "true" : "false");
                            if (column.Generated) await WriteXmlElement(xml, "generated", "true");
                            await WriteXmlElement(xml, "primary_order", column.PrimaryOrder.ToString(CultureInfo.InvariantCulture));
                            await xml.WriteEndElementAsync();
                        }
                        await xml.WriteEndElementAsync();
                        await using var countCommand = source.Count(table);
                        // The count is taken before the row select and checked against the rows
                        // actually read, so a concurrent insert or delete aborts the export.
                        var count = Convert.ToInt64(await MySqlReadLease.ScalarAsync(countCommand, source.Protocol, token), CultureInfo.InvariantCulture);
                        await xml.WriteStartElementAsync(null, "rows", null);
                        await WriteXmlElement(xml, "count", count.ToString(CultureInfo.InvariantCulture));
                        await using var command = source.SelectAll(table, columns);
                        // SequentialAccess needs columns read in index order and binary data
                        // fetched in chunks, which the field loop below does.
                        await using var complete = await MySqlReadLease.OpenAsync(command, token, source.Protocol, CommandBehavior.SequentialAccess);
                        var reader = complete.Reader;
                        // A column added or dropped between ColumnsAsync and the select changes
                        // FieldCount, and columns[index] would no longer match.
                        if (reader.FieldCount != columns.Count)
                            throw new ApiException(409, "migration_schema_changed", "Struktura tabeli zmieniła się podczas eksportu. Ponów eksport.");
                        long rows = 0;
                        while (await reader.ReadAsync(token))
                        {
                            token.ThrowIfCancellationRequested();
                            await xml.WriteStartElementAsync(null, "row", null);
                            // lp is the 1-based row number within the table.
                            await WriteXmlElement(xml, "lp", (++rows).ToString(CultureInfo.InvariantCulture));
                            for (var index = 0; index < reader.FieldCount; index++)
                            {
                                await xml.WriteStartElementAsync(null, "field", null);
                                await WriteXmlElement(xml, "name", reader.GetName(index));
                                await WriteXmlElement(xml, "type", columns[index].Type);
                                // A NULL value is written as a null element with true and no value
                                // text.
                                if (await reader.IsDBNullAsync(index, token)) await WriteXmlElement(xml, "null", "true");
                                else if (reader.GetFieldType(index) == typeof(byte[]))
                                {
                                    await WriteXmlElement(xml, "encoding", "base64");
                                    // Binary values start with the %base64% marker followed by
                                    // base64 text written chunk by chunk. Empty byte arrays leave
                                    // only the marker.
                                    await xml.WriteStringAsync("%base64%");
                                    // The buffer is 49,152 bytes, a multiple of 3, so each full
                                    // chunk encodes to whole base64 groups.
                                    var buffer = new byte[48 * 1024];
                                    long offset = 0;
                                    int read;
                                    // GetBytes returns 0 at the end of the value. offset advances
                                    // by each read, e.g. 49152 then 98304 for a 100 KB blob.
                                    while ((read = (int)reader.GetBytes(index, offset, buffer, 0, buffer.Length)) > 0)
                                    {
                                        token.ThrowIfCancellationRequested();
                                        await xml.WriteBase64Async(buffer, 0, read);
                                        offset += read;
                                    }
                                }
                                else
                                {
                                    // Preserve MySQL DECIMAL exactly; DbDataReader.GetValue boxes it
                                    // as System.Decimal and silently rounds DECIMAL(65, 30).
                                    var text = reader is MySqlDataReader exactReader && reader.GetFieldType(index) == typeof(decimal)
                                        ? exactReader.GetMySqlDecimal(index).ToString()
                                        : RelationalReadSource.Text(reader.GetValue(index));
                                    // Strings may contain characters that are invalid in XML;
                                    // encode the complete value rather than writing invalid XML as raw text.
                                    var invalidXmlText = false;
                                    try
                                    {
                                        // VerifyXmlChars throws XmlException on characters XML
                                        // cannot hold, and that routes the value to the
                                        // base64-utf8 branch.
                                        XmlConvert.VerifyXmlChars(text);
                                        // Plain text that happens to start with the marker would
                                        // be mistaken for encoded data when read. It is
                                        // base64-encoded too and tagged base64-utf8.
                                        if (text.StartsWith("%base64%", StringComparison.Ordinal))
                                        {
                                            await WriteXmlElement(xml, "encoding", "base64-utf8");
                                            // Only this branch or the invalid-text branch below
                                            // runs for a value, so the encoding element is written
                                            // at most once.
                                            text = "%base64%" + Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(text));
                                        }
                                    }
                                    catch (XmlException)
                                    {
                                        invalidXmlText = true;
                                    }
                                    if (invalidXmlText)
                                    {
                                        await WriteXmlElement(xml, "encoding", "base64-utf8");
                                        // UTF8Encoding with throwOnInvalid throws on unpaired
                                        // surrogates, so such text fails the export here rather
                                        // than being altered.
                                        text = "%base64%" + Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(text));
                                    }
                                    await xml.WriteStringAsync(text);
                                }
                                await xml.WriteEndElementAsync();
                            }
                            await xml.WriteEndElementAsync();
                            // Progress is sent every 100 rows. Max(1, count) guards the division;
                            // e.g. 250 rows of 1000 report 0.25.
                            if (rows % 100 == 0)
                                report(table.Name, completedTables, tables.Count, completedRows + rows,
                                    file.Position, rows / (double)Math.Max(1L, count));
                        }
                        // For example, 500 counted but 499 read throws 409, and the outer catch
                        // deletes the partial file.
                        if (rows != count)
                            throw new ApiException(409, "migration_row_count", "Liczba wierszy zmieniła się w czasie eksportu. Nie utworzono niepełnej kopii.");
                        // The first call closes rows, the second closes table.
                        await xml.WriteEndElementAsync();
                        await xml.WriteEndElementAsync();
                        completedRows += rows;
                        report(table.Name, ++completedTables, tables.Count, completedRows, file.Position, 0);
                    }
                    await xml.WriteEndElementAsync();
                    await xml.WriteEndDocumentAsync();
                    await xml.FlushAsync();
                }
            }
            warnings.Add("XML migracyjny v3: struktura i wszystkie wiersze zaznaczonych tabel, w tym wybrane dane binarne. " +
                "Pliki załączników poza bazą, procedury, triggery i indeksy nie są przenoszone. Odtwarzanie XML jest dostępne w oknie Odtwarzanie kopii.");
            // The download name uses the database file name without extension plus -migracja.xml;
            // e.g. a database shop.db gives shop-migracja.xml before SafeFileName.
            var prepared = await RegisterMigrationAsync(id, path,
                SafeFileName(Path.GetFileNameWithoutExtension(info.Database)) + "-migracja.xml", info, null, token);
            // Export warnings come first, followed by those found on read-back, with duplicates
            // removed.
            prepared = prepared with { Warnings = warnings.Concat(prepared.Warnings).Distinct().ToArray() };
            // If the service was disposed during the export, this throws and the catch-all below
            // deletes the file rather than adding it to _jobs.
            ThrowIfDisposed();
            _jobs[id] = new OwnedJob(prepared, path) { ExportedFrom = info };
            return prepared;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            DeleteOwnedFile(path);
            throw new ApiException(504, "migration_timeout",
                "Eksport migracyjny przekroczył limit czasu. Wybierz mniejszą grupę tabel.");
        }
        catch
        {
            DeleteOwnedFile(path);
            throw;
        }
    }
    /// <summary>
    /// Prepares the job from the finished file, then passes it to Publish.
    /// </summary>
    private async Task<DatabaseBackupJob> RegisterMigrationAsync(string id, string path, string fileName,
        ConnectionInfo info, string? password, CancellationToken ct)
        => Publish(await PrepareMigrationJobAsync(id, path, fileName, info, password, ct));

    private async Task<OwnedJob> PrepareMigrationJobAsync(string id, string path, string fileName,
        ConnectionInfo info, string? password, CancellationToken ct)
    {
        // Reading the file back checks that it parses as a migration package and supplies the
        // database name, warnings and table summaries.
        var document = await MigrationPackage.ReadAsync(path, password, ct);
        var now = DateTimeOffset.UtcNow;
        // The job records the file size, connection time and SHA-256 hash, and expires ten minutes
        // after creation.
        var prepared = new DatabaseBackupJob(
            id, Path.GetFileName(fileName), new FileInfo(path).Length, document.Database,
            info.ConnectedAt.ToString("O", CultureInfo.InvariantCulture), await HashAsync(path, ct), true, document.Warnings,
            now, now.AddMinutes(10))
        { Format = "xml", MigrationTables = document.Tables.Values.Select(t => new MigrationTableSummary(
            t.Schema.Length == 0 ? t.Name : t.Schema + "." + t.Name, t.Columns.Count, t.Rows)).ToArray() };
        return new OwnedJob(prepared, path, password);
    }
    private async Task<DatabaseRestoreResult> RestoreMigrationAsync(DatabaseRestoreRequest request,
        DbConnectionRequest? destination, CancellationToken ct)
    {
        if (!request.TestConfirmation)
            throw new ApiException(400, "test_confirmation_required", "Potwierdź odtworzenie migracji do nowej bazy.");
        // The job must belong to the same connection as the request; otherwise GenerationChanged
        // is thrown before any target work.
        var job = FindJob(request.JobId);
        if (request.ConnectionId != job.Public.ConnectionId)
            throw GenerationChanged();
        var target = await _database.WithBackupConnectionAsync(
            request.ConnectionId, (source, info, token) => CaptureMigrationTargetAsync(destination, request, source, info, token), ct);
        var targetProtocol = target.Target.Settings.Protocol;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        // The increment comes before try so that the finally's decrement always pairs with it.
        Interlocked.Increment(ref _activeRestoreOperations);
        try
        {
            // This handle stays open until the method returns. FileShare.Read blocks writers while
            // the hash is checked and the plan is applied.
            await using var fileLock = new FileStream(job.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The hash is compared with the one stored at registration, so a file replaced or
            // edited since then is refused.
            if (await HashAsync(job.Path, deadline.Token) != job.Public.Sha256)
                throw new ApiException(409, "backup_job_changed", "Plik migracji zmienił się. Wybierz go ponownie.");
            MigrationPreparedRestore plan;
            using (OperationTrace.Measure("backup.restore-preparation"))
            {
                plan = await MigrationRestore.PrepareAsync(job.Path, job.ArchivePassword, targetProtocol, deadline.Token);
            }
            // The apply runs with the deadline token and checks that the target resolved now is
            // the one captured by the first WithBackupConnectionAsync call.
            return await _database.WithBackupConnectionAsync(request.ConnectionId, (settings, info, token)
                    => ApplyMigrationAsync(destination, request, target, job, targetProtocol, plan, settings, info, token),
                deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ApiException(504, "migration_timeout",
                "Odtwarzanie migracji przekroczyło limit czasu i nie zostało ukończone. Przed ponowieniem sprawdź stan nowego celu oraz komunikaty o ewentualnym błędzie jego usunięcia.");
        }
        catch (DbException error) when (TargetAccessDenied(error))
        {
            throw new ApiException(422, "migration_target_access_denied",
                $"Odtwarzanie migracji: {DatabaseConnectionErrors.Translate(error, targetProtocol).Message}",
                error) { IsValidation = true };
        }
        catch (Exception error) when (error is DbException or IOException or UnauthorizedAccessException)
        {
            throw new ApiException(502, "migration_restore_failed",
                "Odtwarzanie migracji zostało przerwane podczas pracy z serwerem lub plikiem. Sprawdź szczegóły w raporcie błędu oraz stan nowego celu przed ponowieniem.",
                error);
        }
        finally
        {
            Interlocked.Decrement(ref _activeRestoreOperations);
            // If the job left _jobs while this restore ran, nothing else tracks its file any more,
            // so it is deleted here.
            if (!_jobs.ContainsKey(request.JobId)) DeleteOwnedFile(job.Path);
        }
    }

    /// <summary>
    /// MySQL exceptions are matched by Number and ODBC by any error's NativeError against the codes
    /// listed. Any other provider returns false.
    /// </summary>
    private static bool TargetAccessDenied(DbException error) => error switch
    {
        MySqlException mySql => mySql.Number is 1044 or 1045 or 1142 or 1227,
        OdbcException odbc => odbc.Errors.Cast<OdbcError>().Any(item =>
            item.NativeError is 229 or 262 or 4060 or 18456),
        _ => false
    };

    /// <summary>One simple element of the migration XML: &lt;name&gt;value&lt;/name&gt;.</summary>
    private static Task WriteXmlElement(XmlWriter xml, string name, string value)
        => xml.WriteElementStringAsync(null, name, null, value);
}
