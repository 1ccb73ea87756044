/*
 * Checks that records chosen in a source selection list are reachable by the caller, and
 * implements two operations on such selections: detaching an attachment and printing a stock label
 * sheet. Both public methods validate the request, acquire the form session lease, resolve the
 * selection target from the token, then do their work inside a database callback. Inside that
 * callback they recheck form scope, the parent record version and selection access.
 * RequireSelectionRow locks the chosen rows and returns 404 if any is missing or filtered out.
 * List-script Pascal hooks run under a NavigationPascalHost whose SQL and callable functions are
 * restricted.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task RequireSelectionRow(
        System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx,
        ConnectionInfo info,
        SelectionDefinition target,
        string id,
        System.Threading.CancellationToken ct)
    {
        // The using scope lasts until the method returns, so the predicate source stays bound
        // while the where clause is compiled and executed.
        using var diagnostic = RalroRen.Web.Diagnostics.XmlDiagnosticContext.Bind(target.PredicateSource);
        var scope = await RequireSelectionAccess(c, tx, info, target, ct);
        // Projected lists are checked by a separate routine instead of the direct table query
        // below.
        if (target.Projected)
        {
            await RequireProjectedSelectionRows(c, tx, info, target, scope, id, ct); return;
        }
        var columns = await Columns(c, tx, info.Database, target.Table, ct);
        // A missing where attribute compiles to an empty predicate, and then no AND clause is
        // appended.
        var predicate = Navigation.NavigationPredicate.Compile(
            target.Query.Attribute("where")?.Value ?? string.Empty, target.Table,
            columns.Select(column => column.Name).ToArray());
        // The id argument is a semicolon-separated list, for example "12;15" gives two ids. More
        // than 200 ids is rejected with 422.
        var ids = id.Split(';');
        if (ids.Length < 1 || ids.Length > 200)
            throw SelectionUnsupported();
        // The table alias equals the table name so predicate SQL can qualify columns by it. Ids
        // bind as @id0, @id1 and so on, so "12;15" yields IN (@id0,@id1). FOR UPDATE locks the
        // matched rows until the transaction ends.
        await using var command = BusinessDb.Command(
            "SELECT `id` FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(target.Table)
                + " AS " + DatabaseSession.Identifier(target.Table)
                + " WHERE `id` IN (" + string.Join(',', ids.Select((_, i) => "@id" + i)) + ")"
                + (predicate.Sql.Length == 0 ? string.Empty : " AND (" + predicate.Sql + ")") + " FOR UPDATE", c, tx);
        for (var i = 0; i < ids.Length; i++)
            BusinessDb.AddWithValue(command.Parameters, "@id" + i, ids[i]);
        foreach (var parameter in predicate.Parameters)
            BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
        // Ids are compared as invariant strings, so a request id "007" does not match a stored 7,
        // which reads back as "7", and that request fails with 404.
        HashSet<string> found = [];
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                found.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        // The count check also catches repeated ids. For "5;5" there are two ids but only one is
        // found, which gives 404.
        if (found.Count != ids.Length || ids.Any(value => !found.Contains(value)))
            throw new ApiException(404, "form_selection_row", "Co najmniej jeden wybrany rekord nie istnieje lub nie jest dostępny na tej liście.");
    }

    private async Task<FormSessionScope> RequireSelectionAccess(
        System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx,
        ConnectionInfo info,
        SelectionDefinition target,
        System.Threading.CancellationToken ct)
    {
        // Checks the selection's own form with record id "0" and no prior scope. The public
        // callers separately check the source form with the real record id and the lease scope.
        var scope = await db.RequireFormScopeAsync(c, tx, info, target.Form.Module, target.Form.Key, "0", null, ct);
        await db.RequireTableAllowedAsync(target.Table, ct);
        await RequireSelectionConditions(c, tx, info, target, ct);
        return scope;
    }

    private async Task RequireSelectionConditions(
        System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx,
        ConnectionInfo info,
        SelectionDefinition target,
        System.Threading.CancellationToken ct)
    {
        // With no conditions, no license or permission lookup is needed.
        if (target.Conditions.Count == 0) return;
        var license = await RequireLicense(ct) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji wyboru.");
        // CurrentTable is forced to the selection table so conditions are evaluated against that
        // table.
        var permission = await db.GetNavigationPermissionContextAsync(
            c, tx, info, ct, target.Conditions, target.Table) with { CurrentTable = target.Table };
        // A non-null rejection is the message shown to the user. The out flag decides whether the
        // 403 is marked as a user notice.
        var rejection = Navigation.NavigationConditions.Rejection(target.Conditions, license, permission, out var operational);
        if (rejection is not null)
            throw new ApiException(403, "form_selection_restricted", rejection) { IsUserNotice = operational };
    }

    private static ApiException SelectionUnsupported(string? detail = null)
        => new(422, "form_selection_list", "Źródłowa lista nie ma obsługiwanego wyboru rekordu." + (detail is null ? string.Empty : " Przyczyna: " + detail));

    public async Task<object> DeleteSelectionAttachmentAsync(
        string module, string key, string id, FormSelectionAttachmentDeleteRequest request,
        System.Threading.CancellationToken ct)
    {
        ValidateId(id, true); ValidateId(request.RecordId, false);
        // The revision must be exactly 64 uppercase hex characters. Null becomes empty and fails,
        // and lowercase hex also fails. NonBacktracking keeps matching linear in input length.
        if (!System.Text.RegularExpressions.Regex.IsMatch(request.Version ?? string.Empty, "\\A[A-F0-9]{64}\\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking))
            throw new ApiException(400, "attachment_revision", "Odśwież listę przed odłączeniem załącznika.");
        var license = await RequireLicense(ct); var status = await db.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        RequireProgramAccess(lease.Plan.Form, license);
        if (IsReadOnlyForm(lease.Context)) throw ReadOnlyFormFailure();
        // The source form's host value disables the whole form when it is "false" or "0".
        if (lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0")
            throw new ApiException(403, "form_disabled", "Źródłowy formularz jest zablokowany.");
        var selection = _selections.Inspect(request.Token, lease);
        var target = SelectionTarget(selection, license, request.Tab, false);
        if (!SourceSelectionAttachmentDelete.Supported(target.List, target.Query))
            throw new ApiException(422, "form_selection_delete", "Ta źródłowa lista nie udostępnia odłączania załączników.");
        Pascal.PascalPreparedScript? prepared = null;
        var script = target.List.Element("script");
        // A list script is accepted only as a non-empty src reference with no inline body. Only
        // its fondeletebefore hook is prepared.
        if (script is not null)
        {
            if (script.Attribute("src")?.Value is not { Length: > 0 } src || !string.IsNullOrWhiteSpace(script.Value))
                throw new ApiException(422, "attachment_delete_script", "Skrypt inline usuwania załącznika wymaga osobnego adaptera.");
            prepared = runtime.WithHostCapabilities(Navigation.NavigationPascalHost.Capabilities).Prepare(
                catalog.ResolveScript(target.ListModule, src), ["fondeletebefore"]);
        }
        // Any events element with children, or any event element, blocks the delete with 422.
        if (target.List.Elements("events").Any(e => e.Elements().Any()) || target.List.Elements("event").Any())
            throw new ApiException(422, "attachment_delete_events", "Źródłowe zdarzenia XML usuwania załącznika wymagają osobnego adaptera.");
        var runs = new List<HookRun>();
        var context = new Pascal.PascalExecutionContext(new Dictionary<string, string>(),
            request.RecordId, "dk_attachments", "List")
        { LoginIdentity = new Pascal.PascalLoginIdentity(scope.UserId, scope.BranchId) };
        // The checks made before this callback are repeated inside the transaction, because the
        // record or its access can change after the lease was taken.
        await db.MutateAsync(configuration, async (c, tx, info, token) =>
        {
            await db.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            var currentParent = id == "0" ? null : await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, true, token);
            // An id of "0" skips the parent check. Otherwise the parent is re-read, and a missing
            // row or a version differing from the lease's gives 409.
            if (id != "0" && (currentParent is null || Version(currentParent) != lease.Version))
                throw new ApiException(409, "record_changed", "Rekord zmienił się. Otwórz listę ponownie.");
            // The attachment row is locked before the hook can run, and it is checked again
            // afterwards in postHook.
            await RequireSelectionRow(c, tx, info, target, request.RecordId, token);
            context.Host = new Navigation.NavigationPascalHost(context, c, tx, info, [request.RecordId],
                true, token, null, sql =>
                {
                    // Each statement the hook issues must be a single-table UPDATE, DELETE FROM or
                    // INSERT INTO. "UPDATE `dk_x` SET a=1" yields table dk_x. "UPDATE a JOIN b
                    // ..." and "DELETE a FROM ..." are rejected.
                    foreach (var statement in Navigation.NavigationPascalHost.SplitStatements(sql))
                    {
                        var write = System.Text.RegularExpressions.Regex.Match(statement,
                            "^\\s*(?:UPDATE\\s+|DELETE\\s+FROM\\s+|INSERT\\s+INTO\\s+)`?(?<table>[a-zA-Z0-9_]+)`?(?=\\s|\\()",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (!write.Success || System.Text.RegularExpressions.Regex.IsMatch(statement,
                            @"\b(?:UPDATE\s+\S+(?:\s+(?!SET\b)\S+)*?\s+JOIN|DELETE\s+\S+\s+FROM)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            throw new ApiException(422, "attachment_delete_sql", "Hook usuwania załącznika wymaga transakcyjnej operacji na jednej tabeli.");
                        var table = write.Groups["table"].Value;
                        // The callback is synchronous, so the async table checks are blocked on
                        // with GetResult.
                        db.RequireTableAllowedAsync(table, token).GetAwaiter().GetResult();
                        RequireTransactionalTable(c, tx, info.Database, table, token).GetAwaiter().GetResult();
                    }
                }, configuration, license, null, null, null, null, 200)
            { Buffers = db.SourceBuffers };
            // The hook is handed to the unlink call, which decides when to invoke it. After
            // running, it requires native database work to have completed and rechecks that the
            // row is still selectable.
            var postHook = prepared is null ? null : new Func<Task>(async () =>
            {
                ChildHook(prepared, "fondeletebefore", context, runs);
                RequireCompletedNativeDatabase(context);
                await RequireSelectionRow(c, tx, info, target, request.RecordId, token);
            });
            // ExpectedRevision carries the client's revision, so the unlink can compare it with
            // the attachment's current state.
            return await db.UnlinkAttachmentInTransactionAsync(catalog, request.RecordId, new Attachments.AttachmentOperationRequest(
                new Attachments.AttachmentScope(scope.ConnectedAt, scope.UserId, scope.LoggedInAt)) { ExpectedRevision = request.Version },
                c, tx, info, token, postHook);
        }, true, ct);
        // Hook messages, hook runs and projected field effects go back to the client with the
        // deletion result.
        return new { deleted = true, recordId = request.RecordId, messages = context.Messages.ToArray(), runs,
            fields = FormHostEffects.Project(context) };
    }

    private static Navigation.NavigationContextAction? SelectionLabelAction(SelectionDefinition target)
    {
        // Requires a projected dk_magazyn list with exactly one script element whose src is
        // non-empty.
        if (target.Table != StockLabelTable || !target.Projected || target.List.Elements("script").Count() != 1)
            return null;
        var value = target.List.Element("script")?.Attribute("src")?.Value;
        if (value is not { Length: > 0 })
            return null;
        // SingleOrDefault returns null when no action matches, and throws if more than one
        // visible, supported preview action calls the label function.
        return Navigation.NavigationContextMenus.Read(target.List).SingleOrDefault(action =>
            action.LabelSourcePreview && action.Visible && action.Supported
            && string.Equals(action.Envelope?.Function, StockLabelFunction, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<Navigation.NavigationLabelsResult> PrintSelectionLabelsAsync(
        string module, string key, string id, FormSelectionLabelRequest request,
        System.Threading.CancellationToken ct)
    {
        ValidateId(id, true);
        // Search must be present and at most 200 characters, and options must be present. There
        // must be 1 to 200 ids that are distinct under ordinal comparison, so ["A","a"] passes and
        // ["A","A"] is rejected.
        if (request.Search is not { Length: <= 200 } || request.Options is null
            || request.SelectedIds is not { Count: >= 1 and <= 200 }
            || request.SelectedIds.Distinct(StringComparer.Ordinal).Count() != request.SelectedIds.Count)
            throw new ApiException(400, "labels_selection", "Zaznacz od 1 do 200 pozycji bieżącej listy.");
        var options = request.Options;
        Navigation.NavigationListActionService.ValidateLabelDimensions(new Navigation.NavigationLabelsRequest(
            request.SelectedIds, (decimal)options.Width, (decimal)options.Height, options.Columns,
            options.Skip, 1, "sheet"));
        var license = await RequireLicense(ct) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić uprawnień wydruku.");
        var status = await db.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        RequireProgramAccess(lease.Plan.Form, license);
        var selection = _selections.Inspect(request.Token, lease);
        // A single-selection window accepts exactly one id even though the request allows up to
        // 200.
        if (!selection.Multiple && request.SelectedIds.Count != 1)
            throw new ApiException(400, "labels_selection", "To okno umożliwia wybór tylko jednej pozycji.");
        var target = SelectionTarget(selection, license, request.Tab, false);
        var action = SelectionLabelAction(target)
            ?? throw new ApiException(422, "form_selection_labels", "Ta zakładka nie udostępnia arkusza etykiet produktów.");
        using var xml = RalroRen.Web.Diagnostics.XmlDiagnosticContext.Bind(target.List.Element("envelope"), target.ListModule,
            null, null, null, target.Table);
        // Only the label function is prepared, and it is exposed as a hook.
        var script = runtime.WithHostCapabilities(Navigation.NavigationPascalHost.Capabilities)
            .Prepare(catalog.ResolveScript(target.ListModule, target.List.Element("script")!.Attribute("src")!.Value), [StockLabelFunction])
            .ForHooks([StockLabelFunction]);
        // The hook must exist and must be declared in unit indexmaterialow_fnc. Otherwise the
        // request fails with 422.
        if (!script.HookSignatures.TryGetValue(StockLabelFunction, out var signature)
            || !signature.UnitName.Equals("indexmaterialow_fnc", StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "form_selection_labels_hook", "Skrypt listy nie udostępnia funkcji drukujEtykiety indeksu produktów.");
        Navigation.NavigationListActionService.RequireLabelHookArguments(signature, false);
        // Unsupported scripts fail here, before any database work starts.
        if (!script.Analysis.IsSupported)
            throw new Pascal.PascalRuntimeException(script.Analysis.Diagnostics);
        SourceFormProgramAccess.Require(configuration, programs, license,
            target.ListModule, target.Table, "dk_kodykreskowe");
        // Only a read callback is used, since printing labels does not modify business data.
        var (host, messages) = await db.QueryAsync(async (c, tx, info, token) =>
        {
            await db.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            var hasParent = id != "0";
            if (hasParent && Version(await ReadRelatedParentAsync(lease, c, tx, info, false, token)) != lease.Version)
                throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia. Otwórz listę ponownie.");
            await RequireSelectionAccess(c, tx, info, target, token);
            // Printing needs the application print right. The barcode table must also be allowed
            // and readable, because the hook reads it.
            await db.RequireApplicationPrintAsync(c, tx, info, token);
            await db.RequireTableAllowedAsync("dk_kodykreskowe", token);
            db.RequireTableReadAccess("dk_kodykreskowe");
            // These are the menu action's own conditions. The selection's conditions were already
            // checked in RequireSelectionAccess.
            var permission = await db.GetNavigationPermissionContextAsync(
                c, tx, info, token, action.Conditions, target.Table);
            var rejection = Navigation.NavigationConditions.Rejection(action.Conditions, license, permission, out var operational);
            if (rejection is not null)
                throw new ApiException(403, "form_selection_restricted", rejection) { IsUserNotice = operational };
            var owners = await SelectionLabelOwners(c, tx, info, target, selection, lease, request, token);
            var sharedContext = new Pascal.PascalExecutionContext(new Dictionary<string, string>(), id, target.Table, "Select")
            {
                LoginIdentity = new Pascal.PascalLoginIdentity(scope.UserId, scope.BranchId),
                Cancellation = token,
                EntryFailureObserver = RalroRen.Web.Diagnostics.ErrorPascalInvocations.Attach
            };
            // The print host resolves resources under the list's module rather than the source
            // form's.
            var printHost = new Printing.SourcePrintHost(catalog, target.Form with { Module = target.ListModule },
                new PascalDatabaseHost(c, tx, info, sharedContext, false, token), sharedContext, configuration);
            HashSet<string> selected = owners.ToHashSet(StringComparer.Ordinal);
            // SQL the hook reads is checked by StockLabelRead against the selected owners.
            // CompanyInfoToXML is excluded from the otherwise allowed preview functions.
            sharedContext.Host = new Navigation.NavigationPascalHost(sharedContext, c, tx, info, owners, false, token,
                null, null, configuration, license, sql => StockLabelRead(sql, selected),
                null, null, null, 200)
            {
                Printing = printHost,
                AllowsSourceFunction = name => !name.Equals("CompanyInfoToXML", StringComparison.OrdinalIgnoreCase)
                    && SourceChildLabels.AllowsPreviewFunction(name),
                AllowsDatabaseMember = SourceChildLabels.AllowsDatabaseMember
            };
            // Width 50, height 30, skip 2 and columns 3 pass 54, 34, "0" and "2:3". Invariant
            // formatting keeps the separator culture-independent.
            script.Execute(StockLabelFunction, sharedContext, [options.Width + 4, options.Height + 4, "0",
                FormattableString.Invariant($"{options.Skip}:{options.Columns}")]);
            // The preview is prepared inside the callback, while the connection and transaction
            // are still open.
            printHost.PreparePreview();
            return (printHost, sharedContext.Messages.ToArray());
        }, ct);
        // The first flag is true when the script produced no preview. The preview is published to
        // the print job store.
        return new Navigation.NavigationLabelsResult(!host.HasPreview,
            host.Publish(_printJobs), messages);
    }
}
