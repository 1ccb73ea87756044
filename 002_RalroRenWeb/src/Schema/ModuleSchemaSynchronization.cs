using System.Data.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Schema;

/// <summary>
/// Brings the database structure in line with the module XML sources and records each module's
/// synchronized version in ModuleConfig(module_name, synchronized_version). As middleware it holds
/// back requests while a synchronization is running.
/// </summary>
public sealed class ModuleSchemaSynchronization(IConfiguration configuration) : IMiddleware
{
    /// <summary>
    /// A counter, not a flag. Each synchronization or rebuild raises it and lowers it in a finally
    /// block, so overlapping runs keep requests held back until the last one ends.
    /// </summary>
    private static int running;
    /// <summary>
    /// The catalogue and the planner are created on first use from the configuration. The planner
    /// is built over the catalogue, so InvalidateSourceIndex drops both together.
    /// </summary>
    private FormCatalog? catalog;
    private XmlSchemaPlanner? planner;

    /// <summary>
    /// Exists is always 1 for a row read from ModuleConfig.
    /// </summary>
    public sealed record StoredVersion(string? Version, long Exists)
    {
        /// <summary>
        /// Null when Version is null or is not a whole number. For example "42" gives 42, and a
        /// hash string gives null.
        /// </summary>
        public long? Number => long.TryParse(Version, out long number) ? number : null;
    }
    public sealed record DefaultsRow(IReadOnlyDictionary<string, string> Values);
    public sealed record DefaultsGroup(string Owner, IReadOnlyList<DefaultsRow> Rows);
    public sealed record DefaultsResetTarget(string Table, string Caption, IReadOnlyList<string> PhysicalColumns, IReadOnlyList<DefaultsGroup> Groups,
        IReadOnlyList<string> SourceHashes, string PhysicalHash);
    public sealed record ViewFile(string Folder, string RelativeFile, LoadedModuleViewSource Source);

    private FormCatalog Catalog => catalog ??= new FormCatalog(configuration);
    private XmlSchemaPlanner Planner => planner ??= new XmlSchemaPlanner(Catalog);
    private string Root => configuration["MergedModulesPath"] ?? "";

