/*
 * Handles three kinds of native-form side requests: saving an attachment from the editor,
 * searching and applying source auto-hints, and serving forms, pickers and selection pages for
 * records opened from a branch-limited list. Hint search stores its rows in _hintSelections under
 * the session lease id for five minutes, and SelectHintAsync only accepts a choice from that
 * entry. So a search must come before each selection, and editing the form in between invalidates
 * it. Both hint paths do their database work inside _database.MutateAsync at ReadCommitted, then
 * detach context.Host before committing the lease. Branch reads first confirm that the originating
 * navigation item still has the fingerprint the client holds.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using RalroRen.Web.Pascal;
using System.Linq;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Checks the text fields and the optional file before opening the editor. Inside
    /// WithAttachmentEditor it adds, edits or replaces the attachment, then returns a fresh editor
    /// snapshot.
    /// </summary>
    public Task<NativeAttachmentEditorSnapshot> SaveAttachmentEditorAsync(
        string module,
        string key,
        string id,
        NativeAttachmentEditorSaveRequest request,
        AttachmentFtp ftp,
        string? fileName = null,
        byte[]? bytes = null,
        CancellationToken ct = default)
    {
        // Limits are 240 characters for the name, 200 for the category and 8000 for the
        // description. A null value passes, because value?.Length > limit and
        // value?.Contains('\0') == true are both false for null.
        foreach (var (value, limit) in new (string? Value, int Limit)[]
        {
            (request.Name, 240),
            (request.Category, 200),
            (request.Description, 8000)
        })
        {
            if (value?.Length > limit || value?.Contains('\0') == true)
                throw new ApiException(400, "attachment_text",
                    "Nazwa, kategoria lub opis załącznika są za długie.");
        }

        // File name and bytes must come together or not at all. Passing neither means a
        // metadata-only save; passing one without the other is a 400.
        if ((fileName is null) != (bytes is null))
            throw new ApiException(400, "attachment_request",
                "Wybierz poprawny plik załącznika.");
        if (fileName is not null)
        {
            // The returned path is discarded, so the call only checks the name; anything it throws
            // ends the request before the editor is touched.
            AttachmentPaths.File(fileName);
        }
        // 20_971_520 is 20 × 1024 × 1024 bytes. A file of exactly that size passes, and one byte
        // more gets a 413.
        if (bytes is not null && bytes.LongLength > 20_971_520)
            throw new ApiException(413, "attachment_size",
                "Załącznik przekracza limit 20 MB.");

        // Hashes the serialized request, the file name, and either the literal "metadata" or the
        // hex SHA-256 of the bytes. Repeating an identical save gives the same fingerprint, while
        // any changed field, name or byte gives a new one. The request's Token and SessionId are
        // part of the serialized text too.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n" +
                fileName + "\n" + (bytes is null ? "metadata" :
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))))));
        return WithAttachmentEditor(
            module,
            key,
            id,
            new NativeAttachmentEditorRequest(request.Token, request.SessionId),
            async (grant, token) =>
            {
                // AttachmentId "0" means the editor is adding a new attachment, which needs a
                // file. An existing attachment instead needs a revision of exactly 64 uppercase
                // hex characters; lowercase or a missing revision is rejected.
                if (grant.Editor.AttachmentId == "0" && bytes is null)
                    throw new ApiException(400, "attachment_file_required",
                        "Wybierz plik do dodania.");
                if (grant.Editor.AttachmentId != "0" &&
                    !System.Text.RegularExpressions.Regex.IsMatch(request.Revision ?? "", "\\A[A-F0-9]{64}\\z"))
                    throw new ApiException(400, "attachment_metadata_revision",
                        "Otwórz ponownie właściwości załącznika.");
                AttachmentTarget target = new(module, key, id) { NativeEditor = grant };
                // The write runs under grant.Write.Run keyed by the fingerprint. The grant is
                // validated again inside it, right before the database call.
                await grant.Write.Run(fingerprint, async () =>
                {
                    grant.Validate();
                    // There are three outcomes. Id "0" adds a new attachment, no bytes edits only
                    // the metadata, and bytes replace the stored file. In every case the resulting
                    // attachment id is the value handed back to Run.
                    return grant.Editor.AttachmentId == "0"
                        ? (await _database.AddAttachmentAsync(_configuration, _catalog, ftp, new AttachmentUploadRequest(
                                request.Scope, target, request.Name ?? "", request.Category ?? "", request.Description ?? "")
                            { Public = request.Public }, fileName!, bytes!, token)).Id
                        : (bytes is null
                            ? await _database.EditAttachmentMetadataAsync(_configuration, _catalog, grant.Editor.AttachmentId,
                                new AttachmentMetadataEditRequest(request.Scope, target, request.Revision,
                                    request.Name, request.Category, request.Description, request.Public), token)
                            : await _database.ReplaceAttachmentAsync(_configuration, _catalog, ftp, grant.Editor.AttachmentId,
                                new AttachmentMetadataEditRequest(request.Scope, target, request.Revision,
                                    request.Name, request.Category, request.Description, request.Public),
                                fileName!, bytes, token)).Item.Id;
                });
                // The snapshot is read after the write, so it shows the saved state rather than
                // the request values.
                return await _database.ReadNativeAttachmentEditorAsync(_catalog, grant, token);
            },
            ct);
    }

    /// <summary>
    /// Searches hint rows for one form field and caches them for the later SelectHintAsync call on
    /// the same lease.
    /// </summary>
    public async Task<SourceHintChoices> SearchHintsAsync(
        string module,
        string key,
        string id,
        SourceHintSearchRequest request,
        CancellationToken ct)
    {
        // The query is trimmed before the length check, so a query of spaces only fails as length
        // 0. For example, "  ab  " counts as 2 characters.
        if (request.Values is null || request.Field is null ||
            !FormCatalog.ValidIdentifier(request.Field) || request.Query is null ||
            request.Query.Trim().Length is < 1 or > 100)
            throw new ApiException(400, "source_hint_query",
                "Podaj pole formularza i od 1 do 100 znaków wyszukiwania.");
        ValidateId(id, true);
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form, license);
        // Search needs a native host, a form that is not read-only and a license that is not
        // read-only; failing any of these yields SourceAutoHints.Unavailable().
        if (!lease.Plan.NativeHost || IsReadOnlyForm(lease.Context) || license?.ReadOnly == true)
            throw SourceAutoHints.Unavailable();
        var context = ProductContext(lease, request.Values);
        var prompt = SourceAutoHints.ReadPrompt(lease.Plan, context, request.Field);
        var query = request.Query.Trim();
        // The field's current value, trimmed, must equal the trimmed query, so hints always match
        // what the form shows. A missing field reads as null and never equals a non-empty query.
        if (context.Values.GetValueOrDefault(prompt.Field)?.Trim() != query)
            throw HintChanged();
        // The identity is taken from the submitted values before the transaction. It is stored
        // with the rows, and SelectHintAsync compares it against its own values.
        var identity = SourceAutoHints.ValuesIdentity(context);
        // Inside the transaction the order is: recheck the prompt, prepare the related parent,
        // check child values, attach the native host, and search. The checks after the search
        // reject any change to the native database, the parent or the session state during it.
        var rows = await _database.MutateAsync<IReadOnlyList<SourceAutoHints.Row>>(_configuration,
            async (c, tx, info, token) =>
            {
                await RequireHintContext(lease, context, prompt, c, tx, info,
                    license, token);
                var parentBefore = await PrepareRelatedParentAsync(lease.Parent, parentLease, lease.Plan.Form, id,
                    c, tx, info, license, token, false, true);
                RequireRelatedChildValues(lease.Parent, context);
                AttachNativeHost(lease.Plan, context, c, tx, info, id, token, license,
                    parentBefore, null, true);
                var found = SourceAutoHints.Search(lease.Plan, context, prompt, query);
                RequireCompletedNativeDatabase(context);
                RequireUnchangedRelatedParent(parentBefore, parentLease?.Context);
                FormSessions.ValidateState(context);
                return found;
            },
            true, ct, IsolationLevel.ReadCommitted, () => false);
        // The host is detached once the transaction has ended, before the context is committed to
        // the lease.
        context.Host = null;
        // Expired selections are swept on every search, so the cap below counts only live entries.
        foreach (var expired in _hintSelections.Where(pair =>
                     pair.Value.Expires <= DateTimeOffset.UtcNow))
            _hintSelections.TryRemove(expired.Key, out _);
        // At most 128 live selections are kept. A lease that already holds one may replace it even
        // at the cap, but with 128 other sessions holding entries a new lease gets a 429.
        if (_hintSelections.Count >= 128 && !_hintSelections.ContainsKey(lease.Id))
            throw new ApiException(429, "source_hint_limit",
                "Zamknij wcześniejsze okna podpowiedzi.");
        // Each lease keeps one selection, and a new search overwrites the earlier one. It expires
        // five minutes from now.
        _hintSelections[lease.Id] = new HintSelection(scope, prompt, query,
            identity, rows, DateTimeOffset.UtcNow.AddMinutes(5));
        lease.Commit(context);
        // Only the Public part of each row leaves the server. The flag is set when 20 or more rows
        // came back.
        return new SourceHintChoices(rows.Select(row => row.Public).ToArray(),
            rows.Count >= 20);
    }

    public async Task<FormEventResult> SelectHintAsync(
        string module,
        string key,
        string id,
        SourceHintSelectRequest request,
        CancellationToken ct)
    {
        // A choice id must be exactly 48 hex digits of either case. Malformed ids get the same 409
        // as stale ones.
        if (request.Values is null || request.ChoiceId is null ||
            request.ChoiceId.Length != 48 ||
            !request.ChoiceId.All(Uri.IsHexDigit))
            throw HintChanged();
        ValidateId(id, true);
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form, license);
        // Unlike search, selection does not require the plan to be a native host here.
        if (IsReadOnlyForm(lease.Context) || license?.ReadOnly == true)
            throw SourceAutoHints.Unavailable();
        // The cached selection must exist for this lease, belong to the same scope and still be
        // within its five minutes.
        if (!_hintSelections.TryGetValue(lease.Id, out var selection) ||
            selection.Scope != scope || selection.Expires <= DateTimeOffset.UtcNow)
            throw HintChanged();
        var context = ProductContext(lease, request.Values);
        // Both the prompt rebuilt from the new values and the values identity must match what was
        // stored at search time. Any edit that changes either forces a new search.
        if (SourceAutoHints.ReadPrompt(lease.Plan, context, selection.Prompt.Field)
                != selection.Prompt ||
            SourceAutoHints.ValuesIdentity(context) != selection.ValuesIdentity)
            throw HintChanged();
        // If two cached rows shared the id, SingleOrDefault would throw rather than pick one.
        var choice = selection.Rows.SingleOrDefault(row =>
                         row.Public.Id == request.ChoiceId)
                     ?? throw HintChanged();
        // The choice is wrapped as a form event named "hint-choice:" plus the id, so a
        // confirmation issued for it belongs to this exact choice.
        var confirmationRequest = new FormEventRequest(request.SessionId,
            request.Values, selection.Prompt.Field, null, null, null, null,
            "hint-choice:" + request.ChoiceId, null, request.ConfirmationToken,
            request.ConfirmationAnswer, null, null, null, null, false, null,
            null, null, request.InputAnswer, request.InputCancelled);
        var confirmation = _confirmations.Take(confirmationRequest, lease);
        var runs = new List<HookRun>();
        // The choice is applied inside the transaction by FormService.DefaultPrintAndHintScopes's HintChoice, which also
        // reprices the sales rows it changes.
        var hint = new HintChoice
        {
            request = request, service = this, lease = lease, context = context, selection = selection,
            license = license!, parentLease = parentLease, id = id, choice = choice,
            confirmation = confirmation, runs = runs, module = module
        };
        try
        {
            // If ApplyAsync raises NativeFormConfirmation, the method returns early without
            // committing the lease or removing the selection. The client can then answer the
            // question and send the same choice again.
            await _database.MutateAsync<bool>(_configuration, hint.ApplyAsync,
                true, ct, IsolationLevel.ReadCommitted, () => false);
        }
        catch (NativeFormConfirmation requested)
        {
            return new FormEventResult(lease.Id, new Dictionary<string, string>(),
                Array.Empty<PascalMessage>(), Array.Empty<HookRun>(),
                lease.Plan.Buttons(lease.Context))
            {
                Version = lease.Version,
                ConfirmationRequested = _confirmations.Issue(
                    confirmationRequest, lease, requested.Question,
                    confirmation)
            };
        }
        // On success the host is detached, any repricing is published, and the lease is committed.
        // The selection is then removed so the same choice cannot be applied twice.
        context.Host = null;
        hint.repriced?.Publish(_invoiceDrafts, lease);
        lease.Commit(context);
        _hintSelections.TryRemove(lease.Id, out _);
        // Values go through SourcePrivateFields.Project before they are returned, and HostEffects
        // are projected from the same context.
        return new FormEventResult(lease.Id,
            SourcePrivateFields.Project(lease.Plan.Form,
                context.Values.ToDictionary(p => p.Key, p => p.Value)),
            context.Messages.ToArray(), runs, lease.Plan.Buttons(context))
        {
            HostEffects = FormHostEffects.Project(context, true),
            Version = lease.Version
        };
    }

    /// <summary>
    /// Returns a completed task; the check itself is synchronous.
    /// </summary>
    private Task RequireHintContext(FormSessions.Lease lease,
        PascalExecutionContext context, SourceAutoHints.Prompt prompt,
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        LicenseStatus? license, CancellationToken ct)
    {
        // The prompt is rebuilt from a fresh context, so edits made since the search surface as a
        // 409; the related parent is compared by the callers around the host.
        var fresh = ProductContext(lease, context.Values);
        if (SourceAutoHints.ReadPrompt(lease.Plan, fresh, prompt.Field) != prompt)
            throw HintChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every stale or malformed hint path throws this same 409, so the client reacts the same way
    /// each time: search and choose again.
    /// </summary>
    private static ApiException HintChanged() => new(409, "source_hint_changed",
        "Podpowiedzi lub pola formularza zmieniły się. Wyszukaj i wybierz ponownie.");

    /// <summary>
    /// A child table is shown only if it is not hidden, not an embedded planner, not in a popup
    /// group, and uses one of the five listed adapters.
    /// </summary>
    internal static bool BranchChildVisible(
        LegacyFormLayout layout,
        LegacyFormShowTable table)
    {
        if (table.Hidden || table.EmbeddedPlanner ||
            table.Attributes.ContainsKey("_g5_popup_group") ||
            table.Adapter is not
                ("source-records" or "source-context" or "source-query" or "invoice-lines" or
                "communication-closures"))
            return false;
        // Horizontal and vertical sections are both checked. A hidden section whose identity
        // matches hides the table, as does a matching page that is hidden or sits in a hidden
        // section.
        foreach (var section in layout.Sections.Concat(layout.Vertical?.Sections ?? []))
            if (section.SourceIdentity == table.SectionIdentity && section.Hidden)
                return false;
            else if (section.Pages.Any(page =>
                         page.SourceIdentity == table.PageIdentity &&
                         (section.Hidden || page.Hidden)))
                return false;
        return true;
    }

    /// <summary>
    /// Opens a saved record reached from a branch list only after confirming that the list, its
    /// form and the record itself still match the origin.
    /// </summary>
    internal async Task<BranchFormRead> RequireBranchFormAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        string module,
        string key,
        string id,
        BranchFormOrigin origin,
        LegacyFormLayout layout,
        LicenseStatus? license,
        CancellationToken ct)
    {
        // Id "0" is an unsaved record, and branch reads are allowed only inside a branch-limited
        // transaction.
        if (id == "0" || !_database.IsBranchLimitedRead(transaction))
            throw new ApiException(403, "child_branch_scope",
                "Odczyt wymaga podglądu zapisanego rekordu z listy oddziału.");
        // When no navigation catalog was injected, one is built from the configuration for this
        // call.
        var item = (_navigation ?? new NavigationCatalog(_configuration)).GetCurrent(
            origin.Module, origin.Menu, origin.Item);
        // A null, wrong-length or different fingerprint means the list definition changed since
        // the client opened it, which gives a 409.
        if (item.SourceFingerprint is null || item.SourceFingerprint.Length != 64 ||
            item.SourceFingerprint != origin.Fingerprint)
            throw new ApiException(409, "form_native_source_changed",
                "Definicja listy zmieniła się. Otwórz rekord ponownie.");
        if (!item.Supported || item.NavigateOnly || item.HasMalformedDefaults ||
            item.Table != layout.Table ||
            NavigationService.ForBranchProfile(item).FormKey is null)
            throw new ApiException(403, "child_branch_scope",
                "Wybrana lista nie udostępnia tego podglądu rekordu.");
        // The form is resolved from the item's table and variant, joined as "table:variant",
        // through EffectiveFormKey. It must be exactly the module and key the caller asked for.
        var form = _catalog.ResolveNavigationForm(
            item.Module, item.Table,
            EffectiveFormKey(item.Table + ":" + item.Variant, license),
            candidate => ProgramAllows(candidate.Module, candidate.Table, license));
        if (form is null || form.Module != module || form.Key != key)
            throw new ApiException(403, "child_branch_scope",
                "Formularz nie odpowiada źródłowej liście oddziału.");
        RequireProgramAccess(form, license);
        var scope = await _database.RequireFormScopeAsync(
            connection, transaction, info, module, key, id, null, ct);
        await _database.RequireNavigationRecordAsync(
            connection, transaction, info, item, id, license, ct);
        var columns = await Columns(connection, transaction, info.Database, form.Table, ct);
        // The record is read by the form's physical key column, or by "id" when none is found.
        var sourceRecord = await ReadRecord(connection, transaction, info.Database,
            form.Table, id, false, ct,
            FormPhysicalKey(form, columns)?.Name ?? "id");
        var sourceValues = WireValues(form, columns, sourceRecord) ?? new Dictionary<string, string>();
        // Null values become empty strings. Keys are compared ignoring case, so two source keys
        // differing only in case make ToDictionary throw.
        var contextValues = sourceValues.ToDictionary(
            pair => pair.Key,
            pair => pair.Value ?? "",
            StringComparer.OrdinalIgnoreCase);
        // The permission context keeps everything from the database except FieldValues, which is
        // replaced by this record's values.
        var context = await _database.GetNavigationPermissionContextAsync(
            connection, transaction, info, ct,
            LegacyFormLayoutService.RequiredConditions(layout), form.Table) with
        {
            FieldValues = contextValues
        };
        return new BranchFormRead(form,
            LegacyFormLayoutService.ResolveContext(layout, license, context),
            scope,
            context,
            contextValues);
    }

    /// <summary>
    /// Lists the fields whose pickers offer a branch preview tab. Only fields with both
    /// returnconfig and tab attributes are considered, and with a vertical layout only the visible
    /// ones.
    /// </summary>
    private IReadOnlyList<string> BranchPickerFields(
        LegacyFormLayout layout,
        System.Xml.Linq.XElement sourceTable,
        IReadOnlySet<string> visible)
    {
        // This dictionary is shared across the loop, so each ReadListConfig call receives the same
        // instance.
        var configs = new Dictionary<string, System.Xml.Linq.XDocument>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var field in layout.Fields.Where(field =>
                     field.Attributes.GetValueOrDefault("returnconfig") is not null &&
                     field.Attributes.GetValueOrDefault("tab") is not null &&
                     (layout.Vertical is null || visible.Contains(field.Name))))
        {
            // A field whose picker definition throws ApiException is skipped rather than failing
            // the whole list.
            try
            {
                var definition = SourceFieldPicker.Read(sourceTable, layout, field.Name,
                    name => ReadListConfig(configs, name));
                if (definition.Tabs.Any(SourceFieldPicker.BranchPreviewTab))
                    names.Add(field.Name);
            }
            catch (ApiException)
            {
            }
        }
        return names;
    }

    /// <summary>
    /// Keeps the picker buttons that pass BranchPickerAction and have a branch preview tab; a
    /// button whose definition throws ApiException is dropped.
    /// </summary>
    private static LegacyFormLayoutAction[] BranchPickerActions(
        LegacyFormLayout layout,
        System.Xml.Linq.XElement table,
        IReadOnlyDictionary<string, string> values) => layout.Actions.Where(action =>
    {
        if (!BranchPickerAction(action, values))
            return false;
        try
        {
            return SourceFieldPicker.ReadButton(table, layout, action.Name)
                .Tabs.Any(SourceFieldPicker.BranchPreviewTab);
        }
        catch (ApiException)
        {
            return false;
        }
    }).ToArray();

    /// <summary>
    /// Only the exact text "false" in enabled disables a button. Dynamic visibility is evaluated
    /// against the record's current values.
    /// </summary>
    private static bool BranchPickerAction(
        LegacyFormLayoutAction action,
        IReadOnlyDictionary<string, string> values) =>
        action.Kind == "xml-field-button" && action.Supported && !action.Hidden &&
        !string.IsNullOrWhiteSpace(action.Caption) &&
        action.Attributes.GetValueOrDefault("enabled") != "false" &&
        SourceObjectCommands.Kind(action.Handler, action.Attributes) == "picker" &&
        SourceXmlButtons.DynamicVisible(
            action.Attributes.GetValueOrDefault("dynamicvisible"), values);

    public async Task<FormFieldPickerResult> BranchFieldPickerAsync(
        string module,
        string key,
        string id,
        BranchFieldPickerRequest request,
        CancellationToken ct)
    {
        ValidateId(id, false);
        // A request names either a field, which must be a valid identifier when there is no
        // button, or a button with an empty field string. Search is at most 200 characters, tab 0
        // to 31 and offset 0 to 5000; anything else is unsupported.
        if (request.Origin is null || request.Field is not { } fieldName ||
            (request.Button is null
                ? !FormCatalog.ValidIdentifier(fieldName)
                : fieldName.Length != 0 || !FormCatalog.ValidIdentifier(request.Button)) ||
            request.Search is null || request.Search.Length > 200 ||
            request.Tab is < 0 or > 31 || request.Offset is < 0 or > 5000)
            throw SourceFieldPicker.Unsupported();
        // A null license status is refused here, whereas the hint paths pass a null license on to
        // their checks.
        var license = await RequireLicense(ct) ??
            throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        var form = _catalog.Get(module, key);
        var config = _catalog.ReadFormConfig(form);
        var layout = LegacyFormLayoutCatalog.Parse(config, module, form.Table, form.Variant);
        // Single throws if the config has zero or several table elements for this table and
        // variant; a missing idname counts as "default".
        var table = config.Descendants("tables").Elements("table")
            .Single(element => (string?)element.Attribute("name") == form.Table
                && ((string?)element.Attribute("idname") ?? "default") == form.Variant);
        return await _database.QueryNavigationFormAsync(
            (connection, transaction, info, token) => ReadFormFieldPickerAsync(
                connection, transaction!, info, module, key, id, table, fieldName, form.Table, request,
                layout, license, token), ct);
    }

    /// <summary>
    /// Uses the same search, tab and offset limits as the picker, but answers a 400 with
    /// form_selection_page instead of the picker error.
    /// </summary>
    public async Task<FormSelectionPage> BranchSelectionAsync(
        string module,
        string key,
        string id,
        BranchChildSelectionRequest request,
        CancellationToken ct)
    {
        ValidateId(id, false);
        if (request.Origin is null || request.Search is null || request.Search.Length > 200 ||
            request.Offset is < 0 or > 5000 || request.Tab is < 0 or > 31)
            throw new ApiException(400, "form_selection_page",
                "Niepoprawne wyszukiwanie lub strona wyboru.");
        var license = await RequireLicense(ct) ??
            throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        var layout = new LegacyFormLayoutCatalog(_catalog).Get(module, key);
        return await _database.QueryNavigationFormAsync(
            (connection, transaction, info, token) => ReadChildSelectionAsync(
                connection, transaction!, info, module, key, id, request,
                license, token, layout), ct);
    }
}
