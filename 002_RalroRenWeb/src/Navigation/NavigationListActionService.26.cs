using System.Data.Common;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    private sealed partial class ResourcePlannerCallback
    {
        internal async Task<SourceResourcePlannerHookResult> ExecuteAsync(
            DbConnection connection,
            DbTransaction transaction,
            ConnectionInfo info,
            SourceResourcePlannerDefinition source,
            SourceResourcePlannerSelection selection,
            PascalLoginIdentity identity,
            CancellationToken token)
        {
            var license = await aimn._license.StatusAsync(token);
            var plan = SourceResourcePlannerHook.Prepare(source, aimn._charset, scriptModule =>
            {
                // Each module the script pulls in is checked; a null rights object skips only the
                // rights check, while the program module configuration is always required.
                if (!Programs.ProgramSelection.ConfiguredModule(aimn._program, scriptModule) || aimn._sourceRights?.AllowsModule(scriptModule, license) == false)
                {
                    throw new ApiException(403, "resource_planner_script_access", "Bieżący program nie udostępnia modułu skryptu planera: " + scriptModule + ".", null);
                }
            });
            // No plan means there is nothing to run; but if a question is pending, the callback
            // existed when it was asked, so its disappearance is a conflict, not success.
            if (plan == null)
            {
                if (pending != null)
                {
                    throw new ApiException(409, "resource_planner_script_changed", "Callback planera zmienił się podczas pytania.", null);
                }
                return new SourceResourcePlannerHookResult(true, []);
            }
            var script = NavigationCatalog.ReadListScript(source.Module, source.Script);
            // The form scope check uses the module of the list script read from the catalog, which
            // may differ from the source module.
            await aimn._forms.RequireFormScopeAsync(connection, transaction, info, script.Module, source.Table + ":resource_planner_script", "List", null, token);
            // Hashes are sorted by key with ordinal comparison so the digest does not depend on
            // dictionary order or culture; the same script and uses always give the same value.
            scriptHash = ResourceDigest(plan.SourceHashes.OrderBy(item => item.Key, StringComparer.Ordinal).ToArray());
            // A resumed run must see exactly the script that produced the earlier questions,
            // otherwise answers could be applied to different code.
            if (pending != null && pending.Script != scriptHash)
            {
                throw new ApiException(409, "resource_planner_script_changed", "Skrypt lub jego uses zmienił się podczas pytania. Uruchom operację ponownie.", null);
            }
            var execution = new PascalExecutionContext(new Dictionary<string, string>(), "0", source.Table, "planner")
            {
                LoginIdentity = identity
            };
            var host = new NavigationPascalHost(
                execution, connection, transaction, info, [], false, token, answers,
                null, aimn._program, license,
                sql => aimn._forms.ResourcePlannerCallbackReadAsync(connection, transaction, info, sql, token).GetAwaiter().GetResult(),
                null, null, null, 200)
            {
                AllowsSourceFunction = name => ResourceCallbackFunctions.Contains(name),
                AllowsDatabaseMember = (name, _) => ResourceCallbackDatabase.Contains(name),
                ObserveInput = (input, index) =>
                {
                    // The index is zero-based, so at most 16 questions (indexes 0 to 15) are
                    // allowed per callback run.
                    if (index >= 16)
                    {
                        throw new ApiException(422, "resource_planner_input_limit", "Callback przekroczył 16 pytań.", null);
                    }
                    var fingerprint = ResourceDigest(input);
                    // Questions are compared by position with the fingerprints recorded when the
                    // user was first asked; a question beyond the recorded count is new and is
                    // only recorded, not compared.
                    if (pending != null && index < pending.Questions.Count && pending.Questions[index] != fingerprint)
                    {
                        throw new ApiException(409, "resource_planner_input_changed", "Treść pytania lub proponowane dane zmieniły się. Uruchom operację ponownie.", null);
                    }
                    observedQuestions.Add(fingerprint);
                }
            };
            execution.Host = host;
            // Database variables are loaded only when the plan reads them, either by known keys or
            // dynamically.
            if (plan.DatabaseVariableKeys.Count > 0 || plan.RequiresDynamicDatabaseVariables)
            {
                host.PopulateSourceVariables();
            }
            var resolved = SourceResourcePlannerHook.Execute(plan, execution, selection.Start, selection.End, selection.Resource);
            // Every stored answer must have been consumed by a question; leftover answers mean the
            // callback now asks fewer questions than when the answers were given, so the run is
            // rejected rather than applied with stale input.
            if (observedQuestions.Count != answers.Count)
            {
                throw new ApiException(409, "resource_planner_input_changed", "Callback nie wykorzystał wcześniej udzielonych odpowiedzi. Uruchom go ponownie.", null);
            }
            return new SourceResourcePlannerHookResult(resolved, execution.Messages.ToArray());
        }
    }

    private sealed class GalvenoClaimScope
    {
        public NavigationItem list;
        public Func<NavigationItem> readCurrent;
        public NavigationListActionService service;
        public SourceThreadListWindow window;
        public NavigationContextRequest request;
        public DatabaseStatus status;
        public GalvenoBatch batch;

        /// <summary>
        /// Both the list definition and its window must still match what the user confirmed; this
        /// runs before every batch read and every claim inside the transaction.
        /// </summary>
        internal void RequireCurrent()
        {
            if (!NavigationCatalog.SameSource(list, readCurrent()))
            {
                throw InvalidConfirmation();
            }
            service._forms.RequireCurrentSourceListWindow(list, window);
        }

        internal Task<GalvenoBatch> ReadBatchAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, FormSessionScope scope, CancellationToken token)
        {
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
            claimScope.RequireCurrent();
            // Each claim rechecks the scope first, so a list change between claims stops the
            // remaining claims.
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
        /// A pending dialog counts as expired once its virtual dialog is no longer alive for its
        /// scope.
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
            scope.requireConfirmation?.Invoke();
            var license = await scope.service._license.StatusAsync(token);
            SourceFormProgramAccess.Require(scope.service._program, scope.service._sourceRights, license, scope.list.Module, [scope.list.Table]);
            var script = scope.service.PrepareScript(scope.list, scope.action.Handler, license);
            RequireConfirmationSources(scope.confirmed, script.SourceHashes);
            NavigationTrainingDialog.RequireSource(script, scope.action.Handler);
            sourceHashes = script.SourceHashes;
            if (pending != null)
            {
                // Source hashes must match in count and value; comparing only values would miss a
                // script that gained or lost a source.
                if (pending.Sources.Count != sourceHashes.Count || sourceHashes.Any(p => pending.Sources.GetValueOrDefault(p.Key) != p.Value))
                {
                    throw new ApiException(409, "list_source_changed", "Źródło listy zmieniło się. Otwórz opcję ponownie.", null);
                }
            }

            var execution = new PascalExecutionContext(new Dictionary<string, string>(), "0", scope.list.Table, "List") { LoginIdentity = new PascalLoginIdentity(current.UserId, current.BranchId) };
            execution.HostValues["list:developer"] = license.Developer ? "true" : "false";
            var selected = new NavigationTrainingDialog(execution, scope.request.SelectedIds, scope.action.Handler);
            target = selected.Target;
            before = await TrainingRows(connection, transaction, info, scope.request.SelectedIds, token);
            FormService.ListVirtualResult? openDialog = null;
            var dialogToken = scope.request.DialogToken;
            if (dialogToken != null)
            {
                // The dialog is taken and its pending entry removed before the accepted check, so
                // a token can be used once whether the user accepted or cancelled.
                openDialog = scope.service._listDialogs.TakeListVirtualDialog(dialogToken, scope.scope);
                scope.service._trainingPending.TryRemove(dialogToken, out _);
                if (!openDialog.Accepted)
                {
                    // A cancelled dialog ends successfully with no refresh and no messages.
                    return new NavigationContextResult(true, false, []);
                }
                // Rows captured before the dialog opened must equal the current rows, so edits
                // made while the user was choosing are not overwritten.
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
            // Legacy record state is captured only when a dialog result is applied, since only
            // then can the hook write.
            var legacyBefore = openDialog == null
                ? null
                : await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, false, token);
            // The hook receives the selected ids joined with ';' and an empty second argument,
            // e.g. ids 5 and 9 give "5;9".
            ExecuteHook(script, scope.action.Handler, execution, [string.Join(';', scope.request.SelectedIds), ""]);
            // The handler must consume the opened dialog; otherwise its contract with the
            // participant window was not kept.
            if (!selected.OpenConsumed)
            {
                throw new ApiException(422, "training_dialog_contract", "Funkcja nie zakończyła oczekiwanego okna uczestników.", null);
            }
            // A script that requested a rollback aborts here, before change reports are written,
            // so the transaction is not committed.
            if (execution.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
            {
                throw PascalDatabaseHost.SourceAbortFailure(execution);
            }
            var after = await TrainingRows(connection, transaction, info, scope.request.SelectedIds, token);
            var audit = scope.service._xmlForms.Get(scope.list.Module, "dk_u_szkolenia:uczestnicy");
            foreach (var id in scope.request.SelectedIds)
            {
                // Change reports use the participants form definition to decide which field
                // differences are logged; records with no differences get no entries.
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
            // A statement whose target cannot be determined is not counted as writing another
            // table.
            var target = SourceNativeXmlUpdate.Target(sql);
            // Table names are compared case-insensitively, so "Orders" and "ORDERS" count as the
            // list table.
            return target != null && !target.Equals(list.Table, StringComparison.OrdinalIgnoreCase);
        }

        internal bool UpdatesListTable(SourceNativeXmlUpdate plan) =>
            plan.Table.Equals(list.Table, StringComparison.OrdinalIgnoreCase);

        internal bool IsOtherTable(string table) =>
            !table.Equals(list.Table, StringComparison.OrdinalIgnoreCase);
    }
}
