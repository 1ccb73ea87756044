/*
 * Runs a resource-planner action for a navigation menu and pauses when the planned work needs an
 * answer from the user. A request carrying an InputToken is first matched against stored replies
 * and returned unchanged if it fits; otherwise it must resume a stored pause. A fresh request
 * prepares the form script, previews the observed plan in a planner transaction and, when the plan
 * asks a question, stores a ResourcePending under a new token. The pause is returned with its
 * operation token. Two shared dictionaries, _resourceReplies and _resourcePending, carry state
 * between calls. A finally block cancels the form's paused input unless the pause was stored.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    internal async Task<SourceResourcePlannerActionResult> ExecuteSourceActionAsync(
        ConnectionInfo info,
        int userId,
        int sessionNumber,
        string module,
        string menu,
        string planner,
        SourceResourcePlannerActionRequest request,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        module = RequireResourceText(module, nameof(module));
        menu = RequireResourceText(menu, nameof(menu));
        planner = RequireResourceText(planner, nameof(planner));
        // The route names must equal the names echoed in the request body; a mismatch means the
        // client is acting on a different source.
        if (!module.Equals(
                RequireResourceText(request.ModuleName, nameof(request.ModuleName)),
                StringComparison.Ordinal) ||
            !menu.Equals(
                RequireResourceText(request.MenuName, nameof(request.MenuName)),
                StringComparison.Ordinal) ||
            !planner.Equals(
                RequireResourceText(request.PlannerName, nameof(request.PlannerName)),
                StringComparison.Ordinal))
        {
            throw new ApiException(409, "source_resources_context_changed",
                "Źródło planowania zasobów zmieniło się podczas przetwarzania. Otwórz pozycję ponownie.");
        }
        // The hash leaves out the answer, input token and plan fields, so an answered follow-up
        // hashes the same as the start request that produced its question.
        var startRequest = request with
        {
            Answer = null,
            InputToken = null,
            Plan = null,
            PlanToken = null
        };
        var commandHash = Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(startRequest)));
        // Replay path: a stored reply is returned only for the same route, start-request hash and
        // answer. A different answer under the same token gets a 409. Replays return before the
        // license and menu checks.
        if (!string.IsNullOrWhiteSpace(request.InputToken) &&
            _resourceReplies.TryGetValue(request.InputToken, out var replay))
        {
            if (!replay.Module.Equals(module, StringComparison.Ordinal) ||
                !replay.Menu.Equals(menu, StringComparison.Ordinal) ||
                !replay.Planner.Equals(planner, StringComparison.Ordinal) ||
                !replay.CommandHash.Equals(commandHash, StringComparison.Ordinal) ||
                !replay.Answer.Equals(request.Answer, StringComparison.Ordinal))
            {
                throw new ApiException(409, "source_resources_input_mismatch",
                    "Odpowiedź nie pasuje do wcześniejszego pytania. Odśwież akcję i odpowiedz ponownie.");
            }
            return replay.Result;
        }
        var license = await licenses.StatusAsync(token);
        if (!module.Equals(NavigationCatalog.Module, StringComparison.Ordinal) ||
            !NavigationCatalog.Find(menu, license, out _))
        {
            throw new ApiException(403, "module_required",
                "Wybrane menu nie należy do modułu z aktywną licencją.");
        }
        var origin = CurrentOrigin();
        var pending = request.InputToken is null
            ? null
            : _resourcePending.GetValueOrDefault(request.InputToken);
        // A token that has neither a stored reply nor a pending pause is treated as a late answer
        // to an earlier attempt.
        if (!string.IsNullOrWhiteSpace(request.InputToken) && pending is null)
        {
            throw new ApiException(409, "source_resources_input_late",
                "Odpowiedź dotyczy wcześniejszej próby. Odśwież akcję i odpowiedz ponownie.");
        }
        var current = readCurrent();
        // The current item must still match this planner's origin, and a resumed pause must have
        // been created from that same origin.
        if (!SourceResourcePlannerOrigin.Matches(origin, current) ||
            pending is not null && pending.Origin != origin)
        {
            throw new ApiException(409, "source_resources_context_changed",
                "Źródło planowania zasobów zmieniło się podczas przetwarzania. Otwórz pozycję ponownie.");
        }
        if (pending is not null)
        {
            // The resumed result is stored as the reply for this token before the pending entry is
            // removed, so repeating the same answer takes the replay path.
            var resumed = SourceResourcePlannerActionPause.Pause(
                pending,
                request,
                token);
            Remember(resumed);
            // The pending entry is removed only if it is still the instance read earlier and it is
            // paused or matches this resume.
            if (_resourcePending.TryGetValue(pending.Input.Token, out var active) &&
                ReferenceEquals(active, pending) &&
                (pending.IsPaused || pending.TryMatchResume(request)))
            {
                _resourcePending.Remove(pending.Input.Token);
            }
            return resumed;
        }
        var callStamp = Token();
        var menuAction = NavigationCatalog.Find(menu, license, out var navigationAction);
        // Uses the menu's own action handler when the catalog has one, otherwise the generic
        // resource-planner handler.
        var script = PrepareScript(
            current,
            menuAction ? navigationAction!.Handler : SourceResourcesPlannerHandler,
            license,
            null);
        var navigation = new NavigationInput(
            module,
            menu,
            NavigationCatalog.SourceHandlerMarker + "planner",
            current.View,
            callStamp,
            current.Parameters);
        var scriptHash = FormatToken.ScriptHash(script + "\n\n");
        // Origin is read again after the script is prepared; this value is stored with the pause
        // and handoff.
        origin = CurrentOrigin();
        var answers = new List<string>();
        var questions = new List<string>();
        SourceResourcePlannerActionResult? last = null;
        var others = request.Panels ?? [];
        var answer = request.Answer;
        // Every path through the body returns or throws, so it runs once with empty answers and
        // questions lists.
        while (true)
        {
        // Each attempt gets a fresh observation input token bound to this route and script hash.
        var attemptInput = InputTokenStore.NavigationObservation(
            module,
            menu,
            "planner",
            scriptHash);
        // Collects the planner actions the script reports while it is being prepared.
        var observedPlans = new SourceResourcePlannerObservedPlanHistory();
        var result = forms.Prepare(
            info,
            userId,
            sessionNumber,
            navigation,
            script,
            callStamp,
            others,
            inputToken: attemptInput,
            answer: answer,
            actionTable: SourceResourcePlannerActionPause.PlanTable(request),
            actionRow: SourceResourcePlannerActionPause.PlanRow(request),
            extraPanels: request.ObservationTables,
            extraPanelMaxRows: NavigationCatalog.WindowSize,
            plannerActionObserver: observedPlans.Observe,
            cancellationToken: token);
        // Without a planning input, question text and paused script there is nothing to pause, so
        // the result goes back as a normal form result.
        if (!StoredFormResult.PlanningInput(result) ||
            result.Input is null ||
            string.IsNullOrWhiteSpace(result.PausedScriptHash) ||
            result.PausedScript is not { Length: > 0 })
        {
            if (last is not null)
            {
                result.Scalars = last.Scalars;
            }
            StoredFormResult.AddFormulaDiagnostic(result, script);
            // Set when the script returned any form context, module, menu, help text or function
            // keys.
            result.RestoreCurrentWhenMissingPrepandLiveContext =
                result.FormContext is not null || result.FormScriptModuleName is not null ||
                result.FormScriptMenuName is not null || result.FormScriptHelpText is not null ||
                result.FormScriptFunctionKeys is not null;
            // _ekran_dalszy is removed from the scalars sent to the client. On the paused path it
            // is read as the handoff's screen cursor instead.
            result.Scalars = (result.Scalars ?? []).Where(pair =>
                    pair.Key != "_ekran_dalszy")
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            return origin.AddWriteContext(result, current, localRepository.LocalCurrentRepository());
        }
        try
        {
        // The result with write context is returned both when the plan asks nothing and, wrapped
        // as a pause, when it does.
        last = origin.AddWriteContext(result, current, localRepository.LocalCurrentRepository());
        // Input and PausedScriptHash are cleared once the pause is stored. The finally
        // block tests these fields to decide whether the paused input still needs cancelling.
        var observed = observedPlans.Require();
        // Earlier questions plus the question from the current planning input.
        var observedQuestions = questions.Concat(
            StoredFormResult.PlanningInput(result) && result.Input is not null
            ? [result.Input.Question]
            : []).ToList();
        // The planner request carries the observed plan and the collected answers, with no tokens,
        // because the preview issues new ones.
        var plannerRequest = request with
        {
            InputToken = null,
            Answers = answers,
            Plan = observed,
            PlanToken = null
        };
        // Previews the plan inside a planner transaction, yielding the plan token and operation
        // token used by the handoff.
        var preview = await WithPlannerTransactionAsync(
            info,
            transaction => resources.PreviewSourceAsync(
                info,
                userId,
                sessionNumber,
                plannerRequest,
                origin,
                script,
                scriptHash,
                performedActionTokens: [],
                observedQuestions,
                transaction,
                token),
            token);
        // Collects everything needed to continue the planner after the user answers: script,
        // hashes, tokens, questions, panels, navigation, view, origin and the optional screen
        // cursor.
        var handoff = new SourceResourcePlannerHandoff(
            module,
            menu,
            planner,
            plannerRequest.ResourceBundleVersion,
            observed,
            preview.PlanToken,
            script,
            scriptHash,
            preview.OperationToken,
            callStamp,
            [],
            observedQuestions,
            request.Panels,
            request.ObservationTables,
            navigation,
            current.View,
            current.Parameters,
            origin,
            StoredFormResult.ResultCursor(result, "_ekran_dalszy", out var screen)
                ? screen
                : null);
        var plan = observed with
        {
            PlanToken = handoff.PlanToken,
            ResourceBundleVersion = handoff.ResourceBundleVersion
        };
        // When the plan asks no user question, the result is returned here. Input and
        // PausedScriptHash are still set, so the finally block cancels the paused form input.
        if (!StoredFormResult.UserQuestionPlan(plan))
        {
            return last;
        }
        var id = Token();
        // The pause records profile, user, session, today's runtime date, script and hash, the
        // plan's table and row, and a single resume input built from the request.
        var paused = new ResourcePending(
            new PausedInputState(
                id,
                info.ProfileId,
                userId,
                sessionNumber,
                date: FormService.RuntimeDateToday(info),
                pausedScriptHash: scriptHash,
                pausedScript: script,
                actionTable: PascalIdentifiers.Normalize(plan.Table),
                actionRow: plan.Row,
                actionStartInput: plan.Row,
                actionArguments: request.Panels,
                [SourceResourcePlannerActionPause.FinalResumeInput(request)]),
            handoff,
            StoredFormResult.PlanQuestionMessages(plan),
            origin);
        // Marks the returned result as paused under the preview's operation token.
        last = SourceResourcePlannerActionPause.SourcePause(
            last,
            preview.OperationToken);
        // A reply entry is created only when this call answered an earlier question.
        ResourceReply? answeredActor = null;
        if (!string.IsNullOrWhiteSpace(request.InputToken))
        {
            answeredActor = new(
                module,
                menu,
                planner,
                commandHash,
                request.Answer,
                last,
                DateTimeOffset.UtcNow.AddMinutes(5));
        }
        // The count covers pending pauses for this module, menu and planner, plus unexpired
        // replies for the same route that still hold a paused result with an operation token.
        lock (_resourceLimitGate)
        {
            var active = _resourcePending.Values.Count(current =>
                    current.Actor.ModuleName == module &&
                    current.Actor.MenuName == menu &&
                    current.Actor.ContextCode == planner) +
                _resourceReplies.Values.Count(current =>
                    current.Expires > DateTimeOffset.UtcNow &&
                    current.Module == module &&
                    current.Menu == menu &&
                    current.Planner == planner &&
                    current.Result.Paused is not null &&
                    current.Result.PauseOperationToken is not null);
            // An answered token that is no longer pending counts once more. For example, two
            // pending pauses and one live paused reply give 3, and such an answer makes it 4.
            if (!string.IsNullOrWhiteSpace(request.InputToken) &&
                !_resourcePending.ContainsKey(request.InputToken))
            {
                active++;
            }
            // The pause is refused when the count reaches MaxActive, or when another pending pause
            // already holds this preview's operation token.
            if (active >= SourceResourcePlannerActionPause.MaxActive ||
                _resourcePending.Values.Any(current => current.Actor.OperationToken ==
                                                     handoff.ResourcePreview.OperationToken))
            {
                throw new ApiException(409, "source_resources_input_conflict",
                    "Inne uzupełnianie zasobów czeka już tej operacji. Zakończ je przed kolejną próbą.");
            }
            if (!string.IsNullOrWhiteSpace(request.InputToken) && answeredActor is not null)
            {
                _resourceReplies[request.InputToken] = answeredActor;
            }
            _resourcePending[id] = paused;
            result.Input = null;
            result.PausedScriptHash = null;
        }
        return last;
        }
        finally
        {
        // Runs on every exit, including exceptions from the preview or the limit check. The paused
        // input is cancelled unless the locked block above cleared Input and PausedScriptHash.
        if (result is not { Input: null } &&
            !string.IsNullOrWhiteSpace(result.PausedScriptHash))
        {
            await WithPlannerTransactionAsync(
                info,
                transaction => forms.CancelPausedInputAsync(
                    info,
                    userId,
                    sessionNumber,
                    result,
                    transaction,
                    cancellationToken: token),
                token);
        }
        }
        }

        // Reads the origin from the local repository for this call's module, menu and planner.
        SourceResourcePlannerOrigin CurrentOrigin() =>
            SourceResourcePlannerOrigin.Current(localRepository, module, menu, planner);

        // Does nothing without an input token. Otherwise it stores the result as the token's reply
        // for five minutes, first evicting the entry with the earliest expiry once 128 replies are
        // held. It returns the result unchanged.
        SourceResourcePlannerActionResult Remember(SourceResourcePlannerActionResult result)
        {
            var inputToken = request.InputToken;
            if (inputToken is not null)
            {
                if (_resourceReplies.Count >= 128)
                {
                    _resourceReplies.Remove(_resourceReplies.OrderBy(
                        pair => pair.Value.Expires).First().Key);
                }
                _resourceReplies[inputToken] = new(
                    module,
                    menu,
                    planner,
                    commandHash,
                    request.Answer,
                    result,
                    DateTimeOffset.UtcNow.AddMinutes(5));
            }
            return result;
        }
    }
}
