/*
 * Pauses a running list script so a web request can show it a dialog and send back the answer.
 * Start stores the script's task. The script side then calls Wait, WaitSchemaRebuild or
 * WaitRecord, which posts the question through _next and awaits a private reply source. The
 * request side awaits UntilBoundaryAsync to learn whether the script finished or asked something,
 * calls Publish once the question is shown, and later uses a Resume method to complete the reply
 * and arm a fresh _next. State changes happen under _gate, and one linked cancellation token ends
 * every wait.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal sealed class SourceListInputFlow : IDisposable
{
    /// <summary>
    /// Caps the questions asked in one flow, counting any carried in through previousQuestions.
    /// Schema-rebuild waits count against MaximumSchemaSegments instead.
    /// </summary>
    private const int MaximumQuestions = 8;
    private const int MaximumSchemaSegments = 128;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _lifetime;
    private readonly CancellationToken _cancellation;
    /// <summary>
    /// _next completes with the posted question and is replaced after each reply, so
    /// UntilBoundaryAsync never sees an answered question again. _reply is set from the moment a
    /// question is posted until ResumeCore takes it.
    /// </summary>
    private TaskCompletionSource<NavigationInput> _next = Signal<NavigationInput>();
    private TaskCompletionSource<string>? _reply;
    private NavigationInput? _input;
    private IReadOnlyList<string>? _recordArguments;
    private Task<string>? _execution;
    /// <summary>
    /// _available is set by Publish and cleared by a reply or by Cancel. Resume is refused unless
    /// it is set.
    /// </summary>
    private bool _available, _canceled, _disposed;
    private int _questions;
    private int _schemaSegments;
    internal IReadOnlyList<string>? RecordArguments { get { lock (_gate) return _recordArguments; } }
    internal PascalExecutionContext Context { get; }
    internal string Template { get; set; }
    internal bool HasCommittedSegment { get; private set; }
    internal bool IsCanceled => _cancellation.IsCancellationRequested;
    internal Task<string> Execution => _execution ?? throw Invalid();
    /// <summary>
    /// Continuations run asynchronously, so completing a signal never runs the awaiting code inline
    /// on the completing thread.
    /// </summary>
    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static ApiException Invalid() => new(409, "list_input_flow_state", "Kontynuacja listy wygasła lub nie oczekuje tej odpowiedzi.");
    internal SourceListInputFlow(CancellationToken windowCancellation, Func<CancellationToken, PascalExecutionContext> createContext, int previousQuestions = 0, CancellationToken sessionCancellation = default)
    {
        // previousQuestions lets a continued flow keep counting from an earlier one. Only values
        // from 0 to 8 are accepted.
        if (previousQuestions < 0 || previousQuestions > MaximumQuestions) throw Invalid();
        _questions = previousQuestions;
        // Either the window or the session ending cancels the flow, and Cancel cancels this linked
        // source too.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(windowCancellation, sessionCancellation);
        _cancellation = _lifetime.Token;
        Context = createContext(_cancellation);
        // The evaluator must observe this exact token, or Cancel could not stop the script. The
        // source is disposed before throwing because the flow is never handed out.
        if (Context.Cancellation != _cancellation)
        {
            _lifetime.Dispose();
            throw new ArgumentException("Evaluator must own the flow cancellation token.");
        }
    }
    /// <summary>
    /// The caller owns and disposes the returned registration. An ended request cancels the whole
    /// flow, and the static lambda receives the flow as state.
    /// </summary>
    internal CancellationTokenRegistration BindRequestCancellation(CancellationToken request) =>
        request.Register(static flow => ((SourceListInputFlow)flow!).Cancel(), this);
    /// <summary>
    /// Runs execute under the lock and keeps its task. A second Start, or a Start after Cancel,
    /// gets the 409 state error.
    /// </summary>
    internal void Start(Func<Task<string>> execute)
    { lock (_gate) { _cancellation.ThrowIfCancellationRequested(); if (_execution is not null || _canceled) throw Invalid(); _execution = execute(); } }
    internal ValueTask<string> Wait(NavigationInput input) => WaitCore(input, false);
    internal ValueTask<string> WaitSchemaRebuild() =>
        WaitCore(new NavigationInput("", "", "", []) { Kind = "schema-rebuild" }, true);
    /// <summary>
    /// Only one question can be pending. A second wait before the answer, or any wait after Cancel,
    /// raises the 422 limit error. The counter rises only for non-schema waits that reach it: with
    /// previousQuestions 0, the eighth question passes and a ninth fails.
    /// </summary>
    private ValueTask<string> WaitCore(NavigationInput input, bool schema)
    {
        lock (_gate)
        {
            _cancellation.ThrowIfCancellationRequested();
            if (_canceled || _reply is not null || !schema && ++_questions > MaximumQuestions) throw new ApiException(422, "list_input_limit", "Zbyt wiele pytań w jednej funkcji listy.");
            if (schema && ++_schemaSegments > MaximumSchemaSegments)
                throw new ApiException(422, "lifecycle_schema_segment_limit", "Przekroczono limit etapów migracji w jednym zdarzeniu bazy.");
            // Copies Options so that later changes to the script's list do not alter the question
            // the request reads.
            input = input with { Options = [.. input.Options] };
            _input = input;
            _reply = Signal<string>();
            _next.TrySetResult(input);
            // The wait ends with cancellation when the flow is canceled, even though no answer
            // ever arrives.
            return new(_reply.Task.WaitAsync(_cancellation));
        }
    }
    /// <summary>
    /// Accepts 4 to 16 arguments totalling at most 64,000 characters, checked before locking. The
    /// copy stays readable through RecordArguments until the reply. The dialog counts as an
    /// ordinary question via Wait, which re-enters _gate on the same thread.
    /// </summary>
    internal ValueTask<string> WaitRecord(IReadOnlyList<string> arguments)
    {
        if (arguments.Count is < 4 or > 16 || arguments.Sum(static s => (long)s.Length) > 64_000)
            throw new ApiException(422, "list_record_dialog_options", "Parametry okna rekordu przekraczają obsługiwany zakres.");
        lock (_gate)
        {
            if (_recordArguments is not null) throw Invalid();
            _recordArguments = arguments.ToArray();
            return Wait(new NavigationInput("", "", "", []) { Kind = "record-dialog" });
        }
    }
    /// <summary>
    /// Returns null when the script finished first, awaiting it so its exception or cancellation
    /// surfaces. Otherwise it returns the posted question. If both are done, completion wins.
    /// Throws 409 if Start was never called.
    /// </summary>
    internal async Task<NavigationInput?> UntilBoundaryAsync()
    {
        Task<string> execution; Task<NavigationInput> question;
        lock (_gate) { execution = Execution; question = _next.Task; }
        await Task.WhenAny(execution, question).WaitAsync(_cancellation);
        if (execution.IsCompleted) { await execution; return null; }
        return await question;
    }
    internal void Publish()
    {
        lock (_gate)
        {
            _cancellation.ThrowIfCancellationRequested();
            // A question can be published once, and only while the script still runs. After that,
            // HasCommittedSegment stays true.
            if (_canceled || _available || _reply is null || Execution.IsCompleted) throw Invalid();
            _available = true; HasCommittedSegment = true;
        }
    }
    internal void Resume(string answer) { ResumeCore(answer, false); }
    internal void ResumeReference(Exception failure) { ResumeCore("", false, true, failure); }
    internal void ResumeRecord(string recordId) { ResumeCore(recordId, true); }
    /// <summary>
    /// The reply must fit the pending question. Reference-data questions accept only
    /// ResumeReference, record dialogs only ResumeRecord, and settings questions only an empty
    /// answer. Length caps depend on kind: a 30,000-character answer passes for directory (32,767)
    /// but fails for source-selection (12,000) or any unlisted kind (2,000).
    /// </summary>
    private void ResumeCore(string answer, bool record, bool reference = false, Exception? failure = null)
    {
        TaskCompletionSource<string> reply;
        lock (_gate)
        {
            _cancellation.ThrowIfCancellationRequested();
            if (_canceled || !_available || _reply is null || _input is null) throw Invalid();
            if (reference != (_input.Kind == "reference-data") || record != (_input.Kind == "record-dialog")
                || record && (_recordArguments is null || answer is null)
                || _input.Kind == "settings" && !string.IsNullOrEmpty(answer)
                || answer?.Length > (_input.Kind is "file" or "files" ? 64_000 : _input.Kind == "directory" ? 32_767
                    : _input.Kind == "source-selection" ? 12_000 : 2_000))
                throw new ApiException(400, "list_input_invalid", "Odpowiedź nie odpowiada oczekującemu oknu listy.");
            // State is reset and a fresh _next is armed before the reply completes, so the resumed
            // script can post its next question at once.
            reply = _reply; _reply = null; _input = null; _recordArguments = null;
            _available = false;
            _next = Signal<NavigationInput>();
        }
        // The reply is completed outside the lock. ResumeReference makes the script's wait throw
        // the given exception.
        if (failure is not null) reply.SetException(failure);
        else reply.SetResult(answer);
    }
    internal void Cancel()
    {
        // Repeated calls do nothing. The token is canceled outside the lock because cancellation
        // callbacks, including the one from BindRequestCancellation, run synchronously during this
        // call.
        lock (_gate) { if (_canceled) return; _canceled = true; _available = false; }
        _lifetime.Cancel();
    }
    public void Dispose()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; }
        Cancel();
        // A running script may still hold the token, so the source is disposed only after its task
        // ends. Reading task.Exception marks any fault as observed.
        if (_execution is null) _lifetime.Dispose();
        else _execution.ContinueWith(static (task, lifetime) => { _ = task.Exception; ((CancellationTokenSource)lifetime!).Dispose(); },
            _lifetime, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
