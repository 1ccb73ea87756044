/*
 * Serves the child item window of a source document draft and the source export wizard. Option
 * lookups and relation previews follow the same steps: validate the request, require a license,
 * take the parent form session lease, and link the caller's token with the session's and the
 * database's source-continuation cancellations. They then resolve the child draft state, check its
 * row and version, and run database work inside a callback. Every export entry point starts from
 * ExportDefinition, which re-reads the configured catalog and rejects an id that is gone or whose
 * fingerprint changed. Contact, SMS and scripted exporters add their own checks. The draft helpers
 * at the end check schemas, licence restrictions and table permissions before a draft is
 * materialized or captured.
 */
using Microsoft.Extensions.Configuration;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using ModelContextProtocol.Client;
using Microsoft.Extensions.AI;
using System.IO.Compression;
using System.Security.Cryptography;
using MySqlConnector;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns dictionary options for the requested child-form fields, computed against the draft
    /// as it would look once materialized. The result is keyed case-insensitively by field name.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, LegacyFieldOptions>> SourceDraftChildOptionsAsync(
        string module,
        string key,
        string parentId,
        SourceDraftOptionsRequest request,
        CancellationToken ct)
    {
        // The request needs 1 to 64 fields, distinct under ordinal comparison, and a limit from 1
        // to CallCenterStepLimit. For example, ["a", "a"] gives a distinct count of 1 against a
        // count of 2 and is rejected with 400.
        if (request.Fields is null || request.Fields.Count is < 1 or > 64
            || request.Fields.Distinct(StringComparer.Ordinal).Count() != request.Fields.Count
            || request.Limit is < 1 or > CallCenterStepLimit) throw new ApiException(400, "field_options_invalid", "Podaj od 1 do 64 pól i poprawny limit słownika.");
        // The license may be null here; the callback below refuses to resolve options without it,
        // after the draft was already materialized.
        LicenseStatus? license = await RequireLicense(ct);
        // The scope combines the current database status with module, key and parent id, and the
        // lease is only granted for a session registered under that scope.
        FormSessionScope scope = FormSessionScope.From(
            await _database.GetStatusAsync(ct), module, key, parentId);
        using var lease = await _sessions.AcquireAsync(
            request.SessionId, scope, ct);
        // Linking these tokens means that ending the session's or the database's source
        // continuation cancels this request. Reassigning ct makes every later await, including the
        // database callback, observe the linked token.
        CancellationToken[] tokens =
        [
            ct, lease.SourceContinuationCancellation,
            _database.SourceContinuationCancellation
        ];
        using var lifetime = CancellationTokenSource
            .CreateLinkedTokenSource(tokens);
        ct = lifetime.Token;
        // Parent values from the request are applied to the lease before the draft and child state
        // are read from it.
        ReceiveRelatedValues(lease, request.ParentValues);
        var draft = SourceDraft(lease);
        var state = SourceDraftState(request.ChildSessionId, lease);
        // A child row id of 0 means a new item, so the definition is resolved for "add"; any other
        // id resolves it for "edit".
        LegacyFormShowTable source = SourceDraftDefinition(
            lease, draft, state.Identity,
            state.RowId == 0 ? "add" : "edit");
        SourceDocumentDraft table = draft.Table(source);
        // Stops here if the draft row no longer matches the id and version the child window was
        // opened with.
        RequireDraftRow(table, state.RowId, state.Version);
        PascalExecutionContext parent = FormSessions.Clone(lease.Context);
        PascalExecutionContext child = FormSessions.Clone(state.Context);
        // Request values are checked against the child form and its native policy before any of
        // them is written into the child clone.
        ValidateRequest(state.Plan.Form, request.Values);
        ValidateNativePolicy(state.Plan.Form, child, request.Values);
        // A null value is stored as an empty string, so later option queries never see a missing
        // entry for a submitted key.
        foreach (var value in request.Values)
            child.Values[value.Key] = value.Value ?? "";
        return await _database.RollbackInvoiceDraftAsync(
            _configuration, async (connection, transaction, info, token) =>
        {
            // Inside the callback the draft source is checked first, then the draft rows are
            // materialized, and the child record id is set from the native id of its row, so
            // option queries can refer to that row.
            await RequireDraftSourceAsync(
                lease, draft, source, parent, connection, transaction,
                info, license, token);
            IReadOnlyList<long> ids = await MaterializeFormDraftAsync(draft, connection,
                transaction, info, license, token);
            child.RecordId = RowId(SourceDraftNativeId(draft, table,
                state.RowId, ids));
            RequireProgramAccess(state.Plan.Form, license);
            // Option resolution needs both a license and _licenses; without either, the call fails after
            // the draft was materialized inside the callback.
            if (license is null || _licenses is null)
                throw SourceFormDraft.Failure("Brak kontekstu licencji.");
            // The permission context is loaded with the conditions the stored layout needs and the
            // form's table; the layout is then resolved with the child's current values so
            // conditional fields follow the edited state.
            var navigation = await _database.GetNavigationPermissionContextAsync(
                connection, transaction, info, token,
                LegacyFormLayoutService.RequiredConditions(state.Plan.Layout),
                state.Plan.Form.Table);
            LegacyFormLayout layout = new LegacyFormLayoutService(
                new LegacyFormLayoutCatalog(_catalog), _database, _licenses).Resolve(
                state.Plan.Layout, license, navigation with
                {
                    CurrentTable = state.Plan.Form.Table,
                    FieldValues = child.Values
                });
            // The comparer is case-insensitive while the field checks below are ordinal, so "Name"
            // and "name" can both pass validation and then share one key here, with the later one
            // written last.
            var result = new Dictionary<string, LegacyFieldOptions>(
                StringComparer.OrdinalIgnoreCase);
            foreach (string field in request.Fields)
            {
                LegacyFieldOptionsDefinition? option = state.Plan.Options
                    .SingleOrDefault(e => e.Field == field);
                // A field needs a supported option definition, a non-hidden entry in the resolved
                // layout and a visible entry in the form definition. The first field that fails
                // aborts the whole request with 403, so no partial result is returned.
                if (option is null || !option.Supported
                    || !layout.Fields.Any(candidate => candidate.Name == field
                        && !candidate.Hidden)
                    || !state.Plan.Form.Fields.Any(candidate => candidate.Name == field
                        && candidate.Visible))
                    throw new ApiException(403, "field_options_unavailable",
                        "Słownik pola nie jest dostępny w tym formularzu.");
                // Only the snapshot's options and HasMore are used. Sources and diagnostics come
                // from the static definition.
                var snapshot = await _database.MaterializeLegacyFieldOptionsAsync(
                    connection, transaction, info, option, request.Limit, token,
                    context: child);
                // Supported is passed as true, which the check above guarantees for every field
                // that reaches this line.
                result[field] = new LegacyFieldOptions(
                    option.Module, option.FormKey, option.Field, option.Editor, true,
                    option.AllowsCustomValue, snapshot.HasMore,
                    option.ValueSemantics, snapshot.Options, option.Sources,
                    option.Diagnostics);
            }
            return result;
        }, ct);
    }
    /// <summary>
    /// Removes a child window's registry entry. A null, wrong-length or unknown child id returns
    /// without error, so repeating a close is a no-op.
    /// </summary>
    public async Task CloseSourceDraftChildAsync(string module, string key,
        string parentId, string sessionId, string childSessionId, CancellationToken ct)
    {
        // Built from the status snapshot and compared with the scope stored for the child, so a
        // child opened under other module, key or parent is refused with 409.
        FormSessionScope scope = FormSessionScope.From(
            await _database.GetStatusSnapshotAsync(ct), module, key, parentId);
        if (childSessionId is null || childSessionId.Length != 48
            || !_sourceDraftChildren.TryGetValue(childSessionId, out SourceDraftChild? state))
            return;
        if (state.Owner != sessionId || state.Scope != scope)
            throw new ApiException(409, "source_draft_child_expired", "Okno pozycji należy do innej sesji.");
        try
        {
            using var lease = await _sessions.AcquireAsync(sessionId, scope, ct);
            // A source continuation may have completed its final transaction
            // and attempted registry cleanup just before this owner-scoped
            // close request. Removing the absent marker is the terminal state.
            _sourceDraftChildren.TryRemove(childSessionId, out _);
        }
        catch (ApiException exception) when (exception.Code == "form_session_expired")
        {
            // The source continuation outlived its sealed parent session and
            // closed the child session as an ordered cleanup. Browser close
            // is still a retry against the same child token, so treat its
            // terminal cleanup marker as idempotent completion.
            _sourceDraftChildren.TryRemove(childSessionId, out _);
        }
    }
    /// <summary>
    /// Builds a read-only preview of the child form's related tables from the unsaved item values,
    /// using a temporary session that is closed when the preview ends.
    /// </summary>
    public async Task<LegacyChildTablePreview> PreviewSourceDraftRelationsAsync(
        string module, string key, string parentId,
        InvoiceChildRelationRequest request, LegacyChildTableService relations,
        CancellationToken ct)
    {
        // Both value sets are needed: parent values feed the related-value context and child
        // values fill the cloned child context.
        if (request.ParentValues is null || request.Values is null)
            throw new ApiException(400, "source_draft_relation_values",
                "Brakuje wartości formularza dokumentu lub pozycji.");
        LicenseStatus? license = await RequireLicense(ct);
        FormSessionScope scope = FormSessionScope.From(
            await _database.GetStatusAsync(ct), module, key, parentId);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        CancellationToken[] tokens =
        [
            ct, lease.SourceContinuationCancellation,
            _database.SourceContinuationCancellation
        ];
        using var lifetime = CancellationTokenSource
            .CreateLinkedTokenSource(tokens);
        ct = lifetime.Token;
        var draft = SourceDraft(lease);
        var state = SourceDraftState(request.ChildSessionId, lease);
        LegacyFormShowTable source = SourceDraftDefinition(
            lease, draft, state.Identity,
            state.RowId == 0 ? "add" : "edit");
        SourceDocumentDraft table = draft.Table(source);
        RequireDraftRow(table, state.RowId, state.Version);
        RequireProgramAccess(state.Plan.Form, license);
        PascalExecutionContext parent = PrepareRelatedValues(
            lease, request.ParentValues);
        var childForm = state.Plan.Form;
        // The clone gets record id "0" and the linked token, matching the temporary child scope
        // created below.
        PascalExecutionContext context = FormSessions.Clone(
            state.Context, "0", cancellation: ct);
        ValidateRequest(childForm, request.Values);
        // Input is normalized before the native policy and input checks, so those checks see the
        // normalized values that are then copied into the context.
        FormLifecyclePlan.NormalizeSourceInput(childForm, request.Values);
        ValidateNativePolicy(childForm, context, request.Values);
        ValidateNativeInput(childForm, request.Values);
        foreach (var value in request.Values)
            context.Values[value.Key] = value.Value ?? "";
        // Written after the request values, so the draft's relation id replaces any submitted
        // value for the relation field.
        context.Values[table.RelationField] = RowId(draft.RelationId);
        // This query only runs the draft source check; the true it returns carries no information.
        await _database.QueryAsync(async (connection, transaction, info, token) =>
        {
            await RequireDraftSourceAsync(
                lease, draft, source, parent, connection, transaction,
                info, license, token);
            return true;
        }, ct);
        FormSessionScope childScope = scope with
        {
            Module = childForm.Module, FormKey = childForm.Key, RecordId = "0"
        };
        // The temporary session is closed in the finally block, so it is removed whether the
        // preview succeeds or throws.
        string session = _sessions.Create(childScope, state.Plan, context);
        try
        {
            LegacyChildTablePreview preview = await relations.PreviewAsync(
                childForm.Module, childForm.Key, "0", request.SourceIdentity,
                request.Limit, request.Offset, ct, session);
            // Every capability and action list is cleared, so the client gets rows to look at but
            // nothing it can edit, add, print or run.
            return preview with { Writable = false, CanAdd = false,
                CanAddAfterParentSave = false, CanRemove = false, CanEdit = false,
                CanOpenForm = false, CanDoubleClick = false, CanPrint = false,
                CanSelect = false, CanBrowseSelection = false, CanMap = false,
                Actions = [], InlineFields = [], ContextMenu = [], ScriptButtons = [] };
        }
        finally { _sessions.Close(session, childScope); }
    }
    public async Task<SourceExportOptions> SourceExportsAsync(
        IReadOnlyDictionary<string, string> captions, CancellationToken ct)
    {
        // When _programs is present, a selected program is required before exports are listed.
        _programs?.RequireSelected();
        // The export catalog is read from configuration on each call, so the listing reflects the
        // current files.
        return await _database.SourceExportsAsync(
            SourceExportCatalog.Read(_configuration),
            await RequireLicense(ct), captions, ct);
    }
    /// <summary>
    /// Resolves the export a wizard request refers to. The id must be non-null and at most 150
    /// characters, and fingerprint and scope must be present. A missing definition gives 404 and a
    /// changed fingerprint gives 409, telling the user to reopen the wizard.
    /// </summary>
    private SourceExportDefinition ExportDefinition(SourceExportRequest request)
    {
        if (request.Id is null || request.Id.Length > 150
            || request.Fingerprint is null || request.Scope is null)
            throw new ApiException(400, "export_definition", "Wybierz rodzaj eksportu.");
        // SingleOrDefault throws if two configured definitions share the requested id.
        var definition = SourceExportCatalog.Read(_configuration)
            .SingleOrDefault(d => d.Id == request.Id)
            ?? throw new ApiException(404, "export_definition",
                "Definicja eksportu nie jest już dostępna. Otwórz kreator ponownie.");
        if (definition.Fingerprint != request.Fingerprint)
            throw new ApiException(409, "export_source_changed",
                "Zmieniono plik " + definition.XmlFile + ". Otwórz kreator ponownie.");
        return definition;
    }
    public async Task<IReadOnlyList<SourceExportColumns>> SourceExportColumnsAsync(
        SourceExportRequest request, CancellationToken ct)
    {
        var definition = ExportDefinition(request);
        return await _database.SourceExportColumnsAsync(definition, request,
            await RequireLicense(ct), ct);
    }
    /// <summary>
    /// Only standard formats are prepared here; formats with their own configuration window go
    /// through StartSourceExporterAsync.
    /// </summary>
    public async Task<NavigationCsvFile> PrepareSourceExportAsync(
        SourceExportRequest request, CancellationToken ct)
    {
        var definition = ExportDefinition(request);
        if (!definition.Standard)
            throw new ApiException(422, "export_configuration",
                "Ten format ma własne okno konfiguracji: " + definition.Caption);
        // The return value is discarded; any exception FileName raises for the contact file name
        // stops the request before the license is checked.
        if (definition.ContactForm is not null)
            SourceContactExport.FileName(request.ContactFileName);
        return await _database.PrepareSourceExportAsync(definition, request,
            await RequireLicense(ct), _configuration, _pascal, ct);
    }
    public async Task<IReadOnlyList<SourceContactExportOwner>> ContactExportOwnersAsync(
        SourceExportRequest request, CancellationToken ct)
        => (await ContactExportOptionsAsync(request, ct)).Owners;
    /// <summary>
    /// Inside the export operation, the export's plugin.pas is loaded from the definition's
    /// directory, together with the users read on the same connection.
    /// </summary>
    public async Task<ContactExportOptions> ContactExportOptionsAsync(
        SourceExportRequest request, CancellationToken ct)
    {
        SourceExportDefinition definition = ContactExportDefinition(request);
        return await _database.SourceExportOperationAsync(definition, request,
            await RequireLicense(ct), async (connection, transaction, info, token) =>
        {
            var probe = _pascal;
            string plugin = Path.Combine(definition.Directory, "plugin.pas");
            var users = await _database.ContactExportUsersAsync(
                connection, transaction, info, token);
            return SourcePluginExportOptions.Load(probe, plugin, users, token);
        }, ct);
    }
    public async Task<long> CountContactExportAsync(SourceExportRequest request,
        CancellationToken ct)
    {
        SourceExportDefinition definition = ContactExportDefinition(request);
        return await _database.SourceExportOperationAsync(definition, request,
            await RequireLicense(ct),
            (connection, transaction, info, token)
                => _database.CountContactExportAsync(connection, transaction, info,
                    request, token), ct);
    }
    /// <summary>
    /// SMS takes precedence over contact: an SMS form gives "eksport-sms.zip", a contact form gives
    /// the name from the request, and otherwise the extension is appended, so Extension "csv" gives
    /// "eksport.csv".
    /// </summary>
    public static string SourceExportFileName(SourceExportDefinition definition,
        SourceExportRequest request) => definition.SmsForm is null
            ? definition.ContactForm is null
                ? "eksport." + definition.Extension
                : SourceContactExport.FileName(request.ContactFileName)
            : "eksport-sms.zip";
    public async Task<SmsExportOptions> SmsExportOptionsAsync(
        SourceExportRequest request, CancellationToken ct, bool validateFilter = false)
    {
        SourceExportDefinition definition = ExportDefinition(request);
        if (definition.SmsForm is null)
            throw new ApiException(422, "sms_export_form", "Wybierz formularz eksportu SMS.");
        SmsExportOptions options = await _database.SourceExportOperationAsync(
            definition, request, await RequireLicense(ct),
            (connection, transaction, info, token)
                => _database.ReadSmsExportOptionsAsync(connection, transaction, info,
                    _pascal, definition, token), ct);
        // The filter is checked only when the caller asks for it, and only after options were
        // read, since validation needs them.
        if (validateFilter) SourceSmsExport.Validate(options, request.SmsFilter);
        return options;
    }
    private SourceExportDefinition ContactExportDefinition(SourceExportRequest request)
    {
        SourceExportDefinition definition = ExportDefinition(request);
        return definition.ContactForm is null
            ? throw new ApiException(422, "export_contact_form",
                "Wybierz formularz eksportu kontaktów.")
            : definition;
    }

    /// <summary>
    /// Runs the export script of a non-standard format and opens its configuration form. Standard
    /// formats and definitions without a script are refused with 400.
    /// </summary>
    public async Task<FormOpenCommand> StartSourceExporterAsync(
        SourceExportRequest request, CancellationToken ct)
    {
        var definition = ExportDefinition(request);
        LicenseStatus? license = await RequireLicense(ct);
        if (definition.Standard || definition.Script is null)
            throw new ApiException(400, "export_configuration",
                "Ten format zapisuje się bezpośrednio w kreatorze.");
        // The script is prepared with the navigation host's capabilities and must provide the
        // entry points fbeforerun and frun.
        PascalPreparedScript prepared = _pascal
            .WithHostCapabilities(NavigationPascalHost.Capabilities)
            .Prepare(_catalog.ResolveScript("exports", definition.Script), ["fbeforerun", "frun"]);
        // The script runs on a fork of the source buffers (96 ExportRun); the configuration form it
        // opens gets the staged buffers and its defaults only once the run has passed.
        var run = new ExportRun
        {
            owner = this, request = request, definition = definition, prepared = prepared, license = license
        };
        await _database.SourceExportOperationAsync(definition, request, license, run.RunAsync, ct);
        // RunAsync is expected to have set command; missing defaults become an empty dictionary
        // before the open is committed with the staged buffers.
        return await CommitSourceOpenAsync(request, run.staged, run.command!,
            run.defaults ?? new Dictionary<string, string>());
    }
}
partial class FormService
{
    /// <summary>
    /// Returns the fiscal copy message for a document. A record id that is not a valid physical id
    /// means the document is unsaved, and the validation error asks the user to save first.
    /// </summary>
    private async Task<FormEventResult> ShowSourceFiscalCopyAsync(
        FormSessions.Lease lease, CancellationToken ct)
    {
        FormSessionScope scope = lease.Scope;
        if (!SourceListRow.ValidPhysical(scope.RecordId))
            throw new ApiException(422, "fiscal_copy_saved_record",
                "Zapisz dokument przed odczytem numeru paragonu.")
            {
                IsValidation = true
            };
        PascalMessage copy = await _database.QueryAsync((connection, transaction, info, token) =>
            ReadSourceFiscalCopy(lease, scope, connection, transaction, info, token), ct);
        // The result carries no field values, only the copy message and the buttons for the
        // current context, with the lease's version and record id.
        return new FormEventResult(lease.Id, new Dictionary<string, string>(),
            [copy], [], lease.Plan.Buttons(lease.Context))
        { Version = lease.Version, RecordId = scope.RecordId };
    }
    private async Task<IReadOnlyList<long>> MaterializeFormDraftAsync(
        SourceFormDraft draft, DbConnection c, DbTransaction tx,
        ConnectionInfo info, LicenseStatus? license, CancellationToken ct,
        IReadOnlyList<long>? reservedIds = null)
    {
        // Mixed draft schemas are checked before any restriction is computed or any row is
        // written.
        await RequireMixedDraftSchemasAsync(draft, c, tx, info, ct);
        // Without a license, no restrictions are computed. Otherwise _programs's restrictions are
        // preferred over ones built from configuration.
        LegacyRestrictions? restrictions = license is null ? null
            : _programs?.Restrictions ?? LegacyRestrictions.ForConfiguration(_configuration,
                license.Product);
        // Stored rows are applied only when the transaction has no prepared relation ids for this
        // draft.
        if (SourceDraftRelations.PreparedIds(draft, tx) is null)
            await ApplyDraftRowsAsync(draft, license, c, tx, info, ct);
        return await draft.MaterializeAsync(
            c, tx, info, ct,
            license is null ? null : table => LegacyTableLimits.RequireInsertAsync(
                c, tx, info.Database, table.ChildTable,
                restrictions!, license, ct),
            reservedIds, () => _database.RequireTableAllowedAsync(SourceDraftRelations.Table, ct, true));
    }
    /// <summary>
    /// Stored rows of a draft are written only for the form they were taken from: a licence is
    /// needed, the layout must be the one the draft was opened with and every stored row's table
    /// must still be allowed. Their contents are checked against the originals as the draft
    /// materializes.
    /// </summary>
    private async Task ApplyDraftRowsAsync(SourceFormDraft draft, LicenseStatus? license, DbConnection c,
        DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        // A draft without stored rows needs neither a license nor a layout check.
        if (draft.StoredRows.Count == 0) return;
        if (license is null)
            throw SourceFormDraft.Failure("Brak bieżącej licencji powiązania istniejących rekordów.");
        draft.RequireCurrent(new LegacyFormLayoutCatalog(_catalog).Get(draft.Module, draft.FormKey));
        // Tables are taken once each, compared case-insensitively, so a table used by several
        // stored rows is checked a single time.
        foreach (var table in draft.StoredRows.Select(row => row.Table).Distinct(StringComparer.OrdinalIgnoreCase))
            await _database.RequireTableAllowedAsync(table, ct, true);
    }
    /// <summary>
    /// Captures the draft through its own CaptureAsync, passing the same relation-table permission
    /// check that materialization uses.
    /// </summary>
    private Task<SourceFormDraft> CaptureFormDraftAsync(SourceFormDraft draft,
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        CancellationToken ct, IReadOnlyList<long>? ids = null,
        Action<string, long, long>? capturedRow = null) => draft.CaptureAsync(
            c, tx, info, ct, ids, capturedRow, () => _database.RequireTableAllowedAsync(SourceDraftRelations.Table, ct, true));
}
