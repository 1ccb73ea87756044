/*
 * Restores a migration package into a SQLite, MSSQL, MySQL or MariaDB target. PrepareAsync reads
 * the package twice, first to map each table's name, schema, columns and key to the target engine,
 * then to pass every cell to its column, and returns a plan with warnings. The plan's protocol
 * must equal the target's. ApplyAsync builds a new SQLite file or server database from the plan,
 * ApplyToExistingAsync replaces matching tables in an open SQLite or MSSQL database, and
 * PopulateStageAsync fills a scratch database on a caller's connection. Each path fills data
 * through Populate, which creates tables, streams rows in batched multi-row INSERTs inside one
 * transaction, checks row counts and commits.
 */
namespace RalroRen.Web.Database;

internal static partial class MigrationRestore
{
    /// <summary>
    /// The closing delimiter is doubled inside the name, so a table called a]b becomes [a]]b] on
    /// MSSQL. Any protocol other than MSSQL or SQLite gets MySQL-style backticks.
    /// </summary>
    internal static string Quote(string name, string protocol)
        => protocol == "MSSQL" ? "[" + name.Replace("]", "]]") + "]" : protocol == "SQLite" ? "\"" + name.Replace("\"", "\"\"") + "\"" : "`" + name.Replace("`", "``") + "`";

    /// <summary>
    /// Only MSSQL prefixes the schema. On the other engines a source schema survives only through
    /// the schema__name renaming done in PrepareAsync.
    /// </summary>
    private static string Qualified(MigrationTargetTable table, string protocol)
        => protocol == "MSSQL" ? Quote(table.Schema, protocol) + "." + Quote(table.Name, protocol) : Quote(table.Name, protocol);

