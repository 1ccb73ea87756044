/*
 * Keeps a locked, in-memory registry of pending modal continuations ("flows") keyed by token, each
 * owned by one form session and scope and dropped after 30 idle minutes. A flow is added with
 * Reserve, made answerable by Publish, may be tied to a child form by Bind, BindClosed or
 * ReplaceChild, and has the child's close recorded by ClosedForm. Take or TakeReference then
 * claims it once, and Finish removes it. Expiry, FailedChild and Finish with interrupted set mark
 * the owning session in a separate interrupted set, which makes RequireIdle refuse it until
 * CancelSession clears the mark. SourceModalFormValues holds a checked snapshot of a closed child
 * form's fields, which a flow can require before it continues.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourceModalFlows
{
    /// <summary>
    /// Every Reserve, Publish, KeepAlive and ReplaceChild pushes Expires this far past the current
    /// clock; Purge drops any flow whose Expires has been reached.
    /// </summary>
    private static readonly TimeSpan IdleLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Guards both _flows and _interrupted. Each method that reads or changes them holds this lock,
    /// including the revalidation callback that AttachmentEditor hands out.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, SourceModalFlow> _flows = new(StringComparer.Ordinal);
    /// <summary>
    /// Owner session ids whose flow was cut off after a partial save. RequireIdle rejects them
    /// until CancelSession or Clear removes the id.
    /// </summary>
    private readonly HashSet<string> _interrupted = new(StringComparer.Ordinal);
    /// <summary>
    /// Injectable time source; the public constructor uses UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    public SourceModalFlows() : this(() => DateTimeOffset.UtcNow) { }
    internal SourceModalFlows(Func<DateTimeOffset> clock) => _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    /// <summary>
    /// Callers must already hold _gate. Expired entries are copied with ToArray before removal so
    /// the dictionary is not changed while it is enumerated, and each removed flow marks its owner
    /// session as interrupted and is cancelled.
    /// </summary>
    private void Purge()
    {
        foreach (var item in _flows.Where(item => item.Value.Expires <= _clock()).ToArray())
        { _flows.Remove(item.Key); _interrupted.Add(item.Value.SessionId); item.Value.Cancel(); }
    }
    /// <summary>
    /// Runs before a session starts a new operation. An interrupted mark is checked before pending
    /// flows, so a session with both gets form_modal_interrupted.
    /// </summary>
    internal void RequireIdle(string? sessionId)
    {
        lock (_gate)
        {
            Purge();
            if (sessionId is not null && _interrupted.Contains(sessionId))
                throw new ApiException(409, "form_modal_interrupted", "Operacja została przerwana po częściowym zapisie. Otwórz formularz ponownie.");
            if (_flows.Values.Any(flow => flow.SessionId == sessionId))
                throw new ApiException(409, "form_modal_pending", "Zamknij powiązane okno, aby kontynuować tę operację.");
        }
    }
    /// <summary>
    /// Calling it again with a flow already registered does nothing and keeps its expiry. The limit
    /// of 64 is counted across all sessions after Purge. Dictionary.Add throws if a different flow
    /// already uses the same token.
    /// </summary>
    internal void Reserve(SourceModalFlow flow)
    {
        lock (_gate)
        {
            Purge();
            if (_flows.Values.Contains(flow)) return;
            if (_flows.Count >= 64) throw new ApiException(429, "form_modal_limit", "Zbyt wiele oczekujących okien.");
            flow.Expires = _clock() + IdleLifetime;
            _flows.Add(flow.Token, flow);
        }
    }
    /// <summary>
    /// Removes the flow under whatever key holds it. Cancel or Release runs after _gate is
    /// released, so their effects never run under this lock.
    /// </summary>
    internal void Finish(SourceModalFlow flow, bool interrupted = false)
    {
        lock (_gate)
        {
            foreach (var item in _flows.Where(item => item.Value == flow).ToArray()) _flows.Remove(item.Key);
            if (interrupted) _interrupted.Add(flow.SessionId);
        }
        if (interrupted) flow.Cancel();
        else flow.Release();
    }
    /// <summary>
    /// Removing by value and then adding under flow.Token re-keys the flow if its token changed
    /// after Reserve. It also makes the flow answerable, marks that part of its work as committed
    /// and restarts its idle timer.
    /// </summary>
    internal void Publish(SourceModalFlow flow, FormSessionScope scope)
    {
        lock (_gate)
        {
            Purge();
            foreach (var item in _flows.Where(item => item.Value == flow).ToArray()) _flows.Remove(item.Key);
            flow.Scope = scope;
            flow.Available = true;
            flow.HasCommittedSegment = true;
            flow.Expires = _clock() + IdleLifetime;
            _flows.Add(flow.Token, flow);
        }
    }
    /// <summary>
    /// Refreshes only available, uncancelled flows. A flow matches if this session owns it with the
    /// same scope, or if this session is its bound child and the child scope differs from the given
    /// scope only in RecordId.
    /// </summary>
    internal void KeepAlive(string sessionId, FormSessionScope scope)
    {
        lock (_gate)
        {
            Purge();
            foreach (var flow in _flows.Values)
                if (flow.Available && !flow.Canceled
                    && ((flow.SessionId == sessionId && flow.Scope == scope)
                        || (flow.ChildSession == sessionId && flow.ChildScope is { } child
                            && child with { RecordId = scope.RecordId } == scope)))
                    flow.Expires = _clock() + IdleLifetime;
        }
    }
    /// <summary>
    /// Hands out an attachment editor only for a live, published attachment-editor question on a
    /// saved record: the parent's table must be the editor's owner table and the record id must not
    /// be "0". Any failed check gives the same attachment_editor_expired error.
    /// </summary>
    internal SourceAttachmentEditorGrant AttachmentEditor(string token, FormSessions.Lease parent)
    {
        var scope = parent.Scope;
        var sessionId = parent.Id;
        var lifetime = parent.SourceContinuationCancellation;

        lock (_gate)
        {
            Purge();
            if (!parent.IsDisposed && !lifetime.IsCancellationRequested && _flows.TryGetValue(token, out var flow)
                && flow.Available && !flow.Canceled && flow.SessionId == sessionId && flow.Scope == scope
                && flow.Question?.InputType == "attachment-editor" && flow.Question.AttachmentEditor is { } editor
                && parent.Plan.Form.Table == editor.OwnerTable && parent.Context.RecordId == scope.RecordId
                && scope.RecordId != "0")
                return new SourceAttachmentEditorGrant(editor, scope, () =>
                {
                    // The grant's callback repeats the checks at use time. current != flow catches
                    // a different flow now held under the same token, even when its fields look
                    // alike.
                    lock (_gate)
                    {
                        Purge();
                        if (parent.IsDisposed || lifetime.IsCancellationRequested || !_flows.TryGetValue(token, out var current)
                            || current != flow || !flow.Available || flow.Canceled || flow.Scope != scope
                            || flow.SessionId != sessionId || flow.Question?.InputType != "attachment-editor"
                            || flow.Question.AttachmentEditor != editor)
                            throw AttachmentEditorExpired();
                    }
                }, flow.AttachmentWrite
                    ?? throw AttachmentEditorExpired());
            // Reached when any precondition above fails. Nothing is registered or changed in that
            // case.
            throw AttachmentEditorExpired();
        }
    }
    private static ApiException AttachmentEditorExpired()
        => new(409, "attachment_editor_expired", "Okno załącznika wygasło lub jego formularz został zamknięty. Otwórz je ponownie.");
    /// <summary>
    /// Claims a published flow once. Setting Available to false makes a second Take fail with
    /// form_modal_expired, while the flow stays in the dictionary until Finish or expiry. Exactly
    /// one kind of answer is accepted: a record selection, a question response, or nothing at all
    /// when the flow waits for a child window to close.
    /// </summary>
    internal SourceModalFlow Take(string token, string sessionId, FormSessionScope scope, string? questionToken = null, int? answer = null, string? input = null, bool? cancelled = null, string? selectionToken = null, string? selectedId = null, bool directSave = false, bool closeAfterSave = false)
    {
        lock (_gate)
        {
            Purge();
            if (!_flows.TryGetValue(token, out var flow) || !flow.Available || flow.SessionId != sessionId || flow.Scope != scope)
                throw new ApiException(409, "form_modal_expired", "Kontynuacja wygasła lub została już wykonana.");
            // Flows waiting for a reference reply can be claimed only through TakeReference.
            if (flow.ReferencePending)
                throw new ApiException(400, "form_reference_private", "Wynik importu kursów pochodzi wyłącznie z wewnętrznego adaptera EXE.");
            // Reads as (DirectSave is null) != (!directSave). It throws when directSave is true
            // for a flow without DirectSave, or false for one with it, and also when
            // closeAfterSave differs from the pending save's setting.
            if (flow.DirectSave is null != !directSave || (flow.DirectSave is { } save && save.CloseAfterSave != closeAfterSave))
                throw new ApiException(400, "form_save_route", "Odpowiedź nie odpowiada rodzajowi oczekującej operacji zapisu.");
            if (flow.Selection is not null)
            {
                if (selectionToken is null || selectedId is null || questionToken is not null || answer.HasValue || input is not null || cancelled.HasValue)
                    throw new ApiException(400, "form_modal_request", "Ta kontynuacja oczekuje wyboru rekordu.");
                flow.SelectionAnswer = selectedId;
            }
            else if (flow.Question is not null)
            {
                if (selectionToken is not null || selectedId is not null)
                    throw new ApiException(400, "form_modal_request", "Ta kontynuacja oczekuje odpowiedzi na pytanie.");
                // A question is answered with its own flow token, so a reply to an earlier or
                // different question is rejected.
                if (questionToken != token) throw new ApiException(409, "form_confirmation_changed", "Odpowiedź nie odpowiada oczekującemu pytaniu.");
                flow.QuestionAnswer = flow.Question.Response(answer, input, cancelled);
            }
            else
            {
                if (questionToken is not null || answer.HasValue || input is not null || cancelled.HasValue || selectionToken is not null || selectedId is not null)
                    throw new ApiException(400, "form_modal_request", "Ta kontynuacja oczekuje zamknięcia okna, nie odpowiedzi.");
                // With no question or selection, the child window must already be recorded as
                // closed by ClosedForm, BindClosed or ReplaceChild.
                if (flow.ClosedChildId is null) throw new ApiException(409, "form_modal_not_closed", "Najpierw zamknij powiązane okno.");
            }
            flow.Available = false;
            return flow;
        }
    }
    /// <summary>
    /// Same one-shot claim as Take, for flows waiting on a reference reply. The reply must carry
    /// this exact flow, and the direct-save flag must match whether the flow has DirectSave. Any
    /// failure uses the single form_reference_expired error.
    /// </summary>
    internal SourceModalFlow TakeReference(string token, string sessionId, FormSessionScope scope, SourceReferenceFormReply reply, bool directSave = false)
    {
        lock (_gate)
        {
            Purge();
            if (!_flows.TryGetValue(token, out var flow) || flow != reply.Flow || !flow.Available || !flow.ReferencePending
                || flow.SessionId != sessionId || flow.Scope != scope || (flow.DirectSave is null) == directSave)
                throw new ApiException(409, "form_reference_expired", "Import kursów wygasł lub zmienił się właściciel formularza.");
            flow.Available = false;
            flow.ReferenceFailure = reply.Failure;
            return flow;
        }
    }
    /// <summary>
    /// Attaches a live child session to a flow. The child scope must share the parent's connection,
    /// login, user and branch, and the child's module, form key and record id must equal the target
    /// in flow.Next's result; a null result is rejected.
    /// </summary>
    internal void Bind(string token, FormRecord child, FormSessionScope scope)
    {
        lock (_gate)
        {
            Purge();
            if (!_flows.TryGetValue(token, out var flow) || !flow.Available || flow.ChildSession is not null || flow.ClosedChildId is not null
                || child.SessionId is null
                || scope.ConnectedAt != flow.Scope.ConnectedAt
                || scope.LoggedInAt != flow.Scope.LoggedInAt
                || scope.UserId != flow.Scope.UserId
                || scope.BranchId != flow.Scope.BranchId)
                throw new ApiException(409, "form_modal_scope", "Okno nie odpowiada oczekującej kontynuacji.");
            // flow.Next.Task is read with GetAwaiter().GetResult(), so this call waits for that
            // task while _gate is held.
            var expected = flow.Next.Task.GetAwaiter().GetResult();
            if (expected is null || child.Form.Module != expected.Module
                || child.Form.Key != expected.FormKey || child.RecordId != expected.RecordId)
                throw new ApiException(409, "form_modal_target", "Niepoprawny cel okna modalnego.");
            flow.ChildSession = child.SessionId;
            flow.ChildScope = scope;
        }
    }
    /// <summary>
    /// Records a child form that was already closed without being accepted. It must have no
    /// session, must not be able to save and must be read-only. The close is stored with id "0",
    /// and ChildSession stays null.
    /// </summary>
    internal void BindClosed(string token, FormRecord child, FormSessionScope scope)
    {
        lock (_gate)
        {
            Purge();
            if (!_flows.TryGetValue(token, out var flow) || !flow.Available || flow.ChildSession is not null || flow.ClosedChildId is not null
                || !child.CloseRequested || child.CloseAccepted != false || child.SessionId is not null || child.CanSave || !child.ReadOnly
                || scope.Module != child.Form.Module || scope.FormKey != child.Form.Key || scope.RecordId != child.RecordId
                || scope.ConnectedAt != flow.Scope.ConnectedAt || scope.LoggedInAt != flow.Scope.LoggedInAt || scope.UserId != flow.Scope.UserId || scope.BranchId != flow.Scope.BranchId)
                throw new ApiException(409, "form_modal_scope", "Zamknięty formularz nie odpowiada oczekującej kontynuacji.");
            var expected = flow.Next.Task.GetAwaiter().GetResult();
            if (expected is null || child.Form.Module != expected.Module
                || child.Form.Key != expected.FormKey || child.RecordId != expected.RecordId)
                throw new ApiException(409, "form_modal_target", "Niepoprawny cel zamkniętego okna modalnego.");
            // When the flow needs values, the snapshot must have been captured for this scope with
            // record id "0" and the flow's ValuesIdName.
            if (flow.ValuesIdName is not null && (child.ClosedModalValues is null || !child.ClosedModalValues.Matches(scope, "0", flow.ValuesIdName)))
                throw new ApiException(409, "form_modal_values_missing", "Brak zweryfikowanych wartości formularza zamkniętego podczas odczytu.");
            flow.ChildScope = scope;
            flow.ClosedChildId = "0";
            flow.ClosedValues = child.ClosedModalValues;
        }
    }

    /// <summary>
    /// Moves flows from the old child session to a newly opened form. The new scope must be the old
    /// one with RecordId "0" and the new form's module and key. The new form must be either already
    /// closed or have a session; if it is closed, the close is recorded right away.
    /// </summary>
    internal void ReplaceChild(string sessionId, FormSessionScope scope, FormRecord next, FormSessionScope nextScope)
    {
        lock (_gate)
        {
            Purge();
            // Only flow fields change in this loop, not the dictionary, so enumerating Values
            // directly is allowed.
            foreach (var flow in _flows.Values.Where(flow => flow.ChildSession == sessionId))
            {
                if (flow.ChildScope is not { } oldScope || oldScope with { RecordId = scope.RecordId } != scope
                    || scope with { RecordId = "0", Module = next.Form.Module, FormKey = next.Form.Key } != nextScope
                    || next.RecordId != "0" || (!next.CloseRequested && next.SessionId is null))
                    throw new ApiException(409, "form_modal_scope", "Nie można przekazać kontynuacji do nowego formularza.");
                if (flow.ValuesIdName is not null && next.CloseRequested && (next.ClosedModalValues is null || !next.ClosedModalValues.Matches(nextScope, "0", flow.ValuesIdName)))
                    throw new ApiException(409, "form_modal_values_missing", "Brak zweryfikowanego wyniku nowego formularza.");
                flow.ChildSession = next.SessionId;
                flow.ChildScope = nextScope;
                flow.ClosedChildId = next.CloseRequested ? "0" : null;
                flow.ClosedValues = next.CloseRequested ? next.ClosedModalValues : null;
                flow.Expires = _clock() + IdleLifetime;
            }
        }
    }
    /// <summary>
    /// Passes null values, so any flow bound to this child that requires values makes this throw
    /// form_modal_values_missing.
    /// </summary>
    internal void Closed(string sessionId, FormSessionScope scope, string id) => ClosedForm(sessionId, scope, id, null);
    /// <summary>
    /// Returns the ValuesIdName of the first flow bound to this child, or null if none is bound or
    /// the bound flow needs no values.
    /// </summary>
    internal string? ValuesMode(string sessionId, FormSessionScope scope)
    {
        lock (_gate)
        {
            Purge();
            return _flows.Values.FirstOrDefault(flow => flow.ChildSession == sessionId
                && flow.ChildScope is { } child && (child with { RecordId = scope.RecordId } == scope))?.ValuesIdName;
        }
    }
    /// <summary>
    /// ValuesMode takes the lock on its own; the form check and the capture then run outside it. It
    /// returns null when no bound flow wants values.
    /// </summary>
    internal SourceModalFormValues? PrepareClosedForm(string sessionId, FormSessionScope scope, XmlForm form, PascalExecutionContext context)
    {
        var mode = ValuesMode(sessionId, scope);
        if (mode is not null && (form.Module != scope.Module || form.Key != scope.FormKey))
            throw new ApiException(409, "form_modal_scope", "Wartości nie odpowiadają powiązanemu formularzowi.");
        return mode is null ? null : SourceModalFormValues.Capture(form, mode, context);
    }

    /// <summary>
    /// Flows bound to this session whose child scope differs from the given one in more than
    /// RecordId are skipped, not rejected. For example, with ValuesIdName "x" and id "15", the
    /// values must have been captured for this scope with id "15" and idName "x".
    /// </summary>
    internal void ClosedForm(string sessionId, FormSessionScope scope, string id, SourceModalFormValues? values)
    {
        lock (_gate)
        {
            Purge();
            foreach (var flow in _flows.Values.Where(flow => flow.ChildSession == sessionId))
            {
                if (flow.ChildScope is not { } child || child with { RecordId = scope.RecordId } != scope) continue;
                if (flow.ValuesIdName is not null && (values is null || !values.Matches(scope, id, flow.ValuesIdName)))
                    throw new ApiException(409, "form_modal_values_missing", "Brak zweryfikowanych wartości zamykanego formularza.");
                flow.ClosedChildId = id;
                flow.ClosedValues = values;
            }
        }
    }
    /// <summary>
    /// Only flows that wait for values are dropped. Their owner sessions become interrupted, and
    /// other flows bound to the child stay as they are.
    /// </summary>
    internal void FailedChild(string sessionId, FormSessionScope scope)
    {
        lock (_gate)
        {
            Purge();
            foreach (var item in _flows.Where(pair => pair.Value.ValuesIdName is not null && pair.Value.ChildSession == sessionId && pair.Value.ChildScope is { } child && child with { RecordId = scope.RecordId } == scope).ToArray())
            { _flows.Remove(item.Key); _interrupted.Add(item.Value.SessionId); item.Value.Cancel(); }
        }
    }
    /// <summary>
    /// Also clears the session's interrupted mark. It runs no Purge and returns the removed flows'
    /// Execution tasks so the caller can wait for them.
    /// </summary>
    internal Task[] CancelSession(string sessionId)
    {
        lock (_gate)
        {
            _interrupted.Remove(sessionId);
            var removed = _flows.Where(item => item.Value.SessionId == sessionId).ToArray();
            foreach (var item in removed) { _flows.Remove(item.Key); item.Value.Cancel(); }
            return removed.Select(item => item.Value.Execution).ToArray();
        }
    }
    /// <summary>
    /// Cancels and forgets everything without marking any session interrupted.
    /// </summary>
    internal void Clear()
    {
        lock (_gate)
        {
            foreach (var flow in _flows.Values) flow.Cancel();
            _flows.Clear();
            _interrupted.Clear();
        }
    }
}

/// <summary>
/// Immutable snapshot of a closed form's exposed fields, tagged with the module, form key, record
/// id and id name it was captured for, so Matches can tie it to one child close.
/// </summary>
internal sealed class SourceModalFormValues
{
    private readonly KeyValuePair<string, string>[] _values;
    private readonly string _module;
    private readonly string _key;
    private readonly string _id;
    private readonly string _idName;
    private SourceModalFormValues(XmlForm form, string id, string idName, KeyValuePair<string, string>[] values)
    {
        _module = form.Module; _key = form.Key; _id = id; _idName = idName; _values = values;
    }
    internal bool Matches(FormSessionScope scope, string id, string idName)
        => _module == scope.Module && _key == scope.FormKey && _id == id && _idName == idName;
    /// <summary>
    /// The context must be on the form's table and have a record id of plain ASCII digits only
    /// (NumberStyles.None allows no sign or whitespace). The idName must be empty or a valid
    /// identifier.
    /// </summary>
    internal static SourceModalFormValues Capture(XmlForm form, string idName, PascalExecutionContext context)
    {
        if (context.TableName != form.Table || !FormCatalog.ValidIdentifier(form.Table)
            || (idName.Length > 0 && !FormCatalog.ValidIdentifier(idName))
            || !long.TryParse(context.RecordId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsedId) || parsedId < 0)
            throw Failure("Wynik nie odpowiada zamkniętemu formularzowi.");
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in form.Fields)
        {
            if (!FormCatalog.ValidIdentifier(field.Name)) throw Failure("Niepoprawna nazwa pola wyniku formularza.");
            // The names id, table and idname are skipped here and written last from trusted
            // sources. Exposed fields that differ only by letter case collide in the
            // case-insensitive dictionary and fail. A field with no value in the context gets an
            // empty string.
            if (SourcePrivateFields.Expose(form, field.Name)
                 && !field.Name.Equals("id", StringComparison.OrdinalIgnoreCase)
                 && !field.Name.Equals("table", StringComparison.OrdinalIgnoreCase)
                 && !field.Name.Equals("idname", StringComparison.OrdinalIgnoreCase)
                 && !pairs.TryAdd(field.Name, context.Values.GetValueOrDefault(field.Name, "")))
                throw Failure("Niejednoznaczna nazwa pola wyniku formularza.");
        }
        pairs["id"] = context.RecordId; pairs["table"] = form.Table; pairs["idname"] = idName;
        long limited = 0;
        foreach (var pair in pairs)
        {
            // Each entry counts its key length, value length and 3 more characters. For example,
            // key "name" with value "Ann" adds 4 + 3 + 3 = 10. The total may not pass 500000.
            limited += (long)pair.Key.Length + pair.Value.Length + 3;
            if (limited > 500000 || pairs.Count > 50000) throw Failure("Wynik formularza przekracza limit TStringList (500000 znaków).");
        }
        return new SourceModalFormValues(form, context.RecordId, idName, pairs.ToArray());
    }
    /// <summary>
    /// Builds a fresh Pascal string list and writes each stored pair through its Values member,
    /// with the key as index and the value as content.
    /// </summary>
    internal PascalStringList ToStringList()
    {
        var result = new PascalStringList();
        var values = (IPascalHostObject)result.GetMember("Values");
        foreach (var pair in _values) values.SetIndex([pair.Key], pair.Value);
        return result;
    }
    private static ApiException Failure(string text)
        => new(422, "form_modal_values", text);
}
