/*
 * Nested helper classes for list actions, each holding the state that its database callbacks read
 * when they run inside a shared connection and transaction. The two Galveno classes recheck that
 * the list is still current before each read or claim, and a claim reuses the key of the batch set
 * on the shared scope. TrainingParticipantsRun validates license, access and script source hashes,
 * then snapshots rows, resolves a pending dialog and runs the script hook. Afterwards it writes
 * change reports for each selected record that differs. NativeXmlScope compares SQL targets and
 * table names with the list table, ignoring case.
 */
using System.Data.Common;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// State shared by batch reading and attachment claiming; readCurrent is invoked on every
    /// check, so each step compares against the latest list rather than a cached one.
    /// </summary>
    private sealed class GalvenoClaimScope
    {
        public NavigationItem list;
        public Func<NavigationItem> readCurrent;
        public NavigationListActionService service;
        public SourceThreadListWindow window;
        public NavigationContextRequest request;
        public DatabaseStatus status;
        public GalvenoBatch batch;

        internal void RequireCurrent()
        {
            // A source mismatch fails with InvalidConfirmation before the window check is reached.
            if (!NavigationCatalog.SameSource(list, readCurrent()))
            {
                throw InvalidConfirmation();
            }
            service._forms.RequireCurrentSourceListWindow(list, window);
        }

        internal Task<GalvenoBatch> ReadBatchAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, FormSessionScope scope, CancellationToken token)
        {
            // Validation runs before the query, so a stale list fails without touching the
            // database.
            RequireCurrent();
            return service._forms.ReadGalvenoBatchAsync(connection, transaction, info, request.SelectedIds, status, token);
        }
    }

    private sealed class GalvenoAttachmentClaim
    {
        public AttachmentItem item;
        public GalvenoClaimScope claimScope;

        internal Task<GalvenoClaim> ClaimAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, FormSessionScope scope, CancellationToken token)
        {
            // The current-list check is repeated for every attachment, and claimScope.batch must
            // already be set because its Key is passed to the claim.
            claimScope.RequireCurrent();
            return claimScope.service._forms.ClaimGalvenoAttachmentAsync(connection, transaction, info, item, claimScope.service._claimOwner, claimScope.batch.Key, token);
        }
    }

    private sealed class TrainingParticipantsScope
    {
        public Action? requireConfirmation;
        public NavigationListActionService service;
        public NavigationItem list;
        public NavigationContextAction action;
        public Pending confirmed;
        public NavigationContextRequest request;
        public FormSessionScope scope;

        /// <summary>
        /// True when the dialog stored under the entry's key and scope is no longer alive.
        /// </summary>
        internal bool IsDialogExpired(KeyValuePair<string, TrainingPending> p) =>
            !service._listDialogs.IsListVirtualDialogAlive(p.Key, p.Value.Scope);
    }

    private sealed class TrainingParticipantsRun
    {
        public IReadOnlyDictionary<string, string> sourceHashes;
        public TrainingPending? pending;
        public string target;
        public Dictionary<string, Dictionary<string, string>> before;
        public TrainingParticipantsScope scope;

        internal async Task<NavigationContextResult> ExecuteAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, FormSessionScope current, CancellationToken token)
        {
            // A null delegate skips the confirmation check.
            scope.requireConfirmation?.Invoke();
            var license = await scope.service._license.StatusAsync(token);
            SourceFormProgramAccess.Require(scope.service._program, scope.service._sourceRights, license, scope.list.Module, [scope.list.Table]);
            var script = scope.service.PrepareScript(scope.list, scope.action.Handler, license);
            RequireConfirmationSources(scope.confirmed, script.SourceHashes);
            NavigationTrainingDialog.RequireSource(script, scope.action.Handler);
            sourceHashes = script.SourceHashes;
            if (pending != null)
            {
                // Pending sources must match exactly: the same number of entries and an equal hash
                // for each key. For example, pending {A:h1} against script hashes {A:h1, B:h2}
                // fails on the count and throws 409.
                if (pending.Sources.Count != sourceHashes.Count || sourceHashes.Any(p => pending.Sources.GetValueOrDefault(p.Key) != p.Value))
                {
                    throw new ApiException(409, "list_source_changed", "Źródło listy zmieniło się. Otwórz opcję ponownie.", null);
                }
            }

            var execution = new PascalExecutionContext(new Dictionary<string, string>(), "0", scope.list.Table, "List") { LoginIdentity = new PascalLoginIdentity(current.UserId, current.BranchId) };
            // The script sees the license developer flag as the string "true" or "false".
            execution.HostValues["list:developer"] = license.Developer ? "true" : "false";
            var selected = new NavigationTrainingDialog(execution, scope.request.SelectedIds, scope.action.Handler);
            target = selected.Target;
            // Rows are captured before the dialog and hook run; they feed the fingerprint check
            // and the later before/after comparison.
            before = await TrainingRows(connection, transaction, info, scope.request.SelectedIds, token);
            FormService.ListVirtualResult? openDialog = null;
            var dialogToken = scope.request.DialogToken;
            if (dialogToken != null)
            {
                openDialog = scope.service._listDialogs.TakeListVirtualDialog(dialogToken, scope.scope);
                // The dialog and its pending entry are removed even when the dialog was declined;
                // a declined dialog then returns without running the hook.
                scope.service._trainingPending.TryRemove(dialogToken, out _);
                if (!openDialog.Accepted)
                {
                    return new NavigationContextResult(true, false, []);
                }
                // The fingerprint taken when the dialog opened must equal the current rows, so
                // edits made while the user was choosing cause a 409.
                if (pending.Rows != TrainingFingerprint(before))
                {
                    throw new ApiException(409, "list_dialog_records_changed", "Zaznaczone rekordy zmieniły się podczas wyboru. Otwórz opcję ponownie.", null);
                }
            }

            var host = new NavigationPascalHost(execution, connection, transaction, info, scope.request.SelectedIds, true, token, null,
                selected.ValidateWrite, scope.service._program, license, null, null, null, null, 200)
            {
                Buffers = new SourceRuntimeBuffers()
            };
            selected.Bind(host, openDialog);
            execution.Host = host;
            // The legacy audit snapshot is captured only when a dialog was taken; otherwise null
            // is passed to RecordAsync below.
            var legacyBefore = openDialog == null
                ? null
                : await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, false, token);
            // The hook receives the selected ids joined by ';' (for example 12 and 15 become
            // "12;15") and an empty second argument.
            ExecuteHook(script, scope.action.Handler, execution, [string.Join(';', scope.request.SelectedIds), ""]);
            if (!selected.OpenConsumed)
            {
                // The script must consume the participants dialog; a hook that never does fails
                // with 422.
                throw new ApiException(422, "training_dialog_contract", "Funkcja nie zakończyła oczekiwanego okna uczestników.", null);
            }
            if (execution.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
            {
                // A rollback request from the script throws here, before the after-snapshot and
                // any audit writes.
                throw PascalDatabaseHost.SourceAbortFailure(execution);
            }
            var after = await TrainingRows(connection, transaction, info, scope.request.SelectedIds, token);
            var audit = scope.service._xmlForms.Get(scope.list.Module, "dk_u_szkolenia:uczestnicy");
            foreach (var id in scope.request.SelectedIds)
            {
                // Indexing requires TrainingRows to return an entry for every selected id in both
                // snapshots; only ids with at least one change get a report and an audit record.
                var changes = LegacyChangeReports.Changes(audit, before[id], after[id]);
                if (changes.Length > 0)
                {
                    await LegacyChangeReports.AppendAsync(connection, transaction, info.Database, scope.service._forms.AdministrationUser, scope.list.Table, id, changes, scope.list.Variant, token);
                    await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, legacyBefore, scope.service._forms.AdministrationUser, current.BranchId, scope.list.Table, id, scope.list.Variant, false, true, token);
                }
            }
            return new NavigationContextResult(true, host.Refresh, execution.Messages.ToArray());
        }
    }

    private sealed partial class NativeXmlScope
    {
        public Action? requireConfirmation;
        public NavigationListActionService service;
        public NavigationItem list;
        public NavigationContextAction action;
        public NavigationContextRequest request;

        internal bool WritesOtherTable(string sql)
        {
            // A statement with no parsed target returns false, and table names are compared
            // ignoring case, so "Orders" and "ORDERS" count as the same table.
            var target = SourceNativeXmlUpdate.Target(sql);
            return target != null && !target.Equals(list.Table, StringComparison.OrdinalIgnoreCase);
        }

        internal bool UpdatesListTable(SourceNativeXmlUpdate plan) =>
            plan.Table.Equals(list.Table, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for any name that differs from the list table, ignoring case.
        /// </summary>
        internal bool IsOtherTable(string table) =>
            !table.Equals(list.Table, StringComparison.OrdinalIgnoreCase);
    }
}
