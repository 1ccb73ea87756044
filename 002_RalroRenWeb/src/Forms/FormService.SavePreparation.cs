using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    sealed partial class SourceSaveStep
    {
        public PurchaseAdvanceCorrectionDraft? purchaseAdvanceDraft;
        public XmlForm form;
        public FormLifecyclePlan plan;
        public Dictionary<string, System.Collections.Generic.IReadOnlyList<LegacyFieldChoice>> choices;
        public LegacyFieldOptionsDefinition? cashDietCountry;
        public HashSet<string> loaders;
        public SourceDocumentDraft? documentPositions;
        public LegacyRestrictions restrictions;
        public List<HookRun> runs;
        public PhysicalKey physicalKey;
        public SettledAdvance? settledAdvance;
        public string id;
        public Dictionary<string, string>? original;
        public Dictionary<string, object> writes;
        public bool requestedParentSave;
        public System.Runtime.ExceptionServices.ExceptionDispatchInfo? parentSaveFailure;
        public AfterAddParentSave earlyParentSave;
        public PascalExecutionContext? after;
        public string? savedId;
        public LegacyFormShowTable? earlyParentSource;
        public IReadOnlyList<SourceRecordPlugin>? recordAfterSave;
        public SourceFormDraft? formPositions;
        public Dictionary<string, string>? storedAfter;
        public SourceSaveScope saveScope;

        internal string? FieldValue(string field)
        {
            // These two fields are read from the purchase advance draft, which must already be set
            // when they are asked for.
            if (field == "id_korektyref" || field == "id_faktury_zal")
                return purchaseAdvanceDraft!.BasisId;
            return saveScope.context.Values.GetValueOrDefault(field);
        }

        internal async Task LoadChoices(
            LegacyFieldOptionsDefinition option,
            bool loaderField = false,
            IReadOnlyList<TableInfo>? sharedCatalog = null)
        {
            // The host can turn off option checking for a field with the value "true" under the
            // "policy:inactive-options:" key.
            if (plan.NativeHost &&
                saveScope.context.HostValues.GetValueOrDefault("policy:inactive-options:" + option.Field) == "true")
                return;
            if (plan.NativeHost && option.Editor == "select")
            {
                IReadOnlyList<LegacyFieldChoice>? closed = NativeSelectEditLists.ClosedChoices(form, saveScope.context, option.Field);
                // A closed select list from the native edit lists replaces the database lookup.
                if (closed is not null)
                {
                    choices[option.Field] = closed;
                    return;
                }
            }
            if (!option.Supported && BlockedNativeOption(plan, option))
                return;
            // For loader fields, only the current value (default "0", trimmed) is materialized,
            // not the full list.
            string[]? selected = loaderField
                ? [saveScope.context.Values.GetValueOrDefault(option.Field, "0").Trim()]
                : null;
            LegacyFieldOptionSnapshot snapshot = await saveScope.service._database.MaterializeLegacyFieldOptionsAsync(
                saveScope.c, saveScope.tx, saveScope.info, option, CallCenterStepLimit, saveScope.token,
                option.AllowsCustomValue, saveScope.context, selected, null);
            // A fixed list that exceeds the step limit cannot be checked fully, so the save is
            // refused instead of checking against a partial list.
            if (!option.AllowsCustomValue && snapshot.HasMore)
                throw new ApiException(422, "field_options_limit",
                    "Źródłowy słownik przekracza limit walidacji; nie zapisano formularza.");
            // Lists that allow custom values are not stored, so no choice check restricts them.
            if (!option.AllowsCustomValue)
                choices[option.Field] = snapshot.Options;
        }
    }
}

