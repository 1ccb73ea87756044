/*
 * Holds the state of one script execution that pauses for browser input and resumes when the
 * answer arrives. Each Wait method installs a single pending reply and completes Next, with a form
 * command or null, so the request side learns what to show; the script then awaits the reply task.
 * Resume builds the value from the recorded answer, resets the per-pause fields, replaces Next and
 * Token, and only then completes the reply. Cancel stops the execution, and Release frees the
 * cancellation source once.
 */
using System.Security.Cryptography;
using System.Threading.Channels;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourceModalFlow {
    /// <summary>
    /// Shared by WaitQuestion, WaitReference and WaitSelection. The pre-increment lets 16 such
    /// pauses through and refuses the 17th; Wait for a form command is not counted.
    /// </summary>
    private int _questions;
    /// <summary>
    /// Set while a pause is pending and cleared by Resume. Every Wait method refuses to start while
    /// it is non-null, so at most one pause is outstanding.
    /// </summary>
    private TaskCompletionSource<object> _reply;
    internal FormSessionScope Scope;
    internal string Token;
    internal Task Execution = Task.CompletedTask;
    internal FormOpenCommand TerminalOpen;
    internal bool CloseRequested;
    internal bool CloseRunning;
    /// <summary>
    /// Completed once per pause, with the command or null. Only Resume replaces it, so the _reply
    /// guard keeps a second SetResult on the same signal from happening.
    /// </summary>
    internal TaskCompletionSource<FormOpenCommand?> Next = NewSignal<FormOpenCommand?>();
    internal InvoiceFormPascalHost Host;
    internal SetupFormPascalHost SetupHost;
    internal NativeSourceQuestion Question;
    internal SourceAttachmentEditorWrite AttachmentWrite;
    internal object QuestionAnswer;
    internal NativeSourceSelection Selection;
    internal string SelectionAnswer;
    internal string SelectionTable;
    internal string SelectionPage;
    internal string TableSelectButton;
    internal string ChildSession;
    internal FormSessionScope ChildScope;
    internal string ClosedChildId;
    internal string ValuesIdName;
    internal SourceModalFormValues ClosedValues;
    internal bool ReferencePending;
    internal bool Available;
    internal bool Canceled;
    private readonly CancellationTokenSource _executionCancellation = new();
    private int _released;
    internal Exception ReferenceFailure;
    internal FormEventRequest OriginalRequest;
    /// <summary>
    /// Fixed at 30 minutes after construction; nothing in this class extends it.
    /// </summary>
    internal System.DateTimeOffset Expires =
        System.DateTimeOffset.UtcNow.AddMinutes(30);
    internal bool HasCommittedSegment;
    internal object NamedLastInsertId;
    /// <summary>
    /// True only for a new record, where both the scope and the context hold "0", that already has
    /// a draft stored in the context.
    /// </summary>
    internal bool NamedDraftOnly => Scope.RecordId == "0"
                                    && Context.RecordId == "0"
                                    && SourceFormDraft.Get(Context) != null;
    internal FormService.SourceSaveContinuation Save;
    internal SaveFormRequest DirectSave;

    internal CancellationToken ExecutionCancellation =>
        _executionCancellation.Token;

    /// <summary>
    /// Cancelling the request token cancels the execution and fails any pending reply. The static
    /// lambda receives the flow through the state argument, so nothing is captured, and disposing
    /// the returned registration detaches it.
    /// </summary>
    internal CancellationTokenRegistration BindRequestCancellation(
        CancellationToken token)
        => token.Register(static state => {
            var flow = (SourceModalFlow)state;
            flow.CancelExecution();
        }, this);

    private void CancelExecution() {
        _executionCancellation.Cancel();
        // Fails the awaiting script with cancellation; when no pause is pending, _reply is null
        // and nothing happens.
        _reply?.TrySetCanceled();
    }

    public SourceModalFlow(
        FormSessionScope scope,
        string sessionId,
        PascalExecutionContext context,
        FormLifecycleEvent plan,
        List<HookRun> runs) {
        Scope = scope;
        SessionId = sessionId;
        Context = context;
        Plan = plan;
        Runs = runs;
        Token = NewToken();
    }

    internal string SessionId { get; }
    internal PascalExecutionContext Context { get; }
    internal FormLifecycleEvent Plan { get; }
    internal List<HookRun> Runs { get; }

    /// <summary>
    /// 32 random bytes become a 64-character uppercase hex string, renewed after each resumed
    /// pause.
    /// </summary>
    private static string NewToken() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Continuations run asynchronously, so completing a signal never runs the waiting code on the
    /// caller's stack.
    /// </summary>
    private static TaskCompletionSource<T> NewSignal<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal ValueTask<object> Wait(FormOpenCommand command) {
        ExecutionCancellation.ThrowIfCancellationRequested();
        if (Canceled || _reply != null) {
            throw new ApiException(
                StatusCodes.Status409Conflict,
                "form_modal_state", "Niepoprawny stan okna modalnego.");
        }
        // Records whether the child form must return verified values; if so, Resume demands
        // ClosedValues before it replies.
        ValuesIdName = command.ModalValuesIdName;
        ClosedValues = null;
        _reply = NewSignal<object>();
        Next.SetResult(command);
        // Re-checked after _reply is set, because a cancellation fired between the first check and
        // the assignment found _reply null in CancelExecution.
        if (ExecutionCancellation.IsCancellationRequested) {
            _reply.TrySetCanceled();
        }
        return new ValueTask<object>(_reply.Task);
    }

    internal void Resume() {
        TaskCompletionSource<object> reply;
        object value;
        // A reference import completes with its recorded failure, or with an empty string on
        // success, and skips the answer checks below.
        if (ReferencePending) {
            reply = _reply ?? throw new ApiException(StatusCodes.Status409Conflict,
                "form_reference_state", "Brak oczekującego importu kursów.");
            _reply = null;
            ReferencePending = false;
            var failure = ReferenceFailure;
            ReferenceFailure = null;
            Next = NewSignal<FormOpenCommand?>();
            Token = NewToken();
            if (failure != null) reply.SetException(failure);
            else reply.SetResult("");
            return;
        }
        // Refused unless a pause is pending and was answered by one of three things: a question
        // with its answer, a selection with its answer, or a closed child id.
        if (_reply == null
            || ((Question == null && Selection == null && ClosedChildId == null)
                || (Question != null && QuestionAnswer == null)
                || (Selection != null && SelectionAnswer == null))) {
            throw new ApiException(StatusCodes.Status409Conflict,
                "form_modal_not_closed", "Najpierw zamknij powiązane okno lub odpowiedz na pytanie.");
        }
        // A closed child form that owes values must also have delivered them.
        if (Question == null && Selection == null
            && ValuesIdName != null && ClosedValues == null) {
            throw new ApiException(StatusCodes.Status409Conflict,
                "form_modal_values_missing",
                "Brak zweryfikowanego wyniku zamkniętego formularza.");
        }
        reply = _reply;
        _reply = null;
        // A question yields Question.HostAnswer(QuestionAnswer), and a selection yields
        // Selection.Result. A closed child yields ClosedValues.ToStringList() when ValuesIdName is
        // set, and otherwise the bare ClosedChildId.
        value = Question == null
            ? (Selection == null
                ? (ValuesIdName == null
                    ? ClosedChildId
                    : ClosedValues.ToStringList())
                : Selection.Result(
                    SelectionAnswer, SelectionTable, SelectionPage))
            : Question.HostAnswer(QuestionAnswer);
        // All per-pause state is reset before the reply completes, so the resumed script can start
        // its next pause at once.
        Question = null;
        QuestionAnswer = null;
        AttachmentWrite = null;
        Selection = null;
        SelectionAnswer = null;
        SelectionTable = null;
        SelectionPage = null;
        ChildSession = null;
        ChildScope = null;
        ClosedChildId = null;
        ValuesIdName = null;
        ClosedValues = null;
        Next = NewSignal<FormOpenCommand?>();
        Token = NewToken();
        reply.SetResult(value);
    }

    internal ValueTask<object> WaitQuestion(NativeSourceQuestion question) {
        ExecutionCancellation.ThrowIfCancellationRequested();
        if (Canceled || _reply != null || ++_questions > 16) {
            throw new ApiException(
                StatusCodes.Status422UnprocessableEntity,
                "form_confirmation_sequence_limit",
                "Zbyt wiele pytań lub niepoprawny stan kontynuacji.");
        }
        Question = question;
        AttachmentWrite = question.AttachmentEditor == null
            ? null
            : new SourceAttachmentEditorWrite();
        _reply = NewSignal<object>();
        Next.SetResult(null);
        if (ExecutionCancellation.IsCancellationRequested) {
            _reply.TrySetCanceled();
        }
        return new ValueTask<object>(_reply.Task);
    }

    internal ValueTask<object> WaitReference() {
        ExecutionCancellation.ThrowIfCancellationRequested();
        if (Canceled || _reply != null || ++_questions > 16) {
            throw new ApiException(
                StatusCodes.Status422UnprocessableEntity,
                "form_confirmation_sequence_limit",
                "Zbyt wiele importów lub niepoprawny stan kontynuacji.");
        }
        ReferencePending = true;
        _reply = NewSignal<object>();
        Next.SetResult(null);
        if (ExecutionCancellation.IsCancellationRequested) {
            _reply.TrySetCanceled();
        }
        return new ValueTask<object>(_reply.Task);
    }

    internal ValueTask<object> WaitSelection(
        NativeSourceSelection selection) {
        ExecutionCancellation.ThrowIfCancellationRequested();
        if (Canceled || _reply != null || ++_questions > 16) {
            throw new ApiException(
                StatusCodes.Status422UnprocessableEntity,
                "form_confirmation_sequence_limit",
                "Zbyt wiele pytań lub niepoprawny stan kontynuacji.");
        }
        Selection = selection;
        _reply = NewSignal<object>();
        Next.SetResult(null);
        if (ExecutionCancellation.IsCancellationRequested) {
            _reply.TrySetCanceled();
        }
        return new ValueTask<object>(_reply.Task);
    }

    /// <summary>
    /// Repeat calls return immediately.
    /// </summary>
    internal void Cancel() {
        if (Canceled) return;
        Canceled = true;
        Context.Host = null;
        Save?.Cancel();
        ClosedValues = null;
        ValuesIdName = null;
        // Later async calls from the script get an already-canceled task.
        Context.AsyncInvoke = static (_, _) =>
            ValueTask.FromCanceled<object>(new CancellationToken(true));
        CancelExecution();
        Release();
    }

    internal void Release() {
        // Only the first call goes on, even when calls run concurrently.
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        // The cancellation source is disposed only after Execution finishes, whatever its outcome.
        // Reading task.Exception marks any fault as observed.
        Execution.ContinueWith(static (task, state) => {
            _ = task.Exception;
            ((CancellationTokenSource)state).Dispose();
        }, _executionCancellation,
        CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);
    }
}
