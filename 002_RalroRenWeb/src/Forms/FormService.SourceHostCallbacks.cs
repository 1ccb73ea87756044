/*
 * Callbacks that let Pascal form scripts reach host services during a prepared event run: opening
 * forms with no parent, importing currency rates, opening a fiscal drawer, refreshing KSeF XML,
 * picking records, reloading and saving. Every member reads and writes shared run state through
 * owner.output.connection.run and does its database work on that connection's c, tx and info, so
 * all of it stays inside one transaction. Calls that need user input either throw a selection,
 * confirmation or continuation exception, or return a flow wait that suspends the script until an
 * answer arrives. Saving has two paths: SaveRecord saves synchronously and copies the saved state
 * back, while RunSourceSave binds a SourceSaveContinuation to the flow and stores the new row
 * version when the asynchronous save finishes.
 */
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
    /// Predicate holder that matches event entries whose Action equals closeAction, using ordinal,
    /// case-sensitive string equality.
    /// </summary>
    private sealed class CloseActionFilter
    {
        /// <summary>
        /// Set by the caller before Matches is used; left unset it is null and matches only entries
        /// whose Action is also null.
        /// </summary>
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
        /// <summary>
        /// Setup host that receives setup calls when the capability table rejects a no-parent name
        /// and arity.
        /// </summary>
        public SetupFormPascalHost setupHost;

        /// <summary>
        /// Host used for the ELZAB drawer question and whose Database is passed to the KSeF XML
        /// refresh.
        /// </summary>
        public InvoiceFormPascalHost confirmationHost;

        /// <summary>
        /// Host whose buffer 80 receives the resolved table name after a non-zero selection.
        /// </summary>
        public InvoiceFormPascalHost sourceHost;

        /// <summary>
        /// Host told to refresh all tables after a reload; its Printing continues from a
        /// synchronous save, and it is the default target for dispatch.
        /// </summary>
        public InvoiceFormPascalHost invoiceHost;

        /// <summary>
        /// Event run that supplies the connection, run state, storedBefore snapshot, nativeParent
        /// and invoice line times used by every callback.
        /// </summary>
        public PreparedEventRun owner;

        public SourceHostCallbacks()
        {
        }

        /// <summary>
        /// Routes a setup script's host call, checked in this order: no-parent form open, currency
        /// import, the typed host's async path, then a synchronous Invoke whose settings
        /// confirmations become question waits.
        /// </summary>
        internal ValueTask<object> InvokeSetupHostAsync(string name, IReadOnlyList<object> arguments)
        {
            if (SourceFormOpenArguments.IsNoParent(name))
            {
                // A name and argument count the capability table does not support skip the form
                // open and go straight to the synchronous setup host.
                if (!SetupFormPascalHost.Capabilities.SupportsFunction(name, arguments.Count))
                    return ValueTask.FromResult(setupHost.Invoke(name, arguments));

                var site = owner.output.connection.run.context.ActiveHostCallSite;
                // The flow waits on the resolved open unless there is exactly one hook and some
                // script marks this call site as a terminal host statement for it; with zero or
                // several hooks Any is false, so the open always waits. A null site falls through
                // to the later branches.
                if (site != null && !owner.output.connection.run.eventPlan.Scripts.Any(script => owner.output.connection.run.eventPlan.Hooks.Count == 1 && script.Script.IsTerminalHostStatement(site, owner.output.connection.run.eventPlan.Hooks[0])))
                    return owner.output.connection.run.flow.Wait(owner.output.connection.run.service.ResolveSourceOpen(owner.output.connection.run.lease.Plan.Form, owner.output.connection.run.lease.Scope with { RecordId = owner.output.connection.run.context.RecordId }, owner.output.connection.run.context, owner.output.connection.run.eventPlan, SourceFormOpenArguments.NoParent(arguments), owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info, owner.output.connection.run.license, owner.output.connection.token, owner.output.connection.run.flow.Token, owner.output.connection.run.lease.Id, false));
            }

            // Only runs when a currency importer is configured; the name is compared
            // case-insensitively, so "importujkursy" also matches.
            if (owner.output.connection.run.service._currencyImport != null
                && name.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase))
            {
                // Any argument is rejected with a 422 before the settings question is raised or
                // any scope is stored.
                if (arguments.Count != 0)
                    throw new ApiException(422, "reference_import_arguments", "ImportujKursy nie przyjmuje argumentów.");
                setupHost.Database.SettingsQuestion(Array.Empty<object>());
                // The import scope is stored on the run before the reference wait is returned.
                owner.output.connection.run.referenceScope = owner.output.connection.run.service._database.ReferenceImportScope(owner.output.connection.info);
                return owner.output.connection.run.flow.WaitReference();
            }

            // A typed setup host may answer asynchronously; when TryInvokeAsync returns false the
            // call falls through to the synchronous Invoke.
            if (owner.output.connection.run.context.Host is SetupFormPascalHost typed && typed.TryInvokeAsync(name, arguments, out var valueTask))
                return valueTask;

            try
            {
                return ValueTask.FromResult(owner.output.connection.run.context.Host.Invoke(name, arguments));
            }
            catch (NativeFormConfirmation confirmation) when (confirmation.Question.InputType == "settings")
            {
                return owner.output.connection.run.flow.WaitQuestion(confirmation.Question);
            }
        }

        /// <summary>
        /// Opens the cash drawer of the shared fiscal printer, reading device settings
        /// synchronously and validating them before anything is queued.
        /// </summary>
        internal object OpenFiscalDrawer()
        {
            if (owner.output.connection.run.service._fiscal == null)
                throw new ApiException(422, "fiscal_drawer_context", "Brak wspólnego hosta drukarki fiskalnej.");

            var settings = new DeviceSettings(owner.output.connection.run.service._configuration).GetAsync(owner.output.connection.token).GetAwaiter().GetResult();
            settings.Validate(true);
            // Protocols other than "elzab" skip the question; for ELZAB the drawer opens only when
            // the confirmation returns 6.
            var elzabOk = settings.Protocol != "elzab" || confirmationHost.ConfirmSourceAction(new object?[] { "Czy drukarka ELZAB nie ma otwartego paragonu? Inicjalizacja biblioteki może go anulować. Kontynuować otwarcie szuflady?", "Szuflada ELZAB", 36 }) == 6;
            if (!elzabOk)
            {
                // Declining leaves an info message for the user and returns nil instead of a
                // queued drawer.
                owner.output.connection.run.context.Messages.Add(new PascalMessage("info", "Anulowano otwarcie szuflady."));
                return PascalNil.Instance;
            }
            // Reaching this point means elzabOk is true, so the queue call always receives true.
            var drawer = SourceFiscalDrawer.Queue(owner.output.connection.run.context, settings, elzabOk);
            return drawer;
        }

        /// <summary>
        /// Forwards the script arguments to the service's KSeF XML refresh together with the run's
        /// form, scope, context, stored-before snapshot and transaction.
        /// </summary>
        internal ValueTask<object> RefreshKsefXml(IReadOnlyList<object> args)
        {
            return owner.output.connection.run.service.RefreshKsefXmlAsync(owner.output.connection.run.lease.Plan.Form, owner.output.connection.run.scope, owner.output.connection.run.context, confirmationHost.Database, owner.storedBefore, owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info, args, owner.output.connection.token);
        }

        /// <summary>
        /// Two-phase record pick: without a stored answer, or once the flow has a committed
        /// segment, it throws NativeFormSelection carrying the request; on a later run with
        /// run.selection set it validates and applies the answer instead.
        /// </summary>
        internal object SelectSourceRecord(IReadOnlyList<object> arguments, bool resultList)
        {
            var selection = NativeSourceSelection.Read(owner.output.connection.run.lease.Plan.Form, arguments, owner.output.connection.run.context.ActiveHostCallSite, owner.output.connection.run.eventPlan.IsPrint) with { ReturnsList = resultList };
            var resolved = owner.output.connection.run.service.SelectionTarget(selection, owner.output.connection.run.license);
            // The request records the target's fingerprint, page name and whether it has more than
            // one tab, so the selection dialog can be matched to its target.
            selection = selection with { TargetFingerprint = resolved.Fingerprint, PageName = resolved.PageName, Tabbed = resolved.Tabs.Count > 1 };
            // The target table's permission is checked before either asking or answering.
            owner.output.connection.run.service._database.RequireTableAllowedAsync(resolved.Form.Table, owner.output.connection.token).GetAwaiter().GetResult();
            if ((owner.output.connection.run.flow?.HasCommittedSegment ?? false) || owner.output.connection.run.selection == null)
                throw new NativeFormSelection(selection);

            var answer = selection.ValidateAnswer(owner.output.connection.run.selection.Answer(selection));
            // The target is resolved again with the tab the user chose, so the checks below use
            // that tab's table.
            resolved = owner.output.connection.run.service.SelectionTarget(selection, owner.output.connection.run.license, owner.output.connection.run.selection.Tab);
            // An answer of "0" means no record was chosen; row checks and the buffer write are
            // skipped and the result is built from "0".
            if (answer != "0")
            {
                // During the correction selection stage only the stock label table is accepted;
                // any other table fails.
                if (owner.output.connection.run.stageCorrectionSelection && resolved.Table != StockLabelTable)
                    throw CorrectionSelectionFailure();
                owner.output.connection.run.service.RequireSelectionRow(owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info, resolved, answer, owner.output.connection.token).GetAwaiter().GetResult();
                // For a manual invoice correction basis picked from dk_faktury, the target must
                // pass the correction check; the purchase flag is true only when the form key is
                // "dk_faktury:idzakupowa".
                if (owner.output.connection.run.manualInvoiceCorrectionBasis == SelectCorrectionBasisHook && resolved.Table == "dk_faktury")
                    RequireManualCorrectionTargetAsync(answer, owner.output.connection.run.lease.Plan.Form.Key == "dk_faktury:idzakupowa", owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info, owner.output.connection.token).GetAwaiter().GetResult();
                sourceHost.Buffers.Set(80, resolved.Table);
            }
            // A chosen production record's id is kept in HostValues under a fixed key for later
            // host calls in the same run.
            if (answer != "0" && selection.Table == "dk_produkcja")
                owner.output.connection.run.context.HostValues["native:selection:production:id"] = answer;
            return selection.Result(answer, resolved.Table, resolved.PageName);
        }

        internal string SelectSourceRecordId(IReadOnlyList<object> arguments)
        {
            // Single-record variant; casts the result to string.
            return (string)SelectSourceRecord(arguments, false);
        }

        internal object SelectSourceRecordList(IReadOnlyList<object> arguments)
        {
            // List variant; the result is returned uncast.
            return SelectSourceRecord(arguments, true);
        }

        /// <summary>
        /// Reloads the form from the database without running hooks; virtual list dialogs are
        /// refused since they have no physical row.
        /// </summary>
        internal string ReloadRecord(IReadOnlyList<object> arguments)
        {
            if (owner.output.connection.run.context.HostValues.ContainsKey("native:virtual-result-dialog"))
                throw new ApiException(422, "list_dialog_virtual_record", "Wirtualne okno listy nie otwiera rekordu fizycznego.");

            // A null first argument becomes "", which ValidateId then checks; allowNew permits
            // "0".
            var id = Convert.ToString(arguments[0], CultureInfo.InvariantCulture) ?? "";
            ValidateId(id, allowNew: true);
            owner.output.connection.run.service._database.RequireFormScopeAsync(owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info, owner.output.connection.run.module, owner.output.connection.run.key, id, null, owner.output.connection.token).GetAwaiter().GetResult();
            // Id "0" reloads a new, empty record without reading the table; a missing row for any
            // other id fails with 404.
            var row = id == "0"
                ? new Dictionary<string, string>()
                : ReadRecord(owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info.Database, owner.output.connection.run.lease.Plan.Form.Table, id, false, owner.output.connection.token, PhysicalKeyName(owner.output.connection.run.context))
                    .GetAwaiter().GetResult() ?? throw new ApiException(404, "record_missing", "Rekord odświeżanego formularza już nie istnieje.");
            if (owner.output.connection.run.lease.Plan.NativeSetup)
                SourceSetupForms.ValidateRow(owner.output.connection.run.lease.Plan.Form, id, row);
            // The last argument is true when a second argument contains "noclear" as an ordinal
            // substring, e.g. "keep,noclear", but not "NOCLEAR".
            owner.output.connection.run.lease.Plan.ReloadWithoutHooks(
                owner.output.connection.run.context,
                id,
                WireValues(owner.output.connection.run.lease.Plan.Form, owner.output.connection.run.context, row),
                arguments.Count > 1 && (Convert.ToString(arguments[1], CultureInfo.InvariantCulture) ?? "").Contains("noclear", StringComparison.Ordinal));
            // A new record has no version; otherwise the version comes from the row just read, so
            // a later save checks against it.
            owner.output.connection.run.eventVersion = id == "0" ? null : Version(row);
            invoiceHost.Invoke("RefreshAllTables", Array.Empty<object>());
            return id;
        }

        /// <summary>
        /// Synchronous save of the current form; returns the saved record id parsed as a long, so
        /// it fails on non-numeric ids.
        /// </summary>
        internal long SaveRecord(bool closeAfter)
        {
            if (owner.output.connection.run.readOnly)
                throw ReadOnlyFormFailure();
            if (owner.output.connection.run.context.HostValues.ContainsKey("native:virtual-result-dialog"))
                throw new ApiException(422, "list_dialog_virtual_record", "Wirtualne okno listy zwraca wynik przez przycisk zatwierdzenia.");
            // The used flag is passed to RequireSourceSaveAvailable before being set, then both
            // flags are raised; sourceSaveActive is cleared in finally even when the save throws.
            RequireSourceSaveAvailable(owner.output.connection.run.context, owner.output.connection.run.sourceSaveUsed);
            owner.output.connection.run.sourceSaveUsed = true;
            owner.output.connection.run.sourceSaveActive = true;
            try
            {
                var columns = Columns(owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info.Database, owner.output.connection.run.lease.Plan.Form.Table, owner.output.connection.token).GetAwaiter().GetResult();
                RequireTransactionalTable(owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info.Database, owner.output.connection.run.lease.Plan.Form.Table, owner.output.connection.token).GetAwaiter().GetResult();
                // Only writable fields present in the context are sent, keyed case-insensitively.
                var values = owner.output.connection.run.lease.Plan.Form.Fields
                    .Where(field => !field.ReadOnly && owner.output.connection.run.context.Values.ContainsKey(field.Name))
                    .ToDictionary(field => field.Name, field => owner.output.connection.run.context.Values[field.Name], StringComparer.OrdinalIgnoreCase);
                // Materialized draft ids are passed only when there is at least one; an empty list
                // becomes null.
                var save = owner.output.connection.run.service.SaveInTransactionAsync(new PreparedForm(owner.output.connection.run.lease.Plan, SelectorDefinitions(owner.output.connection.run.lease.Plan)), owner.output.connection.run.context, new SaveFormRequest(values, owner.output.connection.run.eventVersion, owner.output.connection.run.lease.Id, closeAfter), owner.output.connection.run.lease.Scope, owner.output.connection.run.lease, owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info, owner.output.connection.run.license, owner.storedBefore, columns, owner.output.connection.token, owner.nativeParent, owner.output.connection.run.lease.Parent, owner.output.materializedDraftIds.Count == 0 ? null : owner.output.materializedDraftIds, owner.output.connection.run.confirmation, owner.output.connection.run.parentLease?.Plan, parentLease: owner.output.connection.run.parentLease, invoiceLineTimesBeforeClose: owner.invoiceLineTimesBeforeClose).GetAwaiter().GetResult();
                // The saved context is copied back into the run's context so the script continues
                // with the stored values.
                CopySourceState(save.Context, owner.output.connection.run.context, true);
                owner.output.connection.run.runs.AddRange(save.Runs);
                owner.output.connection.run.eventSavedParentList = save.RelatedChildList;
                invoiceHost.Printing?.ContinueFrom(save.Printing);
                owner.output.connection.run.sourceSavedBaseline = save.Stored;
                owner.output.connection.run.eventVersion = Version(save.Stored);
                // closeRequested is only ever ORed here: a save without close never clears an
                // earlier request.
                owner.output.connection.run.closeRequested |= closeAfter || save.CloseRequested;
                owner.output.connection.run.savedCorrectionRows = save.CorrectionRows;
                return long.Parse(owner.output.connection.run.context.RecordId, CultureInfo.InvariantCulture);
            }
            catch (NativeFormConfirmation confirmation) when ((owner.output.connection.run.flow?.HasCommittedSegment ?? false) || confirmation.Question.InputType == "settings")
            {
                throw SaveInputContinuationRequired(confirmation.Question.Site);
            }
            catch (NativeFormSelection) when (owner.output.connection.run.flow?.HasCommittedSegment ?? false)
            {
                throw SaveInputContinuationRequired(owner.output.connection.run.context.ActiveHostCallSite);
            }
            catch (NativeFormHandoff)
            {
                throw SaveInputContinuationRequired(owner.output.connection.run.context.ActiveHostCallSite);
            }
            finally
            {
                owner.output.connection.run.sourceSaveActive = false;
            }
        }

        /// <summary>
        /// Prepares a context for the asynchronous save; a fresh context other than the run's own
        /// gets a newly attached native host plus the run's shared CEPIK, registry and HTTP effect
        /// collections.
        /// </summary>
        internal void BindSaveState(PascalExecutionContext state, bool fresh)
        {
            if (!ReferenceEquals(state, owner.output.connection.run.context) && fresh)
            {
                var oldHost = state.Host as InvoiceFormPascalHost;
                var replacement = (InvoiceFormPascalHost)owner.output.connection.run.service.AttachNativeHost(owner.output.connection.run.lease.Plan, state, owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info, state.RecordId, owner.output.connection.token, owner.output.connection.run.license, owner.nativeParent, oldHost?.Printing, false, owner.output.connection.run.virtualEventBuffers);
                // When the context already has an invoice host, that object is kept as the
                // context's host and rebound to the replacement.
                if (oldHost != null) { oldHost.Rebind(replacement); state.Host = oldHost; }
                NativeDatabase(state).CepikReads = owner.output.connection.run.cepikReads;
                NativeDatabase(state).RegistryReads = owner.output.connection.run.registryReads;
                NativeDatabase(state).HttpEffects = owner.output.connection.run.httpEffects;
            }

            BindSaveQuestions(state, owner.output.connection.run.confirmation);
            // Every context gets the run's save questions and an async dispatcher bound to its own
            // current host, with the final dispatch flag set to true.
            state.AsyncInvoke = (name, args) => DispatchHostAsync(state, (InvoiceFormPascalHost)state.Host, name, args, true);
        }

        /// <summary>
        /// Asynchronous save: checks the stage, read-only state and plan support, builds and binds
        /// a continuation on the flow, then starts the service save.
        /// </summary>
        internal ValueTask<object> RunSourceSave(IReadOnlyList<object> arguments)
        {
            if (owner.output.connection.run.stageCorrectionSelection)
                throw CorrectionSelectionFailure();
            if (owner.output.connection.run.readOnly)
                throw ReadOnlyFormFailure();
            // At most five plan diagnostics are joined into the error message.
            if (!owner.output.connection.run.lease.Plan.Supported)
                throw new ApiException(422, "pascal_unsupported", string.Join(" ", owner.output.connection.run.lease.Plan.Diagnostics.Take(5)));
            // A save counts as already used if this run saved before or the flow already holds a
            // continuation.
            RequireSourceSaveAvailable(owner.output.connection.run.context, owner.output.connection.run.sourceSaveUsed || owner.output.connection.run.flow.Save != null);
            owner.output.connection.run.sourceSaveUsed = true;

            var columns = Columns(owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info.Database, owner.output.connection.run.lease.Plan.Form.Table, owner.output.connection.token).GetAwaiter().GetResult();
            // A direct save binds the form's physical key from the table columns and the run id
            // before anything is written.
            if (owner.output.connection.run.flow.DirectSave != null)
                BindPhysicalKey(owner.output.connection.run.context, FormPhysicalKey(owner.output.connection.run.lease.Plan.Form, columns, owner.output.connection.run.id));
            RequireTransactionalTable(owner.output.connection.c, owner.output.connection.tx, owner.output.connection.info.Database, owner.output.connection.run.lease.Plan.Form.Table, owner.output.connection.token).GetAwaiter().GetResult();
            var state = owner.output.connection.run.context;
            // Closing after save is allowed only for a plain top-level form: not a native invoice
            // or setup plan, no parent lease or parent, not an invoice table, no saved-document
            // child support, no drafts or draft relation, and not a user cart. For example, a form
            // on dk_faktury_pr always gets false.
            var closeAfter = !owner.output.connection.run.lease.Plan.NativeInvoice
                && !owner.output.connection.run.lease.Plan.NativeSetup
                && owner.output.connection.run.parentLease == null
                && owner.output.connection.run.lease.Parent == null
                && owner.output.connection.run.lease.Plan.Form.Table is not "dk_faktury" and not "dk_faktury_pr"
                && !InvoiceChildService.SupportsSavedDocument(owner.output.connection.run.context)
                && owner.output.materializedDraftIds.Count == 0
                && !owner.output.connection.run.context.DraftRelationId.HasValue
                && SourceDocumentDraft.Get(owner.output.connection.run.context) == null
                && !SourceOperationalForms.UserCart(owner.output.connection.run.lease.Plan.Form);
            var directSave = owner.output.connection.run.flow.DirectSave;
            // Without a direct save the second flag is true only for exactly one argument on a
            // non-legacy creator; with a direct save it comes from the direct save itself.
            var continuation = new SourceSaveContinuation(
                state,
                closeAfter,
                directSave == null
                    ? arguments.Count == 1 && !IsLegacyCreator(owner.output.connection.run.lease.Plan)
                    : directSave.CloseAfterSave,
                owner.output.connection.run.flow);
            // The continuation is stored on the flow before it is bound, so the check above sees
            // it on any second save in this run.
            owner.output.connection.run.flow.Save = continuation;
            // The serialized column list is kept as the continuation's column identity.
            continuation.ColumnsIdentity = System.Text.Json.JsonSerializer.Serialize(columns);
            // Binds the save SQL, the context preparation above, and dispatch to the invoice host
            // with the final flag false.
            continuation.Bind(owner.CreateSourceSaveSql(), BindSaveState, (name, args) => DispatchHostAsync(owner.output.connection.run.context, invoiceHost, name, args, false));
            var values = owner.output.connection.run.lease.Plan.Form.Fields
                .Where(field => !field.ReadOnly && owner.output.connection.run.context.Values.ContainsKey(field.Name))
                .ToDictionary(field => field.Name, field => owner.output.connection.run.context.Values[field.Name], StringComparer.OrdinalIgnoreCase);
                var run = owner.output.connection.run;
                // The request uses the continuation's CloseAfter rather than the local closeAfter
                // value.
                return Saved(run.service.RunSourceSaveAsync(owner.output.connection.run.flow, continuation, new PreparedForm(owner.output.connection.run.lease.Plan, SelectorDefinitions(owner.output.connection.run.lease.Plan)), new SaveFormRequest(values, owner.output.connection.run.eventVersion, owner.output.connection.run.lease.Id, continuation.CloseAfter), owner.CreateSourceSaveSql(), owner.storedBefore, columns, owner.output.materializedDraftIds.Count == 0 ? null : owner.output.materializedDraftIds, owner.output.connection.run.confirmation, owner.invoiceLineTimesBeforeClose));
            // As in SaveRecord, the rest of the event and its answer carry the saved row's version.
            async ValueTask<object> Saved(ValueTask<object> save)
            {
                var id = await save;
                // Once the save has finished, its Result is dereferenced without a null check.
                run.eventVersion = Version(continuation.Result!.Stored);
                return id;
            }
        }

        /// <summary>
        /// Dispatches to the invoice host within the run's own context, with the final flag false,
        /// the same as the dispatcher bound in RunSourceSave.
        /// </summary>
        internal ValueTask<object> DispatchInvoiceHostAsync(string name, IReadOnlyList<object> args)
        {
            return DispatchHostAsync(owner.output.connection.run.context, invoiceHost, name, args, false);
        }
    }
}