public sealed partial class FormService
{
    /// <summary>
    /// Checks a saved child row against the parent form it was opened from: returns the parent's
    /// table of positions that the binding names (null when the binding names none), after the row
    /// is confirmed to belong to that parent and an added row to fit the program's row limits.
    /// </summary>
    private async Task<LegacyFormShowTable?> ValidateRelatedSaveAsync(RelatedFormBinding binding,
        string childId, bool added, DbConnection c, DbTransaction? tx, ConnectionInfo info,
        LegacyRestrictions? restrictions, LicenseStatus license, CancellationToken ct,
        PascalExecutionContext parentContext)
    {
        var source = new LegacyFormLayoutCatalog(_catalog).Get(binding.Scope.Module, binding.Scope.FormKey)
            .ShowTables.SingleOrDefault(table => table.SourceIdentity == binding.SourceIdentity);
        if (source is null) return null;
        await RequireChildRowAsync(source, binding.Scope.RecordId, childId,
            new Dictionary<string, string>(parentContext.Values), c, tx!, info, ct,
            SourceNavigationFormIdentity.ParentValue(parentContext));
        if (added && restrictions is not null)
            await LegacyTableLimits.RequireStoredCountAsync(c, tx, info.Database, source.ParentLink.ChildTable,
                restrictions, license, ct);
        return source;
    }

    /// <summary>
    /// A prepared write equals the stored value when the stored text converts to the same value;
    /// a missing stored value equals only a null write.
    /// </summary>
    private static bool StoredWriteEquals(FormField field, object? value, string? stored)
    {
        if (stored is null) return value is null or DBNull;
        if (value is string text || SourceBinaryFields.Blob(field.Type)) return Equals(value, stored);
        try
        {
            return Equals(ConvertValue(field, stored), value);
        }
        catch (ApiException)
        {
            return false;
        }
    }

