/*
 * Builds the administration schema plan from the live database, the stored module versions and the
 * journal of installed view sources. Table changes are planned per selected module first, then
 * view changes. Each step plans against a snapshot moved forward by the changes already accepted.
 * A SourceSchemaRebuild can narrow the work to tables, views, one table or one broken view. Every
 * module, including unreadable ones, gets an AdministrationModule entry with a status. The result
 * carries the accepted changes, all issues and a SHA-256 digest of the plan inputs, and it is
 * writable only when nothing blocked it.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Schema;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Tools;

public sealed partial class AdministrationTools
{
    private async Task<AdministrationPlan> BuildPlanAsync(
        DbConnection connection,
        DbTransaction? transaction,
        ConnectionInfo info,
        CancellationToken ct,
        SourceSchemaRebuild? rebuild = null)
    {
        SchemaSnapshot snapshot = await SchemaCoordinator.SnapshotAsync(connection, transaction, info.Database, ct);
        // current starts as the live snapshot and is replaced by each accepted step's projected
        // snapshot, so later modules and views plan against the database as it would look after
        // earlier changes; snapshot itself stays the live state for the fingerprint and the view
        // probes.
        SchemaSnapshot current = snapshot;
        Dictionary<string, ModuleSchemaSynchronization.StoredVersion> versions =
            await ModuleSchemaSynchronization.ReadVersionsAsync(connection, snapshot, ct, transaction);
        // The journal table is found by a case-insensitive name match; when it does not exist,
        // null is passed.
        Dictionary<string, SchemaSourceJournal.Stamp> journal = await SchemaSourceJournal.ReadInstalledAsync(connection, transaction, info.Database,
            snapshot.Tables.SingleOrDefault(table => table.Name.Equals("g5_schema_sources", StringComparison.OrdinalIgnoreCase)), ct);
        LicenseStatus license = await licenses.StatusAsync(ct, false);
        string[] selected = synchronization.SelectedModules(license, versions);
        List<AdministrationModule> modules = [];
        List<SchemaChange> changes = [];
        bool blocked = false;
        int pending = 0;
        int repairedTables = 0;
        Dictionary<string, SchemaDefinition> tableSchemas = new(StringComparer.Ordinal);
        // In Views rebuild mode the loop runs over an empty array, so no table changes are
        // planned.
        foreach (string folder in rebuild?.Mode == SchemaRebuildMode.Views ? [] : selected)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A rebuild loads physical definitions, and the same tableSchemas dictionary is
                // shared by every folder in the loop.
                SchemaDefinition loaded = rebuild is null ? planner.Load(folder) : planner.LoadPhysical(folder, tableSchemas);
                // Views are stripped from the table plan because the view pass below plans them
                // separately.
                SchemaDefinition schema = loaded with { Views = [] };
                // Tables with a column of XML type InvoiceNumber or SettlementNumber are never planned
                // here. The matching invoice and settlement view issues are dropped next, so they
                // do not block the module.
                schema = schema with { Tables = ModuleSchemaSynchronization.LicensedTables(loaded.Tables, license)
                    .Where(table => !table.Columns.Any(column => column.XmlType.Equals("InvoiceNumber", StringComparison.OrdinalIgnoreCase))
                        && !table.Columns.Any(column => column.XmlType.Equals("SettlementNumber", StringComparison.OrdinalIgnoreCase)))
                    .ToArray() };
                schema = schema with { Issues = loaded.Issues
                    .Where(issue => !issue.Code.StartsWith("invoice_view_", StringComparison.Ordinal)
                        && !issue.Code.StartsWith("settlement_view_", StringComparison.Ordinal))
                    .ToArray() };
                // For a single-table rebuild only that table and the issues naming it, or no table
                // at all, are kept. Folders without it are skipped. repairedTables sums matches
                // across all folders and is checked after the loop.
                if (rebuild?.Table is string repairTable)
                {
                    SchemaTableDefinition[] tables = schema.Tables.Where(table => table.Name.Equals(repairTable, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (tables.Length == 0) continue;
                    repairedTables += tables.Length;
                    schema = schema with { Tables = tables, Issues = schema.Issues.Where(issue => issue.Table is null || issue.Table.Equals(repairTable, StringComparison.OrdinalIgnoreCase)).ToArray() };
                }
                LegacyModuleVersion desired = LegacyModuleVersion.Read(loaded.SourceDocument ?? forms.ReadConfig(folder));
                long? stored = versions.GetValueOrDefault(desired.Name)?.Number;
                // Single-table rebuilds never count as upgrades or recompiles, so they do not
                // raise pending.
                bool upgrade = rebuild?.Table is null && desired.NeedsUpgrade(stored);
                long? recorded = versions.GetValueOrDefault(SchemaCompilerRevision.Marker(desired.Name, false))?.Number;
                bool recompile = rebuild?.Table is null && SchemaCompilerRevision.NeedsRecompile(desired, stored, recorded);
                // Example: desired Number 5 and stored 6 gives ready through the last test. A
                // module with no stored version that needs no upgrade or recompile is not ready.
                bool ready = upgrade || recompile || rebuild is not null || stored == desired.Number + 1;
                // A module that is not ready only gets the tables still missing from current.
                // Tables that already exist as base tables are dropped from its schema.
                if (!ready)
                {
                    HashSet<string> present = current.Tables.Where(table => table.Kind is "BASE TABLE" or "table").Select(table => table.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    schema = schema with { Tables = schema.Tables.Where(table => !present.Contains(table.Name)).ToArray() };
                }
                SchemaPlan modulePlan = XmlSchemaPlanner.BuildPlan(schema, current, info.Database, false, ready, false);
                SchemaIssue[] moduleIssues = [.. modulePlan.Issues.Where(issue => issue.Code is not "legacy_sql_not_executed")];
                // complete is true when an error or an unsupported_table_condition issue exists.
                // Such a module is reported as blocked with zero changes and contributes nothing
                // to the plan.
                bool complete = moduleIssues.Any(issue => issue.Severity is "error" || issue.Code is "unsupported_table_condition");
                // Errors always block the whole plan, while an unsupported condition blocks it
                // only during a rebuild.
                blocked |= moduleIssues.Any(issue => issue.Severity is "error") || rebuild is not null && complete;
                // The status is chosen in order: blocked, then pending for an upgrade or
                // recompile, then current when the plan has no changes, otherwise repair.
                modules.Add(new(folder, desired.Name, desired.Text, Stored(stored), upgrade || recompile,
                    rebuild?.Table is null ? loaded.Tables.Count : schema.Tables.Count, 0, loaded.SourceHash,
                    complete ? "blocked" : upgrade || recompile ? "pending" : modulePlan.Changes.Count is 0 ? "current" : "repair", moduleIssues, complete ? 0 : modulePlan.Changes.Count, "config"));
                if (complete) continue;
                if (upgrade || recompile) pending++;
                // Projecting here lets the next module see tables this one will create.
                changes.AddRange(modulePlan.Changes); current = modulePlan.ProjectedSnapshot ?? current;
            }
            catch (Exception exception) when (exception is System.Xml.XmlException or IOException or UnauthorizedAccessException or ApiException)
            { SchemaIssue issue = new("error", "module_source_invalid", null, null, "Nie można odczytać wersjonowanego XML modułu."); modules.Add(new(folder, folder, "", null, true, 0, 0, SourceDigest(Path.Combine(forms.MergedRoot, folder, "config.xml")), "blocked", [issue], 0, "config")); }
        }
        if (rebuild?.BrokenView is string targetView)
        {
            // A broken-view repair adds one view entry; its status is repair only when the repair
            // plan is complete.
            SourceViewRepair repair = await synchronization.PlanBrokenViewAsync(connection, transaction, targetView, selected, snapshot, ct);
            LoadedModuleViewSource? source = repair.Source;
            modules.Add(new(repair.Folder, source?.Name ?? targetView, source?.Version ?? "", null, false, 0, 1,
                source?.SourceHash ?? "", repair.Plan.Complete ? "repair" : "blocked", repair.Plan.Issues, repair.Plan.Changes.Count, "view"));
            changes.AddRange(repair.Plan.Changes);
        }
        // Views are skipped in Tables mode and during a broken-view repair. Ordinal sorting by
        // file gives a fixed order between runs.
        var viewSources = (rebuild?.Mode == SchemaRebuildMode.Tables || rebuild?.BrokenView is not null ? [] : selected)
            .SelectMany(folder => synchronization.LoadViews(folder)).OrderBy(item => item.RelativeFile, StringComparer.Ordinal).ToList();
        HashSet<string> installedViews = new(StringComparer.Ordinal); Dictionary<string, string?> viewTopologies = new(StringComparer.Ordinal);
        // Each pass compiles every view source against current, which includes the views accepted
        // so far. The loop ends when a pass adds no change or more than 1000 changes have
        // accumulated.
        while (viewSources.Count > 0)
        {
            int progress = changes.Count;
            foreach (var item in viewSources)
            {
                var (folder, relativeFile, xmlView) = item;
                ct.ThrowIfCancellationRequested();
                // Documents whose root element is content are skipped and get no entry.
                if (xmlView.Document?.Root?.Name == "content") continue;
                string key = $"{folder}/{Path.GetFileName(relativeFile)}";
                // Entries are keyed by folder and file name and rebuilt on every pass. The
                // previous entry's upgrade flag and change count are carried into the new one.
                AdministrationModule? previous = modules.FirstOrDefault(module => module.Folder == key); modules.RemoveAll(module => module.Folder == key);
                // A non-numeric version or an empty name gives a blocked entry, named after the
                // file when the name is empty.
                if (!LegacyModuleVersion.TryParse(xmlView.Version, out long numericVersion) || xmlView.Name.Length == 0)
                    { modules.Add(new(key, xmlView.Name.Length == 0 ? Path.GetFileName(relativeFile) : xmlView.Name, xmlView.Version, null, true, 0, xmlView.ViewNames.Count, xmlView.SourceHash, "blocked", xmlView.Issues, 0, "view")); continue; }
                LegacyModuleVersion desired = new(xmlView.Name, xmlView.Version, numericVersion);
                long? stored = versions.GetValueOrDefault(desired.Name)?.Number;
                // dependentReady marks a view accepted in an earlier pass. For such a view,
                // outdated and source are forced false.
                bool dependentReady = installedViews.Contains(relativeFile);
                bool outdated = !dependentReady && desired.NeedsUpgrade(stored);
                long? recorded = versions.GetValueOrDefault(SchemaCompilerRevision.Marker(desired.Name, true))?.Number;
                // Journal keys hash the path relative to MergedRoot with forward slashes, so
                // Windows and Unix separators give the same key.
                string relativeKey = SchemaSourceJournal.Hash(Path.GetRelativePath(forms.MergedRoot, relativeFile).Replace('\\', '/'));
                SchemaSourceJournal.Stamp? journalStamp = journal.GetValueOrDefault(relativeKey);
                // source is set when a recompile is needed, or when the stored version matches the
                // installed form and the journal's recorded source differs from the current one
                // for the selected program.
                bool source = !dependentReady && (SchemaCompilerRevision.NeedsRecompile(desired, stored, recorded)
                    || stored == desired.Number + 1 && SchemaSourceJournal.ViewSource(xmlView, programs?.SelectedId) != journalStamp?.Source);
                SchemaSnapshot candidateSnapshot = current;
                var view = ModuleViewSource.Compile(xmlView, candidateSnapshot, true);
                string? shape = view.EffectiveShape;
                // The topology to compare comes from the earlier pass for an accepted view,
                // otherwise from the journal.
                string? knownTopology = dependentReady ? viewTopologies[relativeFile] : journalStamp?.Topology;
                bool known = stored == desired.Number + 1 || dependentReady && !(stored > desired.Number + 1);
                // A known view whose compiled shape differs from the recorded topology is
                // refreshed even without a version change.
                bool refresh = outdated || source || rebuild is not null && !dependentReady || known && shape is not null && shape != knownTopology;
                view = view.ForInstalledViews(refresh);
                blocked |= view.Issues.Any(issue => issue.Code == "object_kind_conflict");
                // For a complete view that needs no refresh, its existing views are probed in the
                // live database. Invalid ones are removed from the candidate snapshot, and the
                // view is compiled again without them.
                if (view.Complete && !refresh && !dependentReady)
                {
                    HashSet<string> existingViews = snapshot.Tables.Where(table => table.Kind == "VIEW").Select(table => table.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> invalid = await ModuleViewProbes.FindInvalidInTransactionAsync(connection, transaction, view.ViewNames.Where(existingViews.Contains).ToArray(), static (_, _) => { }, ct);
                    if (invalid.Count > 0)
                    {
                        candidateSnapshot = current with { Tables = current.Tables.Where(table => !invalid.Contains(table.Name)).ToArray() };
                        view = ModuleViewSource.Compile(xmlView, candidateSnapshot, false);
                    }
                }
                bool upgrade = outdated || source || previous?.NeedsUpgrade == true;
                // Changes add up across passes, so a view accepted twice reports the sum.
                int moduleChanges = (previous?.Changes ?? 0) +
                    (view.Complete ? view.Changes.Count : 0);
                modules.Add(new(key, xmlView.Name, xmlView.Version, Stored(stored), upgrade, 0, xmlView.ViewNames.Count,
                    xmlView.SourceHash, !view.Complete ? "blocked" : upgrade ? "pending" : moduleChanges > 0 ? "repair" : "current", view.Issues, moduleChanges, "view"));
                if (!view.Complete) continue;
                if (outdated || source) pending++;
                // The shape is recorded so later passes can detect a shape change caused by views
                // accepted after this one.
                changes.AddRange(view.Changes); current = ProjectViews(current, view.Changes); installedViews.Add(relativeFile); viewTopologies[relativeFile] = shape;
            }
            if (changes.Count == progress || changes.Count > 1000) break;
        }
        // Ordinal ordering keeps the digest independent of the order in which modules were
        // processed.
        var moduleKeys = modules.OrderBy(module => module.Folder, StringComparer.Ordinal).Select(module => new { module.Folder, module.Name, module.XmlVersion, module.SourceHash }).ToArray();
        bool synchronize = configuration.GetValue("SchemaSynchronizationEnabled", true);
        string fingerprint = XmlSchemaPlanner.Fingerprint("administration", snapshot, info.Database);
        // The digest ties the plan to the schema fingerprint, the module sources, the versions,
        // the license and the settings. Changes are hashed only for a rebuild.
        string digest = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { fingerprint, module = moduleKeys, rebuild, changes = rebuild is null ? null : changes, selected, editions = versions.OrderBy(entry => entry.Key, StringComparer.Ordinal).Select(entry => new { entry.Key, entry.Value.Number }).ToArray(), synchronize, edition = license.Product, licenseSeries = license.Series, developer = license.Developer, licenseEdition = license.EffectiveEdition, activeModules = license.CanUse, planSettlementPreview = 3 })));
        DateTimeOffset generated = DateTimeOffset.UtcNow;
        List<SchemaIssue> issues = [.. modules.SelectMany(module => module.Issues)];
        // A table rebuild needs exactly one XML definition across all folders. With zero or
        // several, the plan is blocked and its changes are discarded.
        if (rebuild?.Table is string tableName && repairedTables != 1)
        {
            blocked = true;
            changes.Clear();
            issues.Add(new("error", "schema_rebuild_table_source", tableName, null, repairedTables == 0
                ? "Brak dostępnej definicji XML wybranej tabeli."
                : "Wybrana tabela ma kilka dostępnych definicji XML."));
        }
        // During any rebuild, a single blocked module blocks the whole plan.
        blocked |= rebuild is not null && modules.Any(module => module.Status is "blocked");
        if (rebuild is not null)
        {
            string? repairTable = rebuild.Table;
            if (repairTable is not null)
            {
                string? missingColumn = rebuild.MissingColumn;
                // When the rebuild targets a missing column, the plan must contain an add_column
                // or dynamic_add_column change for that table and column; otherwise every change
                // is cleared.
                if (missingColumn is not null && !changes.Any(change =>
                        change.Table.Equals(repairTable, StringComparison.OrdinalIgnoreCase) &&
                        change.Kind is "add_column" or "dynamic_add_column" &&
                        missingColumn.Equals(change.Column, StringComparison.OrdinalIgnoreCase)))
                {
                    blocked = true;
                    changes.Clear();
                    issues.Add(new("error", "schema_rebuild_column_unavailable", repairTable, missingColumn,
                        "Plan z aktualnego XML nie dodaje wskazanej kolumny. Sprawdź, czy pole już istnieje lub wymaga korekty definicji."));
                }
            }
        }
        // Each blocked module records a diagnostic with status 422. The code is that of the
        // module's first error issue, or module_source_pending when it has none.
        foreach (AdministrationModule module in modules.Where(module => module.Status is "blocked"))
            errors.RecordDiagnostic("administration", "schema_plan/" + module.Name,
                module.Issues.FirstOrDefault(issue => issue.Severity == "error")?.Code ?? "module_source_pending",
                "Nie ukończono analizy definicji XML modułu " + module.Name + ". Sprawdź raport źródła w panelu administracyjnym.", 422);
        // This check also catches a view loop that stopped after passing 1000 changes.
        if (changes.Count > 1000) { blocked = true; issues.Add(new("error", "module_schema_too_large", null, null, "Plan przekracza limit 1000 zmian.")); }
        // Writing requires that nothing blocked the plan, that synchronization is enabled and that
        // the database allows administrative writes. The plan expires ten minutes after it is
        // generated.
        return new(info.Database, DatabaseSession.AdministrationConnectionId(info), digest, changes, modules, issues,
            !blocked && synchronize && database.AdministrationWriteAllowed(configuration, info),
            generated, generated.AddMinutes(10), pending);
    }
}
