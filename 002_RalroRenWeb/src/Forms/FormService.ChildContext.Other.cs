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

/// <summary>
/// Another version's bodies from FormService.ChildContext, kept whole and out of the build: OpenSmsContactAsync
/// ran the recipient script through types that exist nowhere in this program (this version opens
/// the recipient's contact through SmsContactScope, FormService.ChildContextScopes), and ChildReadOnlyContextAsync
/// ran the cells through a resumable list execution that exists nowhere (this version runs the
/// handler once a request and replays the answers, as list actions do).
/// </summary>
public sealed partial class FormService
{
    private async Task<NavigationContextResult> OpenSmsContactOtherAsync(
        FormSessions.Lease lease, LegacyFormShowTable source, NavigationContextAction action,
        ChildContextRequest request, LicenseStatus license, string id, CancellationToken ct)
    {
        using var diagnostic = RalroRen.Web.Diagnostics.XmlDiagnosticContext.Bind(action.XmlSource);
        return await _database.QueryAsync(async (connection, transaction, info, ct) =>
        {
            var plan = lease.Plan;
            var scope = lease.Scope;
            var frozen = plan.Form.Fields;
            var rbSMSEmail = frozen.Single(f => f.Component == "rbSMSEmail");
            var eSMS = frozen.Single(f => f.Component == "eSMS");
            var eEMAIL = frozen.Single(f => f.Component == "eEMAIL");
            var dkMassmsContact = frozen.Single(f => f.Component == "dkMassmsContact");
            // Campaign fields come from the stored record when it can be read. Otherwise the
            // values already shown on the page are used.
            var baseLoaded = await _database.SelectRecordFieldsAsync(connection, transaction, info,
                    plan.Form, scope.RecordId, [rbSMSEmail, eSMS, eEMAIL]) is { Success: true } row
                ? row.Values : lease.PageContext.Values;
            var campaignRow = await _database.ResolveReferenceAsync(connection, transaction, info,
                rbSMSEmail, baseLoaded, lease.PageContext.MeteorytSchemaVersion, ct);
            var campaign = DkMassmsRecipientForms.CampaignContext(
                DkMassmsRecipientForms.Kind.SMS, campaignRow);
            var childRows = await SourceChildRecordFields.SelectAsync(_database, connection,
                transaction, info, action, scope, id, [dkMassmsContact], ct);
            var values = DkMassmsRecipientForms.Values(childRows,
                DkMassmsRecipientForms.Kind.SMS, campaign);
            // The request is refused unless the recipient values form a single one-off contact.
            DkMassmsRecipientForms.RequireOneOff(values);
            var agent = DkUserAgentContext.ForRelation(
                await DkUserAgentContext.LoadAsync(_database, connection, transaction, info,
                    lease.AuthenticatedUser, ct),
                scope.Module, "dk_massms_pr", lease.AuthenticatedUser);
            var environment = new Dictionary<string, object?>(OrdinaryContactRecount.Environment(agent), StringComparer.OrdinalIgnoreCase);
            // Campaign snapshot keys become upper-cased F_ names. For example, "title" becomes
            // "F_TITLE", and "isEmail" is mapped to "F_DKMASSMS_IS_EMAIL".
            var jobData = campaign.Snapshot("dkMassms").Values.ToDictionary(
                p => p.Key == "isEmail" ? "F_DKMASSMS_IS_EMAIL" : $"F_{p.Key.ToUpperInvariant()}",
                p => (object?)p.Value, StringComparer.OrdinalIgnoreCase);
            jobData["F_IDENTYFIKATOR"] = agent.ReferenceId; jobData["F_IDENTYFIKATOR_IDENT"] = agent.Display;
            environment["job_data"] = jobData;
            // The script receives a one-element contact list: the recipient values paired with an
            // empty extra-value map.
            environment["contacts"] = new[] { (values, (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)) };
            environment["statusy"] = await SourceListExecution.ReadStatusesAsync(_database, connection,
                transaction, info, ct);
            environment["PobierzDaneighoForm"] = new MeteorytHost.PobierzDaneighoFormFunction();
            environment["OrdinaryContactRecount"] = new OrdinaryContactRecount(_database, connection, transaction, info, ct);
            var current = Value.Object(new("api", new RecordObject(new(values, StringComparer.OrdinalIgnoreCase),
                scope.Module == "02_smsy" ? "dk_massms_pr" : "dk_massms_pr_email")));
            var prepared = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities, environment)
                .Prepare(_catalog.ResolveScript(scope.Module, "menu1/mn6-D4E64E794369.pas"), ["mnInfoKontrahent"])
                .ForHooks(["mnInfoKontrahent"]);
            var result = await prepared.ExecuteHookAsync("mnInfoKontrahent", current, ct);
            // Script errors are rethrown unchanged so the caller reports them as they are.
            if (result.HasError) throw result.Error!;
            if (result.NeedsInput) return new NavigationContextResult(false, false, result.Messages,
                result.Input, null, result.RefreshRequested, null, null,
                await PrepareSourceMenuInputAsync(result.Input, ct), SourceActionWork: false);
            return new(false, false, result.Messages, null, null, result.RefreshRequested);
        }, ct);
    }

    private async Task<NavigationContextResult> ChildReadOnlyContextOtherAsync(
        FormSessions.Lease lease, LegacyFormShowTable source, ChildContextRequest request,
        FormSessionScope scope, NavigationContextAction action, CancellationToken ct,
        SourceReferenceChildReply referenceReply = null)
    {
        if (!SourceChildReadOnly.SupportsSource(source) || !action.Visible || !action.Supported || action.Handler.Length == 0)
            throw new ApiException(422, "child_context_unsupported", "Odczyt komórek wymaga źródłowego skryptu i relacji tabeli.");
        if (request.DialogToken != null)
            throw new ApiException(409, "child_context_expired", "To okno nie należy do tej akcji odczytu.");
        var draft = SourceChildReadOnly.Draft(lease, source);
        var invoiceDraft = SourceChildReadOnly.Invoice(lease, source, _invoiceDrafts);
        // An unsaved parent has no child rows to read unless a private draft or an invoice draft
        // supplies them.
        if (scope.RecordId == "0" && draft == null && invoiceDraft == null)
            throw new ApiException(409, "child_parent_unsaved", "Najpierw zapisz rekord lub przygotuj pozycje prywatnego szkicu.");
        var prepared = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities)
            .Prepare(_catalog.ResolveScript(scope.Module, SourceChildMenuActions.Script(source)), [action.Handler])
            .ForHooks([action.Handler]);
        var actionPlan = SourceActionPlan.Analyze(prepared, action.Handler, NavigationPascalHost.Capabilities);
        // Only handlers that the static plan proves read-only may run here, because no write path
        // is taken.
        if (!actionPlan.ReadOnly) throw new ApiException(403, "child_context_read_only", actionPlan.ReadOnlyRefusal);
        SourceListInvocation.Signature(prepared, action.Handler);
        var initialized = lease.ChildList(source.SourceIdentity);
        // If the table was initialised by a different version of the script, its list state does
        // not belong to this script.
        if (initialized is not null && initialized.Fingerprint != ChildScriptFingerprint(source, prepared))
            throw new ApiException(409, "child_initialize_changed", "Skrypt zainicjalizowanej tabeli zmienił się. Otwórz formularz ponownie.");
        // Expired or cancelled questions are swept on every call. Their resumable flows are
        // disposed only by the thread that actually removes the entry, so a flow is never disposed
        // twice.
        foreach (var expired in _childReadPending.Where(p => p.Value.Expires < DateTimeOffset.UtcNow
            || (p.Value.Flow?.IsCanceled ?? false)).Select(p => p.Key).ToArray())
            if (_childReadPending.TryRemove(expired, out var removed)) removed.Flow?.Dispose();
        ChildReadPending pending = null;
        var answers = new List<string>();
        if (request.InputToken is not null)
        {
            // A reply is accepted only if the pending question matches everything that shaped it:
            // session, form scope, child source XML, action key, selected ids in the same order,
            // the first cell page and the cell pages. Any drift means the answers collected so far
            // may not apply to what is being read now.
            if (!_childReadPending.TryGetValue(request.InputToken, out pending)
                || pending.Expires < DateTimeOffset.UtcNow
                || pending.Session != lease.Id || pending.Scope != scope
                || pending.Source != ChildTrainingXml(source)
                || pending.Key != action.Key || !pending.Ids.SequenceEqual(request.SelectedIds)
                || pending.FirstCellPage != request.FirstCellPage
                || !SourceListCellReferences.Same(pending.Pages, request.CellPages))
                throw new ApiException(409, "child_context_expired", "Pytanie nie odpowiada temu szkicowi, źródłu lub zaznaczeniu.");
            // Answers longer than 2000 characters are rejected before the token is consumed, so
            // the question stays open.
            if (request.Answer?.Length > 2000)
                throw new ApiException(400, "child_context_answer", "Odpowiedź przekracza limit 2000 znaków.");
            RequireChildReferenceReply(request.InputToken, pending.InputKind, pending.Flow,
                referenceReply, request.Answer);
            // Removing the token is the claim on the question. If two replies race, only the one
            // that wins TryRemove continues and the other gets a 409, so one answer never drives
            // two executions.
            if (!_childReadPending.TryRemove(request.InputToken, out _))
                throw new ApiException(409, "child_context_expired", "Pytanie zostało już obsłużone.");
            answers.AddRange(pending.Answers);
            // A resumable flow carries its own answers. Only a replayed (flow-less) execution
            // needs the new answer appended to the list that is fed back into the script.
            if (pending.Flow is null) answers.Add(request.Answer);
        }
        else if (request.Answer is not null)
            throw new ApiException(400, "child_context_answer", "Odpowiedź wymaga tokenu pytania.");
        string fingerprint = null;
        ChildListState? changedState = null;
        var flow = pending?.Flow;
        var retainFlow = false;
        string issuedFlowToken = null;
        try
        {
            var result = await _database.QueryAsync(async (connection, transaction, info, token) =>
            {
                await AuthorizeChildReferenceAsync(lease, source, request, action, readOnly: true,
                    pending?.Fingerprint ?? fingerprint, connection, transaction, info, token);
                // The menu token and selected-id variables are blanked so that values from an
                // earlier menu run never leak into this one.
                var values = new Dictionary<string, string>(lease.Context.Values, StringComparer.OrdinalIgnoreCase)
                {
                    ["menu_fun_token"] = "",
                    ["menu_sel_records_ids"] = "",
                };
                var execution = flow is null
                    ? await ExecuteSourceListCellsAsync(source, scope, action.Handler,
                        request.SelectedIds, connection, transaction, info, token,
                        draft ?? invoiceDraft, null, values, pending?.Answers, flow, lease.Context,
                        cells: request.CellPages)
                    : await SourceListExecution.ResumeAsAsync(flow, request.SelectedIds,
                        lease.Context.GridInstanceId, connection, transaction, info, token, null);
                string issued = null;
                if (execution.Input is FileInput file)
                    throw new ApiException(422, file.Multiple ? "child_context_files_input" : "child_context_file_input", "Odczyt komórek nie otwiera plików.");
                if (execution.Input is not null and not FileInput)
                {
                    // This caps a chain at eight answered questions. Each issued token records
                    // every answer so far, so without the cap a script could prompt forever and
                    // the stored answer list would keep growing.
                    if (answers.Count >= 8 || execution.Fingerprint is null)
                        throw new ApiException(429, "child_context_limit", "Zamknij wcześniejsze pytania tabeli.");
                    issued = IssueChildReadInput(new(lease.Id, scope, ChildTrainingXml(source), action.Key,
                        request.SelectedIds.ToArray(), execution.Fingerprint, prepared.SourceHashes,
                        request.CellPages, answers.ToArray(), DateTimeOffset.UtcNow.AddMinutes(5)) {
                        InputKind = execution.Input.Kind,
                        FirstCellPage = request.FirstCellPage,
                    });
                }
                return new NavigationContextResult(false, false, [],
                    execution.Input, issued);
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
            // A resumed flow that prompts again through an exception cannot be retried without
            // re-running the function. The call is refused instead of replaying side effects.
            if (pending?.Flow is not null)
                throw new ApiException(422, "child_context_resume_adapter", "Nie ukończono pytania po wznowieniu odczytu. Funkcja nie była powtarzana.");
            if (prompt.Input.Kind is "file" or "files") throw new ApiException(422, "child_context_file_input", "Odczyt komórek nie otwiera plików.");
            if (answers.Count >= 8 || fingerprint is null)
                throw new ApiException(429, "child_context_limit", "Zamknij wcześniejsze pytania tabeli.");
            var issued = IssueChildReadInput(new(lease.Id, scope, ChildTrainingXml(source), action.Key,
                request.SelectedIds.ToArray(), fingerprint, prepared.SourceHashes,
                request.CellPages, answers.ToArray(), DateTimeOffset.UtcNow.AddMinutes(5)) {
                InputKind = prompt.Input.Kind,
                FirstCellPage = request.FirstCellPage,
            });
            return new(false, false, [], prompt.Input, issued);
        }
        finally
        {
            // The flow is kept alive only when it was handed to a pending token that the browser
            // will resume. On every other exit, including exceptions, the token entry is dropped
            // and the flow is disposed.
            if (!retainFlow)
            {
                if (issuedFlowToken is not null) _childReadPending.TryRemove(issuedFlowToken, out _);
                flow?.Dispose();
            }
        }
    }
}
