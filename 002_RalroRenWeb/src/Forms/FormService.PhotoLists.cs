/*
 * Runs the photo-collector flow that starts from a navigation list entry. ReviewPhotoListAsync
 * resolves the list, its context action, the source form, the collector script and the owner
 * record. It returns a SourcePhotoListReview that LoadPhotoListEditorAsync,
 * RunPhotoListMethodAsync and SavePhotoListAsync take as their snapshot. Those later steps and the
 * owner/media checks re-read the current list and form and compare them with the snapshot,
 * including a SHA-256 hash of the form XML. Most mismatches throw a 409 conflict. Hidden storage
 * fields are tracked through PhotoStorageMarker keys in the Pascal context's HostValues, and the
 * physical-key helpers choose the table column used to address a record.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Marks a field as a hidden photo-storage target by setting its PhotoStorageMarker host value.
    /// It returns early, with no mark, whenever anything could make the field visible, disabled or
    /// read-only.
    /// </summary>
    private static void MarkPhotoStorageField(
        PascalExecutionContext context,
        LegacyFormLayout layout,
        LegacyFormLayoutField field)
    {
        // The field qualifies only if it is hidden, supported by the editor, and every one of its
        // conditions hides the field itself ("visible" = "false" on its own identity). It also
        // needs a static visible="false" attribute, no dynamicvisible attribute, no
        // inactive-options policy, no host value that disables it or makes it read-only, and
        // parents that allow it.
        if (!field.Hidden || !field.EditorSupported || field.Conditions.Any(condition =>
                condition.SourceIdentity != field.SourceIdentity ||
                condition.Attribute != "visible" || condition.Value != "false") ||
            field.Attributes.GetValueOrDefault("visible") != "false" ||
            field.Attributes.ContainsKey("dynamicvisible") ||
            context.HostValues.ContainsKey("policy:inactive-options:" + field.Name) ||
            (context.HostValues.GetValueOrDefault("field:" + field.Name + ":Enabled")
                is "false" or "0") ||
            (context.HostValues.GetValueOrDefault("field:" + field.Name + ":EditorEnabled")
                is "false" or "0") ||
            (context.HostValues.GetValueOrDefault("field:" + field.Name + ":ReadOnly")
                is "true" or "1") ||
            !SourceControlEnabled.ParentsAllowed(context, field.SourceIdentity))
            return;
        // A field on a section or page that is hidden or has any conditions is skipped, because
        // its visibility does not depend on the field alone.
        if (layout.Sections.Any(section =>
                ((section.Hidden || section.Conditions.Count > 0) &&
                 section.SourceIdentity == field.SectionIdentity) ||
                section.Pages.Any(page =>
                    (page.Hidden || page.Conditions.Count > 0) &&
                    page.SourceIdentity == field.PageIdentity)))
            return;
        // Walks the panel chain from the field's panel up through ParentIdentity until it reaches
        // null. Every ancestor must exist and be unhidden with no conditions; otherwise nothing is
        // marked.
        var panelId = field.PanelIdentity;
        while (panelId is not null)
        {
            // SingleOrDefault throws if two panels share one SourceIdentity, so duplicate
            // identities fail loudly rather than pick one panel.
            var panel = layout.Panels.SingleOrDefault(panel => panel.SourceIdentity == panelId);
            if (panel is null || panel.Hidden || panel.Conditions.Count != 0)
                return;
            panelId = panel.ParentIdentity;
        }
        // PhotoStorageFields later reads this marker, and only the exact value "true" counts.
        context.HostValues[PhotoStorageMarker + field.Name] = "true";
    }
    /// <summary>
    /// Collects the names of marked fields that are neither editable nor blob-typed. The set is
    /// case-insensitive, so "Photo" and "photo" count as one entry.
    /// </summary>
    private static IReadOnlySet<string> PhotoStorageFields(
        PascalExecutionContext context,
        SourcePhotoListReview review) =>
        review.Source.Plan.Fields
            .Where(field => !field.Editable && !SourceBinaryFields.Blob(field.Type) &&
                context.HostValues.GetValueOrDefault(PhotoStorageMarker + field.Name) == "true")
            .Select(field => field.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Opens the owner record in the form editor through LoadCoreAsync, runs as an opening-dialog
    /// job. It passes the review and a navigation origin built from the list, and uses the job's
    /// cancellation token.
    /// </summary>
    internal Task<FormRecord> LoadPhotoListEditorAsync(
        SourcePhotoListReview review,
        CancellationToken ct) =>
        _openingDialogs.Begin(job => LoadCoreAsync(
            review.Form.Module,
            review.Form.Key,
            review.Owner,
            new FormNavigationOrigin(
                review.List.Menu,
                review.List.Name,
                review.List.Module),
            null, job.Cancellation, null, null, false, false,
            null, null, null, null, null, null, null, null,
            job, null, false, null, null, review, null, null, null, false),
            _database.SourceContinuationCancellation,
            ct);
    /// <summary>
    /// Runs one collector script method (such as a field event) against the submitted control
    /// values. The list, action, window and form hash are all revalidated against the review before
    /// the script runs.
    /// </summary>
    internal async Task<SourcePhotoMethods.Result> RunPhotoListMethodAsync(
        SourcePhotoListReview opening,
        IReadOnlyDictionary<string, string> submitted,
        IReadOnlyDictionary<string, string> owned,
        string field,
        string kind,
        int? keyCode,
        SourceAutoHints.Row? selected,
        CancellationToken ct)
    {
        // A missing license becomes a 403 before any navigation or database work.
        var license = await RequireLicense(ct) ?? throw new ApiException(403,
            "license_required", "Nie można potwierdzić licencji.");
        var listSnapshot = _navigation?.GetCurrent(opening.List.Module,
            opening.List.Menu, opening.List.Name);
        if (listSnapshot is null)
            throw PhotoListChanged();
        var list = listSnapshot;
        // The list is re-read and must still have the same source definition as at review time, or
        // the call fails with a 409.
        if (!NavigationCatalog.SameSource(list, opening.List))
            throw PhotoListChanged();
        var action = PhotoListAction(list, opening.Action);
        // Runs inside a read-committed mutation, wrapped in the authorized list-script call, so
        // the script sees a connection and transaction scoped to the list's permissions.
        var result = await _database.MutateAsync<SourcePhotoMethods.Result>(_configuration, (c, tx, info, token) =>
            _database.AuthorizedListScriptAsync<SourcePhotoMethods.Result>(c, tx, info,
                list, action, [], null, opening.ListScope,
                (connection, transaction, current, scope, cancellation) =>
                {
                    _database.RequireCurrentSourceListWindow(list, opening.Window);
                    var form = PhotoListForm(list, license);
                    var source = _catalog.ReadFormConfig(form);
                    // The form must have the same module, key and XML hash as when reviewed. Any
                    // edit to the form config between review and run is reported as a conflict.
                    if (form.Module != opening.Form.Module || form.Key != opening.Form.Key ||
                        PhotoFormHash(source) != opening.FormHash)
                        throw PhotoListChanged();
                    var options = opening.Source;
                    var scriptPath = PhotoListScriptPath(list, form, license);
                    var controls = options.Plan.ReadControls(submitted, owned);
                    // Every form field starts as an empty string and is then overwritten by the
                    // read controls. Fields with no submitted control still exist in the context,
                    // with the value "".
                    var resolvedFields = form.Fields.ToDictionary(definition => definition.Name,
                        _ => "", StringComparer.OrdinalIgnoreCase);
                    foreach (var input in controls)
                        resolvedFields[input.Key] = input.Value;
                    // Record id "0" is passed, and LocalNow is pinned to the review's reference
                    // time, so the script sees the same clock as the review did.
                    var context = new PascalExecutionContext(resolvedFields,
                        "0", form.Table, "photo-collector")
                    {
                        LoginIdentity = new(scope.UserId,
                            scope.BranchId),
                        Cancellation = cancellation,
                        LocalNow = () => opening.Source.ReferenceTime
                    };
                    InvoiceFormPascalHost.AttachSource(context, connection, transaction,
                        current, form, source, false, cancellation, null, license, _configuration);
                    // The table callback requires program access only for non-empty table names
                    // the script touches; an empty name is ignored.
                    return Task.FromResult(SourcePhotoMethods.Run(_pascal, scriptPath,
                        options.Plan, context, field, kind, keyCode, table => {
                            if (table.Length != 0) SourceFormProgramAccess.Require(
                                _configuration, _programs, license, form.Module, [table]);
                        }, selected, options.Sources));
                }, token, false, false, null, null, false, null, null),
            true, ct, IsolationLevel.ReadCommitted, () => false, null, null, null);
        return result;
    }
    /// <summary>
    /// Builds the review snapshot under Serializable isolation. When fields is null, no owner
    /// lookup happens: the owner is "" and the add/edit permission check is skipped.
    /// </summary>
    internal async Task<SourcePhotoListReview> ReviewPhotoListAsync(string module,
        string menu, string item, string actionKey,
        IReadOnlyDictionary<string, string>? fields, CancellationToken ct,
        SourceThreadListWindow? window = null, DateTime? referenceTime = null,
        IReadOnlyDictionary<string, string>? owned = null)
    {
        var license = await RequireLicense(ct) ?? throw new ApiException(403,
            "license_required", "Nie można potwierdzić licencji.");
        var listSnapshot = _navigation?.GetCurrent(module, menu, item);
        if (listSnapshot is null)
            throw PhotoListChanged();
        var list = listSnapshot;
        var action = PhotoListAction(list, actionKey);
        var status = await _database.GetStatusAsync(ct);
        // The session scope path joins menu and item with a slash; for example, menu "docs" and
        // item "photos" give "docs/photos".
        var scope = FormSessionScope.From(status, module, menu + "/" + item, "List");
        // The submitted values are copied into a new ordinal dictionary, so later changes to the
        // caller's dictionary do not reach the review.
        var submitted = fields is null ? new Dictionary<string, string>(StringComparer.Ordinal) :
            new Dictionary<string, string>(fields, StringComparer.Ordinal);
        var review = await _database.ListScriptOperationAsync<SourcePhotoListReview>(_configuration, list, action, [],
            null, scope, async (connection, transaction, info, currentScope, token) =>
            {
                _database.RequireCurrentSourceListWindow(list, window);
                var form = PhotoListForm(list, license);
                var source = await ReadPhotoListSource(list, action, form, currentScope,
                    license, connection, transaction, info, token, referenceTime);
                // Bound values become review.Values, which SavePhotoListAsync later sends as the
                // save request fields.
                var bound = source.Plan.BindValues(form, submitted, owned);
                var foundOwner = fields is null ? "" :
                    await _database.ResolvePhotoListOwnerAsync(connection, transaction,
                        info, list, source.Plan, bound, license, token);
                // RequirePhotoListAction maps owner "0" to the "add" action and any other owner to
                // "edit".
                if (fields is not null)
                    RequirePhotoListAction(list, foundOwner);
                // The form hash is taken from a fresh catalog read. Run, save and owner checks
                // compare against this value.
                return new SourcePhotoListReview(list, actionKey, currentScope, form,
                    PhotoMedia(form, source.Plan.Destination), foundOwner, source, submitted,
                    bound.Fields, PhotoFormHash(_catalog.ReadFormConfig(form)), owned)
                { Window = window };
            }, ct, false, false, IsolationLevel.Serializable, null, null, null, false, null, null, null);
        return review;
    }
    /// <summary>
    /// Saves the owner record together with the collected photos. Attachment destinations first
    /// convert the photos to PDF within the source's maximum size; other destinations keep the
    /// photos unchanged.
    /// </summary>
    internal async Task<SourcePhotoListResult> SavePhotoListAsync(
        SourcePhotoListReview review, FormRecord editor,
        Attachments.AttachmentFtp storage,
        IReadOnlyList<Attachments.GalleryUploadPart> photos, CancellationToken ct)
    {
        // The editor must still show the reviewed owner record and form, have a session, and be
        // writable and savable.
        if (editor.RecordId != review.Owner || editor.Form.Module != review.Form.Module ||
            editor.Form.Key != review.Form.Key || editor.SessionId is null ||
            editor.ReadOnly || !editor.CanSave)
            throw PhotoListChanged();
        var request = new SaveFormRequest(review.Values.ToDictionary(pair => pair.Key,
            pair => pair.Value, StringComparer.Ordinal), editor.Version, editor.SessionId,
            true);
        var outputs = review.Source.Plan.Destination == "attachment"
            ? Attachments.PhotoAttachmentPdf.ConvertBatch(photos,
                review.Source.MaximumSize, ct)
            : photos;
        var write = new PhotoListWrite(review, storage, outputs);
        var saveResult = await SaveCoreAsync(review.Form.Module, review.Form.Key,
            review.Owner, request, write, ct);
        // Every photo must end up either saved or attached. For example, 3 photos with 2 saved and
        // 0 attachments throw, even if the form itself saved.
        if (saveResult is not FormSaveResult result || !result.Saved ||
            write.Saved.Count + write.Attachments.Count != photos.Count)
            throw SourcePhotoPlan.Invalid("Zapis kolektora wymaga dokończenia " +
                "źródłowego formularza. Nie dodano zdjęć.");
        return new SourcePhotoListResult(result, write.Saved, write.Attachments);
    }
    /// <summary>
    /// Rechecks, inside the save transaction, that the list, window, form, media target and script
    /// are unchanged since the review, then re-runs list authorization.
    /// </summary>
    private async Task RequirePhotoListOwnerAsync(PhotoListWrite write,
        FormLifecyclePlan plan, DbConnection connection, DbTransaction? transaction,
        ConnectionInfo info, LicenseStatus license, CancellationToken ct)
    {
        if (license is null)
            throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        var review = write.Review;
        var form = plan.Form;
        var listSnapshot = _navigation?.GetCurrent(review.List.Module,
            review.List.Menu, review.List.Name);
        if (listSnapshot is null)
            throw PhotoListChanged();
        var list = listSnapshot;
        _database.RequireCurrentSourceListWindow(list, review.Window);
        if (!NavigationCatalog.SameSource(review.List, list))
            throw PhotoListChanged("Zmieniła się definicja listy.");
        var ownerForm = PhotoListForm(list, license);
        // The hash is compared twice: once for the plan's owner source and once for a fresh
        // catalog read. Both must equal the reviewed hash.
        if (ownerForm.Module != form.Module || ownerForm.Key != form.Key ||
            PhotoFormHash(plan.OwnerSource) != review.FormHash ||
            PhotoFormHash(_catalog.ReadFormConfig(ownerForm)) != review.FormHash)
            throw PhotoListChanged($"Zmieniła się definicja formularza {form.Key}.");
        // The media identity must still resolve to the same single action, and reloaded sources
        // must match the plan's script snapshot.
        if (PhotoMedia(ownerForm, review.Source.Plan.Destination) != review.Media ||
            !plan.SameScriptSnapshot(plan.ReloadSources()))
            throw PhotoListChanged("Zmienił się skrypt formularza lub miejsce zapisu zdjęć.");
        var action = PhotoListAction(list, review.Action);
        // The callback does no work and returns true; only the surrounding authorized list-script
        // call matters here.
        await _database.AuthorizedListScriptAsync<bool>(connection, transaction, info, list, action,
            [], null, review.ListScope, (_, _, _, _, _) => Task.FromResult(true), ct,
            false, false, null, null, false, null, null);
    }
    /// <summary>
    /// Fails with a 403 unless the reviewed media action is still present and visible in the
    /// layout, resolved against the script's current field values.
    /// </summary>
    private async Task RequirePhotoMediaVisible(SourcePhotoListReview review,
        FormLifecyclePlan plan, PascalExecutionContext state, DbConnection connection,
        DbTransaction? transaction, ConnectionInfo info, LicenseStatus license,
        CancellationToken ct)
    {
        var navigation = await _database.GetNavigationPermissionContextAsync(connection,
            transaction, info, ct, LegacyFormLayoutService.RequiredConditions(plan.Layout),
            plan.Form.Table, null);
        // The navigation context's field values are replaced with the script state's values, so
        // layout conditions are evaluated against edited data, not stored data.
        navigation = navigation with { FieldValues = state.Values };
        var layout = LegacyFormLayoutService.ResolveContext(plan.Layout, license, navigation);
        var action = layout.Actions.SingleOrDefault(action => action.SourceIdentity == review.Media);
        // The action is treated as hidden if its section is hidden, or if its page has a
        // TabVisible or Visible host value of "false" or "0".
        if (action is null || layout.Sections.Any(section =>
                section.SourceIdentity == action.SectionIdentity && section.Hidden) ||
            (action.PageName is not null && (PageHidden("field:$page:" + action.PageName +
                ":TabVisible") || PageHidden("field:$page:" + action.PageName +
                ":Visible"))))
            throw new ApiException(403, "source_photo_media_hidden",
                "Miejsce zapisu zdjęć nie jest dostępne w bieżącym formularzu.");

        bool PageHidden(string key) =>
            state.HostValues.GetValueOrDefault(key) is "false" or "0";
    }
    /// <summary>
    /// Resolves collector options by running the list action's handler from the list's script.
    /// Number symbols are only previewed through a lazily built database host.
    /// </summary>
    private async Task<SourcePhotoCollector.Options> ReadPhotoListSource(
        NavigationItem list, NavigationContextAction action, XmlForm form,
        FormSessionScope scope, LicenseStatus license, DbConnection connection,
        DbTransaction? transaction, ConnectionInfo info, CancellationToken ct,
        DateTime? referenceTime = null)
    {
        var scriptPath = PhotoListScriptPath(list, form, license);
        var identity = new PascalLoginIdentity(scope.UserId, scope.BranchId);
        PascalDatabaseHost? numberReader = null;
        PascalLoginIdentity? numberIdentity = null;
        var options = await SourcePhotoCollector.ResolveListAsync(_pascal, scriptPath,
            action.Handler, form, identity, ct, referenceTime, (context, arguments) => {
                // The number reader is built lazily and rebuilt only when the login identity
                // changes. The list only previews the next symbol: nothing is locked or stored.
                if (numberReader is null || numberIdentity != context.LoginIdentity)
                {
                    numberReader = new PascalDatabaseHost(connection, transaction, info, context, false, ct);
                    numberIdentity = context.LoginIdentity;
                }
                var reader = numberReader;
                return LegacyPascalSymbols.Peek(reader, context,
                    () => InvoiceFormPascalHost.ReadNumberIdentity(reader, context.LoginIdentity!), arguments, _database.SourceBuffers);
            });
        // Gallery destinations accept only an empty Output format; any conversion format there is
        // rejected.
        if (options.Plan.Destination == "gallery" && options.Plan.Output.Length != 0)
            throw SourcePhotoPlan.Invalid("Kolektor galerii wskazuje nieobsługiwany " +
                "format pliku.");
        return options;
    }
    private string PhotoListScriptPath(NavigationItem list, XmlForm form,
        LicenseStatus license)
    {
        // The list must carry exactly one script, and its program must be licensed for the form's
        // table; zero or two scripts are both rejected.
        if (list.ListScripts is not { Count: 1 } scripts ||
            !ProgramAllows(scripts[0].Module, form.Table, license))
            throw SourcePhotoPlan.Invalid("Lista wymaga jednego dostępnego skryptu kolektora.");
        return _catalog.ResolveScript(scripts[0].Module, scripts[0].File);
    }
    private XmlForm PhotoListForm(NavigationItem list, LicenseStatus license)
    {
        // When FormKey is null, the key falls back to table and variant joined by a colon; for
        // example, table "orders" and variant "photo" give "orders:photo".
        var form = _catalog.ResolveNavigationForm(list.Module, list.Table,
            list.FormKey ?? list.Table + ":" + list.Variant, candidate =>
                ProgramAllows(candidate.Module, candidate.Table, license)) ??
            throw SourcePhotoPlan.Invalid("Brak formularza źródłowej listy dla kolektora.");
        RequireProgramAccess(form, license);
        return form;
    }
    /// <summary>
    /// Returns the identity of the single supported, non-hidden layout action of the given kind. No
    /// match or several matches both throw.
    /// </summary>
    private string PhotoMedia(XmlForm form, string kind)
    {
        var layout = new LegacyFormLayoutCatalog(_catalog).Get(form.Module, form.Key);
        var media = layout.Actions.Where(action => action.Kind == kind &&
            action.Supported && !action.Hidden).ToArray();
        if (media.Length != 1)
            throw SourcePhotoPlan.Invalid("Formularz musi wskazać jedno dostępne miejsce " +
                "zapisu zdjęć.");
        return media[0].SourceIdentity;
    }
    private static NavigationContextAction PhotoListAction(
        NavigationItem list, string key)
    {
        // SingleOrDefault throws if two context-menu entries share the key.
        var action = list.ContextMenu.SingleOrDefault(candidate => candidate.Key == key);
        // The list must be supported, not navigate-only and bound to a table. The action must be a
        // supported photo collector with no confirmation text.
        if (!list.Supported || list.NavigateOnly || list.Table is null || action is not
            { Supported: true } || !NavigationContextMenus.IsPhotoCollector(action) ||
            action.Confirmation.Length != 0)
            throw PhotoListChanged();
        return action;
    }
    private static void RequirePhotoListAction(NavigationItem list, string? owner)
    {
        if (!list.Actions.Contains(owner is "0" ? "add" : "edit",
            StringComparer.Ordinal))
            throw new ApiException(403, "source_photo_list_write",
                "Źródłowa lista nie udostępnia zapisu rekordu kolektora.");
    }
    /// <summary>
    /// True only when both maps have the same count and every expected key maps to the same value.
    /// For example, {a:1} against {b:1} fails because a is missing.
    /// </summary>
    private static bool SourceHashesMatch(IReadOnlyDictionary<string, string> expected,
        IReadOnlyDictionary<string, string> current) =>
        expected.Count == current.Count && expected.All(pair =>
            current.GetValueOrDefault(pair.Key) == pair.Value);
    /// <summary>
    /// Hashes the form XML serialized without added indentation as UTF-8, giving 64 uppercase hex
    /// characters. Any change in the serialized XML changes the hash.
    /// </summary>
    private static string PhotoFormHash(XDocument source) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            source.ToString(SaveOptions.DisableFormatting))));
    /// <summary>
    /// Builds the 409 conflict used throughout this flow; the given reason is followed by a request
    /// to check the record again.
    /// </summary>
    private static ApiException PhotoListChanged(string reason =
        "Definicja listy, formularz lub wynik dopasowania zmieniły się.") => new(409,
        "source_photo_list_changed", reason + " Sprawdź rekord ponownie.");
    /// <summary>
    /// Picks the column that addresses a record. Record "1" of a company form whose table has no
    /// primary key falls back to an integer "id" column, flagged CompanyWithoutPrimaryKey.
    /// </summary>
    private static PhysicalKey FormPhysicalKey(XmlForm form, IReadOnlyList<Column> columns,
        string? recordId = null)
    {
        if (recordId == "1" && SourceSetupForms.IsCompany(form) && !columns.Any(column =>
                column.Key == "PRI"))
        {
            var id = columns.FirstOrDefault(column => column.Name.Equals("id",
                StringComparison.OrdinalIgnoreCase));
            // Only integer types from tinyint to bigint qualify. Otherwise the code falls through
            // to RecordPhysicalKey, which then throws for the missing primary key.
            if (id?.Type is "tinyint" or "smallint" or "mediumint" or "int" or "bigint")
                return new(id.Name, id.Type, id.Extra) { CompanyWithoutPrimaryKey = true };
        }
        // Alternate key columns are allowed only when the form is supported as a record form.
        return RecordPhysicalKey(form.Table, columns, SourceRecordForms.Supports(form));
    }
    private static PhysicalKey RecordPhysicalKey(string table, IReadOnlyList<Column> columns,
        bool allowAlternate)
    {
        // Exactly one PRI column is required: none and composite keys get separate error messages.
        var keys = columns.Where(c => c.Key == "PRI").ToArray();
        if (keys.Length == 0)
            throw PhysicalKeyFailure($"Tabela {table} nie ma klucza głównego (PRIMARY KEY). " +
                "Administrator bazy powinien sprawdzić strukturę tabeli i dodać właściwy klucz.");
        if (keys.Length != 1)
            throw PhysicalKeyFailure($"Tabela {table} ma klucz główny złożony z pól " +
                $"{string.Join(", ", keys.Select(key => key.Name))}. Ten formularz wymaga " +
                "klucza jednokolumnowego.");
        var key = keys[0];
        // A key named "id" in any letter case is accepted with any type. Any other name needs
        // allowAlternate, a valid identifier, an integer type and an "auto_increment" token among
        // the space-separated Extra words, such as "DEFAULT_GENERATED auto_increment".
        if (!key.Name.Equals("id", StringComparison.OrdinalIgnoreCase) &&
            (!allowAlternate || !FormCatalog.ValidIdentifier(key.Name) ||
            key.Type is not ("tinyint" or "smallint" or "mediumint" or "int" or "bigint") ||
            !key.Extra.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(
                "auto_increment", StringComparer.OrdinalIgnoreCase)))
            throw PhysicalKeyFailure($"Tabela {table} ma klucz główny w polu {key.Name}. " +
                "Formularz wymaga klucza id" + (allowAlternate
                    ? " albo pojedynczego automatycznie numerowanego klucza całkowitego."
                    : ".") );
        return new(key.Name, key.Type, key.Extra);
    }
}
