/*
 * Serves context-menu actions on the child-table rows of an open form. ChildContextAsync is the
 * public loop. It runs a segment, then applies any schema work or pending reference import, and
 * resumes the segment with a reply token until a plain result comes back. The read-only path runs
 * a Pascal handler against the selected rows. When the handler asks a question, the answers so
 * far, the row hash and the script hashes are parked under a random token for five minutes.
 * AuthorizeChildReferenceAsync re-checks access and the row hash inside each transaction, so a
 * resumed call works on the same data the question was about.
 */
using System.Collections.Frozen;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Runs a read-only handler for the selected child rows, either fresh or resumed through a
    /// question token. When the handler asks a question, the method returns the prompt and a new
    /// token instead of a result. Each resume replays every earlier answer plus the new one, so the
    /// handler executes again from its start.
    /// </summary>
    private async Task<NavigationContextResult> ChildReadOnlyContextAsync(
        FormSessions.Lease lease, LegacyFormShowTable source, ChildContextRequest request,
        FormSessionScope scope, NavigationContextAction action, CancellationToken ct,
        SourceReferenceChildReply referenceReply = null)
    {
        // The handler name must be non-empty, and an invisible or unsupported action is refused
        // before any script is prepared.
        if (!SourceChildReadOnly.SupportsSource(source) || !action.Visible || !action.Supported || action.Handler.Length == 0)
            throw new ApiException(422, "child_context_unsupported", "Odczyt komórek wymaga źródłowego skryptu i relacji tabeli.");
        if (request.DialogToken != null)
            throw new ApiException(409, "child_context_expired", "To okno nie należy do tej akcji odczytu.");
        var draft = SourceChildReadOnly.Draft(lease, source);
        var invoiceDraft = SourceChildReadOnly.Invoice(lease, source, _invoiceDrafts);
        // An unsaved parent (RecordId "0") is allowed only when a private draft or an invoice
        // draft supplies the rows.
        if (scope.RecordId == "0" && draft == null && invoiceDraft == null)
            throw new ApiException(409, "child_parent_unsaved", "Najpierw zapisz rekord lub przygotuj pozycje prywatnego szkicu.");
        // Only the handler hook is prepared. Its source hashes are stored with any question, so a
        // later resume can detect edited scripts.
        var prepared = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities)
            .Prepare(_catalog.ResolveScript(scope.Module, SourceChildMenuActions.Script(source)), [action.Handler])
            .ForHooks([action.Handler]);
        // Static analysis must judge the handler read-only; otherwise the request is refused with
        // the analyzer's own reason.
        var actionPlan = SourceActionPlan.Analyze(prepared, action.Handler, NavigationPascalHost.Capabilities);
        if (!actionPlan.ReadOnly) throw new ApiException(403, "child_context_read_only", actionPlan.ReadOnlyRefusal);
        SourceListInvocation.Signature(prepared, action.Handler);
        var initialized = lease.ChildList(source.SourceIdentity);
        // If the session initialized this child list under a different script fingerprint, the
        // list no longer matches the code and the form must be reopened.
        if (initialized is not null && initialized.Fingerprint != ChildScriptFingerprint(source, prepared))
            throw new ApiException(409, "child_initialize_changed", "Skrypt zainicjalizowanej tabeli zmienił się. Otwórz formularz ponownie.");
        // Sweeps every pending question that has expired or whose flow was cancelled, and disposes
        // its flow. TryRemove keeps a concurrent sweep from disposing the same entry twice.
        foreach (var expired in _childReadPending.Where(p => p.Value.Expires < DateTimeOffset.UtcNow
            || (p.Value.Flow?.IsCanceled ?? false)).Select(p => p.Key).ToArray())
            if (_childReadPending.TryRemove(expired, out var removed)) removed.Flow?.Dispose();
        ChildReadPending pending = null;
        var answers = new List<string>();
        if (request.InputToken is not null)
        {
            // A resume must match the stored question exactly: session, scope, source XML, action
            // key, selected ids in the same order, first cell page and cell pages. Any mismatch,
            // or a missing or expired token, is reported as an expired question.
            if (!_childReadPending.TryGetValue(request.InputToken, out pending)
                || pending.Expires < DateTimeOffset.UtcNow
                || pending.Session != lease.Id || pending.Scope != scope
                || pending.Source != ChildTrainingXml(source)
                || pending.Key != action.Key || !pending.Ids.SequenceEqual(request.SelectedIds)
                || pending.FirstCellPage != request.FirstCellPage
                || !SourceListCellReferences.Same(pending.Pages, request.CellPages))
                throw new ApiException(409, "child_context_expired", "Pytanie nie odpowiada temu szkicowi, źródłu lub zaznaczeniu.");
            // A null answer passes this check; an answer longer than 2000 characters fails.
            if (request.Answer?.Length > 2000)
                throw new ApiException(400, "child_context_answer", "Odpowiedź przekracza limit 2000 znaków.");
            // Reference-data questions accept only the internal reply object and never a typed
            // answer. Questions of any other kind must carry no reply.
            RequireChildReferenceReply(request.InputToken, pending.InputKind, pending.Flow,
                referenceReply, request.Answer);
            // Removal is what claims the token. Of two concurrent resumes with the same token,
            // only one removes it and the other fails here.
            if (!_childReadPending.TryRemove(request.InputToken, out _))
                throw new ApiException(409, "child_context_expired", "Pytanie zostało już obsłużone.");
            // Earlier answers come first, so the replay follows the order in which the handler
            // asked. A flow-backed question receives its result through the flow, so no text
            // answer is appended.
            answers.AddRange(pending.Answers);
            if (pending.Flow is null) answers.Add(request.Answer);
        }
        else if (request.Answer is not null)
            throw new ApiException(400, "child_context_answer", "Odpowiedź wymaga tokenu pytania.");
        // Set by the authorization callback. It stays null if the query fails before authorization
        // returns, and a null value blocks issuing a question below.
        string fingerprint = null;
        ChildListState? changedState = null;
        // From here on, this method owns the claimed entry's flow. The finally block disposes it
        // unless it is retained.
        var flow = pending?.Flow;
        var retainFlow = false;
        string issuedFlowToken = null;
        try
        {
            var result = await _database.QueryAsync(async (connection, transaction, info, token) =>
            {
                // On a first call the expected hash is null and nothing is compared. On a resume,
                // the hash captured with the question must match the rows read now, in this
                // transaction.
                fingerprint = await AuthorizeChildReferenceAsync(lease, source, request, action, readOnly: true,
                    pending?.Fingerprint ?? fingerprint, connection, transaction, info, token);
                // A case-insensitive copy of the lease values. The two menu keys are overwritten
                // with empty strings, so whatever the lease holds under them does not reach the
                // handler.
                var values = new Dictionary<string, string>(lease.Context.Values, StringComparer.OrdinalIgnoreCase)
                {
                    ["menu_fun_token"] = "",
                    ["menu_sel_records_ids"] = "",
                };
                // The handler runs once a request with the answers given so far replayed; a
                // question surfaces as NavigationInputRequired and is issued below.
                var license = await _licenses.StatusAsync(token, false);
                var context = new PascalExecutionContext(values, scope.RecordId ?? "0", source.ParentLink.ChildTable, "List")
                    { LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId), Cancellation = token };
                context.HostValues["list:developer"] = license.Developer ? "true" : "false";
                // Database members are always refused and source functions are limited to the
                // read-only set.
                var host = new NavigationPascalHost(context, connection, transaction, info, request.SelectedIds, false, token, answers)
                {
                    AllowsSourceFunction = SourceChildReadOnly.Function,
                    AllowsDatabaseMember = (member, target) => false
                };
                // Source options are applied to the host before it is attached to the context and
                // before the handler executes.
                await ApplyChildSourceOptionsAsync(connection, transaction, info, request, source, lease, host, action, license, token);
                context.Host = host;
                // Selected ids are joined with semicolons, so ids 12 and 15 are passed as "12;15".
                SourceListInvocation.Execute(prepared, action.Handler, context, string.Join(';', request.SelectedIds), "");
                return new NavigationContextResult(true, host.Refresh, context.Messages.ToArray());
            }, ct);
            if (issuedFlowToken is not null)
            {
                // Token issuance is not durable action history. Persist it as the final
                // lease side effect only after the browser can actually receive it.
                flow.Publish();
                retainFlow = true;
                return result;
            }
            if (changedState is { } publishedState)
                lease.CommitChildList(source.SourceIdentity, publishedState);
            return result;
        }
        catch (NavigationInputRequired prompt)
        {
            // If a resumed flow-backed question leads to another question, the request fails
            // instead of issuing a nested one.
            if (pending?.Flow is not null)
                throw new ApiException(422, "child_context_resume_adapter", "Nie ukończono pytania po wznowieniu odczytu. Funkcja nie była powtarzana.");
            // File and multi-file prompts are refused on this path.
            if (prompt.Input.Kind is "file" or "files") throw new ApiException(422, "child_context_file_input", "Odczyt komórek nie otwiera plików.");
            // At most eight answers accumulate: once eight are being replayed, a ninth question is
            // refused. A null fingerprint means authorization never returned a row hash, so there
            // is nothing to pin the question to.
            if (answers.Count >= 8 || fingerprint is null)
                throw new ApiException(429, "child_context_limit", "Zamknij wcześniejsze pytania tabeli.");
            // The stored question holds every value a resume is checked against, plus the row hash
            // and script hashes, and it lives five minutes.
            var issued = IssueChildReadInput(new(lease.Id, scope, ChildTrainingXml(source), action.Key,
                request.SelectedIds.ToArray(), fingerprint, prepared.SourceHashes,
                request.CellPages, answers.ToArray(), DateTimeOffset.UtcNow.AddMinutes(5)) {
                InputKind = prompt.Input.Kind,
                FirstCellPage = request.FirstCellPage,
            });
            // Not a success: no refresh and no messages, only the prompt and its token.
            return new(false, false, [], prompt.Input, issued);
        }
        finally
        {
            // Unless the flow is retained, it is disposed whether the call succeeded, asked a
            // question or threw.
            if (!retainFlow)
            {
                if (issuedFlowToken is not null) _childReadPending.TryRemove(issuedFlowToken, out _);
                flow?.Dispose();
            }
        }
    }

    /// <summary>
    /// Drives a child action to completion across internal steps. Each segment either finishes,
    /// needs schema work or needs a reference import. Schema and import steps run here, and then
    /// the segment is called again with that step's token so it resumes its pending question.
    /// </summary>
    public async Task<NavigationContextResult> ChildContextAsync(
        string module, string key, string? parentId, ChildContextRequest request, CancellationToken ct)
    {
        SourceReferenceChildReply referenceReply = null;
        SourceReferenceChildWork active = null;
        try
        {
            while (true)
            {
                var result = await ChildContextSegmentAsync(module, key, parentId, request, ct, referenceReply);
                if (result.SchemaWork is { } schemaWork)
                {
                    // After the schema is applied, the request is rewritten to resume with the
                    // schema token and reply. The answer, dialog token and reference reply are
                    // cleared, so the resume carries only the internal reply.
                    await ApplyChildSchemaAsync(schemaWork, ct);
                    request = request with
                    {
                        InputToken = schemaWork.Token,
                        Answer = null,
                        DialogToken = null,
                        SchemaReply = schemaWork.Schema,
                    };
                    referenceReply = null;
                    continue;
                }
                var work = result.ChildReferenceWork;
                // With no reference work left, the segment's result is final.
                if (work is null) return result;
                // Remembered so the catch below can drop this work's pending entry and dispose its
                // flow on any failure.
                active = work;
                // The lease is taken for the work's parent scope and released at the end of each
                // loop pass.
                using var lease = await _sessions.AcquireAsync(request.SessionId, work.ParentScope, ct);
                ReceiveRelatedValues(lease, request.Values);
                // Cancelling the request, the lease continuation, the flow's context or the
                // database continuation cancels the import.
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    ct, lease.SourceContinuationCancellation,
                    work.Flow.Context.Cancellation, _database.SourceContinuationCancellation);
                var token = cancellation.Token;
                var source = ChildMenuSource(lease, request.SourceIdentity);
                var action = ChildActions(lease, source)
                    .SingleOrDefault(candidate => candidate.Key == request.Key)
                    ?? throw new ApiException(409, "child_reference_changed", "Zmieniono źródłową opcję importu kursów.");
                // Read-only work is stored in the read-pending map and write work in the
                // source-pending map, so only one of the two lookups is made.
                var pending = work.ReadOnly
                    ? _childReadPending.GetValueOrDefault(work.Token)
                    : null;
                var pendingWrite = work.ReadOnly
                    ? null : _childSourcePending.GetValueOrDefault(work.Token);
                // The stored entry must hold this very flow. work.Flow was already dereferenced
                // above, so a match also means one of the two entries exists, which the
                // dereferences below rely on.
                if ((pending?.Flow ?? pendingWrite?.Flow) != work.Flow)
                    throw new ApiException(409, "child_reference_expired", "Wygasło wywołanie importu tej tabeli.");
                var expectedXml = pending?.Source ?? pendingWrite.Xml;
                var expectedScripts = pending?.Sources ?? pendingWrite.Scripts;
                var expectedRows = pending?.Fingerprint ?? pendingWrite.Rows;
                // Resolves the live source and action again and checks that the table XML and
                // every prepared script hash still equal the values stored with the question. A
                // different number of hashes also fails the check.
                bool CurrentSources()
                {
                    var liveSource = ChildMenuSource(lease, request.SourceIdentity);
                    var liveAction = ChildActions(lease, liveSource)
                        .SingleOrDefault(candidate => candidate.Key == request.Key);
                    return liveAction is not null
                        && ChildTrainingXml(liveSource) == expectedXml
                        && _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities)
                            .Prepare(_catalog.ResolveScript(module, SourceChildMenuActions.Script(liveSource)), [liveAction.Handler])
                            .ForHooks([liveAction.Handler]).SourceHashes is var hashes
                        && hashes.Count == expectedScripts.Count
                        && expectedScripts.All(p => hashes.GetValueOrDefault(p.Key) == p.Value);
                }
                // Checked once before the import starts, and the same check is also handed to the
                // import.
                if (!CurrentSources())
                    throw new ApiException(409, "child_reference_source_changed", "Zmieniono źródła lub zamknięto formularz importu kursów.");
                Exception? failure = null;
                try
                {
                    // Inside the import's database callback the source and action are resolved
                    // again. Read-only work re-runs full authorization against the stored row
                    // hash, while write work re-checks the parent and the selected row.
                    await _currencyImport.RunOwnedAsync(work.CurrencyScope, CurrentSources, token,
                        async (connection, transaction, info, databaseToken) =>
                    {
                        var source = ChildMenuSource(lease, request.SourceIdentity);
                        var action = ChildActions(lease, source)
                            .SingleOrDefault(candidate => candidate.Key == request.Key)
                            ?? throw new ApiException(409, "child_reference_changed", "Zmieniono źródłową opcję importu kursów.");
                        if (work.ReadOnly) await AuthorizeChildReferenceAsync(
                            lease, source, request, action, true, expectedRows,
                            connection, transaction, info, databaseToken);
                        else
                        {
                            var parent = await ChildParentAsync(lease, source, connection, transaction,
                                info, databaseToken);
                            await RequireChildRowAsync(source, lease.Scope.RecordId, request.SelectedId!,
                                parent, connection, transaction, info, databaseToken);
                        }
                    });
                }
                catch (ApiException ex) when (ex.Code.StartsWith("reference_data_", StringComparison.Ordinal))
                {
                    // Only failures whose code starts with reference_data_ become part of the
                    // reply, so the segment can report them through the flow. Any other exception
                    // leaves the loop and reaches the cleanup below.
                    failure = SourceReferenceListReply.ForSource(ex, work.Flow.Context);
                }
                // On the next segment, RequireChildReferenceReply matches this reply by token and
                // flow instance, whether or not it carries a failure.
                referenceReply = new(work.Token, work.Flow, failure);
                request = request with { InputToken = work.Token, Answer = null, DialogToken = null };
            }
        }
        catch
        {
            // Any exception ends the pending question: its entry is removed and its flow disposed,
            // then the exception is rethrown unchanged.
            if (active is not null)
            {
                if (active.ReadOnly) _childReadPending.TryRemove(active.Token, out _);
                else _childSourcePending.TryRemove(active.Token, out _);
                active.Flow.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Binds a reference reply to exactly one question. For reference-data questions the reply must
    /// exist, carry the same token and the same flow instance, and come with no text answer. For
    /// any other kind of question, a reply is refused.
    /// </summary>
    internal static void RequireChildReferenceReply(
        string token, string kind, SourceListInputFlow flow,
        SourceReferenceChildReply reply, string answer)
    {
        if (kind == "reference-data")
        {
            if (reply is null || reply.Token != token || !ReferenceEquals(reply.Flow, flow)
                || answer is not null)
                throw new ApiException(400, "child_reference_private",
                    "Wynik importu tej tabeli pochodzi wyłącznie z wewnętrznego adaptera EXE.");
        }
        else if (reply is not null)
            throw new ApiException(409, "child_reference_changed", "Import nie odpowiada oczekującej kontynuacji tabeli.");
    }

    /// <summary>
    /// Computes SHA-256 over the value's UTF-8 JSON and returns it as 64 uppercase hex characters.
    /// Dictionary entries serialize in enumeration order, so the same rows inserted in a different
    /// order give a different hash.
    /// </summary>
    private static string ChildReferenceHash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    /// <summary>
    /// Re-runs the complete gate inside the caller's transaction: licence, program access, table
    /// and form scope, whether the child table is visible, whether the action is visible, and
    /// finally that the selected rows still hash to the value captured when the question was
    /// issued. A first call, with no question issued yet, has no captured value to compare. The
    /// rows' hash is returned, for a question that the call issues to keep.
    /// </summary>
    private async Task<string> AuthorizeChildReferenceAsync(
        FormSessions.Lease lease, LegacyFormShowTable source,
        ChildContextRequest request, NavigationContextAction action,
        bool readOnly, string expectedRows,
        DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, CancellationToken ct)
    {
        var scope = lease.Scope;
        // A null licence status is refused with 403 before any other check.
        var license = await RequireLicense(ct)
            ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        RequireProgramAccess(lease.Plan.Form, license);
        var table = source.ParentLink.ChildTable;
        SourceFormProgramAccess.Require(_configuration, _programs, license, scope.Module, [table]);
        await _database.RequireTableAllowedAsync(table, ct, true);
        await _database.RequireFormScopeAsync(connection, transaction, info,
            scope.Module, scope.FormKey, scope.RecordId, scope, ct);
        // The layout is resolved again with the current permissions and field values, so a table
        // hidden since the form opened is caught. Single throws if the source is no longer part of
        // the layout.
        var layout = new LegacyFormLayoutCatalog(_catalog).Get(scope.Module, scope.FormKey);
        var sessionPermissions = await _database.GetNavigationPermissionContextAsync(connection,
            transaction, info, ct, LegacyFormLayoutService.RequiredConditions(layout),
            lease.Plan.Form.Table);
        var currentSource = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _licenses)
            .Resolve(layout, license, sessionPermissions with
            {
                CurrentTable = lease.Plan.Form.Table, FieldValues = lease.Context.Values,
            }).ShowTables.Single(s => s.SourceIdentity == source.SourceIdentity);
        if (currentSource.Hidden) throw new ApiException(403, "child_table_hidden", "Tabela jest ukryta dla bieżącej sesji.");
        var actions = ChildActions(lease, source);
        // Permissions cover the cell requirements and every action's conditions, deduplicated and
        // evaluated for the child table.
        var actionPermissions = await _database.GetNavigationPermissionContextAsync(connection,
            transaction, info, ct, SourceChildListCells.Requirements(source)
                .Concat(actions.SelectMany(a => a.Conditions)).Distinct().ToArray(), table);
        var liveActions = NavigationContextMenus.Context(actions, license, actionPermissions);
        // Single throws if the action key is no longer among the evaluated menu actions.
        var currentAction = liveActions.Single(a => a.Key == action.Key);
        if (!currentAction.Visible || !currentAction.Supported)
            throw new ApiException(403, "child_context_restricted", currentAction.UnsupportedReason ?? "Źródłowa opcja lub jej menu nadrzędne nie jest dostępne.");
        Dictionary<string, Dictionary<string, string>> rows = new();
        var readOnlyDraft = readOnly ? SourceChildReadOnly.Draft(lease, source) : null;
        var readOnlyInvoice = readOnly ? SourceChildReadOnly.Invoice(lease, source, _invoiceDrafts) : null;
        // Draft-backed rows are read from the draft's cell scope rather than the table, and only
        // on the read-only path.
        if (readOnlyDraft != null || readOnlyInvoice != null)
        {
            var cells = await _database.ReadChildCellScopeAsync(connection, transaction, info,
                lease, source, license, ct, readOnlyInvoice);
            // The id column is matched case-insensitively. Without one, no selected row can be
            // identified.
            var idIndex = cells.Data.Columns.ToList().FindIndex(
                n => n.Equals("id", StringComparison.OrdinalIgnoreCase));
            if (idIndex < 0) throw new ApiException(422, "child_draft_identity", "Źródło szkicu nie zwraca tożsamości pozycji.");
            foreach (var row in cells.Data.Rows)
            {
                // Ids are compared as invariant strings using ordinal comparison, so a cell value
                // 15 matches the selected id "15". A null cell becomes an empty string.
                var id = Convert.ToString(row[idIndex], CultureInfo.InvariantCulture) ?? "";
                if (request.SelectedIds.Contains(id, StringComparer.Ordinal))
                    rows[id] = cells.Data.Columns.Select((name, i) => (name, Convert.ToString(row[i], CultureInfo.InvariantCulture)))
                        .ToDictionary(p => p.name, p => p.Item2, StringComparer.OrdinalIgnoreCase);
            }
            // Every selected id must appear in the draft. A duplicate id just maps to the same
            // entry.
            if (request.SelectedIds.Any(id => !rows.ContainsKey(id)))
                throw new ApiException(404, "child_record_scope", "Pozycja nie należy do bieżącego szkicu.");
        }
        else
        {
            var parent = await ChildParentAsync(lease, source, connection, transaction, info, ct);
            var prepared = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities)
                .Prepare(_catalog.ResolveScript(scope.Module, SourceChildMenuActions.Script(source)), [action.Handler])
                .ForHooks([action.Handler]);
            // For write actions that match the document-quantity pattern, the rows come from the
            // parent record's document quantities instead of from the selection.
            if (!readOnly && SourceDocumentQuantity.Matches(prepared, action.Handler, source))
                rows = await ReadDocumentQuantityRows(connection, transaction, scope.RecordId, ct);
            else
                foreach (var id in readOnly ? request.SelectedIds.AsEnumerable() : request.SelectedIds.Order(StringComparer.Ordinal))
                {
                    // Each row must belong to the parent before it is read, and a record that
                    // cannot be read fails with 404.
                    await RequireChildRowAsync(source, scope.RecordId, id, parent, connection, transaction, info, ct);
                    rows[id] = await ReadRecord(connection, transaction, info.Database, table, id, false, ct)
                        ?? throw new ApiException(404, "child_record_missing", "Wybrana pozycja nie istnieje.");
                }
        }
        // The read-only hash also covers the draft, the invoice version and the lease field
        // values, so editing a form field between question and resume changes the hash.
        string actualRows = readOnly
            ? ChildReferenceHash(new
            {
                rows, draft = readOnlyDraft, invoice = SourceChildReadOnly.InvoiceVersion(readOnlyInvoice), values = lease.Context.Values,
            })
            : ChildReferenceHash(rows);
        if (expectedRows is not null && actualRows != expectedRows)
            throw new ApiException(409, "child_reference_rows_changed", "Zmieniono wybrane pozycje podczas pobierania. Kursów nie zapisano.");
        return actualRows;
    }

    /// <summary>
    /// Matches one SMS campaign child table and one menu action exactly. The where clause is
    /// compared with all whitespace removed, so "dk_massms_pr.idm = :id:" matches but a change of
    /// letter case does not. The handler name comparison ignores case.
    /// </summary>
    internal static bool IsSmsContactAction(string module, LegacyFormShowTable source,
        NavigationContextAction action) =>
        module == "01_poczta" && source.Name == "dk_massms_pr"
            && source.ParentLink is { ParentTable: "dk_massms", ParentField: "id", ChildTable: "dk_massms_pr" }
            && new string(source.QueryAttributes.GetValueOrDefault("where", "").Where(character => !char.IsWhiteSpace(character)).ToArray())
                .Equals("dk_massms_pr.idm=:id:", StringComparison.Ordinal)
            && action is { Key: "menu1/mn6", Kind: "pascal", Toolbar: false }
            && action.Handler.Equals("mnInfoKontrahent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the contact for exactly one selected recipient of a saved campaign. Any question
    /// token, answer, dialog token or posted values make the request invalid.
    /// </summary>
    private async Task<NavigationContextResult> OpenSmsContactAsync(
        FormSessions.Lease lease, LegacyFormShowTable source, NavigationContextAction action,
        ChildContextRequest request, LicenseStatus license, CancellationToken ct)
    {
        if (lease.Scope.RecordId == "0" || request.SelectedIds is not [var id]
            || request.InputToken is not null || request.Answer is not null
            || request.DialogToken is not null || request.Values is { Count: > 0 })
            throw new ApiException(400, "sms_contact_selection", "Zaznacz jednego odbiorcę zapisanej kampanii SMS.");
        _modalFlows.RequireIdle(lease.Id);
        // Binds the action's XML source for diagnostics while the query runs; the binding is
        // disposed on return.
        using var diagnostic = RalroRen.Web.Diagnostics.XmlDiagnosticContext.Bind(action.XmlSource);
        return await _database.QueryAsync(new SmsContactScope { service = this, license = license, lease = lease,
            source = source, action = action, id = id }.OpenContactAsync, ct);
    }

    /// <summary>
    /// Parks a write-path question and returns its token. The count check and the insert share one
    /// lock, so two callers of this method cannot both pass at 63 entries. At 64 entries the call
    /// fails with 429.
    /// </summary>
    private string IssueChildSourceInput(ChildSourcePending pending)
    {
        lock (_childSourceInputGate)
        {
            if (_childSourcePending.Count >= 64)
                throw new ApiException(429, "child_context_limit", "Zamknij wcześniejsze pytania tabeli.");
            // 24 random bytes give a 48-character hex token.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _childSourcePending[token] = pending;
            return token;
        }
    }
}
