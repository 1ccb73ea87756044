/*
 * Plans and applies schema changes for a module defined in XML against a live database. Planning
 * loads the module definition, reads a structural snapshot, decides whether shared print options
 * are extended and whether a pending checkpoint can resume, then builds the plan. Applying repeats
 * those steps under a migration lock with no transaction, and passes table work to a checkpoint
 * executor that revalidates a tables-only plan. It then reloads the XML and runs the remaining
 * view statements one by one, with an authorization check before each. The snapshot helpers read
 * inventory, columns, indexes, page size and enforced character-length checks, either for the
 * whole database or for named tables, and can splice refreshed tables into an earlier snapshot.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Schema;

/// <summary>
/// The configuration is only forwarded to the mutation wrapper and to the per-step authorization
/// calls.
/// </summary>
public sealed class SchemaCoordinator(DatabaseSession database, XmlSchemaPlanner planner, Microsoft.Extensions.Configuration.IConfiguration configuration) {
    /// <summary>
    /// The definition is loaded before QueryAsync is invoked, so a failure to load the XML surfaces
    /// without running the query callback.
    /// </summary>
    public Task<SchemaPlan> PlanAsync(string module, CancellationToken ct) {
        var definition = planner.Load(module);
        return database.QueryAsync(async (c, tx, info, token) => {
            var snapshot = await SnapshotAsync(c, tx, info.Database, token);
            var reviewedOptions = await ReviewedOptions(c, tx, info.Database, definition, snapshot, token);
            // Extend changes the fingerprint the plan carries, and Resume is copied onto the
            // result so the caller can see that a pending checkpoint matches this source.
            return ReviewedPlan(definition, snapshot, info.Database, reviewedOptions.Extend)
                with { CanResume = reviewedOptions.Resume };
        }, ct);
    }

    /// <summary>
    /// A missing fingerprint is rejected with 400 before any database work, so only a client that
    /// has fetched a plan can start an apply.
    /// </summary>
    public Task<object> ApplyAsync(string module, ApplySchemaRequest request, CancellationToken ct) {
        if (string.IsNullOrEmpty(request.Fingerprint))
            throw new ApiException(StatusCodes.Status400BadRequest, "schema_fingerprint", "Najpierw przygotuj i przejrzyj plan SQL.");

        // No transaction is used, so every snapshot below passes null. DDL that has already run
        // stays in place if a later step fails, which is why failures report a count of applied
        // changes.
        return database.MutateAsync<object>(configuration, async (c, tx, info, token) => {
            // The lock is held for the rest of the callback through await using and is released on
            // any exit, including exceptions.
            await using var migrationLock = await SchemaMigrationLock.AcquireAsync(c, info.Database, token);
            // The XML and snapshot are read again inside the lock, so the plan reflects the
            // current state rather than the reviewed one. The client fingerprint is handed to the
            // executor and is not compared here.
            var definition = planner.Load(module);
            var snapshot = await SnapshotAsync(c, null, info.Database, token);
            var reviewedOptions = await ReviewedOptions(c, null, info.Database, definition, snapshot, token);
            var extend = reviewedOptions.Extend;
            var plan = ReviewedPlan(definition, snapshot, info.Database, extend);
            // Both limits are checked before any DDL runs. For example, a plan with 1001 changes
            // is refused outright, while one with exactly 1000 proceeds.
            if (plan.Issues.Any(i => i.Severity == "error")) throw new ApiException(StatusCodes.Status422UnprocessableEntity, "schema_unsupported", "Plan zawiera konflikty lub nieobsługiwane definicje. Najpierw sprawdź raport.");
            if (plan.Changes.Count > 1000) throw new ApiException(StatusCodes.Status422UnprocessableEntity, "schema_too_large", "Plan przekracza limit 1000 poleceń. Podziel moduł na mniejsze części.");
            // The executor receives a revalidation callback and an authorization callback, and its
            // maximumChanges matches the 1000 limit checked above.
            var physical = await SchemaCheckpointExecutor.ApplyAsync(
                c,
                info.Database,
                module,
                request.Fingerprint,
                async cancellation => {
                    // Snapshot this revalidation after earlier table commits so a
                    // large view-only plan remains continuous without approving
                    // any statement that was not in the original reviewed plan.
                    var viewDefinition = planner.Load(module);
                    // Views are emptied so this revalidation only ever yields table statements.
                    // Views are handled after the executor returns.
                    var tablesOnly = viewDefinition with { Views = [] };
                    var viewSnapshot = await SnapshotAsync(c, null, info.Database, cancellation);
                    // This reuses the extend flag computed before execution, so the revalidated
                    // plan carries the same derived fingerprint as the checked plan.
                    return ReviewedPlan(tablesOnly, viewSnapshot, info.Database, extend);
                },
                cancellation => database.AuthorizeSchemaStepAsync(c, info, configuration, cancellation),
                token,
                maximumChanges: 1000,
                combineTableAdditions: false);
            // Counting starts from the executor's total, so a failure message counts table and
            // view statements together. For example, with 3 table statements applied and a failure
            // on the second view, the message reports 4.
            var applied = physical.Applied;
            try {
                // Reload only after the table DDL has committed, so view changes are
                // validated against the structure they will actually run on.
                var current = planner.Load(module);
                // The comparison uses the raw hash of the first load. ReviewedPlan's rewrite to
                // the shared-options hash only changes its own copy.
                if (current.SourceHash != definition.SourceHash)
                    throw new ApiException(StatusCodes.Status409Conflict, "schema_changed", "XML zmienił się przed etapem widoków. Sprawdź plan ponownie.");
                var viewPlan = ReviewedPlan(current, await SnapshotAsync(c, null, info.Database, token), info.Database, extend);
                // Once table work has committed, a fresh plan must contain nothing but view
                // creations or replacements. Any other change means the structure moved underneath
                // and yields a 409.
                if (viewPlan.Issues.Any(i => i.Severity == "error") || viewPlan.Changes.Any(change => change.Kind is not ("create_view" or "replace_view")))
                    throw new ApiException(StatusCodes.Status409Conflict, "schema_changed", "Struktura zmieniła się przed etapem widoków. Sprawdź plan ponownie.");
                foreach (var change in viewPlan.Changes) {
                    // Authorization is repeated before every view statement, so a permission
                    // withdrawn mid-run stops execution between statements.
                    await database.AuthorizeSchemaStepAsync(c, info, configuration, token);
                    await using var command = SqlServerSchemaDdl.ChangeCommand(c, change);
                    command.CommandTimeout = 120;
                    await command.ExecuteNonQueryAsync(token);
                    applied++;
                }
            } catch (Exception error) when (error is DbException or OperationCanceledException) {
                throw new ApiException(StatusCodes.Status502BadGateway, "schema_partial", $"Wykonano {applied} z {plan.Changes.Count} zmian. DDL nie można automatycznie wycofać. Sprawdź strukturę ponownie przed wznowieniem.", error);
            }
            // The returned fingerprint is the raw definition hash even when the plan used the
            // derived shared-options hash.
            return (object)new { applied, database = info.Database, module, fingerprint = definition.SourceHash, checkpoint = physical.Checkpoint, confirmedTableStatements = physical.Confirmed, resumed = physical.Resumed };
        }, transactional: false, ct: ct);
    }

    /// <summary>
    /// PHP stores its one-time conversion of scattered print positions separately from each
    /// module's print options. A reviewed XML run must extend that shared conversion rather than
    /// blocking on its one-time default, or converting a second module would mutate every module
    /// conversion that had already been reviewed. When the enforcing print-options checkpoint is
    /// pending, extend that same source fingerprint so its resume guard still validates the exact
    /// view-only work already prepared.
    /// </summary>
    private static async Task<(bool Extend, bool Resume)> ReviewedOptions(DbConnection c, DbTransaction? transaction, string database, SchemaDefinition definition, SchemaSnapshot snapshot, CancellationToken ct) {
        // A module without shared print options neither extends nor resumes.
        if (!XmlSchemaPlanner.HasSharedPrintOptions(definition)) return (false, false);
        // Pending checkpoint sources are grouped by module, and a module with no entry yields
        // null, so neither hash matches.
        var pending = await SchemaCheckpointExecutor.PendingSourcesAsync(c, database, snapshot, ct, transaction);
        var sources = pending.GetValueOrDefault(definition.Module);
        // A pending checkpoint recorded under the raw hash is resumed without extending, keeping
        // the fingerprint that checkpoint expects.
        if (sources?.Contains(definition.SourceHash) == true) return (false, true);
        // Otherwise the shared options are extended, and resuming is allowed only when a pending
        // checkpoint was recorded under the derived hash.
        return (true, sources?.Contains(SharedOptionsHash(definition)) ?? false);
    }

    private static SchemaPlan ReviewedPlan(SchemaDefinition definition, SchemaSnapshot snapshot, string database, bool extend) {
        // The with-expression copies the record, so the caller's definition keeps its raw
        // SourceHash.
        if (extend) definition = definition with { SourceHash = SharedOptionsHash(definition) };
        return XmlSchemaPlanner.BuildPlan(definition, snapshot, database, extendSharedPrintOptions: extend);
    }

    /// <summary>
    /// The raw hash is prefixed with a fixed label and a NUL separator, so the derived fingerprint
    /// is hashed from a different input than the raw one.
    /// </summary>
    private static string SharedOptionsHash(SchemaDefinition definition)
        => SchemaSourceJournal.Hash("reviewed-print-options-v1\0" + definition.SourceHash);

    /// <summary>
    /// Passing null for both lists reads every table and an unfiltered inventory.
    /// </summary>
    internal static Task<SchemaSnapshot> SnapshotAsync(DbConnection c, DbTransaction? tx, string db, CancellationToken ct)
        => SnapshotForTablesAsync(c, tx, db, ct, null);

    /// <summary>
    /// Read structure for the named physical tables; without names the whole database is read.
    /// </summary>
    internal static Task<SchemaSnapshot> SnapshotForTablesAsync(DbConnection c, DbTransaction? tx, string db,
        CancellationToken ct, IReadOnlyCollection<string>? physicalTables)
        => SnapshotCoreAsync(c, tx, db, ct, physicalTables, null);

    /// <summary>
    /// Rebuild only the supplied table entries after a table statement, keeping the rest of the
    /// previous snapshot.
    /// </summary>
    internal static async Task<SchemaSnapshot> RefreshChangedTablesAsync(DbConnection c, string db,
        SchemaSnapshot previous, IReadOnlyCollection<string> tables, CancellationToken ct) {
        // The same names drive both the structural read and the inventory. No transaction is used,
        // since this runs between committed table statements.
        var refreshed = await SnapshotCoreAsync(c, null, db, ct, tables, tables);
        return ReplaceTables(previous, refreshed, tables);
    }

    /// <summary>Update only the named inventory rows, preserving every unrelated grid table used
    /// to verify cross-view conventions.</summary>
    internal static SchemaSnapshot ReplaceTables(SchemaSnapshot previous, SchemaSnapshot refreshed,
        IReadOnlyCollection<string> tables) {
        // Names match case-insensitively while the output is ordered ordinally. For example,
        // previous A,B,C with refreshed B gives A, the new B, then C. A changed table missing from
        // the refresh drops out, and page size and flags come from the refreshed snapshot.
        var changed = tables.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return refreshed with {
            Tables = previous.Tables
                .Where(table => !changed.Contains(table.Name))
                .Concat(refreshed.Tables.Where(table => changed.Contains(table.Name)))
                .OrderBy(table => table.Name, StringComparer.Ordinal)
                .ToArray() };
    }

    /// <summary>Read exactly the relations an already-parsed XML plan can test or mutate.</summary>
    internal static Task<SchemaSnapshot> SnapshotForPlanAsync(DbConnection c, string db, SchemaDefinition definition,
        CancellationToken ct, DbTransaction? transaction = null) {
        // A table with variants contributes each variant's definition in place of itself.
        var defined = definition.Tables.SelectMany(table => table.Variants?.Select(v => v.Definition) ?? [table]).ToArray();
        var names = defined.Select(table => table.Name).Distinct(StringComparer.Ordinal).ToArray();
        // The inventory list adds every table named by an existence condition. When
        // TableAlternatives returns null, the raw condition value is used as one name.
        var grid = names.Concat(defined.SelectMany(table => table.Conditions ?? [])
            .Where(condition => condition.Name is "iftableexist" or "iftableexists" or "iftablenotexist" or "iftablenotexists")
            .SelectMany(condition => NavigationConditions.TableAlternatives(condition.Value) ?? [condition.Value]))
            .Distinct(StringComparer.Ordinal).ToArray();
        // Only defined names get columns and indexes read. Condition-only tables appear just in
        // the inventory.
        return SnapshotCoreAsync(c, transaction, db, ct, names, grid);
    }

    private static async Task<SchemaSnapshot> SnapshotCoreAsync(DbConnection c, DbTransaction? tx, string db,
        CancellationToken ct, IReadOnlyCollection<string>? physicalTables, IReadOnlyCollection<string>? inventoryTables) {
        using var _ = RalroRen.Web.Diagnostics.OperationTrace.Measure("schema.snapshot");
        // Null selects every table. An empty array selects none and suppresses the structural
        // read.
        var selected = physicalTables?.Distinct(StringComparer.Ordinal).ToArray();
        // For two names this appends " AND TABLE_NAME IN (@t0,@t1)", with the values bound in
        // AddTableParameters.
        var tableFilter = selected?.Length is null or 0
            ? ""
            : " AND TABLE_NAME IN (" + string.Join(',', selected.Select((_, i) => "@t" + i)) + ")";
        var tables = new List<(string Name, string Type)>();
        // An ODBC connection switches to the branches that skip the multi-statement batch and the
        // MySQL-only queries.
        var sqlServer = c is System.Data.Odbc.OdbcConnection;
        var inventoryNames = inventoryTables?.Distinct(StringComparer.Ordinal).ToArray();
        // A targeted inventory needs a non-ODBC connection and an explicit inventory list.
        var targetedInventory = !sqlServer && inventoryNames is not null;
        // Without a targeted inventory the database itself must be confirmed first.
        var schemaFound = true;
        // Without a targeted inventory, the schema is probed first with a BINARY comparison so its
        // name must match case-sensitively.
        if (!targetedInventory) {
            await using var probe = DatabaseSession.Command(c, tx, "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME=@db AND BINARY SCHEMA_NAME=BINARY @db");
            BusinessDb.AddWithValue(probe.Parameters, "@db", db);
            schemaFound = await probe.ExecuteScalarAsync(ct) is string;
        }
        // Structure is read only if the schema exists and the table list is not explicitly empty.
        var readStructure = schemaFound && !(selected?.Length == 0);
        // There are three inventory forms: INFORMATION_SCHEMA filtered by schema, unfiltered
        // INFORMATION_SCHEMA.TABLES for ODBC, and SHOW FULL TABLES with backticks in the database
        // name doubled.
        var inventorySql = targetedInventory
            ? "SELECT TABLE_NAME,TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND BINARY TABLE_SCHEMA=BINARY @db"
            : sqlServer
                ? "SELECT TABLE_NAME,TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES"
                : "SHOW FULL TABLES FROM `" + db.Replace("`", "``", StringComparison.Ordinal) + "`";
        // The targeted form already has a WHERE, so it takes AND. The other two forms get WHERE.
        if (inventoryNames is { Length: > 0 })
            inventorySql += (targetedInventory ? " AND" : " WHERE")
                + " TABLE_NAME IN (" + string.Join(',', inventoryNames.Select((_, i) => "@n" + i)) + ")";
        // A targeted inventory is sent in the same batch as the column and index queries.
        var batchedInventory = targetedInventory && inventoryNames is { Length: > 0 } && readStructure;
        // The standalone inventory is skipped when the schema is missing, when the inventory list
        // is explicitly empty, or when the inventory travels in the batch.
        if (schemaFound && inventoryNames is not { Length: 0 } && !batchedInventory) {
            using var plan = RalroRen.Web.Diagnostics.OperationTrace.Measure("schema.snapshot.inventory");
            await using var cmd = DatabaseSession.Command(c, tx, inventorySql);
            if (targetedInventory) BusinessDb.AddWithValue(cmd.Parameters, "@db", db);
            AddInventoryParameters(cmd);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            await ReadTablesAsync(reader);
        }
        var columns = new Dictionary<string, List<SchemaExistingColumn>>(StringComparer.Ordinal);
        var indices = new List<(string Table, string Name, string Column, bool Unique)>();
        // The 8192 default survives only on ODBC, where no page-size query runs.
        var pageSize = 8192;
        if (readStructure) {
            using var plan = RalroRen.Web.Diagnostics.OperationTrace.Measure("schema.snapshot.columns-indexes");
            var columnSql = "SELECT TABLE_NAME,COLUMN_NAME,COLUMN_TYPE,DATA_TYPE,IS_NULLABLE,COLUMN_DEFAULT,EXTRA FROM INFORMATION_SCHEMA.COLUMNS"
                + " WHERE TABLE_SCHEMA=@db AND BINARY TABLE_SCHEMA=BINARY @db" + tableFilter + " ORDER BY TABLE_NAME,ORDINAL_POSITION";
            var indexSql = "SELECT TABLE_NAME,INDEX_NAME,COLUMN_NAME,NON_UNIQUE FROM INFORMATION_SCHEMA.STATISTICS"
                + " WHERE TABLE_SCHEMA=@db AND BINARY TABLE_SCHEMA=BINARY @db" + tableFilter + " ORDER BY TABLE_NAME,INDEX_NAME,SEQ_IN_INDEX";
            // ODBC gets the column query alone, with indexes read separately below. Otherwise one
            // batch returns the inventory (if batched), then columns, indexes and page size, in
            // that order.
            await using var cmd = DatabaseSession.Command(c, tx, sqlServer
                ? columnSql
                : string.Concat(batchedInventory ? inventorySql + ";" : "", columnSql, ";", indexSql, ";SELECT @@innodb_page_size"));
            AddTableParameters(cmd);
            if (batchedInventory) AddInventoryParameters(cmd);
            await using (var reader = await cmd.ExecuteReaderAsync(ct)) {
                if (batchedInventory) {
                    using var inventory = RalroRen.Web.Diagnostics.OperationTrace.Measure("schema.snapshot.inventory");
                    await ReadTablesAsync(reader);
                    // A missing result set throws, so a partial snapshot is never returned.
                    if (!await reader.NextResultAsync(ct)) throw new InvalidDataException("Brak metadanych kolumn.");
                }
                while (await reader.ReadAsync(ct)) {
                    var table = reader.GetString(0);
                    // Rows arrive ordered by table and ordinal position, so each bucket lists
                    // columns in table order.
                    if (!columns.TryGetValue(table, out var bucket)) columns[table] = bucket = [];
                    // IS_NULLABLE must be exactly YES to count as nullable. The storage character
                    // limit starts null and is filled from check constraints below.
                    bucket.Add(new(reader.GetString(1), reader.GetString(2), reader.GetString(3),
                        reader.GetString(4) == "YES", reader.IsDBNull(5) ? null : reader.GetString(5),
                        reader.GetString(6), null));
                }
                if (!sqlServer) {
                    if (!await reader.NextResultAsync(ct)) throw new InvalidDataException("Brak metadanych indeksów.");
                    await ReadIndicesAsync(reader);
                    if (!await reader.NextResultAsync(ct) || !await reader.ReadAsync(ct)) throw new InvalidDataException("Brak rozmiaru strony bazy.");
                    pageSize = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                }
            }
            if (sqlServer) {
                await using var indexCommand = DatabaseSession.Command(c, tx, indexSql);
                AddTableParameters(indexCommand);
                await using var indexReader = await indexCommand.ExecuteReaderAsync(ct);
                await ReadIndicesAsync(indexReader);
            }
        } else if (!sqlServer) {
            await using var cmd = DatabaseSession.Command(c, tx, "SELECT @@innodb_page_size");
            pageSize = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        }
        // MySQL proper means a non-ODBC server whose version string lacks MariaDB.
        var mysql = !sqlServer && !c.ServerVersion.Contains("MariaDB", StringComparison.OrdinalIgnoreCase);
        // Enforced CHECK constraints are reported by MySQL from 8.0.16 onwards.
        var enforcedChecks = !mysql
            || Version.TryParse(Regex.Match(c.ServerVersion, @"^\d+\.\d+\.\d+").Value, out var version) && version >= new Version(8, 0, 16);
        if (readStructure && mysql && enforcedChecks) {
            // The filter is qualified with the tc alias because both joined views expose
            // TABLE_NAME.
            var selectedCheckFilter = tableFilter.Replace("TABLE_NAME", "tc.TABLE_NAME", StringComparison.Ordinal);
            await using var cmd = DatabaseSession.Command(c, tx, "SELECT tc.TABLE_NAME,cc.CHECK_CLAUSE FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc"
                + " JOIN INFORMATION_SCHEMA.CHECK_CONSTRAINTS cc ON tc.CONSTRAINT_SCHEMA=cc.CONSTRAINT_SCHEMA"
                + " AND tc.CONSTRAINT_NAME=cc.CONSTRAINT_NAME WHERE tc.TABLE_SCHEMA=@db AND BINARY tc.TABLE_SCHEMA=BINARY @db"
                + " AND tc.CONSTRAINT_TYPE='CHECK' AND tc.ENFORCED='YES'" + selectedCheckFilter);
            AddTableParameters(cmd);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // A char_length(`column`) <= n check caps the characters a text column can store.
            while (await reader.ReadAsync(ct)) {
                var match = Regex.Match(reader.GetString(1),
                    @"^\s*\(*\s*char_length\(\s*`(?<column>[a-z_0-9]+)`\s*\)\s*<=\s*(?<limit>\d+)\s*\)*\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // Clauses of any other shape are ignored. NumberStyles.None accepts digits only,
                // and a limit that overflows int is skipped too.
                if (!match.Success || !int.TryParse(match.Groups["limit"].Value,
                        NumberStyles.None, CultureInfo.InvariantCulture, out var maxBytes)) continue;
                var table = reader.GetString(0);
                // Checks on tables outside the column read, or naming an unknown column, are
                // ignored.
                if (!columns.TryGetValue(table, out var bucket)) continue;
                var index = bucket.FindIndex(column => column.Name.Equals(
                    match.Groups["column"].Value, StringComparison.OrdinalIgnoreCase));
                // Only text columns are capped, and repeated checks keep the smallest limit. For
                // example, checks of 500 and 200 leave 200.
                if (index >= 0 && bucket[index].DataType == "text")
                    bucket[index] = bucket[index] with { StorageCharacterLimit = Math.Min(
                        bucket[index].StorageCharacterLimit ?? int.MaxValue, maxBytes) };
            }
        }
        // A table without indexes gets an empty sequence from the lookup rather than a missing
        // key.
        var indexesByTable = indices.ToLookup(index => index.Table, StringComparer.Ordinal);
        // Tables come only from the inventory, so columns read for a table absent from it are
        // dropped. Index columns keep SEQ_IN_INDEX order, and uniqueness comes from the first row.
        return new SchemaSnapshot(tables.Select(t => new SchemaExistingTable(t.Name, t.Type, columns.GetValueOrDefault(t.Name) ?? [], indexesByTable[t.Name].GroupBy(i => i.Name).Select(g => new SchemaExistingIndex(g.Key, g.Select(i => i.Column).ToArray(), g.First().Unique)).ToArray())).ToArray(), pageSize, mysql, enforcedChecks) { SqlServer = sqlServer, MetadataDatabase = db };

        // @db is always bound, and the @t names are bound only when a table list was given,
        // matching the placeholders built into tableFilter.
        void AddTableParameters(DbCommand command) {
            BusinessDb.AddWithValue(command.Parameters, "@db", db);
            if (selected is not null)
                for (var i = 0; i < selected.Length; i++)
                    BusinessDb.AddWithValue(command.Parameters, "@t" + i, selected[i]);
        }

        // These bind the @n placeholders appended to the inventory SQL, in the same order.
        void AddInventoryParameters(DbCommand command) {
            if (inventoryNames is not null)
                for (var i = 0; i < inventoryNames.Length; i++)
                    BusinessDb.AddWithValue(command.Parameters, "@n" + i, inventoryNames[i]);
        }

        async Task ReadTablesAsync(DbDataReader reader) {
            while (await reader.ReadAsync(ct)) tables.Add((reader.GetString(0), reader.GetString(1)));
        }

        async Task ReadIndicesAsync(DbDataReader reader) {
            // Rows with a null column name are skipped, and NON_UNIQUE equal to 0 marks a unique
            // index.
            while (await reader.ReadAsync(ct))
                if (!reader.IsDBNull(2))
                    indices.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3) == 0));
        }
    }
}
