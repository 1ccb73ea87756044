/*
 * Helper types nested in FormService hold the state that form opening and form event handling
 * need, and expose it through small methods. OpeningHostBinder takes the opening state, the
 * columns and an open connection and transaction. BindOpeningHost writes host values onto a Pascal
 * execution context, checks the list selection, sets up invoice and form drafts, then attaches the
 * native host. The small matcher classes each keep one captured value and supply predicates for
 * filtering fields, layout tables and event bindings. FormEventRun keeps the state of one form
 * event, and FormEventConnection, FormEventDocumentOutput and PreparedEventRun reach that run and
 * its connection through a chain of fields.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class OpeningHostBinder
    {
        /// <summary>
        /// Source of the opening data. BindOpeningHost also writes results back here:
        /// allocatedRelation, the rewritten documentDraft, openingFormDraft and openingDraftIds.
        /// </summary>
        public FormOpeningState openingState;

        /// <summary>
        /// Column list that BindOpeningHost hands to BindStorageTypes together with the form.
        /// </summary>
        public IReadOnlyList<Column> columns;

        /// <summary>
        /// Optional key, bound onto the context only when it is not null.
        /// </summary>
        public PhysicalKey physicalKey;

        /// <summary>
        /// Connection, transaction, info and token are shared by draft materialization and
        /// AttachNativeHost, so all of that opening work runs in one transaction.
        /// </summary>
        public System.Data.Common.DbConnection c;

        public System.Data.Common.DbTransaction tx;

        public RalroRen.Web.Database.ConnectionInfo info;

        public System.Threading.CancellationToken token;

        /// <summary>
        /// Checked only when openingState.documentDraft is null; a document draft always takes
        /// precedence over a named form draft.
        /// </summary>
        public bool useNamedDraft;

        public LegacyFormLayout draftLayout;

        /// <summary>
        /// Passed unchanged to AttachNativeHost as the parent context of the new host.
        /// </summary>
        public RalroRen.Web.Pascal.PascalExecutionContext nativeParent;

        /// <summary>
        /// Fills the context in a fixed order: policy and source bindings first, then list
        /// selection, physical key, invoice relation and drafts, and only then the native host.
        /// Async calls are waited on synchronously because this method returns the host directly.
        /// The validation failures are raised as ApiException 422 or as the draft failure.
        /// </summary>
        internal RalroRen.Web.Pascal.IPascalHost BindOpeningHost(RalroRen.Web.Pascal.PascalExecutionContext state)
        {
            if (openingState.companyCreation is not null)
            {
                SourceCompanyCreation.Bind(state, openingState.companyCreation);
            }

            if (openingState.campaignHistoryContact != null)
            {
                state.HostValues[CampaignHistoryContactPolicy] = openingState.campaignHistoryContact;
            }

            // These five bindings run on every opening and receive their source values without a
            // null check here.
            FormService.BindStorageTypes(openingState.form, columns, state);
            FormService.BindSourceCalendar(state, openingState.sourceCalendar);
            FormService.BindSourceGantt(state, openingState.sourceGantt);
            FormService.BindResourcePlanner(state, openingState.sourceResourcePlanner);
            FormService.BindLegacyCreatorRecord(state, openingState.generated);
            if (openingState.virtualDialog != null)
            {
                state.HostValues["native:virtual-dialog"] = openingState.virtualDialog;
            }

            // When the flag is set, openingState.virtualDialog is also stored under the result
            // key, whether or not it was stored under the plain key above.
            if (openingState.listVirtualResult)
            {
                state.HostValues["native:virtual-result-dialog"] = openingState.virtualDialog;
            }

            // The policy value is the string "true" rather than a bool, and the key is left unset
            // when the form is not read-only.
            if (openingState.readOnly)
            {
                state.HostValues["policy:read-only"] = "true";
            }

            RalroRen.Web.Pascal.IPascalHost a;
            if (openingState.origin is not null)
            {
                // An explicit SelectedIds wins; otherwise the record id is used, with "0" turned
                // into an empty selection. Example: SelectedIds null and id "15" gives "15"; id
                // "0" gives "".
                string b = openingState.origin.SelectedIds ?? (openingState.id == "0" ? "" : openingState.id);
                // This limit counts characters of the raw string, before splitting, so very long
                // input is rejected before any parsing.
                if (b.Length > MaximumRecordXmlRows)
                {
                    throw new RalroRen.Web.Database.ApiException(422, "form_selection_size", "Wybór listy przekracza limit formularza.", null);
                }

                // "*" stands for the whole list and produces no ids to check. Otherwise empty
                // parts are dropped, so "3;;7" becomes ["3","7"].
                string[] d = b == "*" ? System.Array.Empty<string>() : b.Split(';', System.StringSplitOptions.RemoveEmptyEntries);
                // NumberStyles.None accepts plain digits only, so "-4", " 5" and "1,000" fail, and
                // "0" fails the positive check. The number of ids is capped by
                // CallCenterStepLimit.
                if (d.Length > CallCenterStepLimit || d.Any(value => !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0L))
                {
                    throw new RalroRen.Web.Database.ApiException(422, "form_selection_ids", "Niepoprawne identyfikatory wybranych rekordów listy.", null);
                }

                // Duplicates are removed with ordinal comparison, keeping first occurrences:
                // "7;3;7" is stored as "7;3". An empty selection is stored as "".
                state.HostValues["native:list:Ids"] = b == "*" ? "*" : string.Join(';', d.Distinct(System.StringComparer.Ordinal));
                state.HostValues["native:list:Table"] = openingState.originItem.Table;
            }

            SourceNavigationFormIdentity.Bind(state, openingState.navigationBinding);
            if (physicalKey is not null)
            {
                FormService.BindPhysicalKey(state, physicalKey);
            }

            // A new record (id "0") on dk_faktury under a NativeInvoice plan gets a fresh relation
            // id. The id is kept both on the context and in openingState so the document draft
            // below can use it.
            if (openingState.prepared.Plan.NativeInvoice && openingState.id == "0" && openingState.form.Table == "dk_faktury")
            {
                state.DraftRelationId = openingState.allocatedRelation = new System.Nullable<long>(openingState.service._invoiceDrafts.AllocateRelationId());
            }

            if (openingState.documentDraft is not null)
            {
                if (openingState.prepared.Plan.NativeInvoice && openingState.form.Table == "dk_faktury")
                {
                    // A document draft on an invoice needs the idsprzedazowa variant and a
                    // relation id. The relation is allocated above only for new records, so any
                    // other case throws here.
                    if (openingState.form.Variant != "idsprzedazowa" || !openingState.allocatedRelation.HasValue)
                    {
                        throw SourceDocumentDraft.Failure("Nieobsługiwany profil przekazania pozycji faktury.");
                    }

                    // The with expression produces a new draft record carrying the relation id. It
                    // replaces the stored draft so that the later Bind and MaterializeAsync calls
                    // use it.
                    openingState.documentDraft = openingState.documentDraft with { RelationId = openingState.allocatedRelation.Value };
                }

                // The access check for the child table and the allowed-table check both run before
                // the draft is bound or materialized. A failure in either stops the opening before
                // any rows are written.
                SourceFormProgramAccess.Require(openingState.service._configuration, openingState.service._programs, openingState.license, openingState.module, openingState.form.Table, openingState.documentDraft.ChildTable);
                openingState.service._database.RequireTableAllowedAsync(openingState.documentDraft.ChildTable, token, true).GetAwaiter().GetResult();
                openingState.documentDraft.Bind(state);
                openingState.documentDraft.MaterializeAsync(c, tx, info, token, null, null, null, null).GetAwaiter().GetResult();
            }
            else if (useNamedDraft)
            {
                // A named draft is used when one came with the opening state or when the layout
                // declares one. Otherwise nothing is bound for drafts.
                if (openingState.sourceFormDraft is not null || SourceFormDraft.Declared(draftLayout))
                {
                    // A new draft gets a negative random id between -2147483646 and -1000001,
                    // because GetInt32 excludes its upper bound.
                    openingState.openingFormDraft = openingState.sourceFormDraft ?? SourceFormDraft.Create(draftLayout, -System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000001, int.MaxValue), false);
                    // The retained-rows result replaces the draft. The later steps bind, check and
                    // materialize that returned draft, and the materialized ids are saved in
                    // openingDraftIds.
                    openingState.openingFormDraft = openingState.service.RetainOpeningDraftRowsAsync(openingState.openingFormDraft, draftLayout, c, tx, info, openingState.license, token).GetAwaiter().GetResult();
                    openingState.openingFormDraft.Bind(state);
                    openingState.service.RequireFormDraftAsync(openingState.openingFormDraft, openingState.prepared.Plan, state, c, tx, info, openingState.license, token).GetAwaiter().GetResult();
                    openingState.openingDraftIds = openingState.service.MaterializeFormDraftAsync(openingState.openingFormDraft, c, tx, info, openingState.license, token).GetAwaiter().GetResult();
                }
            }

            // Runs after every binding above, so the host is attached to a context that already
            // holds all host values and draft state.
            a = openingState.service.AttachNativeHost(openingState.prepared.Plan, state, c, tx, info, openingState.id, token, openingState.license, nativeParent, null, false, null);
            // When an opening object exists it wraps the host; the flags say whether there is no
            // document draft, whether an opening dialog is present and whether currency import is
            // configured. Otherwise the plain host is returned.
            return openingState.opening?.Bind(state, a, openingState.documentDraft == null, openingState.openingDialog != null, openingState.service._currencyImport != null) ?? a;
        }
    }

    /// <summary>
    /// Hides layout tables whose parent link points at a child table listed in views.
    /// </summary>
    private sealed class ViewChildHiding
    {
        public System.Collections.Generic.IReadOnlySet<string> views;

        /// <summary>
        /// Returns the same instance when there is no parent link or the child table is not a view.
        /// Otherwise it returns a copy with Hidden set, and the original table is left unchanged.
        /// </summary>
        internal LegacyFormShowTable HideViewChild(LegacyFormShowTable table)
        {
            LegacyParentLink a = table.ParentLink;
            if (a is null || !views.Contains(a.ChildTable))
            {
                return table;
            }

            return table with { Hidden = true };
        }
    }

    /// <summary>
    /// Predicates used while filtering an opening layout. They share the visible and fieldNames
    /// sets, whose string comparer is whatever they were created with.
    /// </summary>
    private sealed class OpeningFieldFilter
    {
        public System.Collections.Generic.HashSet<string> visible;

        public System.Collections.Generic.HashSet<string> fieldNames;

        public LegacyFormLayout layout;

        public FormService.OpeningHostBinder opening;

        /// <summary>
        /// A field must be flagged Visible and appear in the visible set before SourcePrivateFields
        /// decides whether it is exposed. Failing either test gives false without that call.
        /// </summary>
        internal bool IsExposedVisibleField(FormField field)
        {
            if (field.Visible && visible.Contains(field.Name))
            {
                return SourcePrivateFields.Expose(opening.openingState.form, field.Name);
            }

            return false;
        }

        /// <summary>
        /// Keeps a name and value pair only when its key is a known field name.
        /// </summary>
        internal bool HasFieldValue(System.Collections.Generic.KeyValuePair<string, string> pair)
        {
            return fieldNames.Contains(pair.Key);
        }

        internal bool HasLayoutField(LegacyFormLayoutField field)
        {
            return fieldNames.Contains(field.Name);
        }

        /// <summary>
        /// Delegates to BranchChildVisible using the layout kept on this instance.
        /// </summary>
        internal bool IsBranchChildVisible(LegacyFormShowTable table)
        {
            return FormService.BranchChildVisible(layout, table);
        }
    }

    /// <summary>
    /// Predicates that tie a field options definition to the field it names, comparing names with
    /// ordinal string equality.
    /// </summary>
    private sealed class FieldOptionMatch
    {
        public LegacyFieldOptionsDefinition option;

        internal bool MatchesLayoutField(LegacyFormLayoutField field)
        {
            return field.Name == option.Field;
        }

        /// <summary>
        /// True only for the matching field when it is not required. Any other field gives false.
        /// </summary>
        internal bool IsOptionalField(FormField field)
        {
            if (field.Name == option.Field)
            {
                return !field.Required;
            }

            return false;
        }

        /// <summary>
        /// IsVisibleField and IsShownField apply the same test: the name matches and the field is
        /// Visible.
        /// </summary>
        internal bool IsVisibleField(FormField field)
        {
            if (field.Name == option.Field)
            {
                return field.Visible;
            }

            return false;
        }

        internal bool IsShownField(FormField field)
        {
            if (field.Name == option.Field)
            {
                return field.Visible;
            }

            return false;
        }

        /// <summary>
        /// The matching field must not be hidden, and every condition must be known to navigation
        /// or be a visible or show attribute with a parseable bool. A field without conditions
        /// passes, because All is true on an empty sequence.
        /// </summary>
        internal bool IsPlainVisibleLayoutField(LegacyFormLayoutField field)
        {
            if (field.Name == option.Field && !field.Hidden)
            {
                return field.Conditions.All(condition =>
                    RalroRen.Web.Navigation.NavigationConditions.Known(new RalroRen.Web.Navigation.NavigationCondition(condition.Attribute, condition.Value))
                    || ((condition.Attribute == "visible" || condition.Attribute == "show") && bool.TryParse(condition.Value, out _)));
            }

            return false;
        }
    }

    /// <summary>
    /// Matches vertical bindings to one placed layout field by SourceIdentity.
    /// </summary>
    private sealed class PlacedFieldMatch
    {
        public LegacyFormLayoutField placed;

        internal bool MatchesPlaced(LegacyVerticalBinding binding)
        {
            return binding.SourceIdentity == placed.SourceIdentity;
        }
    }

    /// <summary>
    /// Predicates that look up bindings, events, user lists and photo controls for one layout field
    /// by its name.
    /// </summary>
    private sealed class OpeningFieldBindings
    {
        public LegacyFormLayoutField field;

        public FormService.OpeningHostBinder opening;

        internal bool HasFieldName(LegacyFormLayoutField f)
        {
            return f.Name == field.Name;
        }

        /// <summary>
        /// Finds field-kind event bindings for this field that are marked unsupported. Other kinds
        /// and other names always give false.
        /// </summary>
        internal bool IsUnsupportedFieldEvent(FormEventBinding binding)
        {
            if (binding.Kind == "field" && binding.Name == field.Name)
            {
                return !binding.Supported;
            }

            return false;
        }

        internal bool HasPlacedName(LegacyFormLayoutField f)
        {
            return f.Name == field.Name;
        }

        internal bool IsUnsupportedPlacedEvent(FormEventBinding binding)
        {
            if (binding.Kind == "field" && binding.Name == field.Name)
            {
                return !binding.Supported;
            }

            return false;
        }

        /// <summary>
        /// Only user-list actions that are supported and not hidden are read, using the plan's
        /// source table and the action attributes. If the read returns null, the field comparison
        /// gives false.
        /// </summary>
        internal bool IsFieldUsersList(LegacyFormLayoutAction action)
        {
            if (action.Kind == "userslist" && action.Supported && !action.Hidden)
            {
                return SourceUsersList.Read(opening.openingState.prepared.Plan.SourceTable, action.Attributes)?.Field == field.Name;
            }

            return false;
        }

        /// <summary>
        /// True for the photo control with this name when it cannot be edited.
        /// </summary>
        internal bool IsReadOnlyPhoto(SourcePhotoField control)
        {
            if (control.Name == field.Name)
            {
                return !control.Editable;
            }

            return false;
        }

        internal bool IsUnsupportedPhotoEvent(FormEventBinding binding)
        {
            if (binding.Kind == "field" && binding.Name == field.Name)
            {
                return !binding.Supported;
            }

            return false;
        }
    }

    private sealed partial class FormEventRun
    {
        /// <summary>
        /// Incoming event request; its Values are copied into context.Values by ApplyRequestValues
        /// and compared again in ValueChanged.
        /// </summary>
        public FormEventRequest request;

        public PascalExecutionContext context;

        public FormLifecycleEvent eventPlan;

        public SourceContactSave contactSave;

        public SourceModalFlow flow;

        public FormSessions.Lease lease;

        public FormService service;

        public string module;

        public string key;

        public string id;

        public bool readOnly;

        public ScannerFormEntry scannerEntry;

        public LicenseStatus license;

        public bool ksefPurchaseAction;

        public NativeSelectionSessions.Reply selection;

        public FormSessions.Lease parentLease;

        public Dictionary<string, string> eventParentBefore;

        public SaveFormRequest directSave;

        public SourceRuntimeBuffers virtualEventBuffers;

        public bool stageCorrectionSelection;

        public SourceCepikReads cepikReads;

        public SourceRegistryReads registryReads;

        public SourceHttpEffects httpEffects;

        public Dictionary<string, string> previous;

        public List<HookRun> runs;

        /// <summary>
        /// Set by RunCloseAsync when there is no modal flow to hold the close request.
        /// </summary>
        public bool closeRequested;

        public NativeConfirmationSessions.Reply confirmation;

        public FormSessionScope scope;

        public string referenceScope;

        public SourcePrintHost printing;

        public bool closingInput;

        public FormPreviewEntry previewEntry;

        /// <summary>
        /// External URLs opened by this event, capped at eight by AddExternalUrl.
        /// </summary>
        public List<string> externalUrls;

        public RalroRen.Web.Devices.DevicePreferenceValue cartFiscalSettings;

        public bool cartElzabIdleConfirmed;

        public IReadOnlyList<long> cartFiscalLines;

        public bool ksefPurchaseImported;

        public string manualInvoiceCorrectionBasis;

        public string eventVersion;

        public bool sourceSaveUsed;

        public bool sourceSaveActive;

        public FormService.RelatedChildListUpdate eventSavedParentList;

        public Dictionary<string, string> sourceSavedBaseline;

        public IReadOnlyList<Dictionary<string, string>> savedCorrectionRows;

        public LegacyFormShowTable tableSelect;

        public bool leavingAdvance;

        public Dictionary<long, long> selectedNativeIds;

        public bool invoiceAdvanceTypeChange;

        public bool newAdvanceKind;

        public InvoiceFinalDraft finalDraft;

        public FormOpenCommand openRequested;

        public bool receiptLink;

        public bool receiptLinkChanged;

        public bool advanceDraftExists;

        public IReadOnlyList<Dictionary<string, string>> selectedDraftRows;

        public long? preparedCartReceipt;

        public NativeSourceQuestion pendingQuestion;

        public NativeSourceSelection pendingSelection;

        public bool pendingReference;

        public IReadOnlyList<Dictionary<string, string>> selectedCorrectionRows;

        public bool contactSaveReady;

        public bool hasNamedDraftData;

        public IReadOnlyList<SourceScannerCall> scanners;

        public SourceModalFormValues closedModalValues;

        public PascalExecutionContext eventRelatedParent;

        public Dictionary<string, string> eventParentAfter;

        /// <summary>
        /// Overwrites context values with the request values, storing null as an empty string. Keys
        /// absent from the request keep their existing context value.
        /// </summary>
        internal void ApplyRequestValues()
        {
            foreach (KeyValuePair<string, string> v in request.Values)
            {
                context.Values[v.Key] = v.Value ?? "";
            }
        }

        /// <summary>
        /// True when the script declares a signature for any hook of this event.
        /// </summary>
        internal bool UsesEventHook(FormPreparedScript script)
        {
            return eventPlan.Hooks.Any(hook => script.Script.HookSignatures.ContainsKey(hook));
        }

        /// <summary>
        /// Returns at once when a close is already requested or running, or when the event itself
        /// is close or cancel, so close hooks do not start again from inside themselves. Otherwise
        /// it builds a close event with empty values and runs its hooks in order. The finally block
        /// clears CloseRunning even when a hook throws.
        /// </summary>
        internal async System.Threading.Tasks.ValueTask<object> RunCloseAsync()
        {
            bool closing = (flow?.CloseRequested ?? false)
                || (flow?.CloseRunning ?? false)
                || eventPlan.Lifecycle == "close"
                || eventPlan.Lifecycle == "cancel";
            if (closing)
            {
                return PascalNil.Instance;
            }

            FormLifecycleEvent close = lease.Plan.Event(new FormEventRequest("", new Dictionary<string, string>(), null, null, null, null, null, null, null, null, null, null, null, null, null, Print: false, null, null, "close", null), context);
            if (flow != null)
            {
                flow.CloseRunning = true;
            }

            try
            {
                foreach (string hook in close.Hooks)
                {
                    await FormLifecyclePlan.RunAsync(close.Scripts, hook, context, runs, close.Arguments);
                }

                // If the close hooks did not request an application close, the close is recorded
                // on the modal flow when there is one, otherwise on closeRequested.
                if (!SourceApplicationClose.Requested(context))
                {
                    if (flow != null)
                    {
                        flow.CloseRequested = true;
                    }
                    else
                    {
                        closeRequested = true;
                    }
                }

                return PascalNil.Instance;
            }
            finally
            {
                if (flow != null)
                {
                    flow.CloseRunning = false;
                }
            }
        }

        /// <summary>
        /// Without a confirmation reply, or with no answer to this question, it throws
        /// NativeFormConfirmation carrying the question. The other Read*Answer methods follow the
        /// same pattern.
        /// </summary>
        internal string ReadInputAnswer(NativeSourceQuestion question)
        {
            string text = confirmation?.AnswerInput(question);
            if (text == null)
            {
                throw new NativeFormConfirmation(question);
            }

            return text;
        }

        /// <summary>
        /// Up to eight URLs are accepted; adding a ninth throws a 422 error and the list is left
        /// unchanged.
        /// </summary>
        internal void AddExternalUrl(string url)
        {
            if (externalUrls.Count >= 8)
            {
                throw new RalroRen.Web.Database.ApiException(422, "open_url_limit", "Jedna akcja może otworzyć najwyżej osiem stron.", null);
            }

            externalUrls.Add(url);
        }

        /// <summary>
        /// Returns false without asking anything for protocols other than elzab. For elzab, a
        /// missing reply throws the confirmation, and any answer other than 6 cancels with a 409
        /// error.
        /// </summary>
        internal bool ConfirmElzabSale(RalroRen.Web.Devices.DevicePreferenceValue settings)
        {
            if (settings.Protocol != "elzab")
            {
                return false;
            }

            NativeSourceQuestion question = SourceFiscalHost.ElzabSaleConfirmation(settings);
            if ((confirmation ?? throw new NativeFormConfirmation(question)).Answer(question) != 6)
            {
                throw new RalroRen.Web.Database.ApiException(409, "elzab_sale_cancelled", "Anulowano fiskalizację na drukarce ELZAB.", null);
            }

            return true;
        }

        /// <summary>
        /// Builds the question from the script arguments and the active host call site, and returns
        /// the reply's numeric answer.
        /// </summary>
        internal int AskQuestion(IReadOnlyList<object> arguments)
        {
            NativeSourceQuestion question = NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite);
            return (confirmation ?? throw new NativeFormConfirmation(question)).Answer(question);
        }

        internal string ReadQueryAnswer(NativeSourceQuestion question)
        {
            string text = confirmation?.AnswerInput(question);
            if (text == null)
            {
                throw new NativeFormConfirmation(question);
            }

            return text;
        }

        internal string ReadPromptAnswer(NativeSourceQuestion question)
        {
            string text = confirmation?.AnswerInput(question);
            if (text == null)
            {
                throw new NativeFormConfirmation(question);
            }

            return text;
        }

        /// <summary>
        /// A field can take a value only if it is not read-only and the context holds its name.
        /// TakeValue indexes the dictionary directly, so call it only after this check.
        /// </summary>
        internal bool CanTakeValue(FormField field)
        {
            if (!field.ReadOnly)
            {
                return context.Values.ContainsKey(field.Name);
            }

            return false;
        }

        internal string TakeValue(FormField field)
        {
            return context.Values[field.Name];
        }

        internal bool CanTakeContextValue(FormField field)
        {
            if (!field.ReadOnly)
            {
                return context.Values.ContainsKey(field.Name);
            }

            return false;
        }

        internal string TakeContextValue(FormField field)
        {
            return context.Values[field.Name];
        }

        internal string ReadEditAnswer(NativeSourceQuestion question)
        {
            string text = confirmation?.AnswerInput(question);
            if (text == null)
            {
                throw new NativeFormConfirmation(question);
            }

            return text;
        }

        internal string ReadTextAnswer(NativeSourceQuestion question)
        {
            string text = confirmation?.AnswerInput(question);
            if (text == null)
            {
                throw new NativeFormConfirmation(question);
            }

            return text;
        }

        /// <summary>
        /// A persisted field counts as settled when no save continuation is pending or the pending
        /// save already has a result.
        /// </summary>
        internal bool IsSettledPersistField(FormField field)
        {
            if (field.Persist)
            {
                SourceSaveContinuation save = flow?.Save;
                return save == null || save.Result != null;
            }

            return false;
        }

        /// <summary>
        /// The record counts as stored when a correction selection is not being staged and one of
        /// these holds: the id is not "0", a source save happened, a contact save is ready, a KSeF
        /// purchase was imported, or the form is the user cart.
        /// </summary>
        internal bool HasStoredRecord()
        {
            if (!stageCorrectionSelection && (id != "0" || sourceSaveUsed || contactSaveReady || ksefPurchaseImported || SourceOperationalForms.UserCart(lease.Plan.Form)))
            {
                return true;
            }

            return false;
        }

        internal System.Threading.Tasks.Task<bool> RunAgainAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, RalroRen.Web.Database.ConnectionInfo info, System.Threading.CancellationToken token)
        {
            return RunAsync(c, tx, info, token);
        }

        /// <summary>
        /// Forms outside setup support check every key; setup forms check only exposed keys. A key
        /// missing from previous, or with a different previous value, counts as changed. If the
        /// value equals previous, it counts as changed only when the request asked for something
        /// else: previous "A", current "A", requested "B" gives true, and with no request entry it
        /// gives false.
        /// </summary>
        internal bool ValueChanged(KeyValuePair<string, string> v)
        {
            if (!SourceSetupForms.Supports(lease.Plan.Form) || SourceSetupForms.Expose(lease.Plan.Form, v.Key))
            {
                if (previous.TryGetValue(v.Key, out var value) && !(value != v.Value))
                {
                    if (request.Values.TryGetValue(v.Key, out var requested))
                    {
                        return (requested ?? "") != v.Value;
                    }

                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The browser document is registered under this lease's scope.
        /// </summary>
        internal SourceBrowserDocument AddExternalBrowser(string url)
        {
            return service._sourceBrowsers.AddExternal(url, lease.Scope);
        }
    }

    /// <summary>
    /// Ties a form event run to the connection, transaction and token used by its database calls.
    /// </summary>
    private sealed class FormEventConnection
    {
        public System.Data.Common.DbConnection c;

        public System.Data.Common.DbTransaction tx;

        public RalroRen.Web.Database.ConnectionInfo info;

        public System.Threading.CancellationToken token;

        public FormService.FormEventRun run;

        /// <summary>
        /// Always ends by throwing NativeFormHandoff with the resolved open. The scope is copied
        /// with the context's current record id.
        /// </summary>
        internal void HandOffRecordOpen(System.Collections.Generic.IReadOnlyList<object> arguments)
        {
            throw new NativeFormHandoff(run.service.ResolveSourceOpen(run.lease.Plan.Form, run.lease.Scope with { RecordId = run.context.RecordId }, run.context, run.eventPlan, arguments, c, tx, info, run.license, token, null, run.lease.Id, returnValues: false, null));
        }

        /// <summary>
        /// Device settings are read first, and for ELZAB the sale is confirmed before printing. The
        /// confirmation result is passed on as the automatic journal print flag.
        /// </summary>
        internal string PrintFiscalSale(string documentId)
        {
            RalroRen.Web.Devices.DevicePreferenceValue settings = new RalroRen.Web.Devices.DeviceSettings(run.service._configuration).GetAsync(token).GetAwaiter().GetResult();
            bool automaticJournalPrint = run.ConfirmElzabSale(settings);
            return run.service._database.PrintFiscalSaleAsync(c, tx, info, run.context.RecordId, documentId, settings, run.service._fiscal, token, 0, automaticJournalPrint).GetAwaiter().GetResult();
        }
    }

    private sealed class SqlActionMatch
    {
        public string xmlAction;

        public FormService.PreparedEventRun parent;

        internal bool MatchesAction(SourceSqlFormEvent e)
        {
            return e.Action == xmlAction;
        }
    }

    /// <summary>
    /// Writes last into a_imie and first into a_nazwisko in the context values of the run reached
    /// through the action chain.
    /// </summary>
    private sealed class ContactNameSwap
    {
        public string last;

        public string first;

        public FormService.SqlActionMatch action;

        internal void SwapNames()
        {
            action.parent.output.connection.run.context.Values["a_imie"] = last;
            action.parent.output.connection.run.context.Values["a_nazwisko"] = first;
        }
    }

    /// <summary>
    /// Like FormEventConnection's handoff, but passes documentOutput into ResolveSourceOpen.
    /// HandOffOpen keeps the lease scope unchanged, while HandOffRecordOpen sets the record id in
    /// it.
    /// </summary>
    private sealed class FormEventDocumentOutput
    {
        public SourceRecordDocumentScratch documentOutput;

        public List<long> materializedDraftIds;

        public FormService.FormEventConnection connection;

        internal void HandOffOpen(System.Collections.Generic.IReadOnlyList<object> arguments)
        {
            throw new NativeFormHandoff(connection.run.service.ResolveSourceOpen(connection.run.lease.Plan.Form, connection.run.lease.Scope, connection.run.context, connection.run.eventPlan, arguments, connection.c, connection.tx, connection.info, connection.run.license, connection.token, null, connection.run.lease.Id, returnValues: false, documentOutput));
        }

        internal void HandOffRecordOpen(System.Collections.Generic.IReadOnlyList<object> arguments)
        {
            throw new NativeFormHandoff(connection.run.service.ResolveSourceOpen(connection.run.lease.Plan.Form, connection.run.lease.Scope with { RecordId = connection.run.context.RecordId }, connection.run.context, connection.run.eventPlan, arguments, connection.c, connection.tx, connection.info, connection.run.license, connection.token, null, connection.run.lease.Id, returnValues: false, documentOutput));
        }
    }

    private sealed partial class PreparedEventRun
    {
        public Dictionary<string, string> storedBefore;

        public PascalExecutionContext nativeParent;

        public Dictionary<string, string> invoiceLineTimesBeforeClose;

        public PurchaseAdvanceCorrectionBasis purchaseAdvanceIssue;

        public string choiceField;

        public FormService.FormEventDocumentOutput output;

        /// <summary>
        /// Builds the save helper from the run's lease, connection and license. The parent plan and
        /// lease are passed only when a parent lease exists; otherwise both are null.
        /// </summary>
        internal FormService.SourceSaveSql CreateSourceSaveSql()
        {
            return new FormService.SourceSaveSql(output.connection.run.lease, output.connection.c, output.connection.tx, output.connection.info, output.connection.run.license, output.connection.token, nativeParent, output.connection.run.parentLease?.Plan, output.connection.run.parentLease);
        }

        /// <summary>
        /// Identifies the single field named by choiceField with exact string equality.
        /// </summary>
        internal bool IsChoiceField(FormField field)
        {
            return field.Name == choiceField;
        }
    }
}
