/*
 * Routes host function calls made by form Pascal scripts either to an immediate result or to a
 * suspended wait on the run's flow. DispatchHostAsync checks a fixed set of names first
 * (attachment, save, page insertion, currency import), then the async host, then native form-open
 * functions, and finally invokes the synchronous host, turning caught confirmation and selection
 * exceptions into waits. The wait paths follow one order: refuse while a source save hook is
 * active, call Save.BeforeWait when dispatched from a save, then return the flow's wait. The small
 * classes below bind the dispatcher or the terminal-site test to a captured call site or context,
 * and SaveTransaction carries the fields of a save.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;
public sealed partial class FormService
{
    private sealed partial class SourceHostCallbacks
    {
        /// <summary>
        /// The saving flag is true only from SaveHostDispatch and false from both session entry
        /// points; it decides whether Save.BeforeWait runs before any wait is returned. A name that
        /// matches no branch and throws no caught exception returns the synchronous host's result.
        /// </summary>
        internal ValueTask<object?> DispatchHostAsync(
            PascalExecutionContext state,
            InvoiceFormPascalHost host,
            string name,
            IReadOnlyList<object?> arguments,
            bool saving)
        {
            if (name.Equals(
                    "RunAddAttachment",
                    StringComparison.OrdinalIgnoreCase))
            {
                if (owner.output.connection.run.readOnly)
                {
                    throw ReadOnlyFormFailure();
                }
                if (owner.output.connection.run.sourceSaveActive)
                {
                    throw SaveInputContinuationRequired(state.ActiveHostCallSite);
                }

                // A record id of "0" is treated as an unsaved record, so the attachment has no
                // owner yet and the call fails with 422.
                if (state.RecordId == "0")
                {
                    throw new ApiException(
                        422,
                        "attachment_owner_unsaved",
                        "Najpierw zapisz rekord, aby dodać załącznik.");
                }

                if (saving)
                {
                    owner.output.connection.run.flow.Save.BeforeWait();
                }
                // The editor is built from the script arguments and the form's table, and then
                // copied by the with expression so that ContractorToken holds the GetBuffer result
                // for 701 as an invariant-culture string.
                var editor = SourceAttachmentEditor.Read(
                    arguments,
                    owner.output.connection.run.lease.Plan.Form.Table) with
                {
                    ContractorToken = Convert.ToString(
                        host.Invoke(
                            "GetBuffer",
                            [701m]),
                        CultureInfo.InvariantCulture)
                };
                // The question needs the active call site; if that site is null, the 422 is thrown
                // while the argument is built, so WaitQuestion is never reached.
                return owner.output.connection.run.flow.WaitQuestion(
                editor.Question(state.ActiveHostCallSite ?? throw new ApiException(422, "attachment_editor_context", "Brakuje miejsca źródłowego wywołania załącznika.")));
            }
            if (name.Equals(
                    "SaveForm",
                    StringComparison.OrdinalIgnoreCase))
            {
                // This is a no-op shortcut, taken only when all five checks pass. An absent
                // Enabled host value gives null, which differs from "false", so a missing key does
                // not block it.
                if (!owner.output.connection.run.readOnly
                    && owner.output.connection.run.eventPlan.ContractOrder
                    && arguments.Count == 0
                    && state.HostValues.GetValueOrDefault(
                           "field:$form:Enabled")
                       != "false"
                    && SourceContractOrder.SavedUnchanged(
                        owner.output.connection.run.lease.Plan.Form,
                        state))
                {
                    // The existing record id is returned as the save result without writing
                    // anything; long.Parse throws if the id is not a number in invariant format.
                    return ValueTask.FromResult<object?>(
                        long.Parse(
                            state.RecordId,
                            CultureInfo.InvariantCulture));
                }
                return RunSourceSave(arguments);
            }
            if (name.Equals(
                    "InsertNewPage",
                    StringComparison.OrdinalIgnoreCase))
            {
                if (owner.output.connection.run.readOnly)
                {
                    throw ReadOnlyFormFailure();
                }
                return owner.output.connection.run.service.InsertLegacyCreatorPage(
                    owner.output.connection.run.flow,
                    state,
                    owner.output.connection.run.lease.Plan,
                    owner.output.connection.run.eventPlan,
                    arguments);
            }

            // When no currency importer is configured, the name is not special and falls through
            // to the async host, form-open and plain host paths.
            if (owner.output.connection.run.service._currencyImport is not null
                && name.Equals(
                    "ImportujKursy",
                    StringComparison.OrdinalIgnoreCase))
            {
                if (owner.output.connection.run.sourceSaveActive)
                {
                    throw new ApiException(
                        422,
                        "reference_import_save_context",
                        "Import kursów wewnątrz synchronicznego hooka zapisu wymaga osobnego adaptera.");
                }
                if (arguments.Count != 0)
                {
                    throw new ApiException(
                        422,
                        "reference_import_arguments",
                        "ImportujKursy nie przyjmuje argumentów.");
                }
                // The argument list passed here is always empty, because any other count has
                // already thrown.
                host.Database.SettingsQuestion(arguments);
                if (saving)
                {
                    owner.output.connection.run.flow.Save.BeforeWait();
                }
                // The import scope is stored on the run before WaitReference is returned, so it is
                // in place when the flow suspends.
                owner.output.connection.run.referenceScope =
                    owner.output.connection.run.service._database.ReferenceImportScope(
                        owner.output.connection.info);
                return owner.output.connection.run.flow.WaitReference();
            }
            // The async host gets the call before the form-open handling and the synchronous
            // Invoke; a true TryInvokeAsync returns its task unchanged.
            if (state.Host is IPascalAsyncHost asynchronous
                && asynchronous.TryInvokeAsync(
                       name,
                       arguments,
                       out var asyncResult))
            {
                return asyncResult;
            }

            var hostCallSite = state.ActiveHostCallSite;
            // An open call becomes a wait only when the call site is known and the call comes from
            // a save, is a values-returning open, or is not the terminal statement of the single
            // hook in any script. If the hook count is not exactly one, Any is false and the wait
            // is always taken. A terminal open in a one-hook plan falls through to the plain host
            // Invoke.
            if (NativeFormHandoff.IsOpenFunction(name)
                && hostCallSite is not null
                && (saving
                    || NativeFormHandoff.IsValuesFunction(name)
                    || !owner.output.connection.run.eventPlan.Scripts.Any(
                        script => owner.output.connection.run.eventPlan.Hooks.Count == 1
                            && script.Script.IsTerminalHostStatement(
                                hostCallSite,
                                owner.output.connection.run.eventPlan.Hooks[0]))))
            {
                if (owner.output.connection.run.sourceSaveActive)
                {
                    throw SaveInputContinuationRequired(hostCallSite);
                }
                if (saving)
                {
                    owner.output.connection.run.flow.Save.BeforeWait();
                }
                // No-parent open names have their arguments rewritten by
                // SourceFormOpenArguments.NoParent; the scope copy swaps in the current record id,
                // and the last flag tells the resolver whether values are expected back.
                return owner.output.connection.run.flow.Wait(owner.output.connection.run.service.ResolveSourceOpen(
                    owner.output.connection.run.lease.Plan.Form,
                    owner.output.connection.run.lease.Scope with
                    {
                        RecordId = state.RecordId
                    },
                    state,
                    owner.output.connection.run.eventPlan,
                    SourceFormOpenArguments.IsNoParent(name)
                        ? SourceFormOpenArguments.NoParent(arguments)
                        : arguments,
                    owner.output.connection.c,
                    owner.output.connection.tx,
                    owner.output.connection.info,
                    owner.output.connection.run.license,
                    owner.output.connection.token,
                    owner.output.connection.run.flow.Token,
                    owner.output.connection.run.lease.Id,
                    NativeFormHandoff.IsValuesFunction(name),
                    owner.output.documentOutput));
            }

            // The catch filters below pick which host exceptions turn into waits: a confirmation
            // only after a committed segment or for a "settings" question, and a selection only
            // after a committed segment or in named-draft-only mode. Any other throw propagates to
            // the caller.
            try
            {
                return ValueTask.FromResult<object?>(
                    state.Host.Invoke(name, arguments));
            }
            catch (NativeFormConfirmation confirmation)
                when (owner.output.connection.run.flow.HasCommittedSegment
                    || confirmation.Question.InputType == "settings")
            {
                if (owner.output.connection.run.sourceSaveActive)
                {
                    // The refusal names the question's own site, not the call site that was
                    // captured before Invoke.
                    throw SaveInputContinuationRequired(confirmation.Question.Site);
                }
                if (saving)
                {
                    owner.output.connection.run.flow.Save.BeforeWait();
                }
                return owner.output.connection.run.flow.WaitQuestion(
                    confirmation.Question);
            }
            catch (NativeFormSelection confirmation)
                when (owner.output.connection.run.flow.HasCommittedSegment
                    || owner.output.connection.run.flow.NamedDraftOnly)
            {
                if (owner.output.connection.run.sourceSaveActive)
                {
                    // Unlike the confirmation path, this refusal uses the call site captured
                    // before Invoke.
                    throw SaveInputContinuationRequired(hostCallSite);
                }
                if (saving)
                {
                    owner.output.connection.run.flow.Save.BeforeWait();
                }
                return owner.output.connection.run.flow.WaitSelection(
                    confirmation.Selection);
            }
        }
    
        /// <summary>
        /// Runs a call against the run's own context and the invoice host, outside any save.
        /// </summary>
        internal ValueTask<object?> DispatchSessionAsync(
            string name,
            IReadOnlyList<object?> args) =>
            DispatchHostAsync(
                owner.output.connection.run.context,
                invoiceHost,
                name,
                args,
                false);
    
        /// <summary>
        /// Same dispatch as DispatchSessionAsync: run context, invoice host, saving false.
        /// </summary>
        internal ValueTask<object?> DispatchSessionAsync2(
            string name,
            IReadOnlyList<object?> args) =>
            DispatchHostAsync(
                owner.output.connection.run.context,
                invoiceHost,
                name,
                args,
                false);
    }
    /// <summary>
    /// Holds a call site so the one-hook terminal-statement test can be passed as a predicate over
    /// prepared scripts.
    /// </summary>
    private sealed class TerminalSiteCheck
    {
        public PascalHostCallSite site;
        
        public SourceHostCallbacks callbacks;

        /// <summary>
        /// True only when the event plan has exactly one hook and the script's statement at the
        /// stored site is terminal for that hook.
        /// </summary>
        internal bool IsTerminalHookSite(FormPreparedScript script) =>
            callbacks.owner.output.connection.run.eventPlan.Hooks.Count == 1
                    && script.Script.IsTerminalHostStatement(
                        site,
                        callbacks.owner.output.connection.run.eventPlan.Hooks[0]);
    }
    /// <summary>
    /// Binds a save's execution context, so calls made during a save reach DispatchHostAsync with
    /// saving set to true.
    /// </summary>
    private sealed class SaveHostDispatch
    {
        public PascalExecutionContext state;
        
        public SourceHostCallbacks callbacks;

        /// <summary>
        /// The cast throws InvalidCastException if the context's host is not an
        /// InvoiceFormPascalHost.
        /// </summary>
        internal ValueTask<object?> DispatchAsync(
            string name,
            IReadOnlyList<object?> args) =>
            callbacks.DispatchHostAsync(
                state,
                (InvoiceFormPascalHost)state.Host,
                name,
                args,
                true);
    }
    /// <summary>
    /// Same test as TerminalSiteCheck, bound to a call site captured during a save.
    /// </summary>
    private sealed class SaveTerminalSiteCheck
    {
        public PascalHostCallSite site;
        
        public SourceHostCallbacks callbacks;

        internal bool IsTerminalHookSite(FormPreparedScript script) =>
            callbacks.owner.output.connection.run.eventPlan.Hooks.Count == 1
                    && script.Script.IsTerminalHostStatement(
                        site,
                        callbacks.owner.output.connection.run.eventPlan.Hooks[0]);
    }
    private sealed partial class SaveTransaction
    {
        public FormService service;
        
        public string module;
        
        public string key;
        
        public string id;
        
        public PhotoListWrite photo;
        
        public SaveFormRequest request;
        
        public FormSessions.Lease lease;
        
        public LicenseStatus license;
        
        public FormSessions.Lease parentLease;
        
        public SourceCepikReads saveCepikReads;
        
        public SourceRegistryReads saveRegistryReads;
        
        public SourceHttpEffects saveHttpEffects;
        
        public NativeConfirmationSessions.Reply confirmation;
        
        public SourceModalFormValues closedModalValues;
        
        public FormLifecyclePlan plan;
        
        public FormSessionScope scope;
        
        public XmlForm form;
        
        public Dictionary<string, string> relatedBefore;
        
        public PreparedForm prepared;
        
        public PascalExecutionContext relatedParentContext;
        
        public Dictionary<string, string> relatedAfter;

        public MaterializedInvoiceSave? invoice;

        /// <summary>
        /// Set separately from the IsUnsupportedOption method below; that method reads plan, so
        /// plan must be assigned before it is called.
        /// </summary>
        public Func<LegacyFieldOptionsDefinition, bool> isUnsupportedOption;

        /// <summary>
        /// An option counts only when it is unsupported and BlockedNativeOption does not block it
        /// for this plan; a blocked unsupported option gives false.
        /// </summary>
        internal bool IsUnsupportedOption(LegacyFieldOptionsDefinition o) =>
            !o.Supported && !FormService.BlockedNativeOption(plan, o);
    }
}
