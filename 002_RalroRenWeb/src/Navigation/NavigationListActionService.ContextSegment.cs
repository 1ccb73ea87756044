using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// One segment of a list context action: the selection is checked, the action is found in the
    /// current list definition and dispatched to its adapter, or its Pascal handler is run in the
    /// authorised list transaction. A question from the script rolls the segment back and returns
    /// an input token; the answer replays the handler with every answer given so far.
    /// </summary>
    private async Task<NavigationContextResult> ContextSegmentAsync(string module, string menu, string item,
        NavigationContextRequest request, CancellationToken ct, SourceReferenceListReply? referenceReply,
        Func<NavigationItem> readCurrent, bool scannerTransport)
    {
        // A finished reference import that failed is reported by the segment that resumes it.
        if (referenceReply?.Failure is { } failure)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        if (request.SelectedIds is null || request.SelectedIds.Count > 200 ||
            request.SelectedIds.Distinct(StringComparer.Ordinal).Count() != request.SelectedIds.Count ||
            request.SelectedIds.Any(id => !SourceListRow.ValidPhysical(id)))
            throw new ApiException(400, "list_selection_invalid", "Zaznacz od 0 do 200 rekordów listy.");
        SourceListCellReferences.ValidateFirstPage(request.FirstCellPage);
        // The selection is copied, so a pending step compares the values as they were validated.
        request = request with
        {
            SelectedIds = request.SelectedIds.ToArray(),
            CellPages = SourceListCellReferences.Copy(request.SelectedIds, request.CellPages)
        };
        var definition = readCurrent();
        if (!definition.Supported || definition.NavigateOnly || definition.Table is null)
            throw new ApiException(422, "list_context_unsupported", "Ta lista nie udostępnia opcji.");
        var action = SourceCellActions.Find(definition, request.Key)
            ?? throw new ApiException(404, "list_context_missing", "Nie znaleziono opcji w źródłowym menu listy.");
        if (!action.Supported)
            throw new ApiException(422, "list_context_unsupported", action.UnsupportedReason ?? "Ta opcja listy wymaga osobnego adaptera.");
        if (action.SingleSelection && request.SelectedIds.Count > 1)
            throw new ApiException(400, "list_selection_invalid", "Ta opcja działa na jednym zaznaczonym rekordzie.");
        var scope = FormSessionScope.From(await database.GetStatusAsync(ct), module, $"{menu}/{item}", "List");
        var window = await database.SourceListWindowAsync(definition, request.ThreadWindow, request.WindowInstance,
            true, ct, request.ThreadScope);
        var license = await licenses.StatusAsync(ct, false);
        programs?.RequireBookmark(definition.Bookmark, license);
        SourceFormProgramAccess.Require(configuration, programs, license, module, definition.Table);
        // A write action is refused on a read-only licence before anything runs.
        if (license.ReadOnly && !action.ReadOnly) throw Licensing.LicenseService.ReadOnlyFailure();

        Pending? pending = null;
        if (request.InputToken is { } token)
        {
            if (!_pending.TryGetValue(token, out pending)) throw InvalidConfirmation();
            // A declared confirmation, the Google calendar connect question and the Google contacts
            // run are answered with "6" or "7" and hand the confirmed entry to the option.
            if (pending.InputKind is DeclaredConfirmation or GoogleListToggle or GoogleContactsRun)
            {
                pending = TakeActionConfirmation(token, pending, definition, request, scope, window?.Token);
                // "7" and a closed box decline the option; nothing runs.
                if (request.Answer is null or "7") return new(true, false, []);
            }
            else if (pending.Scope != scope || pending.Request.Key != request.Key ||
                !pending.Request.SelectedIds.SequenceEqual(request.SelectedIds) ||
                !NavigationCatalog.SameSource(pending.Definition, definition) || !_pending.TryRemove(new(token, pending)))
                throw new ApiException(409, "list_input_expired", "Pytanie wygasło lub zmieniła się lista. Otwórz opcję ponownie.");
        }
        else if (request.Answer is not null)
            throw new ApiException(400, "list_input_invalid", "Odpowiedź wymaga aktualnego pytania opcji.");

        var confirmed = pending?.InputKind is DeclaredConfirmation or GoogleListToggle or GoogleContactsRun ? pending : null;
        // After a Google login that the calendar option asked for, the option runs again with the
        // login's token.
        var googleLogin = pending?.InputKind is GoogleListLogin or GoogleListToggleLogin ? request.InputToken : null;
        if (confirmed is null && pending is null && action.Confirmation.Length != 0)
        {
            // A declared confirmation is asked first; "6" runs the option and "7" or closing the
            // box declines it.
            // An "xml-update" action has no script, so it binds no source hashes.
            IReadOnlyDictionary<string, string> sources = action.Kind == "xml-update" ? new Dictionary<string, string>()
                : PrepareScript(definition, action.Handler, license).SourceHashes;
            var issued = IssueInput(new Pending(request, definition, scope, sources, [],
                DateTimeOffset.UtcNow.AddMinutes(5)) { InputKind = DeclaredConfirmation, ThreadWindowBinding = window?.Token });
            return new(false, false, [], new NavigationInput(action.Caption, action.Confirmation, "",
                [new NavigationInputOption("6", "Tak"), new NavigationInputOption("7", "Nie")])
            { Kind = "messagebox", MessageIcon = "question", CloseValue = "7" }, issued);
        }
        void RequireConfirmation() => RequireConfirmationSources(confirmed,
            PrepareScript(readCurrent(), action.Handler, license).SourceHashes);

        if (pending is null || confirmed is not null || googleLogin is not null)
        {
            if (InvoiceAdvanceGroupAction(definition, action))
                return await ChangeInvoiceAdvanceGroupAsync(definition, action, request, scope, readCurrent, window, confirmed, ct);
            if (InvoiceRestoreAction(definition, action))
                return await RestoreInvoiceXmlAsync(definition, action, request, scope,
                    PrepareScript(definition, action.Handler, license), readCurrent, window, ct);
            if (SourceGoogleCalendarSyncHost.Matches(definition, action))
                return await SyncGoogleCalendarListAsync(definition, action, request, scope, readCurrent, window,
                    confirmed, RequireConfirmation, googleLogin, ct);
            if (GoogleContactsListHost.Matches(definition, action))
                return await GoogleContactsListAsync(definition, action, request, scope, readCurrent, window, confirmed, ct);
            if (SourceScenarioListEditor.Matches(definition, action))
                return await OpenListScenarioEditorAsync(definition, action, request, scope,
                    window?.Collector.Cancellation ?? database.SourceContinuationCancellation, ct);
            if (action.Kind == "xml-update")
                return await database.ListScriptOperationAsync(configuration, definition, action, request.SelectedIds,
                    request.Panels ?? new Dictionary<string, NavigationPanelValue>(), scope,
                    (c, tx, info, current, token) => RelatedXmlContextAsync(definition, action, request, current, c, tx, info,
                        license, token), ct);
        }
        if (action.Kind != "pascal")
            throw new ApiException(422, "list_context_unsupported", "Ta opcja listy wymaga osobnego adaptera.");

        // The answers given so far are replayed in order; the new one comes last.
        var answers = pending is null || confirmed is not null ? new List<string>()
            : [.. pending.Answers, request.Answer!];
        IReadOnlyDictionary<string, string> hashes = new Dictionary<string, string>();
        try
        {
            return await database.ListScriptOperationAsync(configuration, definition, action, request.SelectedIds,
                request.Panels ?? new Dictionary<string, NavigationPanelValue>(), scope, async (c, tx, info, current, token) =>
                {
                    var status = await licenses.StatusAsync(token, false);
                    SourceFormProgramAccess.Require(configuration, programs, status, module, definition.Table);
                    var script = PrepareScript(readCurrent(), action.Handler, status);
                    RequireConfirmationSources(confirmed, script.SourceHashes);
                    // A replayed answer belongs to the script that asked it.
                    if (pending is not null && confirmed is null && (pending.Sources.Count != script.SourceHashes.Count ||
                        script.SourceHashes.Any(p => pending.Sources.GetValueOrDefault(p.Key) != p.Value)))
                        throw new ApiException(409, "list_source_changed", "Źródło listy zmieniło się. Otwórz opcję ponownie.");
                    hashes = script.SourceHashes;
                    var context = new PascalExecutionContext(new Dictionary<string, string>(), "0", definition.Table, "List")
                    {
                        LoginIdentity = new PascalLoginIdentity(current.UserId, current.BranchId),
                        Cancellation = token
                    };
                    context.HostValues["list:developer"] = status.Developer ? "true" : "false";
                    var host = new NavigationPascalHost(context, c, tx, info, request.SelectedIds, !status.ReadOnly, token,
                        answers, configuration: configuration, license: status, sourceRows: request.SourceRows)
                    { Buffers = database.SourceBuffers };
                    context.Host = host;
                    database.BindSourceListWindow(context, definition, window);
                    // A scanner reply runs the list's onBarcode callback with the read code; the
                    // script must be the one that issued the scanner.
                    if (request.ScannerEntry is { } scanned)
                    {
                        if (!scannerTransport || scanned.Sources.Count != script.SourceHashes.Count ||
                            script.SourceHashes.Any(p => scanned.Sources.GetValueOrDefault(p.Key) != p.Value))
                            throw new ApiException(409, "list_source_changed", "Źródło listy zmieniło się. Otwórz opcję ponownie.");
                        RequireListScannerCallback(script);
                        ExecuteHook(script, "onBarcode", context, scanned.Value);
                    }
                    else if (request.PreviewEntry is { } preview)
                        ExecuteHook(script, preview.Call.Handler, context, preview.Call.Argument);
                    // The handler receives the selected ids joined with ';' and an empty second
                    // argument, e.g. ids 5 and 9 give "5;9".
                    else ExecuteHook(script, action.Handler, context, string.Join(';', request.SelectedIds), "");
                    if (context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
                        throw PascalDatabaseHost.SourceAbortFailure(context);
                    return new NavigationContextResult(true, host.Refresh, context.Messages.ToArray());
                }, ct);
        }
        catch (NavigationInputRequired required)
        {
            var issued = IssueInput(new Pending(request, definition, scope, hashes, answers.ToArray(),
                DateTimeOffset.UtcNow.AddMinutes(5)) { InputKind = required.Input.Kind, ThreadWindowBinding = window?.Token });
            return new(false, false, [], required.Input, issued);
        }
        catch (PascalRuntimeException error)
        {
            throw ListPascalFailure(definition, action, error);
        }
    }
}