    public Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // While any run holds the counter above zero, every request through this middleware gets
        // 503 with the schema_synchronizing code instead of reaching the endpoint.
        if (Volatile.Read(ref running) == 0) return next(context);
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        return context.Response.WriteAsJsonAsync(new { code = "schema_synchronizing", message = "Trwa aktualizacja struktury bazy." });
    }

    public void InvalidateSourceIndex()
    {
        // The planner is cleared before the catalogue is swapped out and disposed, so the next
        // Planner access builds a fresh planner over a fresh catalogue.
        Interlocked.Exchange(ref planner, null);
        Interlocked.Exchange(ref catalog, null)?.Dispose();
    }

    internal FirstRunDatabase.Prepared PrepareNewDatabase() => FirstRunDatabase.Prepare(Planner, Catalog, null);

    /// <summary>Module folders under the merged root that hold config.xml and that the program selection configures.</summary>
    private string[] Folders() => !Directory.Exists(Root) ? [] : Directory.EnumerateDirectories(Root)
        .Select(Path.GetFileName).OfType<string>()
        .Where(name => Modules.ModuleFiles.Exists(Path.Combine(Root, name, "config.xml")) && Programs.ProgramSelection.ConfiguredModule(configuration, name))
        .Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Without a usable licence no module is selected.
    /// </summary>
    internal string[] SelectedModules(LicenseStatus license, IReadOnlyDictionary<string, StoredVersion> versions) =>
        license.CanUse ? Folders() : [];

    /// <summary>
    /// Without a usable licence no table is returned.
    /// </summary>
    internal static IReadOnlyList<SchemaTableDefinition> LicensedTables(IReadOnlyList<SchemaTableDefinition> tables, LicenseStatus license) =>
        license.CanUse ? tables : [];

    /// <summary>
    /// Loads every *.xml file in the module folder whose file name contains "view" in any case.
    /// Each file is loaded only as the sequence is enumerated.
    /// </summary>
    internal IEnumerable<ViewFile> LoadViews(string folder) =>
        Directory.EnumerateFiles(Path.Combine(Root, folder), "*.xml")
            .Where(path => Path.GetFileName(path).Contains("view", StringComparison.OrdinalIgnoreCase))
            .Select(path => new ViewFile(folder, path, ModuleViewSource.Load(path)));

    /// <summary>
    /// Takes the first view file of the selected modules that declares the view, matched without
    /// regard to case. It compiles a repair of that one view against the snapshot and answers 404
    /// when no file declares it.
    /// </summary>
    internal Task<SourceViewRepair> PlanBrokenViewAsync(DbConnection connection, DbTransaction? transaction, string view,
        IReadOnlyList<string> selected, SchemaSnapshot snapshot, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ViewFile file = selected.SelectMany(LoadViews).FirstOrDefault(item => item.Source.ViewNames.Contains(view, StringComparer.OrdinalIgnoreCase))
            ?? throw new ApiException(404, "schema_view_source", "Nie znaleziono źródła XML widoku " + view + ".");
        return Task.FromResult(new SourceViewRepair(file.Folder, file.Source, ModuleViewSource.Compile(file.Source, snapshot, true, view)));
    }

    /// <summary>
    /// Reads ModuleConfig in the named database. When that table does not exist there, the result
    /// is an empty map rather than a failed select.
    /// </summary>
    internal static async Task<Dictionary<string, StoredVersion>> ReadVersionsAsync(DbConnection connection, DbTransaction? transaction, string database, CancellationToken ct)
    {
        await using (DbCommand exists = DatabaseSession.Command(connection, transaction,
            "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@database AND TABLE_NAME='ModuleConfig'"))
        {
            BusinessDb.AddWithValue(exists.Parameters, "@database", database);
            if (Convert.ToInt64(await exists.ExecuteScalarAsync(ct)) == 0) return new(StringComparer.Ordinal);
        }
        return await ReadStoredAsync(connection, transaction, DatabaseSession.Identifier(database) + "." + DatabaseSession.Identifier("ModuleConfig"), ct);
    }

    /// <summary>
    /// Here the snapshot decides whether ModuleConfig exists. The unqualified name resolves in the
    /// connection's current database.
    /// </summary>
    internal static async Task<Dictionary<string, StoredVersion>> ReadVersionsAsync(DbConnection connection, SchemaSnapshot snapshot, CancellationToken ct, DbTransaction? transaction = null) =>
        snapshot.Tables.Any(table => table.Name.Equals("ModuleConfig", StringComparison.OrdinalIgnoreCase))
            ? await ReadStoredAsync(connection, transaction, DatabaseSession.Identifier("ModuleConfig"), ct)
            : new(StringComparer.Ordinal);

    /// <summary>
    /// Keys are compared ordinally, so module names differ by case. A later row with the same name
    /// overwrites an earlier one, and a NULL version stays null.
    /// </summary>
    private static async Task<Dictionary<string, StoredVersion>> ReadStoredAsync(DbConnection connection, DbTransaction? transaction, string table, CancellationToken ct)
    {
        var versions = new Dictionary<string, StoredVersion>(StringComparer.Ordinal);
        await using DbCommand select = DatabaseSession.Command(connection, transaction, "SELECT module_name, synchronized_version FROM " + table);
        await using DbDataReader reader = await select.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            versions[reader.GetString(0)] = new StoredVersion(reader.IsDBNull(1) ? null : Convert.ToString(reader.GetValue(1)), 1);
        return versions;
    }

    /// <summary>
    /// ON DUPLICATE KEY turns the insert into an update only when a key over module_name conflicts.
    /// Without such a key, each save adds a row.
    /// </summary>
    private static async Task SaveVersionAsync(DbConnection connection, DbTransaction? transaction, string database, string key, string version, CancellationToken ct)
    {
        await using DbCommand save = DatabaseSession.Command(connection, transaction, "INSERT INTO " + DatabaseSession.Identifier(database) + "." + DatabaseSession.Identifier("ModuleConfig")
            + " (module_name, synchronized_version) VALUES (@name, @version) ON DUPLICATE KEY UPDATE synchronized_version=@version");
        BusinessDb.AddWithValue(save.Parameters, "@name", key);
        BusinessDb.AddWithValue(save.Parameters, "@version", version);
        await save.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Plans every configured module against the live structure and, with apply, runs the additive
    /// statements one by one, each authorized for its table, then stores the module's source hash
    /// under its compiler marker so an unchanged source is not planned again.
    /// </summary>
    internal async Task<ModuleSchemaSynchronizationResult> SynchronizeAsync(DbConnection connection, ConnectionInfo info, bool apply, CancellationToken ct,
        Func<CancellationToken, Task> authorize, Func<DbTransaction?, IReadOnlyCollection<string>, CancellationToken, Task> authorizeStep,
        Action<DatabasePreparationStep> progress)
    {
        // Authorization comes before the counter is raised, so a refused caller never holds other
        // requests back.
        await authorize(ct);
        Interlocked.Increment(ref running);
        try
        {
            string[] folders = Folders();
            // Versions are read once, before the loop. A version saved during this run is not read
            // back.
            Dictionary<string, StoredVersion> versions = await ReadVersionsAsync(connection, null, info.Database, ct);
            var modules = new List<ModuleSchemaResult>();
            for (int index = 0; index < folders.Length; index++)
            {
                string folder = folders[index];
                progress(new DatabasePreparationStep("schema", index, folders.Length, folder));
                SchemaDefinition definition = Planner.Load(folder);
                // The version is stored under the compiler marker, not under the folder name.
                string marker = SchemaCompilerRevision.Marker(folder);
                // The structure is read again for each module, so a module planned later sees what
                // an earlier module just added.
                SchemaSnapshot snapshot = await SchemaCoordinator.SnapshotAsync(connection, null, info.Database, ct);
                SchemaPlan plan = XmlSchemaPlanner.BuildPlan(definition, snapshot, info.Database);
                bool blocked = plan.Issues.Any(issue => issue.Severity == "error");
                // An error issue marks the module blocked. No changes means current. Changes
                // without apply mean pending.
                if (blocked || plan.Changes.Count == 0 || !apply)
                {
                    modules.Add(new(folder, definition.SourceHash, blocked ? "blocked" : plan.Changes.Count == 0 ? "current" : "pending", plan.Changes.Count, plan.Issues));
                    // With apply, a module that needs no change still records its source hash when
                    // the stored one differs. A blocked module is never recorded.
                    if (apply && !blocked && versions.GetValueOrDefault(marker)?.Version != definition.SourceHash)
                        await SaveVersionAsync(connection, null, info.Database, marker, definition.SourceHash, ct);
                    continue;
                }
                foreach (SchemaChange change in plan.Changes)
                {
                    // No transaction wraps these statements. A refusal or failure leaves the
                    // earlier statements applied and the version unsaved, so the module is planned
                    // again on the next run.
                    await authorizeStep(null, [change.Table], ct);
                    await using DbCommand command = DatabaseSession.Command(connection, null, change.Sql!);
                    await command.ExecuteNonQueryAsync(ct);
                }
                await SaveVersionAsync(connection, null, info.Database, marker, definition.SourceHash, ct);
                modules.Add(new(folder, definition.SourceHash, "updated", plan.Changes.Count, plan.Issues));
            }
            // A last step whose index equals the count marks the pass as finished.
            progress(new DatabasePreparationStep("schema", folders.Length, folders.Length));
            // The overall status follows blocked, then pending, then updated, then current.
            // Changes are counted only for updated modules.
            string status = modules.Any(module => module.Status == "blocked") ? "blocked"
                : modules.Any(module => module.Status == "pending") ? "pending"
                : modules.Any(module => module.Status == "updated") ? "updated" : "current";
            return new ModuleSchemaSynchronizationResult(status, modules.Sum(module => module.Status == "updated" ? module.Changes : 0), modules);
        }
        finally { Interlocked.Decrement(ref running); }
    }

    /// <summary>
    /// Rebuilds the structure a RebuildStructure call asks for. The one-table repairs of historical
    /// schemas run their own checked migrations. Otherwise every module is planned first (tables,
    /// views or both, optionally one table, view or missing column); review sees all the changes
    /// before any of them runs, and each statement is authorized before it runs.
    /// </summary>
    internal async Task<ModuleSchemaSynchronizationResult> RebuildAsync(DbConnection connection, ConnectionInfo info,
        SourceSchemaRebuild rebuild, Func<CancellationToken, Task> authorize,
        Func<DbTransaction?, IReadOnlyCollection<string>, CancellationToken, Task>? authorizeStep, CancellationToken ct,
        Action<IReadOnlyList<SchemaChange>> review)
    {
        // The historical repairs take authorize themselves. They return before this method's own
        // authorization, request hold and migration lock.
        if (rebuild.HistoricalVarchar is { } varchar)
            return await SourceHistoricalVarcharWiden.ApplyAsync(connection, info, varchar, authorize, ct);
        // A table with none of the historical options set falls through to a planned rebuild of
        // that one table.
        if (rebuild.Table is { } historical)
        {
            if (rebuild.HistoricalAddedColumn is { } added)
                return await SourceHistoricalColumnAdd.ApplyAsync(connection, info, historical, added, authorize, ct);
            if (rebuild.HistoricalColumns is { } columns)
                return await SourceHistoricalColumnRepair.ApplyAsync(connection, info, historical, columns, authorize, ct);
            if (rebuild.HistoricalTimestamps)
                return await SourceHistoricalTimestampMigration.ApplyAsync(connection, info, historical, authorize, ct);
        }
        await authorize(ct);
        Interlocked.Increment(ref running);
        try
        {
            // The migration lock is held through planning and execution. It is released before the
            // counter drops.
            await using var gate = await SchemaMigrationLock.AcquireAsync(connection, info.Database, ct);
            var planned = new List<(string Folder, SchemaDefinition Definition, SchemaPlan Plan, IReadOnlyList<SchemaChange> Changes)>();
            var modules = new List<ModuleSchemaResult>();
            foreach (string folder in Folders())
            {
                // A rebuild of one table counts as a tables rebuild, so views are dropped from the
                // definition.
                SchemaDefinition definition = Planner.Load(folder);
                // A tables rebuild leaves views alone, and a views rebuild leaves tables alone.
                if (rebuild.Mode == SchemaRebuildMode.Tables || rebuild.Table is not null)
                    definition = definition with { Views = [] };
                else if (rebuild.Mode == SchemaRebuildMode.Views)
                    definition = definition with { Tables = [] };
                SchemaSnapshot snapshot = await SchemaCoordinator.SnapshotAsync(connection, null, info.Database, ct);
                // Views are refreshed only when they are in scope.
                SchemaPlan plan = XmlSchemaPlanner.BuildPlan(definition, snapshot, info.Database,
                    refreshViews: rebuild.Mode != SchemaRebuildMode.Tables && rebuild.Table is null);
                // A blocked module is listed, but none of its changes run. The other modules still
                // go ahead.
                if (plan.Issues.Any(issue => issue.Severity == "error"))
                {
                    modules.Add(new(folder, definition.SourceHash, "blocked", plan.Changes.Count, plan.Issues));
                    continue;
                }
                // A broken view takes precedence over a table when both are set. With no target
                // every change is kept, and a missing column further narrows the changes to that
                // column.
                string? target = rebuild.BrokenView ?? rebuild.Table;
                IReadOnlyList<SchemaChange> changes = [.. plan.Changes.Where(change =>
                    (target is null || change.Table.Equals(target, StringComparison.OrdinalIgnoreCase))
                    && (rebuild.MissingColumn is null || string.Equals(change.Column, rebuild.MissingColumn, StringComparison.OrdinalIgnoreCase)))];
                planned.Add((folder, definition, plan, changes));
            }
            // Review gets the changes of every planned module before any statement runs. An
            // exception thrown from it stops the rebuild with nothing applied.
            review([.. planned.SelectMany(module => module.Changes)]);
            foreach (var (folder, definition, plan, changes) in planned)
            {
                foreach (SchemaChange change in changes)
                {
                    // Without a step authorizer, the general authorization is repeated before
                    // every statement.
                    if (authorizeStep is not null) await authorizeStep(null, [change.Table], ct);
                    else await authorize(ct);
                    await using DbCommand command = DatabaseSession.Command(connection, null, change.Sql!);
                    await command.ExecuteNonQueryAsync(ct);
                }
                // A rebuild never writes ModuleConfig. Blocked modules come first in the result
                // because they were added during planning.
                modules.Add(new(folder, definition.SourceHash, changes.Count == 0 ? "current" : "updated", changes.Count, plan.Issues));
            }
            string status = modules.Any(module => module.Status == "blocked") ? "blocked"
                : modules.Any(module => module.Status == "updated") ? "updated" : "current";
            return new ModuleSchemaSynchronizationResult(status, modules.Sum(module => module.Status == "updated" ? module.Changes : 0), modules);
        }
        finally { Interlocked.Decrement(ref running); }
    }

    /// <summary>Source default rows for each (owner, table) pair whose table exists, with its live columns.</summary>
    internal async Task<DefaultsResetTarget[]> ReadDefaultsResetTargetsAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
        IReadOnlyList<(string Owner, string Table)> pairs, CancellationToken ct)
    {
        // The definitions are prepared as for a new database, only to read their source default
        // rows.
        FirstRunDatabase.Prepared prepared = PrepareNewDatabase();
        IReadOnlyList<FirstRunSourceRow> rows = FirstRunSourceDefaults.Load(Catalog, prepared.Definitions);
        SchemaSnapshot snapshot = await SchemaCoordinator.SnapshotForTablesAsync(connection, transaction, info.Database, ct, pairs.Select(pair => pair.Table).Distinct().ToArray());
        var targets = new List<DefaultsResetTarget>();
        // Pairs are grouped by the exact table name. The live table is matched without regard to
        // case, while the caption, rows and source hashes need the exact name.
        foreach (var table in pairs.GroupBy(pair => pair.Table, StringComparer.Ordinal))
        {
            if (snapshot.Tables.FirstOrDefault(existing => existing.Name.Equals(table.Key, StringComparison.OrdinalIgnoreCase)) is not { } physical) continue;
            string caption = prepared.Definitions.SelectMany(definition => definition.Tables).FirstOrDefault(t => t.Name == table.Key)?.Caption ?? table.Key;
            DefaultsRow[] source = rows.Where(row => row.Table == table.Key).Select(row => new DefaultsRow(row.Values)).ToArray();
            // Only the first owner of a table gets a group, so the source rows are not inserted
            // twice when several owners name the same table.
            targets.Add(new(table.Key, caption, physical.Columns.Select(column => column.Name).ToArray(),
                table.Select(pair => new DefaultsGroup(pair.Owner, source)).Take(1).ToArray(),
                prepared.Definitions.Where(definition => definition.Tables.Any(t => t.Name == table.Key)).Select(definition => definition.SourceHash).ToArray(),
                SchemaSourceJournal.Hash(string.Join("\n", physical.Columns.Select(column => column.Name + " " + column.ColumnType)))));
        }
        return targets.ToArray();
    }

    /// <summary>Deletes the reviewed rows and inserts the source rows; a changed row count rolls the caller back.</summary>
    internal static async Task<int> ReplaceDefaultsAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        DefaultsResetTarget target, int existing, CancellationToken ct)
    {
        // Deletes every row of the table. A deleted count that differs from the reviewed count
        // ends the replace with 409 before anything is inserted.
        await using (DbCommand delete = DatabaseSession.Command(connection, transaction, "DELETE FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(target.Table)))
            if (await delete.ExecuteNonQueryAsync(ct) != existing)
                throw new ApiException(409, "administration_plan_changed", "Wpisy słownika zmieniły się. Przygotuj plan ponownie.");
        FirstRunSourceRow[] rows = target.Groups.SelectMany(group => group.Rows).Select(row => new FirstRunSourceRow(target.Table, row.Values)).ToArray();
        await FirstRunSourceDefaults.InsertAsync(connection, transaction, rows, ct);
        // Returns the number of source rows inserted, not the number deleted.
        return rows.Length;
    }

    internal async Task RestorePaymentDefaultsAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        Func<CancellationToken, Task> authorize, CancellationToken ct)
    {
        // For the payment table, the owner and the table have the same name.
        foreach (DefaultsResetTarget target in await ReadDefaultsResetTargetsAsync(connection, transaction, info, [("dk_forma_platnosci", "dk_forma_platnosci")], ct))
        {
            // Authorization comes before the rows are counted and locked.
            await authorize(ct);
            // FOR UPDATE reads the count inside the caller's transaction. This is the number the
            // delete is checked against.
            await using DbCommand count = DatabaseSession.Command(connection, transaction, "SELECT COUNT(*) FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(target.Table) + " FOR UPDATE");
            await ReplaceDefaultsAsync(connection, transaction, info, target, Convert.ToInt32(await count.ExecuteScalarAsync(ct)), ct);
        }
    }
}