    /// <summary>
    /// Saves one record inside the caller's transaction: the before-save hooks run first, then the
    /// values are validated against the form's choice lists and checklists, the row is written and
    /// audited, and the after-save hooks, record plugins and the related parent's after-add run
    /// before the stored row is read back into the context.
    /// </summary>
    private async Task<SaveTransactionResult> SaveInTransactionAsync(
        PreparedForm prepared, PascalExecutionContext context, SaveFormRequest request,
        FormSessionScope scope, FormSessions.Lease? lease,
        System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx,
        ConnectionInfo info, LicenseStatus? license, Dictionary<string, string>? stored,
        IReadOnlyList<Column> columns, CancellationToken token,
        PascalExecutionContext? parentForm = null, RelatedFormBinding? parentFormSession = null,
        IReadOnlyList<long>? materializedIds = null, NativeConfirmationSessions.Reply? confirmation = null,
        FormLifecyclePlan? parentPlan = null, SourceSaveContinuation? allowUnsafe = null,
        FormSessions.Lease? parentLease = null, SourceFormDraft? relatedParentDraft = null,
        MaterializedInvoiceSave? invoice = null,
        IReadOnlyDictionary<string, string>? invoiceLineTimesBeforeClose = null)
    {
        var plan = prepared.Plan;
        var form = plan.Form;
        if (license?.ReadOnly == true || IsReadOnlyForm(context)) throw ReadOnlyFormFailure();
        ValidateRequest(form, request.Values!);
        // The stored row must still be at the version the caller opened it with (the open
        // session's version for a save from the form's own event).
        if (stored is not null && request.Version != Version(stored))
            throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia formularza. Otwórz go ponownie przed zapisem.");
        var save = new SourceSaveScope
        {
            continuation = allowUnsafe, c = c, tx = tx, lease = lease, nativeParent = parentForm,
            relatedParentPlan = parentPlan!, relatedParentLease = parentLease, info = info,
            license = license, token = token, currentScope = scope, context = context, service = this,
            prepared = prepared, stored = stored, columns = columns, parentBinding = parentFormSession!,
            relatedParentDraft = relatedParentDraft, materializedDraftIds = materializedIds,
            confirmation = confirmation
        };
        var step = new SourceSaveStep
        {
            saveScope = save, plan = plan, form = form, id = context.RecordId, after = context,
            choices = new(StringComparer.OrdinalIgnoreCase), loaders = new(StringComparer.OrdinalIgnoreCase),
            runs = [], writes = new(StringComparer.OrdinalIgnoreCase), original = stored ?? [],
            physicalKey = FormPhysicalKey(form, columns, context.RecordId),
            restrictions = programSelection?.Restrictions ?? (license is null ? null! :
                LegacyRestrictions.ForConfiguration(configuration, license.Product, null)),
            recordAfterSave = PrepareRecordPlugins(form, license, null)
        };
        var insert = step.id == "0";
        // A child bound to its parent form may ask for the parent's save from its scripts; the
        // parent is then saved at most once, before or after the child's row.
        if (context.Host is InvoiceFormPascalHost host && parentLease is not null && parentFormSession is not null)
        {
            host.RequestParentSave = step.RequestParentSave;
            host.SaveParent = step.SaveParentAsync;
        }
        await save.Run(context, async () =>
        {
            await step.RunSaveBeforeAsync();
            if (plan.NativeHost) await step.RunXmlSaveBeforeAsync();
        });
        // A before-save script that answers "falseclose" closes the form without writing the row;
        // "trueclose" closes it once the save is done.
        var closedBefore = SourceSaveClose.Requested(context);
        if (closedBefore)
        {
            await step.CloseBeforeSaveAsync();
            if (!SourceSaveClose.Accepted(context))
                return new SaveTransactionResult(context, stored ?? [], step.runs, context.Messages.ToArray(), [],
                    false, true, (context.Host as InvoiceFormPascalHost)?.Printing, step.id);
        }
        // Loader fields are read first, then the other choice lists; the posted values must match
        // the lists as they stand after the before-save scripts.
        await step.ReadChoicesAsync(true);
        await step.ReadChoicesAsync();
        ValidateFields(form with { Fields = form.Fields.Select(step.WithChoices).ToArray() }, context.Values!);
        FormRequiredFields.Validate(form, plan.Layout, context, Tools.LocalPreferenceFolders.RequiredFieldsDisabled(configuration),
            configuration, stored);
        ValidateNativePolicy(form, context, context.Values!);
        await ValidateChecklists(plan, context, stored, c, tx, info, token);
        // A new record reserves the number its open previewed (numbering fields are not the
        // user's to type), in this transaction, so the counter rolls back with a failed save.
        if (insert && plan.NativeInvoice && form.Table == "dk_faktury")
        {
            var invoiceNumber = InvoiceNumberSource(plan, context, InvoiceFinalDraft.Read(context));
            context.Values[invoiceNumber.Field] = (await InvoiceNumbering.ReserveAsync(c, tx, info, invoiceNumber, context,
                ((InvoiceFormPascalHost)context.Host!).NumberIdentity(), token)).Number;
        }
        if (insert && plan.NativeRecord)
            foreach (var numbered in SourceRecordNumbering.SelectSource(form, plan.SourceTable, context.Values))
                context.Values[numbered.Field] = (await SourceRecordNumbering.ReserveAsync(c, tx, info, numbered, context,
                    ((InvoiceFormPascalHost)context.Host!).NumberIdentity(), token)).Number;
        foreach (var field in form.Fields.Where(step.PersistsField))
            step.writes[field.Name] = ConvertValue(field, context.Values[field.Name])!;
        // Unchanged values of an existing row are not written again.
        if (!insert)
            foreach (var field in form.Fields.Where(f => step.writes.ContainsKey(f.Name) && !step.WriteChanges(f)))
                step.writes.Remove(field.Name);
        AddManagedValues(step.writes!, form, columns, context.Values!, scope, insert);
        if (insert)
            await LegacyTableLimits.RequireInsertAsync(c, tx, info.Database, form.Table, step.restrictions, license!, token, true);
        // The invoice's positions are written with it: a saved invoice's draft row by row, a new
        // one's under its draft relation (moved to the new id below); the lines of a child's save
        // come written already.
        if (invoice is { AttachmentIdentifiers.Count: 0 })
            await InvoiceChildService.MaterializeSnapshotAsync(c, tx, info,
                _catalog.Get(form.Module, InvoiceChildService.PositionFormKey(context)), invoice.Draft, scope, token, step.DeleteSavedRowAsync);
        var audit = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, token);
        var table = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(form.Table);
        var names = step.writes.Keys.ToArray();
        if (insert || names.Length > 0)
        {
            await using var command = DatabaseSession.Command(c, tx, insert
                ? $"INSERT INTO {table} ({string.Join(',', names.Select(DatabaseSession.Identifier))}) VALUES ({string.Join(',', names.Select((_, i) => "@v" + i))})"
                : $"UPDATE {table} SET {string.Join(',', names.Select((name, i) => DatabaseSession.Identifier(name) + "=@v" + i))} WHERE {DatabaseSession.Identifier(step.physicalKey.Name)}=@id");
            for (var i = 0; i < names.Length; i++)
                BusinessDb.AddWithValue(command.Parameters, "@v" + i, step.writes[names[i]] ?? DBNull.Value);
            BusinessDb.AddWithValue(command.Parameters, "@id", step.id);
            // An update that changes no row means the record was deleted since it was read.
            if (await command.ExecuteNonQueryAsync(token) == 0 && !insert)
                throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia formularza. Otwórz go ponownie przed zapisem.");
        }
        if (insert)
        {
            // A key the form writes itself is the new id; otherwise the table numbered the row.
            step.writes.TryGetValue(step.physicalKey.Name, out var key);
            await using var last = DatabaseSession.Command(c, tx, "SELECT LAST_INSERT_ID()");
            step.savedId = key is not null and not "" and not "0"
                ? Convert.ToString(key, System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToString(await last.ExecuteScalarAsync(token), System.Globalization.CultureInfo.InvariantCulture);
        }
        else step.savedId = step.id;
        if (insert && invoice is { Draft.ExistingDocument: false })
        {
            await using var lines = DatabaseSession.Command(c, tx,
                $"UPDATE {DatabaseSession.Identifier(info.Database)}.`dk_faktury_pr` SET id_dokumentu=@id WHERE id_dokumentu=@draft");
            BusinessDb.AddWithValue(lines.Parameters, "@id", step.savedId);
            BusinessDb.AddWithValue(lines.Parameters, "@draft", invoice.Draft.RelationId);
            await lines.ExecuteNonQueryAsync(token);
            context.DraftRelationId = null;
            // An invoice made from the workspace cart archives the cart it was made from.
            if (lease is not null && _workspaceCartInvoices.TryGetValue(lease.Id, out var cart))
                await _database.CommitWorkspaceCartAsync(c, tx, info, cart.Scope, cart.Version,
                    long.Parse(step.savedId!, System.Globalization.CultureInfo.InvariantCulture), token);
        }
        await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit,
            _database.AdministrationUser ?? throw ReadOnlyFormFailure(), scope.BranchId, form.Table,
            step.savedId!, form.Variant, insert, true, token);
        context.RecordId = step.savedId!;
        await save.Run(context, async () =>
        {
            await step.RunSaveAfterAsync();
            if (plan.NativeHost) await step.RunXmlSaveAfterAsync();
            await step.RunRecordAfterSaveAsync();
        });
        var related = parentFormSession is null ? null : await RunRelatedAfterAddAsync(
            step.earlyParentSave, parentFormSession, step.savedId!, c, tx, info, step.restrictions,
            license, token, parentForm, parentLease, step.runs, step.earlyParentSource!, insert,
            parentPlan, step.requestedParentSave, relatedParentDraft, confirmation, materializedIds, context);
        step.storedAfter = await ReadRecord(c, tx, info.Database, form.Table, step.savedId!, false, token, step.physicalKey.Name)
            ?? throw new ApiException(409, "record_changed", "Zapisany rekord nie jest już dostępny.");
        if (!closedBefore && SourceSaveClose.Requested(context)) await step.CloseAfterSaveAsync();
        var closeRequested = request.CloseAfterSave || SourceSaveClose.Requested(context);
        // A form that stays open shows the row as stored, with the load hooks run again.
        if (!closeRequested) await step.ReloadSavedAsync();
        return new SaveTransactionResult(context, step.storedAfter, step.runs, context.Messages.ToArray(),
            invoice is null ? [] : await InvoiceChildService.ReadSavedRowsAsync(c, tx, info, step.savedId!, false, token),
            true, closeRequested, (context.Host as InvoiceFormPascalHost)?.Printing)
        {
            RelatedChildList = related,
            SavedRecordId = step.savedId
        };
    }
}