    /// <summary>
    /// Every check here runs before any database or file is touched, so a rejected package leaves
    /// the target unchanged.
    /// </summary>
    internal static async Task<MigrationPreparedRestore> PrepareAsync(string file, string? password, string protocol, CancellationToken ct)
    {
        if (protocol == "Firebird")
            throw new ApiException(422, "migration_target_protocol",
                "Firebird jest dostępny jako źródło do odczytu. Wybierz inny silnik docelowy.") { IsValidation = true };
        var document = await MigrationPackage.ReadAsync(file, password, ct);
        var warnings = new List<string>(document.Warnings);
        var plan = new Dictionary<string, MigrationTargetTable>(StringComparer.Ordinal);
        // Names are compared ignoring case, so Orders and orders collide. On MSSQL the key is
        // schema.name, so equal names in different schemas are allowed.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in document.Tables.Values)
        {
            // The schema is kept only for MSSQL-to-MSSQL restores. For example, source
            // sales.Orders keeps schema sales on MSSQL, while a table from any other engine lands
            // in dbo.
            var target = protocol == "MSSQL" && document.Protocol.Equals("MSSQL", StringComparison.OrdinalIgnoreCase)
                && table.Schema.Length > 0 ? table.Schema : "dbo";
            var targetName = table.Name;
            // Going from MSSQL to another engine, sales.Orders becomes sales__Orders. Tables in
            // dbo keep their plain name, so dbo.Orders and sales__Orders can coexist.
            if (protocol != "MSSQL" && document.Protocol.Equals("MSSQL", StringComparison.OrdinalIgnoreCase)
                && table.Schema.Length > 0 && table.Schema != "dbo")
            {
                targetName = table.Schema + "__" + table.Name;
                warnings.Add($"Tabela {table.Schema}.{table.Name} jest odtwarzana jako {targetName}.");
            }
            // The limit is 64 characters for MySQL and MariaDB and 128 otherwise. For example, a
            // 60-character schema plus "__" plus a 10-character name gives 72, which is rejected
            // on MySQL.
            if (targetName.Length > (protocol is "MySQL" or "MariaDB" ? 64 : 128)
                || !names.Add((protocol == "MSSQL" ? target + "." : "") + targetName))
                throw MigrationPackage.Invalid("Nazwy tabel po zmianie silnika są zbyt długie lub kolidują. Nie utworzono bazy.");
            var columns = table.Columns.Select(column => new MigrationTypes.Column(column,
                document.Protocol, protocol, warnings)).ToArray();
            // If any column carries an explicit key flag, that flag defines the whole key. Every
            // other column loses its key position and autonumbering.
            if (columns.Any(c => c.Source.ExplicitKey))
                foreach (var c in columns.Where(c => !c.Source.ExplicitKey))
                {
                    c.PrimaryOrder = 0;
                    c.Identity = false;
                }
            var keys = columns.Where(c => c.PrimaryOrder > 0).ToArray();
            // Two key columns sharing the same order would make the key column sequence ambiguous
            // in CreateTableSql.
            if (keys.Select(c => c.PrimaryOrder).Distinct().Count() != keys.Length)
                throw MigrationPackage.Invalid("Nieprawidłowa kolejność klucza tabeli.");
            if (columns.Count(c => c.Identity) > 1)
                throw MigrationPackage.Invalid("Tabela zawiera więcej niż jedno pole autonumeracji.");
            // SQLite autonumbering only exists as a single-column INTEGER PRIMARY KEY, so an
            // identity is dropped when the key has zero columns or more than one.
            if (protocol == "SQLite" && keys.Length != 1)
                foreach (var c in columns.Where(c => c.Identity))
                {
                    c.Identity = false;
                    warnings.Add("Tabela " + table.Name + ": złożony klucz zachowano bez autonumeracji SQLite.");
                }
            plan.Add(table.Key, new MigrationTargetTable(table, targetName, target, columns));
        }
        // This second pass reads the rows. Cell i is matched to column i, so the cell order must
        // follow the column order of the first pass.
        await MigrationPackage.ReadAsync(file, password, ct, (table, cells, _) =>
        {
            var columns = plan[table.Key].Columns;
            for (var i = 0; i < cells.Count; i++)
                columns[i].Inspect(cells[i]);
            return Task.CompletedTask;
        });
        // Finish runs only after the inspection pass has seen every row of every table.
        foreach (var table in plan.Values)
            foreach (var column in table.Columns)
                column.Finish(table.Name);
        // SQLite WITHOUT ROWID tables need a primary key and cannot autoincrement. This code also
        // rejects any nullable key column in such a table.
        if (protocol == "SQLite" && plan.Values.Any(table => table.Source.WithoutRowId
            && (!table.Columns.Any(column => column.PrimaryOrder > 0)
                || table.Columns.Any(column => column.Identity || column.PrimaryOrder > 0 && column.Nullable))))
            throw MigrationPackage.Invalid("Tabela WITHOUT ROWID wymaga klucza NOT NULL bez autonumeracji.");
        return new MigrationPreparedRestore(protocol, plan, warnings);
    }

    internal static Task<DatabaseRestoreResult> ApplyAsync(string file, string? password,
        DbConnectionRequest target, string name, MigrationPreparedRestore prepared, CancellationToken ct)
    {
        // The plan's column types and names were chosen for one engine. Applying it to another
        // would produce mismatched DDL.
        if (prepared.Protocol != target.Protocol)
            throw new InvalidOperationException("Migration plan was prepared for a different protocol.");
        return prepared.Protocol == "SQLite"
            ? RestoreSqlite(file, password, target, name, prepared.Tables, prepared.Warnings, ct)
            : RestoreServer(file, password, target, name, prepared.Tables, prepared.Warnings, ct);
    }

