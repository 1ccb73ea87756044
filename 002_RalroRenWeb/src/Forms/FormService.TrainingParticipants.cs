/*
 * Runs a training's participants action inside a database transaction and audits what it changed.
 * TrainingParticipantsAction.RunAsync checks the license and program access, reads the selected
 * participant rows, and runs the form's Pascal handler on a NavigationPascalHost bound to a
 * training dialog. It then writes a change report and an audit entry for each participant row the
 * script altered. When pending state is present, its script hashes must match the freshly prepared
 * script. When a dialog token is present, its row fingerprint must also match the rows as now
 * read. The other nested classes only carry the service, lease, request and action between steps.
 */
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class TrainingParticipantsAction
    {
        public TrainingParticipantsCall call;

        public FormSessions.Lease lease;

        public FormSessionScope scope;

        public LegacyFormShowTable source;

        public NavigationContextAction action;

        /// <summary>
        /// State from an earlier pass of this action, or null; it holds the script hashes and row
        /// fingerprint the current pass must still match.
        /// </summary>
        public ChildTrainingPending? pending;

        /// <summary>
        /// Participant rows keyed by selected id, read before the script runs; they are diffed
        /// against a second read afterwards and fingerprinted against pending.Rows.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> before;

        public IReadOnlyDictionary<string, string> hashes;

        public string target;

        internal async System.Threading.Tasks.Task<NavigationContextResult> RunAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, System.Threading.CancellationToken token)
        {
            // A missing license status ends the action with 403, and a read-only license ends it
            // before anything is read or written.
            LicenseStatus licenseStatus = await call.service.RequireLicense(token);
            if (licenseStatus == null)
            {
                throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            }

            if (licenseStatus.ReadOnly)
            {
                throw LicenseService.ReadOnlyFailure();
            }

            call.service.RequireProgramAccess(lease.Plan.Form, licenseStatus);
            SourceFormProgramAccess.Require(call.service._configuration, call.service._programs, licenseStatus, call.module, "dk_u_szkolenia");
            // Both tables the action touches are checked before any row is read or written through
            // tx.
            await RequireTransactionalTable(c, tx, info.Database, lease.Plan.Form.Table, token);
            await RequireTransactionalTable(c, tx, info.Database, "dk_u_szkolenia", token);
            await call.service.ChildParentAsync(lease, source, c, tx, info, token, true);
            // Taken after the parent check and before the script runs, so it is the baseline for
            // both the fingerprint and the change reports.
            before = await NavigationListActionService.TrainingRows(c, tx, info, call.request.SelectedIds, token, call.parentId);

            PascalPreparedScript script = call.service._pascal.WithHostCapabilities(NavigationPascalHost.Capabilities).Prepare(call.service._catalog.ResolveScript(call.module, "uczestnicy_list.pas"), [action.Handler]);
            // When the diagnostics only report missing sources, the action ends without running
            // anything and returns an info message with no refresh.
            if (PascalMissingSource.OnlyMissing(script.Analysis.Diagnostics))
            {
                return new NavigationContextResult(true, false, [new PascalMessage("info", PascalMissingSource.Message(script.Analysis.Diagnostics))]);
            }

            NavigationTrainingDialog.RequireSource(script, action.Handler);
            hashes = script.SourceHashes;
            if (pending != null)
            {
                // Any difference fails: a different count, or the same keys with one changed hash,
                // both give 409.
                if (pending.Scripts.Count != hashes.Count || hashes.Any(p => pending.Scripts.GetValueOrDefault(p.Key) != p.Value))
                {
                    throw new ApiException(409, "child_context_source_changed", "Skrypt tabeli zmienił się. Otwórz opcję ponownie.");
                }
            }

            PascalExecutionContext context = new PascalExecutionContext(new Dictionary<string, string>(), "0", "dk_u_szkolenia", "List")
                { LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId) };
            context.HostValues["list:developer"] = (licenseStatus.Developer ? "true" : "false");
            NavigationTrainingDialog dialog = new NavigationTrainingDialog(context, call.request.SelectedIds, action.Handler);
            target = dialog.Target;
            FormService.ListVirtualResult virtualResult = null;
            string dialogToken = call.request.DialogToken;
            // The dialog result is taken and the pending entry is removed before checking
            // acceptance, so it is removed even when the user declined.
            if (dialogToken != null)
            {
                virtualResult = call.service.TakeListVirtualDialog(dialogToken, scope);
                call.service._childTrainingPending.TryRemove(dialogToken, out _);
                if (!virtualResult.Accepted)
                {
                    // A declined dialog ends the action with no writes, no messages and no
                    // refresh.
                    return new NavigationContextResult(true, false, Array.Empty<PascalMessage>());
                }

                // The rows must still produce the fingerprint saved when the dialog was opened,
                // otherwise the selection changed meanwhile.
                if (pending.Rows != NavigationListActionService.TrainingFingerprint(before))
                {
                    throw new ApiException(409, "child_context_rows_changed", "Zaznaczone rekordy zmieniły się podczas wyboru. Otwórz opcję ponownie.");
                }
            }

            NavigationPascalHost host = new NavigationPascalHost(context, c, tx, info, call.request.SelectedIds, true, token, null, dialog.ValidateWrite, call.service._configuration, licenseStatus);
            host.Buffers = new SourceRuntimeBuffers();
            await call.service.ApplyChildSourceOptionsAsync(c, tx, info, call.request, source, lease, host, action, licenseStatus, token);
            // virtualResult is null when no dialog token was sent.
            dialog.Bind(host, virtualResult);
            context.Host = host;

            long? auditId = null;
            if (virtualResult != null)
            {
                // An audit capture is taken only on a pass that carries a dialog answer, so
                // auditId stays null otherwise.
                auditId = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, token);
            }

            // The handler gets all selected ids as one ';'-joined argument; for example, ids 5 and
            // 9 become "5;9".
            script.ForHooks(action.Handler).Execute(action.Handler, context, [string.Join(';', call.request.SelectedIds)]);
            // The script must have consumed the dialog opening; otherwise the action fails with
            // 422.
            if (!dialog.OpenConsumed)
            {
                throw new ApiException(422, "training_dialog_contract", "Funkcja nie zakończyła źródłowego okna uczestników.");
            }

            // A script that flagged a required rollback is turned into a failure, so nothing after
            // this point runs.
            if (context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
            {
                throw PascalDatabaseHost.SourceAbortFailure(context);
            }

            Dictionary<string, Dictionary<string, string>> after = await NavigationListActionService.TrainingRows(c, tx, info, call.request.SelectedIds, token, call.parentId);
            XmlForm form = call.service._catalog.Get(call.module, "dk_u_szkolenia:uczestnicy");
            foreach (string id in call.request.SelectedIds)
            {
                // Each selected id must be present in both snapshots, since the dictionary indexer
                // throws for a missing key. An empty diff skips the id, so only changed
                // participants get a report and an audit record.
                string text = LegacyChangeReports.Changes(form, before[id], after[id]);
                if (text.Length == 0)
                {
                    continue;
                }

                await LegacyChangeReports.AppendAsync(c, tx, info.Database, call.service._database.AdministrationUser, "dk_u_szkolenia", id, text, "uczestnicy", token);
                await LegacyRecordAudit.RecordAsync(c, tx, info.Database, auditId, call.service._database.AdministrationUser, scope.BranchId, "dk_u_szkolenia", id, "uczestnicy", false, true, token);
            }

            // Whether the caller refreshes is decided by the host, and the messages come from the
            // script run.
            return new NavigationContextResult(true, host.Refresh, context.Messages.ToArray());
        }
    }

    // The training participants' action as TrainingParticipantsAction runs it: the service, the module, the request and
    // the training the participants belong to.
    private sealed class TrainingParticipantsCall
    {
        public FormService service;

        public string module;

        public ChildContextRequest request;

        public string parentId;
    }

    /// <summary>
    /// Carries the service, lease, session, source table, request and action for a child-context
    /// action.
    /// </summary>
    private sealed class ChildContextActionScope
    {
        public FormService service;

        public FormSessions.Lease lease;

        public FormSessionScope scope;

        public LegacyFormShowTable source;

        public ChildContextRequest request;

        public NavigationContextAction action;
    }

    private sealed partial class ChildXmlUpdateRun
    {
        public FormService service;

        public FormSessions.Lease lease;

        public LegacyFormShowTable source;

        public InvoiceDraftSnapshot invoiceDraft;

        public FormSessionScope scope;

        public NavigationContextAction action;

        public ChildContextRequest request;

        /// <summary>
        /// Each pair holds a Python statement and the native XML update it goes with.
        /// </summary>
        public (string Python, SourceNativeXmlUpdate Update)[] statements;

        public bool onlyHide;

        public IReadOnlyList<Dictionary<string, string>> refreshedRows;

        public Func<NavigationContextAction, bool> matchAction;

        /// <summary>
        /// Entries match on Key alone, so two actions with the same key count as the same action.
        /// </summary>
        internal bool MatchesAction(NavigationContextAction entry)
        {
            return entry.Key == action.Key;
        }
    }
}
