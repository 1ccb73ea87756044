/*
 * Applies a reviewed administration plan, in one of two ways. Maintenance defaults go to their own
 * routine. Otherwise rebuild access and the maintenance source are checked, the plan is rebuilt
 * from current state and its fingerprint compared with the reviewed one, and then synchronisation
 * or a rebuild runs with authorisation before each step. Stored plans are removed afterwards on
 * both paths, whether the apply succeeds or throws. The nested filter classes each hold one value
 * for predicates over tables, issues and modules.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Tools;

public sealed partial class AdministrationTools
{
    private sealed class TableNameFilter
    {
        public string tableName = null!;
        internal bool MatchesTable(SchemaTableDefinition table) => table.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// An issue with no table counts as applying to every table. Otherwise the names are
        /// compared ignoring case.
        /// </summary>
        internal bool AppliesToTable(SchemaIssue issue) => issue.Table == null || issue.Table.Equals(tableName, StringComparison.OrdinalIgnoreCase);
    }
    private sealed class MissingTableFilter
    {
        public HashSet<string> present = null!;
        /// <summary>
        /// Whether the match ignores case depends on the comparer the present set was built with.
        /// </summary>
        internal bool IsMissing(SchemaTableDefinition table) => !present.Contains(table.Name);
    }
    private sealed class ViewModuleFilter
    {
        public string key = null!;
        internal bool MatchesFolderView(AdministrationModule module) => module.Folder == key && module.Kind == "view";
        internal bool IsFolderView(AdministrationModule module) => module.Folder == key && module.Kind == "view";
    }
    private sealed class ValidTableFilter
    {
        public HashSet<string> invalid = null!;
        internal bool IsValid(SchemaExistingTable table) => !invalid.Contains(table.Name);
    }

    /// <summary>
    /// Applies a plan that ApplyAsync has matched to its session: maintenance defaults, or the
    /// module synchronisation or rebuild, re-planned and compared with the reviewed fingerprint.
    /// </summary>
    private async Task<object> ApplyPlanAsync(DbConnection connection, ConnectionInfo info, string fingerprint,
        SourceSchemaRebuild? rebuild, bool maintenanceDefaults, CancellationToken token)
    {
            if (maintenanceDefaults)
            {
                // Only this fingerprint's stored plan is removed here, even when applying the
                // defaults throws.
                try { return await ApplyMaintenanceDefaultsAsync(connection, info, fingerprint, token); }
                finally { lock (_planGate) _plans.Remove(fingerprint); }
            }
            RequireRebuildAccess(rebuild);
            string? maintenanceSource = rebuild?.MaintenanceSource;
            if (maintenanceSource is not null) await RequireCurrentMaintenanceTableSourceAsync(maintenanceSource, token);
            AdministrationPlan plan = await BuildPlanAsync(connection, null, info, token, rebuild);
            // The comparison is ordinal, so any difference in the rebuilt fingerprint rejects the
            // apply with 409 and the plan must be prepared again.
            if (!string.Equals(plan.Fingerprint, fingerprint, StringComparison.Ordinal))
                throw new ApiException(409, "administration_plan_changed", "XML, wersje modułów lub struktura bazy zmieniły się. Przygotuj plan ponownie.");
            if (!plan.CanApply)
                throw new ApiException(422, "administration_plan_blocked", "Plan zawiera konflikt lub aktualizacje są wyłączone. Sprawdź raport modułów.");
            // Runs before each step. When both a maintenance source and a table are set, it
            // re-checks that source and scopes authorisation to that single table. Otherwise it
            // passes null tables.
            async Task AuthorizeRebuildStepAsync(CancellationToken cancellation)
            {
                RequireRebuildAccess(rebuild);
                if (rebuild?.MaintenanceSource is string source && rebuild.Table is string table)
                {
                    await RequireCurrentMaintenanceTableSourceAsync(source, cancellation);
                    await database.AuthorizeSchemaStepAsync(connection, info, configuration, cancellation, null, null, [table]);
                }
                else
                    await database.AuthorizeSchemaStepAsync(connection, info, configuration, cancellation, null, null, null);
            }
            try {
            synchronization.InvalidateSourceIndex();
            // In a rebuild, the callback aborts with 409 if any emitted change is not in this
            // reviewed set.
            HashSet<SchemaChange> reviewed = plan.Changes.ToHashSet();
            // Synchronisation is called with true and a callback that authorises each
            // transaction's tables. Its final callback does nothing.
            var result = rebuild is {} planned ? await synchronization.RebuildAsync(connection, info, planned, AuthorizeRebuildStepAsync, null, token, changes => { if (changes.Any(change => !reviewed.Contains(change))) throw new ApiException(409, "administration_plan_changed", "Odbudowa wymaga nowych poleceń. Przygotuj i sprawdź plan ponownie."); }) : await synchronization.SynchronizeAsync(connection, info, true, token, AuthorizeRebuildStepAsync,
                (transaction, tables, cancellation) => database.AuthorizeSchemaStepAsync(connection, info, configuration, cancellation, null, transaction, tables), _ => { });
            // The reported catalog revision is the current revision plus one.
            return new { status = result.Status, result.Changes, result.Modules, diagnostics = result.Diagnostic, catalogRevision = database.AdministrationCatalogRevision + 1 };
        }
        finally {
            // Clears every stored plan, not just this fingerprint, whether the apply succeeded or
            // threw.
            lock (_planGate) _plans.Clear();
        }
    }
}