    /// <summary>
    /// Fills a scratch database reached through the caller's already open connection rather than
    /// creating a new one.
    /// </summary>
    internal static async Task PopulateStageAsync(string file, string? password, string protocol,
        System.Data.Common.DbConnection connection, string scratch, MigrationPreparedRestore plan, CancellationToken ct)
    {
        var target = connection.Database;
        await connection.ChangeDatabaseAsync(scratch, ct);
        try
        {
            await Populate(file, password, protocol, connection, plan.Tables, ct);
        }
        finally
        {
            // Uses CancellationToken.None so that even a cancelled or failed fill returns the
            // connection to the database it started on.
            await connection.ChangeDatabaseAsync(target, CancellationToken.None);
        }
    }

    /// <summary>
    /// Replaces only the tables named in the plan. Other tables in the open database stay, and the
    /// drops and inserts share one transaction, so a failure keeps the old tables.
    /// </summary>
    internal static async Task<DatabaseRestoreResult> ApplyToExistingAsync(string file, string? password,
        DbConnectionRequest target, MigrationPreparedRestore plan, CancellationToken ct)
    {
        var sqlite = target.Protocol == "SQLite";
        if (!sqlite && target.Protocol != "MSSQL")
            throw new ApiException(422, "migration_target_protocol",
                "Otwarty silnik nie obsługuje odtwarzania migracji.") { IsValidation = true };
        // ReadWrite mode opens an existing SQLite file without creating one. MSSQL is reached
        // through ODBC and only on Windows.
        System.Data.Common.DbConnection connection = sqlite
            ? new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = RelationalReadSource.ValidateSqlitePath(target.Database),
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite,
                Pooling = false,
            }.ToString())
            : OperatingSystem.IsWindows()
                ? new System.Data.Odbc.OdbcConnection(RelationalReadSource.MssqlConnectionString(target, true, false))
                : throw new ApiException(422, "mssql_windows", "MSSQL wymaga Windows i ODBC 17/18 x64.");
        try
        {
            await connection.OpenAsync(ct);
            if (!sqlite)
                await SqlServerEndpoint.VerifyAsync(connection, target, ct);
            // SQLite ignores foreign_keys changes inside a transaction, so this must run before
            // Populate begins one. Violations are instead checked by foreign_key_check before
            // commit.
            if (sqlite)
            {
                var command = Command(connection, null, "PRAGMA foreign_keys=OFF");
                try { await command.ExecuteNonQueryAsync(ct); }
                finally { if (command is not null) await command.DisposeAsync(); }
            }
            // This callback runs inside Populate's transaction before any CREATE TABLE, so the
            // replaced tables are dropped and recreated atomically.
            await Populate(file, password, target.Protocol, connection, plan.Tables, ct, async (tx, token) =>
            {
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var triggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Both queries return the object name, its kind, and the table the object belongs
                // to. For a trigger, that third column is used to find the table it fires on.
                var objects = Command(connection, tx, sqlite
                    ? "SELECT name,type,tbl_name FROM sqlite_schema WHERE type IN ('table','trigger','view')"
                    : """
                    SELECT s.name+'.'+o.name,CASE WHEN o.type='TR' THEN 'trigger' WHEN o.type='V' THEN 'view' ELSE 'table' END,
                           OBJECT_SCHEMA_NAME(o.parent_object_id)+'.'+OBJECT_NAME(o.parent_object_id)
                      FROM sys.objects o JOIN sys.schemas s ON o.schema_id=s.schema_id
                     WHERE o.type IN ('U','V','TR')
                    """);
                try
                {
                    await using var reader = await objects.ExecuteReaderAsync(token);
                    while (await reader.ReadAsync(token))
                    {
                        // Tables and views go into the same name set. Triggers are recorded under
                        // their parent table's name.
                        if (reader.GetString(1) == "trigger")
                            triggers.Add(reader.GetString(2));
                        else existing.Add(reader.GetString(0));
                    }
                }
                finally
                {
                    if (objects is not null)
                        await objects.DisposeAsync();
                }
                foreach (var table in plan.Tables.Values)
                {
                    var name = sqlite ? table.Name : table.Schema + "." + table.Name;
                    if (!existing.Contains(name))
                        continue;
                    // A table that has triggers is refused rather than dropped, and the exception
                    // rolls back every drop already made in this transaction.
                    if (triggers.Contains(name))
                        throw new ApiException(422, "restore_target_triggers",
                            "Tabela " + name + " ma triggery. Aplikacja nie może jej bezpiecznie podmienić.") { IsValidation = true };
                    objects = Command(connection, tx, "DROP TABLE " + Qualified(table, target.Protocol));
                    try { await objects.ExecuteNonQueryAsync(token); }
                    finally { if (objects is not null) await objects.DisposeAsync(); }
                }
            }, sqlite);
            // Rows is the package's row count. Populate has already verified that count against
            // each restored table.
            return new(target.Database, false, true, plan.Tables.Count, 0, plan.Warnings)
            {
                Protocol = target.Protocol,
                Rows = plan.Tables.Values.Sum(t => t.Source.Rows),
                ApplicationUsersRestored = plan.Tables.Values.Any(table => table.Name.Equals("dk_users", StringComparison.OrdinalIgnoreCase)),
            };
        }
        catch (System.Data.Common.DbException error)
        {
            // Only database errors are translated. ApiExceptions from the trigger and foreign-key
            // checks pass through unchanged.
            throw new ApiException(422, "migration_restore_failed",
                "Nie udało się odtworzyć migracji do otwartej bazy. Sprawdź uprawnienia zapisu, połączenie oraz powiązania zastępowanych tabel.", error) { IsValidation = true };
        }
        finally { if (connection is not null) await connection.DisposeAsync(); }
    }

    private static async Task<DatabaseRestoreResult> RestoreSqlite(string file, string? password, DbConnectionRequest target,
        string name, Dictionary<string, MigrationTargetTable> plan, List<string> warnings, CancellationToken ct)
    {
        var destination = RelationalReadSource.ValidateSqlitePath(name);
        // Refusing an existing file or directory up front gives a clear error, and the File.Move
        // below guards again against one appearing during the restore.
        if (File.Exists(destination) || Directory.Exists(destination))
            throw new ApiException(409, "database_exists",
                "Plik docelowy już istnieje. Wybierz nowy plik; istniejące bazy nie są nadpisywane.");
        var directory = Path.GetDirectoryName(destination)!;
        if (!Directory.Exists(directory))
            throw new ApiException(400, "migration_target_path", "Wybierz istniejący folder dla nowej bazy SQLite.");
        // The temporary file sits in the destination folder, so the final File.Move is a rename
        // within one volume.
        var pending = Path.Combine(directory, ".g5-migration-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew makes an empty file that cannot already exist. The file has to exist first
            // because ReadWrite mode does not create it.
            using (new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            await using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(
                new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = pending, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite, Pooling = false
                }.ToString()))
            {
                await connection.OpenAsync(ct);
                await Populate(file, password, "SQLite", connection, plan, ct);
                await using var integrity = connection.CreateCommand();
                integrity.CommandText = "PRAGMA integrity_check";
                // The integrity check runs on the still-open connection. The using block then
                // closes the file before it is moved.
                if (Convert.ToString(await integrity.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture) != "ok")
                    throw new ApiException(502, "migration_verify_failed", "SQLite nie potwierdził poprawności odtworzonego pliku.");
            }
            // A cancellation that arrives after the fill still stops before the destination
            // appears.
            ct.ThrowIfCancellationRequested();
            // With overwrite off, a file created by someone else meanwhile is never replaced.
            try { File.Move(pending, destination, overwrite: false); }
            catch (IOException) when (File.Exists(destination))
            {
                throw new ApiException(409, "database_exists",
                    "Podczas odtwarzania pojawił się plik docelowy. Nie został nadpisany.");
            }
            return Result(destination, "SQLite", plan, warnings);
        }
        finally
        {
            // After a successful move the temporary path is gone, so this only cleans up after
            // failures, including a leftover rollback journal.
            if (File.Exists(pending)) File.Delete(pending);
            if (File.Exists(pending + "-journal")) File.Delete(pending + "-journal");
        }
    }

    /// <summary>
    /// Creates a new database on the target server and fills it from the migration. An existing
    /// database is never overwritten; a database created here is dropped again when filling fails.
    /// </summary>
    private static async Task<DatabaseRestoreResult> RestoreServer(string file, string? password, DbConnectionRequest target,
        string name, Dictionary<string, MigrationTargetTable> plan, List<string> warnings, CancellationToken ct)
    {
        var protocol = target.Protocol;
        // The name must be 1 to 64 characters with no control characters. Quote handles any
        // embedded delimiter.
        if (name.Length is < 1 or > 64 || name.Any(char.IsControl))
            throw new ApiException(400, "migration_target_name", "Nieprawidłowa nazwa nowej bazy.") { IsValidation = true };
        await using var connection = Server(target);
        await connection.OpenAsync(ct);
        // MSSQL goes through ODBC, which uses positional ? markers. The parameter name given to it
        // below has no effect.
        await using (var exists = Command(connection, null, protocol == "MSSQL"
            ? "SELECT 1 FROM sys.databases WHERE name=?" : "SELECT 1 FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME=@name"))
        {
            Add(exists, protocol == "MSSQL" ? "?" : "@name", name, System.Data.DbType.String);
            if (await exists.ExecuteScalarAsync(ct) is not null)
                throw new ApiException(409, "database_exists", "Baza docelowa już istnieje. Wybierz nową nazwę; istniejące bazy nie są nadpisywane.");
        }
        // CREATE runs outside the try block, so if it fails because another session created the
        // name meanwhile, that database is not dropped by the catch.
        await using (var create = Command(connection, null, "CREATE DATABASE " + Quote(name, protocol)
            + (protocol == "MSSQL" ? "" : " CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci")))
            await create.ExecuteNonQueryAsync(ct);
        try
        {
            await connection.ChangeDatabaseAsync(name, ct);
            await Populate(file, password, protocol, connection, plan, ct);
        }
        catch
        {
            // The half-filled database is dropped from master (or with no database selected); a
            // failed drop is reported beside the original error.
            try
            {
                if (protocol == "MSSQL") await connection.ChangeDatabaseAsync("master", CancellationToken.None);
                await using var drop = Command(connection, null, "DROP DATABASE " + Quote(name, protocol));
                await drop.ExecuteNonQueryAsync(CancellationToken.None);
            }
            catch (System.Data.Common.DbException error)
            {
                throw new ApiException(502, "migration_cleanup_failed",
                    $"Odtwarzanie migracji nie powiodło się, a nowej bazy {name} nie udało się usunąć. Usuń ją ręcznie przed ponowieniem.", error);
            }
            throw;
        }
        return Result(name, protocol, plan, warnings);
    }

    /// <summary>
    /// MSSQL connects to master so CREATE DATABASE and the existence check work before the new
    /// database exists. Every other protocol goes through MySqlConnector without pooling, with a
    /// 5-second connect timeout. SslMode must be a valid MySqlSslMode name or Enum.Parse throws.
    /// </summary>
    private static System.Data.Common.DbConnection Server(DbConnectionRequest settings) =>
        settings.Protocol == "MSSQL" ? OperatingSystem.IsWindows()
            ? new System.Data.Odbc.OdbcConnection(RelationalReadSource.MssqlConnectionString(settings with { Database = "master" }, true, false))
            : throw new ApiException(422, "mssql_windows", "MSSQL wymaga Windows i ODBC 17/18 x64.")
        : new MySqlConnector.MySqlConnection(new MySqlConnector.MySqlConnectionStringBuilder
        {
            Server = settings.Host, Port = (uint)settings.Port, UserID = settings.Username,
            Password = settings.Password, SslMode = Enum.Parse<MySqlConnector.MySqlSslMode>(settings.SslMode),
            Pooling = false, ConnectionTimeout = 5, DefaultCommandTimeout = 120, AllowUserVariables = false,
            AllowLoadLocalInfile = false,
        }.ToString());

    private static DatabaseRestoreResult Result(string name, string protocol, Dictionary<string, MigrationTargetTable> plan,
        List<string> warnings)
    {
        warnings.Add("Odtworzono strukturę kolumn, klucze główne, autonumerację i wszystkie wiersze migracji. Plik nie zawiera pełnych definicji indeksów, relacji, procedur ani zewnętrznych załączników. Bieżąca baza pozostaje otwarta.");
        // Distinct keeps the first occurrence of each warning, so per-column warnings repeated
        // across rows appear once, in order.
        return new(name, true, true, plan.Count, 0, [.. warnings.Distinct()]) {
            Protocol = protocol,
            Rows = plan.Values.Sum(t => t.Source.Rows),
        };
    }

    /// <summary>
    /// Creates every planned table, inserts all package rows and verifies counts on one connection.
    /// A failure anywhere from BeginTransaction onward rolls everything back and rethrows.
    /// </summary>
    private static async Task Populate(string file, string? password, string protocol, System.Data.Common.DbConnection connection,
        Dictionary<string, MigrationTargetTable> plan, CancellationToken ct,
        Func<System.Data.Common.DbTransaction, CancellationToken, Task>? replace = null, bool verifySqliteForeignKeys = false)
    {
        // MySQL and MariaDB commit implicitly on DDL, so their tables are created before the
        // transaction. A failed fill leaves them behind for the caller to drop with the database.
        if (protocol is "MariaDB" or "MySQL")
            foreach (var table in plan.Values)
            {
                await using var ddl = Command(connection, null, CreateTableSql(table, protocol));
                await ddl.ExecuteNonQueryAsync(ct);
            }
        await using var tx = await connection.BeginTransactionAsync(ct);
        try
        {
            string? identityTable = null;
            // Runs before the MSSQL schema and table creation below, so a replacing caller can
            // drop old tables before new ones with the same names are created.
            if (replace is not null) await replace(tx, ct);
            // Missing schemas are created one per statement, because CREATE SCHEMA must be alone
            // in its batch on MSSQL. The dbo schema is assumed to exist.
            if (protocol == "MSSQL")
                foreach (var schema in plan.Values.Select(t => t.Schema).Distinct(StringComparer.Ordinal).Where(s => s != "dbo"))
                {
                    await using var lookup = Command(connection, tx, "SELECT SCHEMA_ID(?)");
                    Add(lookup, "@schema", schema, System.Data.DbType.String);
                    var schemaId = await lookup.ExecuteScalarAsync(ct);
                    if (schemaId is null or DBNull)
                    {
                        await using var create = Command(connection, tx, "CREATE SCHEMA " + Quote(schema, protocol));
                        await create.ExecuteNonQueryAsync(ct);
                    }
                }
            if (protocol is "SQLite" or "MSSQL")
                foreach (var table in plan.Values)
                {
                    await using var ddl = Command(connection, tx, CreateTableSql(table, protocol));
                    await ddl.ExecuteNonQueryAsync(ct);
                }
            MigrationTargetTable? pendingTable = null;
            List<object?[]> pendingRows = [];
            long pendingBytes = 0;
            // The buffered rows all belong to pendingTable. The buffer is emptied after each
            // insert, but pendingTable is kept for the next batch of the same table.
            Func<CancellationToken, Task> flush = async token =>
            {
                if (pendingTable is null || pendingRows.Count == 0) return;
                var table = pendingTable;
                var parameterIndex = 0;
                // Placeholders are numbered across the whole statement. For example, two rows of
                // three columns give (@p0,@p1,@p2),(@p3,@p4,@p5) on SQLite and MySQL, and six ?
                // markers on MSSQL.
                var rows = string.Join(',', pendingRows.Select(row => "(" + string.Join(',', table.Columns.Select(column =>
                {
                    var placeholder = protocol == "MSSQL" ? "?" : "@p" + parameterIndex;
                    parameterIndex++;
                    // Wrapping DECIMAL parameters in CAST gives the ODBC value the column's exact
                    // precision and scale.
                    return protocol == "MSSQL" && column.SqlType.StartsWith("DECIMAL(", StringComparison.Ordinal)
                        ? "CAST(" + placeholder + " AS " + column.SqlType + ")" : placeholder;
                })) + ")"));
                await using var insert = Command(connection, tx, "INSERT INTO " + Qualified(table, protocol) + " ("
                    + string.Join(',', table.Columns.Select(c => Quote(c.Source.Name, protocol))) + ") VALUES " + rows);
                // Parameters are added in the same row-then-column order as the placeholders,
                // which is what matters for MSSQL's positional markers.
                parameterIndex = 0;
                foreach (var row in pendingRows)
                    for (var c = 0; c < row.Length; c++)
                        Add(insert, "@p" + parameterIndex++, row[c], table.Columns[c].ParameterType);
                await insert.ExecuteNonQueryAsync(token);
                pendingRows.Clear(); pendingBytes = 0;
            };
            await MigrationPackage.ReadAsync(file, password, ct, async (source, cells, token) =>
            {
                var table = plan[source.Key];
                var qualified = Qualified(table, protocol);
                // A batch holds one table only, so the previous table's rows are sent before the
                // first row of the next table is buffered.
                if (pendingTable?.Source.Key != source.Key)
                {
                    await flush(token);
                    pendingTable = table;
                }
                // MSSQL allows IDENTITY_INSERT on only one table per session. The previous table
                // is switched off first, and its rows were already flushed above while it was
                // still on.
                if (protocol == "MSSQL" && table.Columns.Any(c => c.Identity) && identityTable != qualified)
                {
                    if (identityTable is not null)
                    {
                        await using var off = Command(connection, tx, "SET IDENTITY_INSERT " + identityTable
                            + " OFF");
                        await off.ExecuteNonQueryAsync(token);
                    }
                    await using var on = Command(connection, tx, "SET IDENTITY_INSERT " + qualified + " ON");
                    await on.ExecuteNonQueryAsync(token);
                    identityTable = qualified;
                }
                var row = new object?[cells.Count];
                long bytes = 0;
                for (var i = 0; i < cells.Count; i++)
                {
                    row[i] = table.Columns[i].Value(cells[i]);
                    // Sizes are rough estimates: byte arrays count their length, strings 4 bytes
                    // per character, and anything else 32 bytes.
                    bytes += row[i] is byte[] data ? data.Length : row[i] is string text ? 4L * text.Length : 32;
                }
                // A row that would push the batch past 1 MiB sends the existing batch first. A
                // single larger row still goes alone.
                if (pendingRows.Count > 0 && pendingBytes + bytes > 1 << 20) await flush(token);
                pendingRows.Add(row); pendingBytes += bytes;
                // These limits keep each statement under the engine's parameter cap. For example,
                // MSSQL with 30 columns gives 2000/30 = 66 rows, or 1980 parameters. With 10
                // columns the result is capped at 100.
                var chunk = Math.Min(100, (protocol == "MSSQL" ? 2000 : protocol == "SQLite" ? 900 : 60000) / cells.Count);
                if (pendingRows.Count >= chunk || pendingBytes >= 1 << 20)
                    await flush(token);
            });
            await flush(ct);
            // The last identity table is switched off before counting, leaving the session in its
            // normal state.
            if (identityTable is not null)
            {
                await using var off = Command(connection, tx, "SET IDENTITY_INSERT " + identityTable + " OFF");
                await off.ExecuteNonQueryAsync(ct);
            }
            // Each table must hold exactly the package's row count. Any mismatch, even from rows
            // that were already present, aborts the whole transaction.
            foreach (var table in plan.Values)
            {
                await using var count = Command(connection, tx, "SELECT "
                    + (protocol == "MSSQL" ? "COUNT_BIG(*)" : "COUNT(*)") + " FROM " + Qualified(table, protocol));
                var value = await count.ExecuteScalarAsync(ct);
                if (Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture) != table.Source.Rows)
                    throw new ApiException(502, "migration_verify_failed", "Liczba odtworzonych wierszy nie zgadza się z migracją.");
            }
            // foreign_key_check returns one row per violation, with the table name in the first
            // column. A single row is enough to roll back.
            if (verifySqliteForeignKeys)
            {
                await using var command = Command(connection, tx, "PRAGMA foreign_key_check");
                await using var violations = await command.ExecuteReaderAsync(ct);
                if (await violations.ReadAsync(ct))
                    throw new ApiException(422, "restore_foreign_key_scope",
                        "Odtworzenie naruszyłoby powiązania tabeli " + violations.GetString(0) + ". Dane pozostały bez zmian.") { IsValidation = true };
            }
            await tx.CommitAsync(ct);
        }
        catch
        {
            // A failing rollback is swallowed so that the original error reaches the caller.
            try { await tx.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Builds one CREATE TABLE statement from the planned columns. Key columns are listed in
    /// PrimaryOrder, whatever their position in the table.
    /// </summary>
    internal static string CreateTableSql(MigrationTargetTable table, string protocol)
    {
        var keys = table.Columns.Where(c => c.PrimaryOrder > 0).OrderBy(c => c.PrimaryOrder).ToArray();
        var defs = table.Columns.Select(column =>
        {
            // On SQLite the identity column carries the primary key inline, because AUTOINCREMENT
            // is only accepted on an INTEGER PRIMARY KEY column declaration.
            var identity = column.Identity ? protocol switch { "SQLite" => " PRIMARY KEY AUTOINCREMENT", "MSSQL" => " IDENTITY(1,1)", _ => " AUTO_INCREMENT" } : "";
            // In SQLite a column declared exactly INTEGER PRIMARY KEY becomes the rowid. Using INT
            // keeps a non-autonumbered key as an ordinary column.
            var type = protocol == "SQLite" && !column.Identity && column.PrimaryOrder > 0 && column.SqlType == "INTEGER" ? "INT" : column.SqlType;
            return Quote(column.Source.Name, protocol) + " " + type + identity + (!column.Nullable ? " NOT NULL" : " NULL");
        }).ToList();
        // The table-level key is skipped on SQLite when the identity column already declared it
        // inline.
        if (keys.Length > 0 && !(protocol == "SQLite" && keys.Any(c => c.Identity)))
            defs.Add("PRIMARY KEY (" + string.Join(',', keys.Select(c => Quote(c.Source.Name, protocol))) + ")");
        // InnoDB is named explicitly for MySQL and MariaDB because it is the transactional engine.
        // On SQLite, WITHOUT ROWID is carried over from the source table.
        return "CREATE TABLE " + Qualified(table, protocol) + " (" + string.Join(',', defs) + ")"
            + (protocol is "MariaDB" or "MySQL" ? " ENGINE=InnoDB"
                : protocol == "SQLite" && table.Source.WithoutRowId ? " WITHOUT ROWID" : "");
    }

    /// <summary>
    /// Every command gets a 120-second timeout and is enlisted in the given transaction, or none
    /// when tx is null.
    /// </summary>
    private static System.Data.Common.DbCommand Command(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? tx, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = tx; command.CommandText = sql; command.CommandTimeout = 120; return command;
    }
    /// <summary>
    /// The name is set for every provider. ODBC, used for MSSQL here, binds by position instead, so
    /// adding parameters in the right order is what counts.
    /// </summary>
    private static void Add(System.Data.Common.DbCommand command, string name, object? value, System.Data.DbType type)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name; parameter.DbType = type; parameter.Value = value; command.Parameters.Add(parameter);
    }
}
