/*
 * Loads one form record for a module and key after checking the license and record id and, for a
 * navigation-list origin, that the list item's variant, table, action and menu conditions match
 * the requested form. It picks the form declaration, works out read-only state, merges list,
 * CSV-import and assistant defaults, and prepares the form plan. A retry loop opens the record
 * through a mutating native-host step, a navigation-list query or a plain query; when nothing
 * comes back, an opening session advances through dialog answers and reference currency imports
 * before the next pass. The finally block releases session resources.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;
using System.Data.Common;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns the loaded record. An id of "0" means a new record here: from a navigation origin it
    /// selects the add action, and it is refused when the form ends up read-only.
    /// </summary>
    internal async Task<FormRecord> LoadAsync(
        string module,
        string key,
        RelatedFormLease? parentLease,
        string id,
        SourceCalendarFormBinding? sourceCalendar,
        SourceGanttFormBinding? sourceGantt,
        SourceResourcePlannerFormBinding? sourceResourcePlanner,
        RelatedFormBinding? parentBinding,
        SourceFormListScope? expectedOpeningScope,
        SourceCampaignHistoryContact? campaignHistoryContact,
        SourceCompanyCreationRequest? companyCreation,
        bool listVirtualResult,
        SourceFormDocumentDraft? documentDraft,
        SourceFormDraft? sourceFormDraft,
        SourceFormOpeningDialogHandlers? openingDialog,
        CancellationToken ct,
        SourceMenuVirtualDialogHandlers? virtualDialog,
        FormNavigationOrigin? origin,
        bool variantResolved,
        Action? modalValuesIdName,
        SourceAssistantCreationRequest? assistantCreation,
        Dictionary<string, string>? assistantDefaults,
        SourceInvoiceAdvanceFormRequest? invoiceAdvance,
        SourceInvoiceFinalFormRequest? invoiceFinal,
        Dictionary<string, string>? relatedDefaults,
        bool importDefaults,
        SourceSupportPhotoCollector? photoCollector,
        IReadOnlyDictionary<string, string>? repeatRelatedDefaults)
    {
        // The using declaration keeps the measurement open until the method returns or throws, so
        // the retry loop is included in the total.
        using var measured = OperationTrace.Measure("form.load-total");
        OperationTrace.Form(module, key);
        // The license may be null; later checks pass it on as is, while the variant-selector and
        // source-key branches refuse a null license with 403.
        LicenseStatus? license = await RequireLicense(ct);
        ValidateId(id, true);
        FormNavigationOriginItem? originItem = null;
        SourceNavigationFormIdentity? navigationEditor = null;
        SourceNavigationFormBinding? navigationBinding = null;
        // Keeps the id as passed in, before a navigation binding may replace id with its prepared
        // record id.
        string? originPhysicalId = id;
        if (origin is not null)
        {
            // Without an injected navigation catalog a new one is built from the configuration; a
            // null origin module falls back to the requested module.
            originItem = (_navigation ?? new NavigationCatalog(_configuration, null)).GetCurrent(
                origin.Module ?? module,
                origin.Menu,
                origin.Item);
            // Any of these conditions means the list item cannot open an editable form, so the
            // request stops with 422 before bookmark or program checks.
            if (!originItem.Supported
                || originItem.NavigateOnly
                || originItem.Table is null
                || originItem.FormKey is null
                || originItem.HasMalformedDefaults)
            {
                throw new ApiException(
                    422,
                    "form_navigation_origin",
                    "Źródłowa lista nie udostępnia obsługiwanego formularza.");
            }
            if (license is not null)
            {
                // The bookmark check needs a license, but program access for the item's module and
                // table is required even when the license is null.
                _legacyPrograms?.RequireBookmark(originItem.Bookmark, license);
            }
            SourceFormProgramAccess.Require(
                _configuration,
                _legacyPrograms,
                license,
                originItem.Module,
                originItem.Table);
            navigationEditor =
                SourceNavigationFormIdentity.Read(originItem);
            // Allowed variants come from the selector when there is one, else from the item's
            // single variant; the match is ordinal, so key "Orders" does not match variant
            // "orders".
            IReadOnlyList<string> opener = originItem.VariantSelector?.Variants
                ?? [originItem.Variant];
            if (!opener.Any(variant =>
                    string.Equals(variant, key, StringComparison.Ordinal)))
            {
                throw new ApiException(
                    422,
                    "form_navigation_origin",
                    "Wariant nie pochodzi z wybranej źródłowej listy.");
            }
            // With a selector the real variant is read from the database for this id and the key
            // is rebuilt as table, colon, variant, e.g. table "T" and variant "V" give "T:V".
            if (originItem.VariantSelector is not null)
            {
                if (license is null)
                {
                    throw new ApiException(
                        403,
                        "license_required",
                        "Nie można potwierdzić kontekstu wyboru formularza.");
                }
                SourceFormProgramAccess.Require(
                    _configuration,
                    _legacyPrograms,
                    license,
                    module,
                    originItem.Table);
                string table = navigationEditor.Table;
                string variant =
                    await _database.NavigationVariantAsync(
                        originItem,
                        id,
                        license,
                        ct);
                key = table + ":" + variant;
            }
            // When the identity needs a source key, the database prepares a binding and its record
            // id replaces id, so the read-only checks, the add/edit choice and the load below all
            // use the bound id.
            if (navigationEditor.Required(originItem))
            {
                if (license is null)
                {
                    throw new ApiException(
                        403,
                        "license_required",
                        "Nie można potwierdzić źródłowego klucza formularza.");
                }
                navigationBinding =
                    await _database.PrepareNavigationFormAsync(
                        originItem,
                        navigationEditor,
                        origin,
                        id,
                        license,
                        ct);
                id = navigationBinding.RecordId;
            }
        }
        // Skipped when the variant is already resolved or the form is a list result; otherwise
        // even a key rebuilt from a selector passes through EffectiveFormKey.
        if (!variantResolved && !listVirtualResult)
            key = EffectiveFormKey(key, license);
        // The legacy creator lookup applies only to plain opens with no navigation origin, no
        // parent binding and no list result; a resolved source then supplies the form document.
        string? legacyCreatorRecordTable = origin is null
            && parentBinding is null
            && !listVirtualResult
            ? LegacyCreatorRecordTable(module, key)
            : null;
        LegacyCreatorRecordSource? generated =
            legacyCreatorRecordTable is null
                ? null
                : await _database.ResolveLegacyCreatorRecordAsync(
                    legacyCreatorRecordTable,
                    ct);
        // Precedence is generated creator form, then list-result form, then the declared form, and
        // SourceSetupForms.Constrain is applied to whichever is chosen.
        XmlForm form = SourceSetupForms.Constrain(generated is not null
            ? _declarations.GeneratedCreatorForm(key, generated.Document)
            : listVirtualResult
                ? ListResultForm(module, key)
                : _declarations.Get(module, key));
        // A modal-only requirement from either the origin item or the parent binding turns off
        // BufferWindow on a copy made with the with expression.
        bool onlyModal = originItem?.OnlyModal == true
            || parentBinding?.OnlyModal == true;
        if (onlyModal && form.BufferWindow)
            form = form with { BufferWindow = false };
        RequireProgramAccess(form, license);
        // Any one of these sources is enough to make the form read-only.
        bool readOnly = _database.ReadOnlyFormPreview
            || license?.ReadOnly == true
            || sourceCalendar?.ReadOnly == true
            || sourceGantt?.ReadOnly == true
            || sourceResourcePlanner?.ReadOnly == true;
        // Marks a read-only preview of an existing record reached directly from a list item with
        // no selector, navigation binding, parent or list result; such entries use the
        // navigation-specific permission context and load query below.
        bool branchListEntry = _database.ReadOnlyFormPreview
                && id != "0"
                && originItem is not null
                && originItem.VariantSelector is null
                && navigationBinding is null
                && parentBinding is null
                && !listVirtualResult;
        // A new record cannot be opened read-only; a read-only license yields its license-specific
        // failure, and other read-only causes yield the generic form failure.
        if (readOnly && id == "0")
            throw license?.ReadOnly == true
                ? LicenseService.ReadOnlyFailure(license)
                : ReadOnlyFormFailure();
        // In preview mode the lowercased table name must pass the legacy read check with the fixed
        // arguments shown, otherwise the form is refused with 403.
        if (_database.ReadOnlyFormPreview
            && !LegacyPermissionPolicy.Allows(
                9,
                form.Table.ToLowerInvariant(),
                LegacyPermissionOperation.Read,
                administratorApproved:true,
                explicitRuns:[],
                controlAttached:false,
                dependentOnOutsideRestrictionAttached:false,
                disallowImage:false))
            throw new ApiException(
                403,
                "form_read_forbidden",
                "Konto tylko do odczytu nie udostępnia tego formularza administracyjnego.");
        // Defaults start as relatedDefaults; a navigation origin replaces them with the item's
        // defaults, and relatedDefaults come back only through the importDefaults merge.
        Dictionary<string, string>? defaults = relatedDefaults;
        if (origin is not null)
        {
            // navigationEditor was set in the origin branch above, and its table must equal the
            // chosen form's table exactly.
            if (!string.Equals(
                    navigationEditor.Table,
                    form.Table,
                    StringComparison.Ordinal))
                throw new ApiException(
                    422,
                    "form_navigation_origin",
                    "Tabela formularza nie odpowiada źródłowej liście.");
            // Without a selector, the form the list item resolves to must be this same module and
            // key, so a list origin cannot be paired with another form of the same table.
            if (originItem.VariantSelector is null)
            {
                XmlForm? navigationForm = _declarations.ResolveNavigationForm(
                    originItem.Module,
                    navigationEditor.Table,
                    EffectiveFormKey(
                        navigationEditor.Table + ":" + originItem.Variant,
                        license),
                    candidate => candidate.SupportsNavigationEditor);
                if (navigationForm?.Module != module
                    || !string.Equals(
                        navigationForm.Key,
                        key,
                        StringComparison.Ordinal))
                    throw new ApiException(
                        422,
                        "form_navigation_origin",
                        "Formularz nie odpowiada źródłowej liście.");
            }
            // Id "0" maps to "add" and any other id to "edit"; the item's action list must contain
            // that word with ordinal comparison.
            string originAction = id == "0" ? "add" : "edit";
            if (!originItem.Actions.Contains(
                    originAction,
                    StringComparer.Ordinal))
            {
                throw new ApiException(
                    403,
                    "form_action_disabled",
                    "Źródłowa deklaracja buttons nie udostępnia tej akcji w wybranej liście.");
            }
            // Conditions are evaluated only when present; without a license service this is 422,
            // and a non-null rejection text becomes the error message.
            if (originItem.Conditions.Count > 0)
            {
                if (_licenses is null)
                    throw new ApiException(
                        422,
                        "form_navigation_conditions",
                        "Nie można sprawdzić warunków źródłowego menu.");
                NavigationPermissionContext permissions = branchListEntry
                    ? await _database.GetNavigationListPermissionContextAsync(
                        ct,
                        originItem.Conditions,
                        originItem.Table)
                    : await _database.GetNavigationPermissionContextAsync(
                        ct,
                        originItem.Conditions,
                        originItem.Table);
                string? rejection = NavigationConditions.Rejection(
                    originItem.Conditions,
                    await _licenses!.StatusAsync(ct),
                    permissions);
                if (rejection is not null)
                    throw new ApiException(
                        422,
                        "form_navigation_conditions",
                        rejection);
            }
            defaults = originItem.Defaults;
            if (importDefaults && relatedDefaults is not null)
            {
                // Keys compare case-insensitively, so "Name" and "NAME" count as the same field
                // during the merges below.
                var combined = new Dictionary<string,string>(
                    originItem.Defaults,
                    StringComparer.OrdinalIgnoreCase);
                if (originItem.ImportSupport is { } import)
                {
                    // A field that the list's import support sets may not also be mapped in the
                    // CSV defaults; such a mapping is refused with 400, otherwise the encoded
                    // import value is stored.
                    foreach (var item in import.ListDefaults(form))
                    {
                        if (relatedDefaults.ContainsKey(item.Key))
                            throw new ApiException(
                                400,
                                "import_fields",
                                "Źródłowy import ustawia pole " + item.Key + ". "
                                    + "Usuń jego mapowanie.");
                        combined[item.Key] =
                            PascalBinaryText.Encode(item.Value);
                    }
                }
                foreach (var item in relatedDefaults)
                {
                    // A hostile CSV cannot silently replace a value declared by
                    // its source list; accept only an identical explicit copy.
                    if (combined.TryGetValue(item.Key, out string? existing)
                        && existing != item.Value)
                        throw new ApiException(
                            422,
                            "import_source_default",
                            "Kolumna CSV koliduje z wartością narzuconą "
                                + "przez źródłową listę: " + item.Key);
                    combined[item.Key] =
                        PascalBinaryText.Encode(item.Value);
                }
                defaults = combined;
            }
        }
        // Assistant values fill only persisted, writable fields of the form, override earlier
        // defaults with the same name and ignore any other keys.
        if (assistantDefaults is not null)
        {
            var combined = defaults is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(defaults, StringComparer.OrdinalIgnoreCase);
            foreach (FormField field in form.Fields.Where(field =>
                field.Persist && !field.ReadOnly))
            {
                if (assistantDefaults.TryGetValue(field.Name, out string? value))
                    combined[field.Name] = PascalBinaryText.Encode(value);
            }
            defaults = combined;
        }
        // RelationId is preferred over the scope record id; a parent that is itself new ("0")
        // becomes "-" plus the scope user id, e.g. user 17 gives "-17".
        string? parentContextId = parentBinding?.RelationId
            ?? parentBinding?.Scope.RecordId;
        if (parentContextId == "0" && parentBinding is not null)
            parentContextId = "-" + parentBinding.Scope.UserId;
        // Set only for a navigation origin whose defaults were not merged with import or assistant
        // values.
        bool defaultsFromSource = originItem is not null && !importDefaults
            && assistantDefaults is null;
        FormPreparation prepared = Prepare(
            form,
            defaults,
            revision:null,
            parentContextId,
            defaultsFromSource);
        // The diagnostic source binding lasts for the rest of the method, including the open loop.
        using var initialDiagnosticSource =
            XmlDiagnosticContext.Bind(prepared.Plan.FormDiagnosticSource);
        // Only scripts with diagnostics are reported, each under "prepare/module/key/script".
        foreach (FormPreparedScript script in prepared.Plan.Scripts.Where(script =>
            script.Script.Analysis.Diagnostics.Count > 0))
            _onlineDiagnostics?.RecordPascalDiagnostics(
                "prepare/" + form.Module + "/" + form.Key + "/" + script.Name,
                script.Script.Analysis.Diagnostics);
        FormPreparedLayout? resolvedLayout = null;
        FormOpeningPrint? openingPrint = null;
        FormOpenSession? opening = null;
        SourceFormSettings? openingFormDraft = null;
        long[] openingDraftIds = [];
        int? openingLastInsertId = null;
        long? allocatedRelation = null;
        // Set just before a record is returned; the finally block uses it to decide whether to
        // clean up.
        bool success = false;
        try
        {
        // Each pass tries to open the record; a returned record ends the method, while a missing
        // one advances the session by an answer or an import and loops again.
        for (;;)
        {
            try
            {
                FormRecord? opened;
                // After at least one completed segment, the optional refresh runs and the license
                // and program access are checked again before the next attempt.
                if (opening?.CompletedSegments > 0)
                {
                    if (openingDialog?.Revalidate is { } refresh)
                        await refresh(ct);
                    license = await RequireLicense(ct);
                    RequireProgramAccess(form, license);
                }
                // Writable native-host plans that are not list results run inside a mutating
                // ReadCommitted transaction with autoCommit, passing OpeningReferenceCurrent as
                // the last argument.
                if (prepared.Plan.NativeHost && !readOnly && !listVirtualResult)
                {
                    FormRecord? step = await _database.MutateAsync(
                        _configuration,
                        async (connection, transaction, connectionInfo, cancel) =>
                    {
                        // The draft key is the session's first draft id; otherwise allocateDraftId
                        // allocates once on first use and reuses allocatedRelation on later
                        // passes, or throws 409 when the plan does not support draft allocation.
                        long? key = opening.DraftIds.Count == 0
                            ? null
                            : opening.DraftIds[0];
                        LegacyOperation operation =
                            await runner.ExecuteAsync(
                                connection,
                                transaction,
                                prepared.Plan,
                                allocateDraftId:() => key ??=
                                    prepared.SupportsDraftAllocation
                                        ? allocatedRelation ??= _invoiceDrafts.AllocateRelationId()
                                        : throw new ApiException(
                                            409,
                                            "form_open_draft_unsupported",
                                            "Ten report nie obsługuje draftów plików."),
                                sessionRowIdValue:
                                    opening.OperationLastInsertId);
                        opening.RecordOperation(operation, key);
                        // Each successful mutation step counts as a committed segment, which later
                        // decides whether a failure carries the note about completed stages.
                        opening.CommittedSegments++;
                        // The first data page is loaded only when the plan supports it and none
                        // has been loaded; a null result keeps the earlier operation.
                        if (prepared.Plan.SupportsDataPageLoads
                            && opening.LoadedDataPages == 0)
                            operation = await runner.ExecuteDataPageAsync(
                                connection,
                                transaction,
                                prepared.Plan,
                                0,
                                cancel) ?? operation;
                        // The data page is marked for the draft key only when no value is named
                        // "XML-WOD", compared case-insensitively.
                        if (!operation.Record.Values.Any(value =>
                            value.Name.Equals(
                                "XML-WOD",
                                StringComparison.OrdinalIgnoreCase)))
                            await runner.MarkDataPageAsync(
                                connection,
                                transaction,
                                key.Value,
                                operation.Record.Values);
                        opening.OperationLastInsertId = operation.LastInsertId;
                        // Values named "XML-WOD" are removed from the returned record in every
                        // case.
                        return operation.Record with
                        {
                            Values = operation.Record.Values.Where(value =>
                                !value.Name.Equals(
                                    "XML-WOD",
                                    StringComparison.OrdinalIgnoreCase))
                                .ToArray()
                        };
                    },
                    autoCommit:true,
                    cancellation:ct,
                    isolationLevel:System.Data.IsolationLevel.ReadCommitted,
                    () => OpeningReferenceCurrent());
                    opened = step;
                }
                else if (branchListEntry)
                    opened = await _database.QueryNavigationFormAsync(
                        (connection, transaction, connectionInfo, cancel) =>
                            runner.LoadExistingAsync(
                                connection,
                                transaction,
                                prepared.Plan,
                                id,
                                scopeUser:null,
                                null,
                                cancel),
                        ct);
                else
                    opened = await _database.QueryAsync(
                        (connection, transaction, connectionInfo, cancel) =>
                            runner.LoadExistingAsync(
                                connection,
                                transaction,
                                prepared.Plan,
                                id,
                                scopeUser:null,
                                null,
                                cancel),
                        ct);
                // A loaded record ends the loop; a print document is attached only if an opening
                // print was produced.
                if (opened is not null)
                {
                    success = true;
                    return opened with
                    {
                        PrintDocument = openingPrint?.Publish(
                            _printJobs,
                            expirationMinutes:null,
                            pageWidthPoints:null,
                            pageHeightPoints:null)
                    };
                }
                // No record and no opening session leaves nothing to continue, so this is a 409.
                FormOpenSession active = opening
                    ?? throw new ApiException(
                        409,
                        "form_open_reference_state",
                        "Brakuje oczekującego importu.");
                active.CompletedSegments++;
                // Counts the segment as committed only when neither a document draft nor a form
                // draft is involved.
                if (documentDraft is null && openingFormDraft is null)
                    active.CommittedSegments++;
                // The session must still be pending and its reference source still current, or the
                // open stops with 409.
                if (!active.Pending || !OpeningReferenceCurrent())
                    throw new ApiException(
                        409,
                        "form_open_reference_source",
                        "Zmieniono źródła lub zamknięto otwierany formularz.");
                // A pending question is answered through the dialog handler and the loop restarts;
                // a missing handler is a 422.
                if (active.Question is { } questionSegment)
                {
                    if (openingDialog is null)
                        throw new ApiException(
                            422,
                            "form_open_settings_context",
                            "Ten kontekst nie ma odbiornika ustawień podczas ładowania.");
                    active.SupplyAnswer(await openingDialog.Ask(
                        questionSegment,
                        active.Scope,
                        active.Plan.Form));
                    continue;
                }
                // Reference errors whose code starts with "reference_data_" become a source reply
                // handed to the session instead of being thrown; other failures reach the outer
                // catch.
                Exception? referenceImportFailure = default;
                try
                {
                    ReferenceCurrencyImportResult referenceResult = await _referenceCurrencies.RunOwnedAsync(
                        active.ReferenceScope,
                        OpeningReferenceCurrent,
                        active.Cancellation,
                        async (connection, transaction, connectionInfo, cancel) =>
                        await runner.ExecuteReferenceCurrencyStepAsync(
                            connection,
                            transaction,
                            prepared.Plan,
                            cancel));
                    // Skipped imports are not counted, so they do not mark the open as partly
                    // completed.
                    if (!referenceResult.Skipped)
                        active.CompletedImports++;
                }
                catch (ApiException referenceError)
                    when (referenceError.Code.StartsWith(
                        "reference_data_", StringComparison.Ordinal))
                {
                    referenceImportFailure =
                        SourceReferenceListReply.ForSource(
                            referenceError,
                            active.Context);
                }
                active.Supply(referenceImportFailure);
            }
            catch (Exception exception)
            when (opening is not null)
            {
                // Once a segment was committed or an import completed, a warning is recorded and
                // API or Pascal failures are rethrown with an added note that earlier stages are
                // neither repeated nor undone.
                if (opening.CommittedSegments > 0
                    || opening.CompletedImports > 0)
                {
                    _onlineDiagnostics?.RecordOpeningPhaseWarning(
                        module,
                        key,
                        opening.CommittedSegments + opening.CompletedImports);
                    if (exception is ApiException api)
                        throw new ApiException(
                            api.StatusCode,
                            api.Code,
                            api.Message
                                + " Otwieranie przerwano po ukończeniu "
                                + "wcześniejszych etapów. Zatwierdzone "
                                + "operacje i odrębny import walut nie są "
                                + "powtarzane ani cofane.",
                            api);
                    if (exception is PascalRuntimeException pascal)
                        throw new PascalRuntimeException(
                            pascal.Diagnostics.Concat([
                                new PascalDiagnostic(
                                    "form_open_partial_commit",
                                    "Otwieranie przerwano po ukończeniu "
                                        + "wcześniejszych etapów. Zatwierdzone "
                                        + "operacje i odrębny import walut nie "
                                        + "są powtarzane ani cofane.",
                                    0,
                                    0)
                            ]).ToArray(),
                            pascal.InnerException
                                ?? pascal);
                }
                // Without an opening session the filter does not match at all; here other
                // exception types, or failures before any stage completed, are rethrown unchanged
                // with their stack trace.
                throw;
            }
        }
        }
        finally
        {
            // The session is always disposed. Unpublished artifacts and an allocated draft
            // relation are released only when no record was returned.
            opening?.Dispose();
            if (!success)
            {
                CleanupUnpublishedOpeningArtifacts();
                ReleaseAllocatedRelation(ref allocatedRelation);
            }
        }
    }
}
