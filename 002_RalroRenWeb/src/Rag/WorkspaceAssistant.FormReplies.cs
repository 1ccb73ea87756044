/*
 * Lets the assistant fill in and save legacy forms, pausing whenever the form asks the user
 * something. ApplyHeaderFields and FindHeaderChoice turn raw header values into form values. When
 * a save or opening raises a question or chooser, AskForm parks a continuation under a random
 * token in _formReplies, guarded by _formReplyGate, and returns an interaction to the client.
 * ReplyForm and FormChoices find that entry through RequireFormReply. ReplyForm runs the
 * continuation once, and it may park a further question under a new token. WriteResponse shapes
 * each outcome for the client.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Rag;

public sealed partial class WorkspaceAssistant
{
    /// <summary>
    /// Walks each input pair and returns the possibly extended notes. Empty values are skipped.
    /// Choice fields are resolved against the form's options, and other types go through DateValue.
    /// A value that cannot be normalized is added to rejected with its label and raw text. A
    /// UseNotes field with no visible, persisted, editable column on the form is appended to the
    /// notes instead of being assigned.
    /// </summary>
    async Task<string?> ApplyHeaderFields(
        AssistantDocuments.Kind kind,
        IReadOnlyDictionary<string, string> input,
        FormRecord record,
        List<string> rejected,
        Action<string, string, string?> assign,
        string? notes,
        CancellationToken ct)
    {
        foreach (var (key, value) in input)
        {
            if (value.Length == 0)
            {
                continue;
            }
            var field = kind.Header[key];
            // For this alias, acceptCode is passed as true to FindHeaderChoice. The key is skipped
            // entirely once SalesDocumentVariant has derived a variant from the input.
            var salesAlias = kind.Name == "faktura"
                && key == "documentType";
            if (salesAlias
                && AssistantDocuments.SalesDocumentVariant(kind, input) is not null)
            {
                continue;
            }
            var normalized = field.Type == AssistantDocuments.Input.Choice
                ? await FindHeaderChoice(
                    record,
                    field.Column,
                    value,
                    ct,
                    acceptCode: salesAlias)
                : AssistantDocuments.DateValue(value, field.Type);
            if (normalized is null)
            {
                rejected.Add($"{field.Label} („{value}”)");
            }
            else if (field.UseNotes
                && !record.Form.Fields.Any(candidate =>
                    candidate.Name == field.Column
                    && candidate.Visible
                    && candidate.Persist
                    && !candidate.ReadOnly))
            {
                var fallback = $"Termin płatności: {normalized}";
                // Appends one line per such field, for example notes "A" become "A\n" followed by
                // the fallback, while null or whitespace notes are replaced by the fallback alone.
                notes = string.IsNullOrWhiteSpace(notes) ? fallback : $"{notes}\n{fallback}";
            }
            else
            {
                assign(field.Column, field.Label, normalized);
            }
        }
        return notes;
    }

    /// <summary>
    /// Returns a value only when exactly one distinct option value matches, otherwise null. The
    /// form definition's options are the starting list. Cached FieldOptions replace it only when
    /// supported and complete, because a partial list could hide a match.
    /// </summary>
    async Task<string?> FindHeaderChoice(
        FormRecord record,
        string name,
        string input,
        CancellationToken ct,
        bool acceptCode = false)
    {
        var field = record.Form.Fields.FirstOrDefault(candidate => candidate.Name == name);
        // A column missing from the form yields null, which ApplyHeaderFields reports as rejected.
        if (field is null)
        {
            return null;
        }

        LegacyFieldChoice[] options = field.Options
            .Select(option => new LegacyFieldChoice(option.Value, option.Caption, false))
            .ToArray();
        if (record.FieldOptions?.GetValueOrDefault(name) is { Supported: true, HasMore: false } knownOptions)
        {
            options = [.. knownOptions.Options];
        }

        // The server is asked, for up to 500 options, only when a session exists and nothing
        // matched locally. The two listed error codes are swallowed, leaving the local list in
        // use.
        if (record.SessionId is { } sessionId
            && !options.Any(option => ChoiceMatches(option, input, acceptCode)))
        {
            try
            {
                var optionsPage = await _forms.FieldOptionsAsync(
                    record.Form.Module,
                    record.Form.Key,
                    record.RecordId,
                    new SessionFieldOptionsRequest(sessionId, [name], [], 500),
                    ct);
                if (optionsPage.GetValueOrDefault(name) is { Supported: true, HasMore: false } lookedUp)
                {
                    options = [.. lookedUp.Options];
                }
            }
            catch (ApiException exception) when (exception.Code is "field_options_missing"
                or "field_options_context")
            {
            }
        }

        // Take(2) is enough to tell one match from an ambiguous one. Two captions sharing value
        // "X" collapse to one result and return "X". Two different values return null.
        var matches = options
            .Where(option => ChoiceMatches(option, input, acceptCode))
            .Select(option => option.Value)
            .Distinct(StringComparer.Ordinal)
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Parks a form question or chooser and returns an interaction the client must answer. The
    /// stored entry keeps the unmodified selection, so its Token is still the form's own token,
    /// which FormChoices later forwards.
    /// </summary>
    WorkspaceAssistant.DocumentWrite AskForm(
        RagScope scope,
        string owner,
        FormRecord record,
        string table,
        FormConfirmationCommand? question,
        FormSelectionCommand? selection,
        Func<AssistantFormReply, Task<WorkspaceAssistant.DocumentWrite>> resume)
    {
        // Input questions are supported only for plain text and date kinds, including
        // "text:"-prefixed types. Any other type is refused as a user notice before anything is
        // stored.
        if (question?.Buttons == "input"
            && question.InputType is not ("varchar" or "text" or "date" or "datetime")
            && question.InputType?.StartsWith("text:", StringComparison.Ordinal) != true)
        {
            throw new ApiException(
                422,
                "assistant_native_dialog",
                "Ta czynność wymaga obsługi w oknie dokumentu Meteoryta.")
            { IsUserNotice = true };
        }
        // The "N" format yields 32 hex digits, which is the exact length RequireFormReply demands.
        var token = Guid.NewGuid().ToString("N");
        lock (_formReplyGate)
        {
            // A pending form operation owns a server-side legacy session. Do not prune
            // its token on the timeout used for ordinary tool confirmations.
            foreach (var expired in _formReplies
                .Where(entry => entry.Value.Expires <= DateTimeOffset.UtcNow
                    && (entry.Value.Result is null || entry.Value.Result.Task.IsCompleted))
                .Select(entry => entry.Key)
                .ToArray())
            {
                _formReplies.Remove(expired);
            }
            // The cap of 128 is checked after pruning, so only live or still-running entries count
            // toward the 429.
            if (_formReplies.Count >= 128)
            {
                throw new ApiException(
                    429,
                    "assistant_form_busy",
                    "Zakończ oczekujące operacje formularzy.")
                { IsUserNotice = true };
            }

            _formReplies.Add(token, new PendingFormReply(scope, owner, record, selection, resume, table));
        }
        // Id is null here, so WriteResponse reports input_required. The copies sent to the client
        // carry the assistant token and drop ResumeToken and TimeoutSeconds.
        return new WorkspaceAssistant.DocumentWrite(
            null,
            "Formularz czeka na odpowiedź.",
            false,
            null,
            new AssistantFormInteraction(
                token,
                question is null ? null : question with
                {
                    Token = token,
                    ResumeToken = null,
                    TimeoutSeconds = null,
                },
                selection is null ? null : selection with
                {
                    Token = token,
                    ResumeToken = null,
                }));
    }

    /// <summary>Answer an assistant form and continue its native legacy protocol.</summary>
    public Task<object> ReplyForm(AssistantFormReply request, CancellationToken ct)
        => ReplyForm(request, ChatFormOwner, ct);

    /// <summary>
    /// Uses ChatFormOwner as the owner, just like the public ReplyForm.
    /// </summary>
    public Task<FormSelectionPage> FormChoices(AssistantFormSelection request, CancellationToken ct)
        => FormChoices(request, ChatFormOwner, ct);

    /// <summary>
    /// The first reply to a token resumes the pending form; a repeated identical reply gets the
    /// same result, and a different one is refused. The entry stays until it expires, so a retry
    /// after a lost response is answered without running the form again.
    /// </summary>
    internal async Task<object> ReplyForm(
        AssistantFormReply request,
        string owner,
        CancellationToken ct)
    {
        // The first caller claims the entry under the lock by storing its answer and a new
        // completion source. Resume then runs outside the lock, so no await happens while holding
        // it.
        var scope = await Authorize(request.Scope, ct);
        PendingFormReply pending;
        TaskCompletionSource<DocumentWrite> result;
        var first = false;
        lock (_formReplyGate)
        {
            pending = RequireFormReply(scope, owner, request.Token);
            if (pending.Result is null)
            {
                pending.Answer = request;
                // With asynchronous continuations, duplicate callers awaiting this task do not run
                // inline inside SetResult on the resuming thread.
                pending.Result = result = new(TaskCreationOptions.RunContinuationsAsynchronously);
                first = true;
            }
            else if (pending.Answer != request)
            {
                throw InvalidFormReply();
            }
            else
            {
                result = pending.Result;
            }
        }
        if (first)
        {
            try
            {
                // Resume gets no cancellation token. A failure is stored on the task, so a
                // repeated identical reply sees the same exception.
                result.SetResult(await pending.Resume(request));
            }
            catch (Exception exception)
            {
                result.SetException(exception);
            }
        }
        // WaitAsync lets this caller stop waiting without cancelling the shared resume.
        return WriteResponse(await result.Task.WaitAsync(ct), pending.Table);
    }

    /// <summary>
    /// Saves an assistant form. A question or chooser raised by the save is handed to the user, and
    /// the answer resumes the same save; any other result goes to completed.
    /// </summary>
    async Task<WorkspaceAssistant.DocumentWrite> SaveAssistantForm(
        RagScope scope,
        string owner,
        FormRecord record,
        SaveFormRequest request,
        Func<FormSaveResult, WorkspaceAssistant.DocumentWrite> completed,
        CancellationToken ct)
    {
        await Authorize(scope, ct);
        // Authorization is re-checked because this also runs as a continuation after a user reply.
        var result = (FormSaveResult)await _forms.SaveAsync(record.Form.Module, record.Form.Key, record.RecordId, request, ct);
        if (result.ConfirmationRequested is null && result.SelectionRequested is null)
        {
            return completed(result);
        }
        // The resumed save and any FormChoices paging must use the version and session returned by
        // this save, not the ones it started with.
        var current = record with { Version = result.Version, SessionId = result.SessionId };
        return AskForm(
            scope,
            owner,
            current,
            record.Form.Table,
            result.ConfirmationRequested,
            result.SelectionRequested,
            reply => ResumeAssistantSave(
                scope,
                owner,
                current,
                request,
                result.ConfirmationRequested,
                result.SelectionRequested,
                completed,
                reply));
    }

    internal async Task<FormSelectionPage> FormChoices(
        AssistantFormSelection request,
        string owner,
        CancellationToken ct)
    {
        // Paging is allowed only while no reply has claimed the token and the entry has both a
        // chooser and a session. Search, offset and tab go to the form with the chooser's own
        // token.
        var scope = await Authorize(request.Scope, ct);
        PendingFormReply pending;
        lock (_formReplyGate)
        {
            pending = RequireFormReply(scope, owner, request.Token);
            if (pending.Result is not null)
            {
                throw InvalidFormReply();
            }
        }
        if (pending.Selection is not { } selection
            || pending.Record.SessionId is not { } sessionId)
        {
            throw InvalidFormReply();
        }
        return await _forms.SelectionAsync(
            pending.Record.Form.Module,
            pending.Record.Form.Key,
            pending.Record.RecordId,
            new FormSelectionRequest(sessionId, selection.Token, request.Search, request.Offset, request.Tab),
            ct);
    }

    /// <summary>
    /// Callers hold _formReplyGate. An expired entry is refused unless its resume is still running,
    /// that is, unless Result exists and is incomplete. Every failed check gives the same 409.
    /// </summary>
    PendingFormReply RequireFormReply(RagScope scope, string owner, string? token)
    {
        if (token is not { Length: 32 }
            || !_formReplies.TryGetValue(token, out var pending)
            || pending.Scope != scope
            || pending.Owner != owner
            || (pending.Expires <= DateTimeOffset.UtcNow && pending.Result?.Task.IsCompleted != false))
        {
            throw InvalidFormReply();
        }
        return pending;
    }

    static ApiException InvalidFormReply() =>
        new(
            409,
            "assistant_form_reply",
            "To pytanie wygasło albo odpowiedź nie pasuje do oczekującej czynności formularza.")
        { IsUserNotice = true };

    /// <summary>
    /// Handles questions raised while opening a record, then hands the record to complete. Each
    /// reply resumes the opening with CancellationToken.None, so it does not depend on a request
    /// token. The recursion gives each chained question its own token.
    /// </summary>
    async Task<WorkspaceAssistant.DocumentWrite> ContinueOpening(
        RagScope scope,
        string owner,
        FormRecord record,
        string table,
        Func<FormRecord, Task<WorkspaceAssistant.DocumentWrite>> complete)
    {
        if (record.OpeningRequested is not { } opening)
        {
            return await complete(record);
        }

        try
        {
            return AskForm(
                scope,
                owner,
                record,
                table,
                opening.Question,
                null,
                async reply =>
                {
                    await Authorize(scope, CancellationToken.None);
                    var next = await _forms.ResumeOpeningAsync(
                        record.Form.Module,
                        record.Form.Key,
                        record.RecordId,
                        new FormOpeningReply(
                            opening.Token,
                            opening.Question.Token,
                            reply.ConfirmationAnswer,
                            reply.InputAnswer,
                            reply.InputCancelled),
                        CancellationToken.None);
                    return await ContinueOpening(scope, owner, next, table, complete);
                });
        }
        catch
        {
            await _forms.CancelOpeningAsync(
                record.Form.Module,
                record.Form.Key,
                record.RecordId,
                opening.Token,
                CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Does nothing without a session. Close failures are only logged at debug level, so closing
    /// never fails the caller.
    /// </summary>
    async Task CloseAssistantForm(FormRecord record)
    {
        if (record.SessionId is not { } sessionId)
        {
            return;
        }
        try
        {
            await _forms.CloseAsync(
                record.Form.Module,
                record.Form.Key,
                record.RecordId,
                sessionId,
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Assistant form session could not be closed");
        }
    }

    /// <summary>
    /// Status precedence is: interaction gives input_required, then an Id gives saved, then
    /// OutcomeUnknown gives unknown, otherwise rejected. reply and text both carry Text, and
    /// recordIds holds the Id or is empty.
    /// </summary>
    object WriteResponse(WorkspaceAssistant.DocumentWrite result, string table) => new
    {
        status = result.Interaction is not null
            ? "input_required"
            : result.Id is not null
                ? "saved"
                : result.OutcomeUnknown ? "unknown" : "rejected",
        id = result.Id,
        number = result.Number,
        reply = result.Text,
        text = result.Text,
        table,
        recordIds = result.Id is null ? [] : new[] { result.Id },
        interaction = result.Interaction,
        messages = VisibleAssistantMessages(result.Messages ?? []).ToArray(),
    };

    /// <summary>
    /// Without CanConfigure, developer-only and "debug" messages are dropped and DeveloperDetail is
    /// cleared on the rest. Otherwise the messages pass through unchanged.
    /// </summary>
    IEnumerable<PascalMessage> VisibleAssistantMessages(IEnumerable<PascalMessage> messages)
        => CanConfigure
            ? messages
            : messages
                .Where(static message => !message.DeveloperOnly && message.Kind != "debug")
                .Select(static message => message with { DeveloperDetail = null });
}
