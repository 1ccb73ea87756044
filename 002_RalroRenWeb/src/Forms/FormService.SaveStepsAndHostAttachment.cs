/*
 * Supplies the helper objects one form save works through. SourceSaveStep carries one save's
 * shared scope, plan and contexts. Its methods read field choice lists, check insert limits, run
 * the before-save and after-save script, plugin and XML hooks, decide which fields are written,
 * and save a related parent form. Every hook run lands in the step's shared runs list. The small
 * scope classes hold captured values for the predicates and deferred calls that the save code
 * passes around. HostAttachment wires a Pascal host to the current connection, transaction,
 * buffers, file inputs, choice lists, printing and plugin calls. Those callbacks block on async
 * work, so they run inside the open transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using RalroRen.Web.Creator;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class SourceSaveStep
    {
        /// <summary>
        /// Runs as two passes selected by loaderFields. Only the non-loader pass clears choices, so
        /// a later pass with loaderFields true adds loader-field choices to the first pass's
        /// results instead of replacing them.
        /// </summary>
        internal async Task ReadChoicesAsync(bool loaderFields = false)
        {
            using IDisposable _trace = OperationTrace.Measure("form.save-read-choices");
            if (!loaderFields)
                choices.Clear();
            // Takes the options whose field membership in loaders matches the flag, always leaving
            // out cashDietCountry.
            LegacyFieldOptionsDefinition[] options = (from option in saveScope.prepared.Options where option != cashDietCountry && loaders.Contains(option.Field) == loaderFields
                          select option).ToArray();
            // An option is read from the shared catalog only if the session can share it. On a
            // native host, it is also excluded when the host value
            // "policy:inactive-options:<field>" is "true", or when it is a select editor that has
            // a closed choice list.
            HashSet<LegacyFieldOptionsDefinition> shareable = (from option in options.Where(DatabaseSession.CanShareFormOptionCatalog)
                          where !plan.NativeHost || saveScope.context.HostValues.GetValueOrDefault("policy:inactive-options:" + option.Field) != "true"
                              && (option.Editor != "select" || NativeSelectEditLists.ClosedChoices(form, saveScope.context, option.Field) == null)
                          select option).ToHashSet();
            // Reads the catalog once for all shareable options. Each option then loads with that
            // catalog, or with null, which makes it load on its own.
            IReadOnlyList<TableInfo> sharedCatalog = await DatabaseSession.ReadFormOptionCatalogAsync(saveScope.c, saveScope.tx, saveScope.info.Database, shareable, saveScope.token);
            foreach (LegacyFieldOptionsDefinition option in options)
                await LoadChoices(option, loaderFields, shareable.Contains(option) ? sharedCatalog : null);
        }

        /// <summary>
        /// Checks that the child table of the document positions still accepts an insert under the
        /// current restrictions and license before positions are added.
        /// </summary>
        internal Task RequirePositionInsertAsync()
        {
            return LegacyTableLimits.RequireInsertAsync(saveScope.c, saveScope.tx, saveScope.info.Database, documentPositions.ChildTable, restrictions, saveScope.license, saveScope.token, true);
        }
        internal async Task DeleteSavedRowAsync(InvoiceDraftRow row)
        {
            // Deletion hooks for a saved row are appended to runs so they are reported with the
            // other hook runs of this save.
            IReadOnlyList<HookRun> deletionRuns = await InvoiceSavedDeletion.Run(saveScope.service._catalog, saveScope.service._pascal, saveScope.service._database, plan, saveScope.context, saveScope.currentScope, saveScope.c, saveScope.tx, saveScope.info, row, saveScope.token);
            runs.AddRange(deletionRuns);
        }
        internal Task RunSaveBeforeAsync()
        {
            // Before-save sequence, run on the pre-save context: script event, close, then XML
            // event.
            return FormLifecyclePlan.RunAsync(plan.Scripts, "fonsavebefore", saveScope.context, runs);
        }
        internal Task CloseBeforeSaveAsync()
        {
            return SourceSaveClose.CloseAsync(plan, saveScope.context, runs);
        }
        internal Task RunXmlSaveBeforeAsync()
        {
            return plan.RunXmlEventAsync("onsavebefore", saveScope.context, FormService.NativeDatabase(saveScope.context), runs).AsTask();
        }
        /// <summary>
        /// A field is written only if every condition holds. The physical key column is skipped
        /// unless it is named "id". For example, with key "code" the field "code" is never written,
        /// while with key "id" the field "id" passes this check.
        /// </summary>
        internal bool PersistsField(FormField f)
        {
            return f.Persist 
                && (physicalKey.Name.Equals("id", StringComparison.OrdinalIgnoreCase) || !f.Name.Equals(physicalKey.Name, StringComparison.OrdinalIgnoreCase)) 
                && !FormService.ManagedEditor(f.Editor) 
                && saveScope.context.Values.ContainsKey(f.Name) 
                && (settledAdvance is null || !FormService.IsSettledAdvanceField(f.Name)) 
                && (!plan.NativeSetup
                    ? (id == "0" && plan.NativeRecord) || !f.ReadOnly || saveScope.context.Values[f.Name] != original.GetValueOrDefault(f.Name)
                    : SourceSetupForms.Persist(form, f, saveScope.stored, saveScope.context));
        }
        /// <summary>
        /// True when the pending write for the field differs from the stored value. With no stored
        /// row the comparison is made against null. The field must already be in writes, or the
        /// indexer throws.
        /// </summary>
        internal bool WriteChanges(FormField @field)
        {
            FormField f = @field;
            object? value = writes[@field.Name];
            Dictionary<string, string>? stored = saveScope.stored;
            return !FormService.StoredWriteEquals(f, value, stored?.GetValueOrDefault<string, string>(@field.Name));
        }
        internal void RequestParentSave()
        {
            // Only records the request; nothing is saved here.
            this.requestedParentSave = true;
        }
        /// <summary>
        /// Memoized. A captured earlier failure is rethrown with its original stack, and an earlier
        /// success returns the same parent id, so the parent is saved at most once per step.
        /// </summary>
        internal async ValueTask<string> SaveParentAsync()
        {
            this.parentSaveFailure?.Throw();
            if (this.earlyParentSave != null)
            {
                return this.earlyParentSave.RecordId;
            }
            try
            {
                FormSessions.Lease relatedParentLease = this.saveScope.relatedParentLease;
                PascalExecutionContext nativeParent = this.saveScope.nativeParent;
                RelatedFormBinding parentBinding = this.saveScope.parentBinding;
                // The guards run before anything is written. The origin action is "add" when the
                // parent record id is "0" and "edit" otherwise.
                FormService.RequireCompletedNativeDatabase(this.after);
                this.saveScope.service.RequireOriginAction(relatedParentLease.Plan.Form, nativeParent, (nativeParent.RecordId == "0") ? "add" : "edit", this.saveScope.license);
                FormService.RequireSaveButton(relatedParentLease.Plan, nativeParent, false);
                FormService.RequireBoundParentState(relatedParentLease, nativeParent, this.saveScope.relatedParentDraft);
                LegacyFormShowTable parentSource = await this.saveScope.service.ValidateRelatedSaveAsync(parentBinding, this.savedId, this.id == "0", this.saveScope.c, this.saveScope.tx, this.saveScope.info, this.restrictions, this.saveScope.license, this.saveScope.token, nativeParent);
                this.earlyParentSource = parentSource;
                // A null source means the item is not related to the current parent form, so the
                // save stops with 422.
                if (this.earlyParentSource == null)
                {
                    throw new ApiException(422, "parent_save_relation", "ParentSave wymaga powiązania pozycji z bieżącym formularzem nadrzędnym.");
                }
                string afterAdd = this.earlyParentSource.QueryAttributes.GetValueOrDefault<string, string>("onafteradd", "");
                // A new item whose relation has its own onafteradd script is rejected unless that
                // script itself saves the parent, because the order of the two events would
                // otherwise be unhandled.
                if (this.id == "0" && !string.IsNullOrWhiteSpace(afterAdd) && !SourceTableActions.SavesParent(afterAdd))
                {
                    throw new ApiException(422, "parent_save_afteradd", "ParentSave wraz z oddzielnym skryptem onafteradd wymaga obsługi kolejności obu zdarzeń.");
                }
                FormService.AfterAddParentSave relation = await this.saveScope.service.SaveAfterAddParentAsync(relatedParentLease, nativeParent, this.saveScope.c, this.saveScope.tx, this.saveScope.info, this.saveScope.license, this.saveScope.token, this.saveScope.relatedParentDraft, this.saveScope.materializedDraftIds, this.saveScope.confirmation, this.after, null, false);
                this.earlyParentSave = relation;
                // When the parent was just created, the draft relation is dropped and the
                // auto-relation field, if any, takes the new parent id, so the item links to the
                // stored parent.
                if (this.earlyParentSave.WasNew)
                {
                    this.after.DraftRelationId = null;
                    string field = parentBinding.AutoRelationField;
                    if (field != null)
                    {
                        this.after.Values[field] = this.earlyParentSave.RecordId;
                    }
                }
                return this.earlyParentSave.RecordId;
            }
            catch (Exception ex)
            {
                // Captured so that later calls rethrow the same failure instead of trying the
                // parent save again.
                this.parentSaveFailure = ExceptionDispatchInfo.Capture(ex);
                throw;
            }
        }
        internal Task RunRecordAfterSaveAsync()
        {
            // After-save sequence, run on the post-save context: record plugins, invoice header,
            // script event, purchase stock, XML event, close, reload, close again, then load-after
            // script.
            return FormService.RunRecordPluginsAsync(recordAfterSave, after, runs, "RecordAfterSave");
        }
        internal Task RunHeaderAfterSaveAsync()
        {
            return FormService.RunInvoiceHeaderAfterSaveAsync(plan, after, runs);
        }
        internal Task RunSaveAfterAsync()
        {
            return FormLifecyclePlan.RunAsync(plan.Scripts, "fonsaveafter", after, runs);
        }
        internal Task CompletePurchaseStockAsync()
        {
            return FormService.CompletePurchaseDraftStockAsync(plan, after, formPositions, saveScope.c, saveScope.tx, saveScope.info, runs, saveScope.token);
        }
        internal Task RunPrivatePurchaseAfterSaveAsync()
        {
            return FormService.RunAfterSaveWithPrivatePurchaseStockAsync(plan, after, saveScope.nativeParent, saveScope.relatedParentDraft, runs);
        }
        internal Task RunXmlSaveAfterAsync()
        {
            return plan.RunXmlEventAsync("onsaveafter", after, FormService.NativeDatabase(after), runs).AsTask();
        }
        internal Task CloseAfterSaveAsync()
        {
            return SourceSaveClose.CloseAsync(plan, after, runs);
        }
        internal Task ReloadSavedAsync()
        {
            // Reloads the saved record from storedAfter, mapped to wire values through the form's
            // columns, so after-save scripts see the persisted state.
            return plan.ReloadAsync(after, savedId, FormService.WireValues(form, saveScope.columns, storedAfter), runs, true, false);
        }
        internal Task CloseAfterReloadAsync()
        {
            return SourceSaveClose.CloseAsync(plan, after, runs);
        }
        internal Task RunLoadAfterAsync()
        {
            return FormLifecyclePlan.RunAsync(plan.Scripts, "fonloadafter", after, runs);
        }
        internal FormField WithChoices(FormField @field)
        {
            IReadOnlyList<LegacyFieldChoice> values;
            FormField result;
            // A field with no loaded choices is returned unchanged. Otherwise a copy is returned
            // whose options are rebuilt from each choice's value and caption.
            if (!this.choices.TryGetValue(@field.Name, out values))
            {
                result = @field;
            }
            else
            {
                result = @field with
                {
                    Options = values.Select((LegacyFieldChoice item) => new FormOption(item.Value, item.Caption)).ToArray<FormOption>()
                };
            }
            return result;
        }
        internal bool DiscountHeaderChanged(string @field)
        {
            // Compares the stored value before the save with the value after it. An absent key
            // yields null on either side.
            return !FormService.SameDiscountWarehouseHeader(@field, this.saveScope.stored.GetValueOrDefault<string, string>(@field), this.storedAfter.GetValueOrDefault<string, string>(@field));
        }
    }

    /// <summary>
    /// The scope classes below carry captured values for predicates and deferred calls used
    /// elsewhere in the save.
    /// </summary>
    private sealed class DraftTableScope
    {
        public SourceDocumentDraft table;

        internal bool MatchesTable(SourceStoredDraftRow row)
        {
            return row.Table == this.table.ChildTable;
        }
    }
    private sealed class ColumnNameScope
    {
        public string name;

        internal bool MatchesColumn(FormService.Column column)
        {
            return column.Name.Equals(this.name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class PostedValueLookup
    {
        public Func<string, string?> previous;
        public DateTime openedAt;
        public FormService.SourceSaveStep step;

        internal string Value(string @field)
        {
            string value;
            // A posted value wins. Only a field missing from the posted values falls back to the
            // previous value.
            return this.step.saveScope.context.Values.TryGetValue(@field, out value) ? value : this.PreviousValue(@field);
        }
        internal string? PreviousValue(string name)
        {
            FormField? field = this.step.form.Fields.FirstOrDefault((FormField f) => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // For a known form field, the previous value, or an empty string when it is null, is
            // normalized as a picker value relative to openedAt. An unknown name returns the
            // previous value raw.
            return field == null ? this.previous(name) : FormLifecyclePlan.NativePickerValue(field, this.previous(name) ?? "", this.openedAt, false);
        }
    }
    private sealed class ChildFormScope
    {
        public XmlForm childForm;

        internal XmlForm GetChildForm()
        {
            return this.childForm;
        }
    }
    private sealed class ChildRowsSave
    {
        public XmlForm childForm;
        public IReadOnlyDictionary<long, long> childIds;
        public bool applyDiscount;
        public FormService.SourceSaveStep step;
        public Func<InvoiceDraftRow, bool> changedRow;

        internal Task RequireInsertAsync()
        {
            return LegacyTableLimits.RequireInsertAsync(step.saveScope.c, step.saveScope.tx, step.saveScope.info.Database, childForm.Table, step.restrictions, step.saveScope.license, step.saveScope.token, true);
        }
        internal XmlForm GetChildForm()
        {
            return this.childForm;
        }
        internal long ChildId(InvoiceDraftRow row)
        {
            // The dictionary indexer throws when the row id has no mapped child id.
            return this.childIds[row.Id];
        }
        internal bool RowChanged(InvoiceDraftRow row)
        {
            // When a discount is applied, every row counts as changed, so all rows are rewritten.
            return row.Changed || this.applyDiscount;
        }
    }

    private sealed class PurchaseStockRowsScope
    {
        public long[] added;
        public FormService.ChildRowsSave save;

        internal Task CompleteAsync()
        {
            return FormService.CompletePurchaseStockRowsAsync(save.step.plan, save.step.saveScope.context, added, save.step.saveScope.c, save.step.saveScope.tx, save.step.saveScope.info, save.step.runs, save.step.saveScope.token);
        }
    }
    private sealed class SaveQuestion
    {
        public NativeSourceQuestion question;
        public int? answer;
        public FormService.SourceSaveStep step;

        internal async Task AskAsync()
        {
            object? value = await step.saveScope.continuation.Ask(question);
            // The answer is converted with the invariant culture. A null answer becomes 0, and a
            // non-numeric string throws.
            answer = new int?(Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }
    }
    private sealed class FieldChoiceScope
    {
        public KeyValuePair<string, IReadOnlyList<LegacyFieldChoice>> choice;

        internal bool MatchesChoice(FormField @field)
        {
            return @field.Name == choice.Key;
        }
    }

    private sealed partial class HostAttachment
    {
        /// <summary>
        /// When set, these buffers take precedence over both the virtual-dialog buffers and the
        /// database buffers.
        /// </summary>
        public SourceRuntimeBuffers? virtualBuffers;
        public PascalExecutionContext context;
        public FormService service;
        public FormLifecyclePlan plan;
        public bool allowWrite;
        public DbTransaction? tx;
        public DbConnection c;
        public ConnectionInfo info;
        public LicenseStatus? license;
        public CancellationToken token;
        public string? id;
        public SourcePrintHost? previousPrinting;
        public HostAttachment() { }

        internal IPascalHost? Attach(IPascalHost? host)
        {
            // Buffer choice order: explicit virtual buffers, then buffers for a
            // "native:virtual-dialog" host value scoped to the form's module and key, then the
            // database's source buffers.
            SourceRuntimeBuffers buffers = this.virtualBuffers ?? (this.context.HostValues.TryGetValue("native:virtual-dialog", out string? details)
                ? this.service._virtualDialogs.Buffers(details, this.plan.Form.Module, this.plan.Form.Key)
                : this.service._database.SourceBuffers);
            if (host is SetupFormPascalHost setupHost)
            {
                setupHost.Buffers = buffers;
                setupHost.Database.Registry = this.service._registry ?? SourceRegistryClient.Shared;
            }
            if (host is InvoiceFormPascalHost invoiceHost)
            {
                // CRU withdrawal can be staged only when writing is allowed and a transaction
                // exists. The callback blocks until staging finishes.
                if (this.allowWrite && this.tx != null && SourceCruWithdrawal.Matches(this.plan.Form))
                {
                    invoiceHost.StageCruWithdrawal = (agreement) => this.service.StageCruWithdrawalAsync(this.context, agreement, this.c, this.tx, this.info, this.license, this.token, false).GetAwaiter().GetResult();
                }
                if (this.allowWrite && this.tx != null && FormService.IsLegacyCreator(this.plan))
                {
                    // The creator callback may compile only the current record of its own module.
                    // Any other record or module is refused with 403.
                    invoiceHost.CompileCreatorDraft = (@record, module) =>
                    {
                        if (@record != this.context.RecordId || module != this.context.Values.GetValueOrDefault("own_module_name"))
                            throw new ApiException(403, "creator_legacy_scope", "Skrypt nie może generować definicji innego projektu.");
                        LegacyCreatorPages pages = this.service._database.ReadLegacyCreatorFormPages(this.c, this.tx, this.info, @record, this.token, module).GetAwaiter().GetResult();
                        FormService.ProjectLegacyCreatorPages(this.context, pages);
                        // The structure effect is cleared first and set again only when the pages
                        // can be published, so a stale id from an earlier compile never survives.
                        this.context.HostValues.Remove(LegacyCreatorStructureEffect);
                        if (pages.CanPublish)
                            this.context.HostValues[LegacyCreatorStructureEffect] = pages.Id;
                    };
                }
                invoiceHost.Database.OwnRecordPrimaryKey = FormService.PhysicalKeyName(this.context);
                invoiceHost.Database.Cepik = this.service._cepik ?? SourceCepikClient.Shared;
                invoiceHost.Database.Registry = this.service._registry ?? SourceRegistryClient.Shared;
                invoiceHost.Buffers = buffers;
                // File inputs are scoped to module, form key and record id. The session comes from
                // "native:fileInputSession", with an empty string as the default.
                FormSessionScope inputScope = this.service._database.SourceFileScope(this.plan.Form.Module, this.plan.Form.Key, this.id!);
                string? inputSession = this.context.HostValues.GetValueOrDefault("native:fileInputSession", "");
                invoiceHost.ReadInputFile = (file) => this.service._sourceFileInputs.Read(inputSession!, inputScope, file);
                invoiceHost.InputFileExists = (file) => this.service._sourceFileInputs.Exists(inputSession!, inputScope, file);
                if (SourceOdtInputs.Supports(this.plan.Form, "path"))
                    invoiceHost.Database.ReadSourceOdt = (file) => this.service._sourceOdtInputs.Read(this.context.HostValues.GetValueOrDefault("source-input:odt", ""), file);
                // Per-attachment cache keyed case-insensitively, so each column's list is
                // materialized at most once per host.
                Dictionary<string, IReadOnlyList<LegacyFieldChoice>> comboChoices = new(StringComparer.OrdinalIgnoreCase);
                invoiceHost.ReadColumnChoices = (name) =>
                {
                    if (comboChoices.TryGetValue(name, out IReadOnlyList<LegacyFieldChoice>? cached)) return cached;
                    // SingleOrDefault throws if more than one option matches the name. A missing,
                    // unsupported or free-entry option is refused with 422.
                    LegacyFieldOptionsDefinition? definition = this.plan.Options.SingleOrDefault((option) => option.Field.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (definition is null || !definition.Supported || definition.AllowsCustomValue)
                        throw new ApiException(422, "source_column_combo", "Kontrolka nie ma obsługi źródłowej listy wyboru.");
                    // Materializes the list inside the current transaction, capped by
                    // CallCenterStepLimit. With no transaction, it fails with 409.
                    LegacyFieldOptionSnapshot materialized = this.service._database.MaterializeLegacyFieldOptionsAsync(
                        this.c,
                        this.tx ?? throw new ApiException(409, "source_column_combo", "Brakuje transakcji bieżącej operacji listy wyboru."),
                        this.info,
                        definition,
                        CallCenterStepLimit,
                        this.token,
                        false,
                        this.context).GetAwaiter().GetResult();
                    // Only complete, unconditional lists are accepted. A truncated list or any
                    // choice with conditions is refused.
                    if (materialized.HasMore || materialized.Options.Any((choice) => choice.Conditions.Count != 0))
                        throw new ApiException(422, "source_column_combo", "Lista wyboru wymaga pełnego zakresu i obsługi źródłowych warunków.");
                    return comboChoices[name] = materialized.Options;
                };
                // A new print host is built per attachment and continues from the previous
                // printing state, so print progress carries across host attachments.
                invoiceHost.Printing = new SourcePrintHost(this.service._catalog, this.plan.Form, invoiceHost.Database, this.context, this.service._configuration, null);
                invoiceHost.Printing.ContinueFrom(this.previousPrinting);
                // Each print request first checks the application print requirement against the
                // current connection and transaction, blocking until that check completes.
                invoiceHost.Printing.RequirePrint = () => this.service._database.RequireApplicationPrintAsync(this.c, this.tx, this.info, this.token).GetAwaiter().GetResult();
                // The default print snapshot is read for this record through the general print
                // request, against the version the script expects.
                invoiceHost.Printing.PrepareDefaultSnapshot = async (expectedVersion) => await new DefaultPrintRequest
                {
                    service = this.service, id = this.id!, context = this.context, plan = this.plan, license = this.license,
                    c = this.c, tx = this.tx, info = this.info, token = this.token
                }.ReadAsync(expectedVersion?.ToString(CultureInfo.InvariantCulture)!);
                // Runs a named function from the shared fncpl plugin script in this context.
                invoiceHost.InvokeSourcePlugin = (name) =>
                {
                    string path = this.service._catalog.ResolveScript("plugins", "00_fncpl/fncpl_functions.pas");
                    // For this one function, a missing plugin file is recorded as an error and
                    // yields an empty result instead of failing the script. Other names go
                    // straight to execution.
                    if (name.Equals("fncpl_zadanie_to_historia", StringComparison.OrdinalIgnoreCase)
                        && !ModuleFiles.Exists(path))
                    {
                        this.service._errors?.RecordMissingPlugin("plugins/00_fncpl/fncpl_functions.pas", plan.Form.Module + "/" + plan.Form.Key);
                        return "";
                    }
                    // A fresh runtime prepares only the requested function alongside the form's
                    // scripts, and the call blocks on its result.
                    return InvoiceFormPascalHost.CreateRuntime(this.service._pascal, null)
                        .PrepareFragmentInContext(path, "fncpl_functions", plan.Form.Scripts, new[] { name })
                        .Execute(name, context).Result;
                };
            }
            // The same host instance is returned. Hosts that are neither setup nor invoice hosts
            // pass through unchanged.
            return host;
        }
    }
}
