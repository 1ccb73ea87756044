/*
 * Writes a plain-SQL backup of one MySQL database over an open server connection and does not run
 * a dump tool. WriteManagedSqlAsync runs everything inside one read-only repeatable-read
 * transaction. It lists objects with ObjectsAsync, reads each SHOW CREATE text with
 * DefinitionAsync and reads column metadata with ReadBackupColumnsAsync. It then writes table DDL,
 * row INSERTs, view placeholders and views, and finally the remaining objects behind custom
 * delimiters. Per-table row counts are checked, and the object list and definitions are re-read at
 * the end, so a failed check throws instead of returning a partial file.
 */
using System.Data;
using System.Globalization;
using System.Text;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
    /// <summary>
    /// Progress is reported as label, tables done, table count, rows written, output position and a
    /// per-table fraction; the reported position is the underlying stream's, which lags behind what
    /// the writer still buffers.
    /// </summary>
    async Task WriteManagedSqlAsync(DbConnectionRequest settings, string[] selected, Stream output,
        CancellationToken ct, BackupProgressReporter? report = null)
    {
        // Either the caller's token, service shutdown or the 120-second cap cancels the work; the
        // catch filter below tells the caller's own cancellation apart from the other two.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        var token = timeout.Token;
        try
        {
            await using var connection = BackupConnection(settings);
            await connection.OpenAsync(token);
            // Quoted identifiers make the SHOW CREATE texts reusable as written, and a UTC zone
            // keeps time values consistent with the header written into the file.
            await using (var setup = new MySqlCommand(
                "SET SESSION time_zone='+00:00', sql_quote_show_create=1, sql_mode='NO_AUTO_VALUE_ON_ZERO'", connection))
                await setup.ExecuteNonQueryAsync(token);
            // Read-only repeatable read lets the count, the row scan and the final re-check see
            // one snapshot; it is rolled back at the end because nothing is written.
            await using var transaction = await connection.BeginTransactionAsync(
                IsolationLevel.RepeatableRead, true, token);
            // A null selection means the whole database; otherwise names match case-sensitively.
            var selectedNames = selected?.ToHashSet(StringComparer.Ordinal);
            var objects = await ObjectsAsync(connection, transaction, settings.Database, selectedNames, token);
            if (!objects.Any(o => o.Kind is "TABLE" or "VIEW")) throw new ApiException(422,
                "backup_empty", "Brak tabel lub widoków do zapisania w kopii SQL.");
            // A zero-row select per table makes a missing table or missing read right fail as a
            // MySqlException before any output is written.
            foreach (var table in objects.Where(o => o.Kind == "TABLE"))
            {
                await using var cmd = new MySqlCommand("SELECT 1 FROM " + DatabaseSession.Identifier(table.Name) + " LIMIT 0",
                    connection, transaction);
                await cmd.ExecuteNonQueryAsync(token);
            }
            var definitions = new List<SqlDefinition>();
            report?.Invoke("Struktura tabel", 0, objects.Count, 0, output.Position, 0);
            foreach (var item in objects) definitions.Add(await DefinitionAsync(connection, transaction, item, token));
            var schema = await ReadBackupColumnsAsync(connection, transaction, settings.Database,
                objects.Where(item => item.Kind is "VIEW" or "TABLE").Select(item => item.Name), token);
            // The cap covers the whole stream, so bytes already in output count against it, e.g.
            // 100 MB already present leaves about 924 MB for this backup.
            const long maxBytes = 1024L * 1024 * 1024;
            using var bounded = new MigrationWriteStream(output, maxBytes - output.Position);
            // UTF-8 without BOM that throws on invalid text rather than substituting it; leaveOpen
            // keeps output usable after the writer is disposed.
            await using var writer = new StreamWriter(bounded, new UTF8Encoding(false, true), 65536, true)
            { NewLine = "\n" };
            await writer.WriteLineAsync("-- Meteoryt Desktop: SQL przez połączenie z serwerem; bez dump.");
            // Foreign key checks are off in the script so tables can be filled in name order
            // regardless of references.
            await writer.WriteLineAsync("SET NAMES utf8mb4;\nSET SESSION time_zone='+00:00';\nSET SESSION sql_mode='NO_AUTO_VALUE_ON_ZERO';\nSET FOREIGN_KEY_CHECKS=0;");
            // All CREATE TABLE statements come before any INSERT.
            foreach (var definition in definitions.Where(d => d.Object.Kind == "TABLE")) await writer.WriteLineAsync(definition.Sql + ";");
            var completedTables = 0; long totalRows = 0;
            var tableCount = objects.Count(o => o.Kind == "TABLE");
            foreach (var table in objects.Where(o => o.Kind == "TABLE"))
            {
                token.ThrowIfCancellationRequested();
                report?.Invoke(table.Name, completedTables, tableCount, totalRows, output.Position, 0);
                // Generated columns are left out because the server recomputes them on restore.
                var columns = schema[table.Name].Where(c => !c.Generated).ToArray();
                if (columns.Length == 0) throw new ApiException(422, "backup_columns",
                    "Tabela nie zawiera kolumn możliwych do zapisania: " + table.Name);
                var name = DatabaseSession.Identifier(table.Name);
                await using var countCommand = new MySqlCommand("SELECT COUNT(*) FROM " + name, connection, transaction);
                // Counted in the same snapshot as the following scan, so a mismatch below means
                // the snapshot did not hold.
                var expected = Convert.ToInt64(await countCommand.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
                var names = string.Join(',', columns.Select(c => DatabaseSession.Identifier(c.Name)));
                // Binary and spatial columns are read as raw bytes, float and double natively, and
                // every other type as utf8mb4 text so one GetString path serves dates, decimals,
                // enums and strings.
                var selectList = string.Join(',', columns.Select(c =>
                    Binary(c) ? "CAST(" + DatabaseSession.Identifier(c.Name) + " AS BINARY)"
                        : c.DataType is "float" or "double" ? DatabaseSession.Identifier(c.Name)
                        : "CAST(" + DatabaseSession.Identifier(c.Name) + " AS CHAR CHARACTER SET utf8mb4)"));
                await using var command = new MySqlCommand("SELECT " + selectList + " FROM " + name, connection, transaction);
                await command.PrepareAsync(token);
                // Sequential access requires reading columns in index order, which the loop keeps,
                // and lets GetBytes stream large blobs in chunks.
                await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, token);
                var rows = 0L;
                while (await reader.ReadAsync(token))
                {
                    token.ThrowIfCancellationRequested();
                    await writer.WriteAsync("INSERT INTO " + name + " (" + names + ") VALUES (");
                    for (var i = 0; i < columns.Length; i++)
                    {
                        if (i > 0) await writer.WriteAsync(',');
                        if (await reader.IsDBNullAsync(i, token)) await writer.WriteAsync("NULL");
                        else if (Binary(columns[i]))
                        {
                            await writer.WriteAsync("X'");
                            var buffer = new byte[32768]; long offset = 0;
                            int read;
                            // Blobs are copied 32 KiB at a time and hex-encoded, e.g. bytes 01 FF
                            // become X'01FF'.
                            while ((read = (int)reader.GetBytes(i, offset, buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                await writer.WriteAsync(Convert.ToHexString(buffer.AsSpan(0, read)));
                                offset += read;
                            }
                            await writer.WriteAsync('\'');
                        }
                        else if (columns[i].DataType == "float") await writer.WriteAsync(
                            reader.GetFloat(i).ToString("R", CultureInfo.InvariantCulture));
                        else if (columns[i].DataType == "double") await writer.WriteAsync(
                            reader.GetDouble(i).ToString("R", CultureInfo.InvariantCulture));
                        else
                        {
                            var value = reader.GetString(i);
                            // Text is written as a hex literal with an explicit charset, e.g. "ab"
                            // becomes _utf8mb4 0x6162, so quotes and backslashes need no escaping;
                            // an empty value becomes '' because the hex form would have no digits.
                            await writer.WriteAsync(value.Length == 0 ? "''"
                                : "_utf8mb4 0x" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(value)));
                        }
                    }
                    await writer.WriteLineAsync(");");
                    rows++; totalRows++;
                    // Every 100 rows the fraction of the expected count is reported, e.g. 300 of
                    // 1200 gives 0.25; Math.Max avoids dividing by zero.
                    if (rows % 100 == 0) report?.Invoke(table.Name, completedTables, tableCount, totalRows,
                        output.Position, (double)rows / Math.Max(1L, expected));
                }
                // Fewer or more rows than counted aborts the whole backup.
                if (rows != expected) throw new ApiException(409, "backup_row_count",
                    "Liczba wierszy zmieniła się podczas kopii. Nie opublikowano niepełnego pliku.");
                completedTables++;
                report?.Invoke(table.Name, completedTables, tableCount, totalRows, output.Position, 0);
            }
            // Each view first becomes a placeholder table with the view's column types, so a view
            // that selects from another view can be created whatever the order.
            foreach (var other in objects.Where(o => o.Kind == "VIEW"))
            {
                var columns = schema[other.Name];
                await writer.WriteLineAsync("CREATE TABLE " + DatabaseSession.Identifier(other.Name) +
                    " (" + string.Join(',', columns.Select(c => DatabaseSession.Identifier(c.Name) + " " + c.Type)) + ") ENGINE=InnoDB;");
            }
            foreach (var definition in definitions.Where(d => d.Object.Kind == "VIEW"))
            {
                // The placeholder is dropped just before the real view is created under its
                // recorded collation.
                await writer.WriteLineAsync("DROP TABLE " + DatabaseSession.Identifier(definition.Object.Name) + ";");
                if (definition.Collation.Length > 0) await writer.WriteLineAsync(
                    "SET SESSION collation_connection='" + MySqlHelper.EscapeString(definition.Collation) + "';");
                await writer.WriteLineAsync(definition.Sql + ";");
            }
            foreach (var definition in definitions.Where(d => d.Object.Kind is not "TABLE" and not "VIEW"))
            {
                // A random delimiter is lengthened with "x" until the body no longer contains it,
                // so the body cannot end the statement early.
                var delimiter = "$g5_" + Guid.NewGuid().ToString("N") + "$"; while (definition.Sql.Contains(delimiter, StringComparison.Ordinal)) delimiter += "x";
                // Each routine, trigger, event or sequence is restored under the sql_mode, time
                // zone and collation recorded with it.
                await writer.WriteLineAsync("SET SESSION sql_mode='" + MySqlHelper.EscapeString(definition.SqlMode) + "';");
                if (definition.TimeZone.Length > 0) await writer.WriteLineAsync(
                    "SET SESSION time_zone='" + MySqlHelper.EscapeString(definition.TimeZone) + "';");
                if (definition.Collation.Length > 0) await writer.WriteLineAsync(
                    "SET SESSION collation_connection='" + MySqlHelper.EscapeString(definition.Collation) + "';");
                await writer.WriteLineAsync("DELIMITER " + delimiter);
                await writer.WriteLineAsync(definition.Sql + delimiter);
                await writer.WriteLineAsync("DELIMITER ;");
            }
            await writer.WriteLineAsync("SET FOREIGN_KEY_CHECKS=1;");
            // Object list and definitions are read again; any difference from the first read means
            // the file may not match one consistent state.
            var after = await ObjectsAsync(connection, transaction, settings.Database, selectedNames, token);
            if (!objects.SequenceEqual(after)) throw SchemaChanged();
            foreach (var definition in definitions)
            {
                var current = await DefinitionAsync(connection, transaction, definition.Object, token);
                if (definition.Object.Kind == "TABLE")
                {
                    // Tables are compared through TableSchemaIdentity rather than raw text, while
                    // other objects must match their whole definition record.
                    if (SqlBackupPreflight.TableSchemaIdentity(definition.Sql) != SqlBackupPreflight.TableSchemaIdentity(current.Sql))
                        throw SchemaChanged();
                }
                else if (definition != current) throw SchemaChanged();
            }
            await writer.FlushAsync(token);
            await transaction.RollbackAsync(token);
        }
        catch (OperationCanceledException failure) when (!ct.IsCancellationRequested)
        {
            throw new ApiException(504, "backup_failed",
                "Kopia SQL przekroczyła limit czasu lub została przerwana. Nie opublikowano niepełnego pliku.", failure);
        }
        catch (MySqlException failure)
        {
            throw new ApiException(502, "backup_failed",
                "Nie potwierdzono pełnej kopii SQL. Sprawdź połączenie oraz prawa odczytu tabel, widoków, procedur, triggerów i zdarzeń.", failure);
        }
    }
    /// <summary>
    /// Types whose values are read as bytes and written as X'..' hex literals instead of text.
    /// </summary>
    static bool Binary(SqlColumn column) => column.DataType is "binary" or "varbinary" or "tinyblob" or "blob" or "mediumblob" or "longblob"
        or "geometry" or "bit" or "point" or "linestring" or "polygon" or "multipoint" or "multilinestring" or "multipolygon" or "geometrycollection" or "vector";
    static ApiException SchemaChanged() => new(409, "backup_schema_changed",
        "Struktura lub obiekty bazy zmieniły się podczas kopii. Ponów kopię po zakończeniu zmian struktury.");

    /// <summary>
    /// Order matters: tables and views by name, then routines, triggers and events, because the
    /// caller compares two reads with SequenceEqual.
    /// </summary>
    static async Task<List<SqlObject>> ObjectsAsync(MySqlConnection connection, MySqlTransaction? tx,
        string database, HashSet<string>? selected, CancellationToken ct)
    {
        var objects = new List<SqlObject>();
        // Runs one metadata query with @database bound and hands each row to the callback.
        async Task Read(string sql, Action<MySqlDataReader> row)
        {
            await using var command = new MySqlCommand(sql, connection, tx);
            command.Parameters.AddWithValue("@database", database);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) row(reader);
        }
        // BINARY comparison makes the schema match case-sensitive.
        await Read("SELECT TABLE_NAME,TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE BINARY TABLE_SCHEMA=BINARY @database ORDER BY TABLE_NAME", row =>
        {
            if (selected != null && !selected.Contains(row.GetString(0))) return;
            // Base tables and anything not VIEW or SEQUENCE become TABLE; a type containing
            // SEQUENCE becomes SEQUENCE and gets no row copy.
            var type = row.GetString(1); objects.Add(new(row.GetString(0),
                type == "VIEW" ? "VIEW" : type.Contains("SEQUENCE", StringComparison.OrdinalIgnoreCase) ? "SEQUENCE" : "TABLE"));
        });
        // A selected name not found as a table or view means it was dropped or renamed, reported
        // as a schema change.
        if (selected != null && selected.Count != objects.Count) throw SchemaChanged();
        // Routines and events are included even when only some tables are selected.
        await Read("SELECT ROUTINE_NAME,ROUTINE_TYPE FROM INFORMATION_SCHEMA.ROUTINES WHERE BINARY ROUTINE_SCHEMA=BINARY @database ORDER BY ROUTINE_TYPE,ROUTINE_NAME", row => objects.Add(new(row.GetString(0),
            row.GetString(1) == "PROCEDURE" ? "PROCEDURE" : "FUNCTION")));
        // A trigger follows its table into a backup of chosen tables.
        await Read("SELECT TRIGGER_NAME,EVENT_OBJECT_TABLE FROM INFORMATION_SCHEMA.TRIGGERS WHERE BINARY TRIGGER_SCHEMA=BINARY @database ORDER BY TRIGGER_NAME", row =>
        { if (selected == null || selected.Contains(row.GetString(1))) objects.Add(new(row.GetString(0), "TRIGGER", row.GetString(1))); });
        await Read("SELECT EVENT_NAME FROM INFORMATION_SCHEMA.EVENTS WHERE BINARY EVENT_SCHEMA=BINARY @database ORDER BY EVENT_NAME", row => objects.Add(new(row.GetString(0), "EVENT")));
        return objects;
    }

    /// <summary>
    /// The object's Kind is used directly as the SHOW CREATE keyword, so it must be one the server
    /// accepts.
    /// </summary>
    static async Task<SqlDefinition> DefinitionAsync(MySqlConnection connection, MySqlTransaction tx, SqlObject item, CancellationToken ct)
    {
        await using var command = new MySqlCommand("SHOW CREATE " + item.Kind + " " + DatabaseSession.Identifier(item.Name), connection, tx);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // No result row means the object vanished since it was listed.
        if (!await reader.ReadAsync(ct)) throw SchemaChanged();
        string? sql = null; var mode = ""; var zone = ""; var collation = "";
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            // Takes the definition from any column starting with "Create " or, for triggers, "SQL
            // Original Statement"; context columns missing for a kind stay empty.
            if (name.StartsWith("Create ", StringComparison.OrdinalIgnoreCase) || name.Equals("SQL Original Statement", StringComparison.OrdinalIgnoreCase))
                sql = reader.IsDBNull(i) ? null : reader.GetString(i);
            if (name.Equals("sql_mode", StringComparison.OrdinalIgnoreCase)) mode = reader.GetString(i);
            if (name.Equals("time_zone", StringComparison.OrdinalIgnoreCase)) zone = reader.GetString(i);
            if (name.Equals("collation_connection", StringComparison.OrdinalIgnoreCase)) collation = reader.GetString(i);
        }
        // The server may return a null or empty definition without the needed privileges, so that
        // is reported as an access error.
        if (string.IsNullOrWhiteSpace(sql)) throw new ApiException(403,
            "backup_definition_access", "Brak dostępu do definicji " + item.Kind + ": " + item.Name + ". Nie utworzono niepełnej kopii.");
        return new SqlDefinition(item, sql, mode, zone, collation);
    }
    static async Task<Dictionary<string, List<SqlColumn>>> ReadBackupColumnsAsync(MySqlConnection connection,
        MySqlTransaction? tx, string database, IEnumerable<string> tables, CancellationToken ct)
    {
        // Starts every requested name with an empty list, so a name returning no columns is
        // detected after the loop.
        var columns = tables.ToDictionary(table => table, _ => new List<SqlColumn>(), StringComparer.Ordinal);
        // Names are queried in groups of 128 parameters to keep each IN list bounded.
        foreach (var chunk in columns.Keys.Chunk(128))
        {
            var parameters = chunk.Select((_, index) => "@table" + index).ToArray();
            await using var command = new MySqlCommand("SELECT TABLE_NAME,COLUMN_NAME,COLUMN_TYPE,DATA_TYPE,EXTRA FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@database AND BINARY TABLE_SCHEMA=BINARY @database AND TABLE_NAME IN (" +
                string.Join(',', parameters) + ") ORDER BY TABLE_NAME, ORDINAL_POSITION", connection, tx);
            command.Parameters.AddWithValue("@database", database);
            for (var i = 0; i < chunk.Length; i++) command.Parameters.AddWithValue(parameters[i], chunk[i]);
            var exactNames = chunk.ToHashSet(StringComparer.Ordinal);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var table = reader.GetString(0);
                // The IN match follows the column collation and can return names differing only in
                // case, so rows are kept only for exact names.
                if (!exactNames.Contains(table)) continue;
                var extra = reader.GetString(4);
                // DATA_TYPE is lowercased for the type checks elsewhere; EXTRA marks virtual and
                // stored generated columns.
                columns[table].Add(new(reader.GetString(1), reader.GetString(2), reader.GetString(3).ToLowerInvariant(),
                    extra.Contains("VIRTUAL GENERATED", StringComparison.OrdinalIgnoreCase) ||
                    extra.Contains("STORED GENERATED", StringComparison.OrdinalIgnoreCase)));
            }
        }
        // A table or view without visible columns is treated as missing column rights rather than
        // written empty.
        foreach (var (table, definition) in columns) if (definition.Count == 0) throw new ApiException(422,
            "backup_columns", "Brak dostępu do kolumn obiektu „" + table + "”. Nie utworzono niepełnej kopii.");
        return columns;
    }
}
