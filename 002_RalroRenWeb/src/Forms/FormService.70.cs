using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Buffers.Text;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Integrations;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using MySqlConnector;
using ZXing.QrCode;
using ZXing;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Devices;
using static RalroRen.Web.Forms.SourceOperationalForms;
using static RalroRen.Web.Forms.SourceSetupForms;
using Microsoft.AspNetCore.Http;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Actions are matched by exact ordinal string equality, so a null closeAction matches only
    /// entries whose Action is null.
    /// </summary>
    private sealed class CloseActionFilter
    {
        public string closeAction;

        public CloseActionFilter()
        {
        }

        internal bool Matches(SourceSqlFormEvent entry)
        {
            return entry.Action == closeAction;
        }
    }

    private sealed partial class SourceHostCallbacks
    {
        public SetupFormPascalHost setupHost;

        public InvoiceFormPascalHost confirmationHost;

        public InvoiceFormPascalHost sourceHost;

        public InvoiceFormPascalHost invoiceHost;

        public cjp owner;

        public SourceHostCallbacks()
        {
        }

        internal ValueTask<object> InvokeSetupHostAsync(string name, IReadOnlyList<object> arguments)
        {
            if (SourceFormOpenArguments.IsNoParent(name))
            {
                // Functions the setup host does not declare for this argument count are invoked on
                // it synchronously, without waiting.
                if (!SetupFormPascalHost.Capabilities.SupportsFunction(name, arguments.Count))
                    return ValueTask.FromResult(setupHost.Invoke(name, arguments));

                var site = owner.atlw.atlt.atlm.context.ActiveHostCallSite;
                // The flow waits on resolving the open unless the active call site is the terminal
                // host statement of the only hook. With no active site, the call falls through to
                // the checks below.
                if (site != null && !owner.atlw.atlt.atlm.eventPlan.Scripts.Any(script => owner.atlw.atlt.atlm.eventPlan.Hooks.Count == 1 && script.Script.IsTerminalHostStatement(site, owner.atlw.atlt.atlm.eventPlan.Hooks[0])))
                    return owner.atlw.atlt.atlm.flow.Wait(owner.atlw.atlt.atlm.atkk.ResolveSourceOpen(owner.atlw.atlt.atlm.lease.Plan.Form, owner.atlw.atlt.atlm.lease.Scope with { RecordId = owner.atlw.atlt.atlm.context.RecordId }, owner.atlw.atlt.atlm.context, owner.atlw.atlt.atlm.eventPlan, SourceFormOpenArguments.NoParent(arguments), owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info, owner.atlw.atlt.atlm.license, owner.atlw.atlt.token, owner.atlw.atlt.atlm.flow.Token, owner.atlw.atlt.atlm.lease.Id, false));
            }

            if (owner.atlw.atlt.atlm.atkk.rba != null
                && name.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase))
            {
                // ImportujKursy takes no arguments. Any argument gives a 422 before the settings
                // question or the import scope is touched.
                if (arguments.Count != 0)
                    throw new ApiException(422, "reference_import_arguments", "ImportujKursy nie przyjmuje argumentów.");
                setupHost.Database.SettingsQuestion(Array.Empty<object>());
                owner.atlw.atlt.atlm.referenceScope = owner.atlw.atlt.atlm.atkk.rao.ReferenceImportScope(owner.atlw.atlt.info);
                return owner.atlw.atlt.atlm.flow.WaitReference();
            }

            // The typed async path is tried first. Otherwise the call runs synchronously, and only
            // a settings confirmation is turned into a wait.
            if (owner.atlw.atlt.atlm.context.Host is SetupFormPascalHost typed && typed.TryInvokeAsync(name, arguments, out var valueTask))
                return valueTask;

            try
            {
                return ValueTask.FromResult(owner.atlw.atlt.atlm.context.Host.Invoke(name, arguments));
            }
            catch (NativeFormConfirmation confirmation) when (confirmation.Question.InputType == "settings")
            {
                return owner.atlw.atlt.atlm.flow.WaitQuestion(confirmation.Question);
            }
        }

        internal object OpenFiscalDrawer()
        {
            // Without the shared fiscal host, the drawer cannot be queued, so the call fails with
            // 422 before the device settings are read.
            if (owner.atlw.atlt.atlm.atkk.raz == null)
                throw new ApiException(422, "fiscal_drawer_context", "Brak wspólnego hosta drukarki fiskalnej.");

            var settings = new DeviceSettings(owner.atlw.atlt.atlm.atkk.rap).GetAsync(owner.atlw.atlt.token).GetAwaiter().GetResult();
            settings.Validate(true);
            // Only the ELZAB protocol asks this question. Only a result of 6 counts as consent,
            // and every other protocol passes straight through.
            var elzabOk = settings.Protocol != "elzab" || confirmationHost.ConfirmSourceAction(new object?[] { "Czy drukarka ELZAB nie ma otwartego paragonu? Inicjalizacja biblioteki może go anulować. Kontynuować otwarcie szuflady?", "Szuflada ELZAB", 36 }) == 6;
            if (!elzabOk)
            {
                // Cancelling is not an error. The user gets an info message and the script
                // receives nil instead of an exception.
                owner.atlw.atlt.atlm.context.Messages.Add(new PascalMessage("info", "Anulowano otwarcie szuflady."));
                return PascalNil.Instance;
            }
            var drawer = SourceFiscalDrawer.Queue(owner.atlw.atlt.atlm.context, settings, elzabOk);
            return drawer;
        }

        internal ValueTask<object> RefreshKsefXml(IReadOnlyList<object> args)
        {
            return owner.atlw.atlt.atlm.atkk.RefreshKsefXmlAsync(owner.atlw.atlt.atlm.lease.Plan.Form, owner.atlw.atlt.atlm.scope, owner.atlw.atlt.atlm.context, confirmationHost.Database, owner.storedBefore, owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info, args, owner.atlw.atlt.token);
        }

        internal object SelectSourceRecord(IReadOnlyList<object> arguments, bool resultList)
        {
            var selection = NativeSourceSelection.Read(owner.atlw.atlt.atlm.lease.Plan.Form, arguments, owner.atlw.atlt.atlm.context.ActiveHostCallSite, owner.atlw.atlt.atlm.eventPlan.IsPrint) with { ReturnsList = resultList };
            var resolved = owner.atlw.atlt.atlm.atkk.SelectionTarget(selection, owner.atlw.atlt.atlm.license);
            selection = selection with { TargetFingerprint = resolved.Fingerprint, PageName = resolved.PageName, Tabbed = resolved.Tabs.Count > 1 };
            owner.atlw.atlt.atlm.atkk.rao.RequireTableAllowedAsync(resolved.Form.Table, owner.atlw.atlt.token).GetAwaiter().GetResult();
            // On the first pass there is no selection answer, or part of the flow is already
            // committed. Throwing NativeFormSelection hands the choice to the client, and the
            // answer is read only when the callback runs again with a selection present.
            if ((owner.atlw.atlt.atlm.flow?.HasCommittedSegment ?? false) || owner.atlw.atlt.atlm.selection == null)
                throw new NativeFormSelection(selection);

            var answer = selection.ValidateAnswer(owner.atlw.atlt.atlm.selection.Answer(selection));
            // The target is resolved again with the tab from the answer, because the chosen tab
            // can point to a different table than the first resolution.
            resolved = owner.atlw.atlt.atlm.atkk.SelectionTarget(selection, owner.atlw.atlt.atlm.license, owner.atlw.atlt.atlm.selection.Tab);
            // "0" means no record was chosen. The correction table check, the row requirement, the
            // manual correction check and buffer 80 are all skipped for it, and so is the
            // production id below.
            if (answer != "0")
            {
                if (owner.atlw.atlt.atlm.stageCorrectionSelection && resolved.Table != StockLabelTable)
                    throw CorrectionSelectionFailure();
                owner.atlw.atlt.atlm.atkk.RequireSelectionRow(owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info, resolved, answer, owner.atlw.atlt.token).GetAwaiter().GetResult();
                // The manual correction target is checked only for the correction basis hook on
                // dk_faktury. The flag tells the check whether the form key is the purchase
                // variant.
                if (owner.atlw.atlt.atlm.manualInvoiceCorrectionBasis == SelectCorrectionBasisHook && resolved.Table == "dk_faktury")
                    RequireManualCorrectionTargetAsync(answer, owner.atlw.atlt.atlm.lease.Plan.Form.Key == "dk_faktury:idzakupowa", owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info, owner.atlw.atlt.token).GetAwaiter().GetResult();
                sourceHost.Buffers.Set(80, resolved.Table);
            }
            if (answer != "0" && selection.Table == "dk_produkcja")
                owner.atlw.atlt.atlm.context.HostValues["native:selection:production:id"] = answer;
            return selection.Result(answer, resolved.Table, resolved.PageName);
        }

        internal string SelectSourceRecordId(IReadOnlyList<object> arguments)
        {
            // With resultList false, the result is expected to be a string id, and the cast throws
            // otherwise.
            return (string)SelectSourceRecord(arguments, false);
        }

        internal object SelectSourceRecordList(IReadOnlyList<object> arguments)
        {
            return SelectSourceRecord(arguments, true);
        }

        internal string ReloadRecord(IReadOnlyList<object> arguments)
        {
            // A virtual list dialog has no physical record to reload, so reloading it is refused.
            if (owner.atlw.atlt.atlm.context.HostValues.ContainsKey("native:virtual-result-dialog"))
                throw new ApiException(422, "list_dialog_virtual_record", "Wirtualne okno listy nie otwiera rekordu fizycznego.");

            var id = Convert.ToString(arguments[0], CultureInfo.InvariantCulture) ?? "";
            ValidateId(id, allowRoot: true);
            owner.atlw.atlt.atlm.atkk.rao.RequireFormScopeAsync(owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info, owner.atlw.atlt.atlm.module, owner.atlw.atlt.atlm.key, id, token: owner.atlw.atlt.token).GetAwaiter().GetResult();
            // Id "0" reloads an empty row without reading the table, and the event version below
            // is cleared for it. For any other id, a missing row gives a 404.
            var row = id == "0"
                ? new Dictionary<string, string>()
                : ReadRecord(owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info.Database, owner.atlw.atlt.atlm.lease.Plan.Form.Table, id, token: owner.atlw.atlt.token, physicalKeyName: PhysicalKeyName(owner.atlw.atlt.atlm.context))
                    .GetAwaiter().GetResult() ?? throw new ApiException(404, "record_missing", "Rekord odświeżanego formularza już nie istnieje.");
            if (owner.atlw.atlt.atlm.lease.Plan.NativeSetup)
                SourceSetupForms.ValidateRow(owner.atlw.atlt.atlm.lease.Plan.Form, id, row);
            owner.atlw.atlt.atlm.lease.Plan.ReloadWithoutHooks(
                owner.atlw.atlt.atlm.context,
                id,
                WireValues(owner.atlw.atlt.atlm.lease.Plan.Form, owner.atlw.atlt.atlm.context, row),
                arguments.Count > 1 && (Convert.ToString(arguments[1], CultureInfo.InvariantCulture) ?? "").Contains("noclear", StringComparison.Ordinal));
            owner.atlw.atlt.atlm.eventVersion = id == "0" ? null : Version(row);
            // The tables are refreshed only after the reload and the new version are in place.
            invoiceHost.Invoke("RefreshAllTables", Array.Empty<object>());
            return id;
        }

        internal long SaveRecord(bool closeAfter)
        {
            if (owner.atlw.atlt.atlm.readOnly)
                throw ReadOnlyFormFailure();
            if (owner.atlw.atlt.atlm.context.HostValues.ContainsKey("native:virtual-result-dialog"))
                throw new ApiException(422, "list_dialog_virtual_record", "Wirtualne okno listy zwraca wynik przez przycisk zatwierdzenia.");
            // The used flag is set before any work. A second save in the same run is then refused
            // even if this one throws. The active flag is cleared in finally whatever the outcome.
            RequireSourceSaveAvailable(owner.atlw.atlt.atlm.context, owner.atlw.atlt.atlm.sourceSaveUsed);
            owner.atlw.atlt.atlm.sourceSaveUsed = true;
            owner.atlw.atlt.atlm.sourceSaveActive = true;
            try
            {
                var columns = Columns(owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info.Database, owner.atlw.atlt.atlm.lease.Plan.Form.Table, owner.atlw.atlt.token).GetAwaiter().GetResult();
                RequireTransactionalTable(owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info.Database, owner.atlw.atlt.atlm.lease.Plan.Form.Table, owner.atlw.atlt.token).GetAwaiter().GetResult();
                var values = owner.atlw.atlt.atlm.lease.Plan.Form.Fields
                    .Where(field => !field.ReadOnly && owner.atlw.atlt.atlm.context.Values.ContainsKey(field.Name))
                    .ToDictionary(field => field.Name, field => owner.atlw.atlt.atlm.context.Values[field.Name], StringComparer.OrdinalIgnoreCase);
                var save = owner.atlw.atlt.atlm.atkk.SaveInTransactionAsync(new PreparedForm(owner.atlw.atlt.atlm.lease.Plan, SelectorDefinitions(owner.atlw.atlt.atlm.lease.Plan)), owner.atlw.atlt.atlm.context, new SaveFormRequest(values, owner.atlw.atlt.atlm.eventVersion, owner.atlw.atlt.atlm.lease.Id, closeAfter), owner.atlw.atlt.atlm.lease.Scope, owner.atlw.atlt.atlm.lease, owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info, owner.atlw.atlt.atlm.license, owner.storedBefore, columns, owner.atlw.atlt.token, owner.nativeParent, owner.atlw.atlt.atlm.lease.Parent, owner.atlw.materializedDraftIds.Count == 0 ? null : owner.atlw.materializedDraftIds, owner.atlw.atlt.atlm.confirmation, owner.atlw.atlt.atlm.parentLease?.Plan, parentLease: owner.atlw.atlt.atlm.parentLease, invoiceLineTimesBeforeClose: owner.invoiceLineTimesBeforeClose).GetAwaiter().GetResult();
                // The saved context is copied back first. The version, baseline and returned id
                // below all read state this copy updates.
                CopySourceState(save.Context, owner.atlw.atlt.atlm.context, true);
                owner.atlw.atlt.atlm.runs.AddRange(save.Runs);
                owner.atlw.atlt.atlm.eventSavedParentList = save.RelatedChildList;
                invoiceHost.Printing?.ContinueFrom(save.Printing);
                owner.atlw.atlt.atlm.sourceSavedBaseline = save.Stored;
                owner.atlw.atlt.atlm.eventVersion = Version(save.Stored);
                // An OR-assignment keeps a close request made earlier in the run.
                owner.atlw.atlt.atlm.closeRequested |= closeAfter || save.CloseRequested;
                owner.atlw.atlt.atlm.savedCorrectionRows = save.CorrectionRows;
                // RecordId is parsed with the invariant culture. A non-numeric id throws here
                // after the save has already run.
                return long.Parse(owner.atlw.atlt.atlm.context.RecordId, CultureInfo.InvariantCulture);
            }
            catch (NativeFormConfirmation confirmation) when ((owner.atlw.atlt.atlm.flow?.HasCommittedSegment ?? false) || confirmation.Question.InputType == "settings")
            {
                // A confirmation cannot be answered inside the save once the flow has committed a
                // segment, and a settings question never can. Either case becomes a
                // continuation-required failure tied to the question's own call site.
                throw SaveInputContinuationRequired(confirmation.Question.Site);
            }
            catch (NativeFormSelection) when (owner.atlw.atlt.atlm.flow?.HasCommittedSegment ?? false)
            {
                throw SaveInputContinuationRequired(owner.atlw.atlt.atlm.context.ActiveHostCallSite);
            }
            catch (NativeFormHandoff)
            {
                throw SaveInputContinuationRequired(owner.atlw.atlt.atlm.context.ActiveHostCallSite);
            }
            finally
            {
                owner.atlw.atlt.atlm.sourceSaveActive = false;
            }
        }

        internal void BindSaveState(PascalExecutionContext state, bool fresh)
        {
            // Rebinding happens only for a fresh state that differs from the current context. The
            // old host stays attached to the state and is rebound to the replacement, so
            // references to it keep working. The read and effect collectors are shared with the
            // current run.
            if (!ReferenceEquals(state, owner.atlw.atlt.atlm.context) && fresh)
            {
                var oldHost = state.Host as InvoiceFormPascalHost;
                var replacement = (InvoiceFormPascalHost)owner.atlw.atlt.atlm.atkk.AttachNativeHost(owner.atlw.atlt.atlm.lease.Plan, state, owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info, state.RecordId, owner.atlw.atlt.token, owner.atlw.atlt.atlm.license, owner.nativeParent, oldHost?.Printing, false, owner.atlw.atlt.atlm.virtualEventBuffers);
                if (oldHost != null) { oldHost.Rebind(replacement); state.Host = oldHost; }
                NativeDatabase(state).CepikReads = owner.atlw.atlt.atlm.cepikReads;
                NativeDatabase(state).RegistryReads = owner.atlw.atlt.atlm.registryReads;
                NativeDatabase(state).HttpEffects = owner.atlw.atlt.atlm.httpEffects;
            }

            BindSaveQuestions(state, owner.atlw.atlt.atlm.confirmation);
            // AsyncInvoke is replaced on every bind, including for the current context. Here it
            // dispatches with true, while the other dispatch paths pass false.
            state.AsyncInvoke = (name, args) => DispatchHostAsync(state, (InvoiceFormPascalHost)state.Host, name, args, true);
        }

        internal ValueTask<object> RunSourceSave(IReadOnlyList<object> arguments)
        {
            if (owner.atlw.atlt.atlm.stageCorrectionSelection)
                throw CorrectionSelectionFailure();
            if (owner.atlw.atlt.atlm.readOnly)
                throw ReadOnlyFormFailure();
            if (!owner.atlw.atlt.atlm.lease.Plan.Supported)
                throw new ApiException(422, "pascal_unsupported", string.Join(" ", owner.atlw.atlt.atlm.lease.Plan.Diagnostics.Take(5)));
            // A source save is also refused when the flow already holds a save continuation, not
            // only when one has been used.
            RequireSourceSaveAvailable(owner.atlw.atlt.atlm.context, owner.atlw.atlt.atlm.sourceSaveUsed || owner.atlw.atlt.atlm.flow.Save != null);
            owner.atlw.atlt.atlm.sourceSaveUsed = true;

            var columns = Columns(owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info.Database, owner.atlw.atlt.atlm.lease.Plan.Form.Table, owner.atlw.atlt.token).GetAwaiter().GetResult();
            // The physical key is bound only for a direct save, and before the transactional table
            // check.
            if (owner.atlw.atlt.atlm.flow.DirectSave != null)
                BindPhysicalKey(owner.atlw.atlt.atlm.context, FormPhysicalKey(owner.atlw.atlt.atlm.lease.Plan.Form, columns, owner.atlw.atlt.atlm.id));
            RequireTransactionalTable(owner.atlw.atlt.c, owner.atlw.atlt.tx, owner.atlw.atlt.info.Database, owner.atlw.atlt.atlm.lease.Plan.Form.Table, owner.atlw.atlt.token).GetAwaiter().GetResult();
            var state = owner.atlw.atlt.atlm.context;
            // Closing after the save is allowed only for a plain top-level form. That excludes
            // native invoice and setup plans, forms with any parent or parent lease, dk_faktury
            // and dk_faktury_pr tables, documents InvoiceChildService keeps open after saving,
            // forms with materialized drafts, a draft relation or a document draft, and user cart
            // forms.
            var closeAfter = !owner.atlw.atlt.atlm.lease.Plan.NativeInvoice
                && !owner.atlw.atlt.atlm.lease.Plan.NativeSetup
                && owner.atlw.atlt.atlm.parentLease == null
                && owner.atlw.atlt.atlm.lease.Parent == null
                && owner.atlw.atlt.atlm.lease.Plan.Form.Table is not "dk_faktury" and not "dk_faktury_pr"
                && !InvoiceChildService.SupportsSavedDocument(owner.atlw.atlt.atlm.context)
                && owner.atlw.materializedDraftIds.Count == 0
                && !owner.atlw.atlt.atlm.context.DraftRelationId.HasValue
                && SourceDocumentDraft.Get(owner.atlw.atlt.atlm.context) == null
                && !SourceOperationalForms.UserCart(owner.atlw.atlt.atlm.lease.Plan.Form);
            var directSave = owner.atlw.atlt.atlm.flow.DirectSave;
            var continuation = new SourceSaveContinuation(
                state,
                closeAfter,
                directSave == null
                    ? arguments.Count == 1 && !IsLegacyCreator(owner.atlw.atlt.atlm.lease.Plan)
                    : directSave.CloseAfterSave,
                owner.atlw.atlt.atlm.flow);
            // The continuation is stored on the flow before it is bound. That way the availability
            // check above sees it on any later call.
            owner.atlw.atlt.atlm.flow.Save = continuation;
            // This keeps the serialized column list the save was prepared against on the
            // continuation.
            continuation.ColumnsIdentity = System.Text.Json.JsonSerializer.Serialize(columns);
            continuation.Bind(owner.atlx(), BindSaveState, (name, args) => DispatchHostAsync(owner.atlw.atlt.atlm.context, invoiceHost, name, args, false));
            var values = owner.atlw.atlt.atlm.lease.Plan.Form.Fields
                .Where(field => !field.ReadOnly && owner.atlw.atlt.atlm.context.Values.ContainsKey(field.Name))
                .ToDictionary(field => field.Name, field => owner.atlw.atlt.atlm.context.Values[field.Name], StringComparer.OrdinalIgnoreCase);
                // The request carries the continuation's close flag, not the local closeAfter, so
                // a direct save's own setting wins.
                return owner.atlw.atlt.atlm.atkk.RunSourceSaveAsync(owner.atlw.atlt.atlm.flow, continuation, new PreparedForm(owner.atlw.atlt.atlm.lease.Plan, SelectorDefinitions(owner.atlw.atlt.atlm.lease.Plan)), new SaveFormRequest(values, owner.atlw.atlt.atlm.eventVersion, owner.atlw.atlt.atlm.lease.Id, continuation.CloseAfter), owner.atlx(), owner.storedBefore, columns, owner.atlw.materializedDraftIds.Count == 0 ? null : owner.atlw.materializedDraftIds, owner.atlw.atlt.atlm.confirmation, owner.invoiceLineTimesBeforeClose);
        }

        internal ValueTask<object> DispatchInvoiceHostAsync(string name, IReadOnlyList<object> args)
        {
            return DispatchHostAsync(owner.atlw.atlt.atlm.context, invoiceHost, name, args, false);
        }
    }
}
