/*
 * Pauses form-opening work when it needs a user's answer and resumes it once a reply arrives.
 * SourceOpeningDialogs keeps each running Job under the random token of its current question, so a
 * later request can find it through Reply or Cancel. Begin and Reply both wait in Observe until
 * the work either finishes or poses its next question, which comes back as a read-only preview
 * record. SourceOpeningReference takes over a Pascal context's AsyncInvoke, so a course import or
 * a settings question holds the script on a boundary signal until Supply or SupplyAnswer and then
 * Resume let it continue.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Text.Json;

namespace RalroRen.Web.Forms;
internal sealed class SourceOpeningDialogs
{
    /// <summary>
    /// Guards _jobs. Ask (through Offer) and Deliver (through its take callback) take the job's own
    /// lock first and this lock second.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Maps each open question's token to its job. An entry lives from Ask until the answer is
    /// taken, or the job is cancelled, cleared or finished. Offer caps the map at 16 entries.
    /// </summary>
    readonly Dictionary<string, Job> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts the work and returns its first result, which is either the finished record or a
    /// preview of its first question. Any failure here, including the caller's cancellation,
    /// cancels the job's token before the exception is rethrown.
    /// </summary>
    internal async Task<FormRecord> Begin(Func<Job, Task<FormRecord>> start, CancellationToken owner, CancellationToken request)
    {
        var job = new Job(this, owner);
        try
        {
            job.Start(start);
            return await Read(job, request);
        }
        catch
        {
            job.Cancel();
            throw;
        }
    }

    /// <summary>
    /// One opening run. The work receives it and calls Ask whenever it needs an answer, with at
    /// most one question open at a time.
    /// </summary>
    internal sealed class Job
    {
        readonly SourceOpeningDialogs _owner;
        readonly object _gate = new();
        readonly CancellationTokenSource _cancel;
        readonly CancellationToken _token;
        /// <summary>
        /// Completed when a question becomes available. Deliver replaces it with a fresh signal, so
        /// Observe then waits for the next question.
        /// </summary>
        TaskCompletionSource<bool> _ready = Signal<bool>();
        /// <summary>
        /// _available stays true while a question waits for its reply. _released marks that Release
        /// has disposed the token source.
        /// </summary>
        bool _released, _available;
        /// <summary>
        /// Counts every question in this run, so the 17th Ask fails.
        /// </summary>
        int _questions;
        TaskCompletionSource<object?>? _reply;
        NativeSourceQuestion? _question;
        XmlForm? _form;
        internal string Token { get; private set; } = "";
        internal FormSessionScope? Scope { get; private set; }
        internal Func<CancellationToken, Task>? Revalidate;
        internal CancellationToken Cancellation => _token;
        internal Task<FormRecord> Execution { get; private set; } = null!;
        internal Task Ready { get { lock (_gate) return _ready.Task; } }
        internal Job(SourceOpeningDialogs owner, CancellationToken cancellation)
        {
            _owner = owner;
            // Because the source is linked, the owner token can cancel the job, while Cancel and
            // CancelAfter act on this job alone.
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            _token = _cancel.Token;
        }
        internal void Start(Func<Job, Task<FormRecord>> start)
        {
            Execution = start(this);
            // Whatever the outcome, the continuation reads Exception so that a faulted run counts
            // as observed. It then removes the job's tokens and releases it.
            _ = Execution.ContinueWith(task =>
            {
            _ = task.Exception;
            _owner.Finished(this);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        /// <summary>
        /// Called by the running work when it needs an answer. The returned task completes with the
        /// answer that Deliver computes, or is cancelled when the job's token is.
        /// </summary>
        internal Task<object?> Ask(NativeSourceQuestion question, FormSessionScope scope, XmlForm form)
        {
            lock (_gate)
            {
                _token.ThrowIfCancellationRequested();
                // Rejects a second question while one is still open. Also rejects a question whose
                // scope differs from the scope of this run's first question.
                if (_available || Scope is not null && Scope != scope)
                    throw new ApiException(409, "form_open_state", "Nieprawidłowy właściciel lub stan otwarcia.");
                if (++_questions > 16)
                    throw new ApiException(422, "form_confirmation_sequence_limit", "Zbyt wiele pytań podczas jednego otwarcia.");
                Scope = scope;
                _form = form;
                _question = question;
                // 32 random bytes give the 64 hex characters that Reply checks for. Each question
                // gets a fresh token, so an answer to an older question no longer matches.
                Token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                var reply = _reply = Signal<object?>();
                _available = true;
                // Each question gets 30 minutes from this moment. Deliver turns the timer off
                // again.
                _cancel.CancelAfter(TimeSpan.FromMinutes(30));
                // Registering fails with 429 when 16 questions are already open across all jobs.
                _owner.Offer(this);
                // Signalled last, after registration, so a woken Observe finds the question both
                // through Preview and in the owner's map.
                _ready.TrySetResult(true);
                return AwaitAnswer(reply);
            }
        }
        async Task<object?> AwaitAnswer(TaskCompletionSource<object?> reply)
        {
            using var registration = _token.Register(() => reply.TrySetCanceled(_token));
            return await reply.Task;
        }
        /// <summary>
        /// Returns null when no question is open, which makes Observe wait again. Otherwise it
        /// returns a read-only record with no values that carries the token and the question's
        /// command.
        /// </summary>
        internal FormRecord? Preview()
        {
            lock (_gate)
            {
                _token.ThrowIfCancellationRequested();
                if (!_available) return null;
                if (_question is null || _form is null || Scope is null)
                    throw new ApiException(409, "form_open_state", "Nie ma oczekującego pytania otwarcia.");
                var record = new FormRecord(_form, Scope.RecordId, new Dictionary<string, string>(), null, false, Array.Empty<string>(), Array.Empty<string>())
                {
                    ReadOnly = true,
                    OpeningRequested = new(Token, _question.Command(Token)),
                };
                return record;
            }
        }
        /// <summary>
        /// Turns the client's reply into the answer and completes the pending Ask. take runs after
        /// Response and before any state changes, so if either one throws, the question stays open
        /// and unchanged.
        /// </summary>
        internal void Deliver(FormOpeningReply request, Action take)
        {
            lock (_gate)
            {
                _token.ThrowIfCancellationRequested();
                if (!_available || request.QuestionToken != Token || _question is null || _reply is null)
                    throw new ApiException(409, "form_open_answer", "Odpowiedź nie odpowiada pytaniu otwieranego formularza.");
                var answer = _question.Response(request.ConfirmationAnswer, request.InputAnswer, request.InputCancelled);
                take();
                var reply = _reply;
                _available = false;
                _reply = null;
                _question = null;
                // A fresh, unsignalled Ready, so the next Observe loop waits for a new question
                // instead of seeing this one again.
                _ready = Signal<bool>();
                _cancel.CancelAfter(Timeout.InfiniteTimeSpan);
                // Completed inside the lock. RunContinuationsAsynchronously stops the work's
                // continuation from running on this thread while the lock is held.
                reply.TrySetResult(answer);
            }
        }
        internal void Cancel()
        {
            // After Release the source has been disposed, so cancelling is skipped.
            lock (_gate) if (!_released) _cancel.Cancel();
        }
        /// <summary>
        /// Runs once, from Finished after the work ends.
        /// </summary>
        internal void Release()
        {
            lock (_gate)
            {
                if (_released) return;
                _released = true;
                Revalidate = null;
                _cancel.Dispose();
            }
        }
        static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    async Task<FormRecord> Read(Job job, CancellationToken request)
    {
        // The request's cancellation cancels the job itself rather than only abandoning the wait,
        // which is why Observe gets no token here.
        using var registration = request.Register(job.Cancel);
        return await Observe(job, CancellationToken.None);
    }
    /// <summary>
    /// Loops until the work finishes or a question is open. If Ready fired but the question was
    /// answered before Preview ran, Preview returns null and the loop waits on the new Ready.
    /// Cancelling request stops only this wait, not the job.
    /// </summary>
    internal async Task<FormRecord> Observe(Job job, CancellationToken request)
    {
        while (true)
        {
            await Task.WhenAny(job.Execution, job.Ready).WaitAsync(request);
            // A finished run takes precedence over a pending question. Awaiting it rethrows its
            // failure or cancellation.
            if (job.Execution.IsCompleted) return await job.Execution;
            if (job.Preview() is { } record) return record;
        }
    }
    internal async Task<FormRecord> Reply(FormSessionScope scope, FormOpeningReply request, CancellationToken cancellation)
    {
        // Tokens from Ask are always 64 characters long, so a token of any other length cannot
        // match.
        if (request.Token is not { Length: 64 })
            throw new ApiException(409, "form_open_expired", "Brakuje prawidłowego identyfikatora otwarcia.");
        Job job;
        // The scope check stops a reply for one scope from answering a question that belongs to
        // another.
        lock (_gate)
            if (!_jobs.TryGetValue(request.Token, out job!) || job.Scope != scope)
                throw new ApiException(409, "form_open_expired", "Otwarcie wygasło lub nie należy do tego formularza i użytkownika.");
        // take checks again under this lock that the token still maps to the same job, then
        // removes it. Of two concurrent replies only one gets through, and a token cancelled in
        // between is refused.
        job.Deliver(request, () =>
        {
            lock (_gate)
            {
                if (!_jobs.TryGetValue(request.Token, out var current) || !ReferenceEquals(current, job))
                    throw new ApiException(409, "form_open_expired", "Otwarcie zostało już anulowane.");
                _jobs.Remove(request.Token);
            }
        });
        // Waits for the next question or the final record. A failure while waiting cancels the
        // job.
        try { return await Read(job, cancellation); }
        catch { job.Cancel(); throw; }
    }
    /// <summary>
    /// Unknown tokens and tokens from another scope are ignored. The entry is removed before
    /// cancelling, and the method then waits for the work to end, swallowing any failure or
    /// cancellation.
    /// </summary>
    internal async Task Cancel(FormSessionScope scope, string token)
    {
        Job? job;
        lock (_gate)
        {
            if (!_jobs.TryGetValue(token, out job) || job.Scope != scope) return;
            _jobs.Remove(token);
        }
        job.Cancel();
        await job.Execution.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }
    void Offer(Job job)
    {
        lock (_gate)
        {
            // The limit counts open questions across all jobs, not jobs.
            if (_jobs.Count >= 16)
                throw new ApiException(429, "form_open_limit", "Zbyt wiele otwieranych formularzy oczekuje na odpowiedź. Zamknij wcześniejsze okna.");
            _jobs.Add(job.Token, job);
        }
    }
    /// <summary>
    /// Removes every token still mapped to the job, then releases the job outside this lock.
    /// </summary>
    void Finished(Job job)
    {
        lock (_gate)
            foreach (var pair in _jobs.Where(p => ReferenceEquals(p.Value, job)).ToArray())
                _jobs.Remove(pair.Key);
        job.Release();
    }
    /// <summary>
    /// Cancels each job that has an open question, outside the lock. Jobs with no registered token
    /// are left running.
    /// </summary>
    internal void Clear()
    {
        Job[] jobs;
        lock (_gate)
        {
            // Distinct guards against one job being listed under more than one token.
            jobs = _jobs.Values.Distinct().ToArray();
            _jobs.Clear();
        }
        foreach (var job in jobs) job.Cancel();
    }
}
/// <summary>
/// Holds one form opening's Pascal context and lets its script pause at two kinds of boundary, a
/// course import or a settings question, until the caller supplies a result.
/// </summary>
internal sealed class SourceOpeningReference : IDisposable
{
    internal FormLifecyclePlan Plan { get; }
    internal FormSessionScope Scope { get; }
    internal PascalExecutionContext? Context { get; private set; }
    internal Task<PascalExecutionContext>? Opening;
    internal Task? Completing;
    internal List<HookRun> Runs { get; } = new();
    internal string ReferenceScope = "";
    internal bool Pending { get; private set; }
    internal NativeSourceQuestion? Question { get; private set; }
    internal bool AfterPrepared;
    internal string? Snapshot;
    internal int CompletedSegments, CommittedSegments, CompletedImports;
    /// <summary>
    /// Reset to this default after each Resume. SupplyAnswer overrides it for settings pauses, so
    /// an import pause completes with the default.
    /// </summary>
    object? _answer = "";
    internal CancellationToken Cancellation => _cancel.Token;
    readonly CancellationTokenSource _cancel;
    IPascalHost? _host;
    TaskCompletionSource<object?>? _reply;
    /// <summary>
    /// Completed when the script reaches a boundary. Resume replaces it, so AtBoundary waits for
    /// the next boundary.
    /// </summary>
    TaskCompletionSource<bool> _boundary = Signal<bool>();
    /// <summary>
    /// Cancellation hook for the current pending reply, disposed by Resume and by Dispose.
    /// </summary>
    CancellationTokenRegistration _waiting;
    bool _hasReply, _disposed;
    internal SourceOpeningReference(FormLifecyclePlan plan, FormSessionScope scope, CancellationToken request, CancellationToken owner)
    {
        Plan = plan;
        Scope = scope;
        _cancel = CancellationTokenSource.CreateLinkedTokenSource(request, owner);
    }
    /// <summary>
    /// Attaches a host and installs the AsyncInvoke hook, and every call must pass the same
    /// context. When the old and new hosts are of the same kind, the old host object is rebound
    /// with the new one and stays the one the context sees.
    /// </summary>
    internal IPascalHost Bind(PascalExecutionContext context, IPascalHost current, bool allowBoundary, bool allowQuestion = false, bool allowReference = true)
    {
        Cancellation.ThrowIfCancellationRequested();
        if (Context is not null && !ReferenceEquals(Context, context))
            throw new ApiException(409, "form_open_reference_state", "Zmieniono kontekst otwieranego formularza.");
        if (_host is InvoiceFormPascalHost oldInvoice && current is InvoiceFormPascalHost newInvoice)
        {
            oldInvoice.Rebind(newInvoice);
            current = oldInvoice;
        }
        else if (_host is SetupFormPascalHost oldSetup && current is SetupFormPascalHost newSetup)
        {
            oldSetup.Rebind(newSetup);
            current = oldSetup;
        }
        Context = context;
        context.Host = _host = current;
        var database = current switch
        {
            InvoiceFormPascalHost invoice => invoice.Database,
            SetupFormPascalHost setup => setup.Database,
            _ => null
        };
        // Makes the database raise a settings question as a NativeFormConfirmation, which the hook
        // below catches from a synchronous Invoke.
        if (database is not null)
            database.SettingsAnswer = question => throw new NativeFormConfirmation(question);
        context.AsyncInvoke = (name, args) =>
        {
            Cancellation.ThrowIfCancellationRequested();
            // ImportujKursy is matched ignoring case and never reaches the host's own Invoke.
            if (name.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase))
            {
                if (!allowReference) throw new ApiException(422, "reference_import_context", "Ten host nie udostępnia adaptera importu kursów.");
                if (args.Count != 0) throw new ApiException(422, "reference_import_arguments", "ImportujKursy nie przyjmuje argumentów.");
                var currentHost = context.Host;
                var next = currentHost switch
                {
                    InvoiceFormPascalHost invoice => invoice.Database,
                    SetupFormPascalHost setup => setup.Database,
                    _ => throw new ApiException(422, "reference_import_context", "Brakuje hosta importu podczas otwierania.")
                };
                // SettingsQuestion runs before the boundary checks, so it is called even when the
                // import is then refused.
                next.SettingsQuestion(args);
                if (!allowBoundary) throw new ApiException(422, "form_open_reference_draft", "Import kursów podczas materializacji prywatnego szkicu wymaga osobnego adaptera. Zapis wycofano.");
                // Only one pause may be open at a time, and no new pause starts after Dispose.
                if (Pending || _disposed)
                    throw new ApiException(409, "form_open_reference_state", "Import otwieranego formularza jest już w toku.");
                Pending = true;
                _reply = Signal<object?>();
                var reply = _reply;
                var cancellation = Cancellation;
                // If the opening is cancelled while paused, the script's awaited call ends as
                // cancelled.
                _waiting = cancellation.Register(() => reply.TrySetCanceled(cancellation));
                // Wakes AtBoundary. The returned task completes only when Resume runs.
                _boundary.TrySetResult(true);
                return new ValueTask<object?>(reply.Task);
            }
            // Async-capable hosts may handle the call themselves. Otherwise the result of the
            // synchronous Invoke is wrapped.
            if (context.Host is IPascalAsyncHost async && async.TryInvokeAsync(name, args, out var helper)) return helper;
            try { return ValueTask.FromResult(context.Host.Invoke(name, args)); }
            catch (NativeFormConfirmation question) when (question.Question.InputType == "settings")
            {
                // Only settings confirmations are caught, and the caller answers the stored
                // Question through SupplyAnswer.
                if (!allowQuestion) throw new ApiException(422, "form_open_settings_context", "Ten kontekst otwierania wymaga odbiornika okna ustawień.");
                if (!allowBoundary) throw new ApiException(422, "form_open_settings_draft", "Ustawienia podczas materializacji prywatnego szkicu wymagają osobnego adaptera. Zapis wycofano.");
                if (Pending || _disposed) throw new ApiException(409, "form_open_reference_state", "Otwarcie już oczekuje na odpowiedź.");
                Question = question.Question;
                Pending = true;
                _reply = Signal<object?>();
                var reply = _reply;
                var cancellation = Cancellation;
                _waiting = cancellation.Register(() => reply.TrySetCanceled(cancellation));
                _boundary.TrySetResult(true);
                return new ValueTask<object?>(reply.Task);
            }
        };
        return current;
    }
    /// <summary>
    /// Moves the script from one boundary to the next. It returns false when execution has ended,
    /// rethrowing any failure, and true when the script is paused with Pending set. Resume runs
    /// before the wait because it replaces _boundary, and the wait must read the new signal.
    /// </summary>
    internal async Task<bool> AtBoundary(Task execution)
    {
        if (execution.IsCompleted) { await execution; return false; }
        if (_hasReply) Resume();
        await Task.WhenAny(execution, _boundary.Task);
        if (execution.IsCompleted) { await execution; return false; }
        if (!Pending) throw new ApiException(409, "form_open_reference_state", "Brakuje oczekiwanego importu otwieranego formularza.");
        return true;
    }
    /// <summary>
    /// Records the outcome of the current pause, at most once per pause. A non-null failure makes
    /// the script's awaited call throw.
    /// </summary>
    internal void Supply(Exception? failure)
    {
        if (!Pending || _hasReply) throw new ApiException(409, "form_open_reference_state", "Wynik importu został już dostarczony.");
        ReplyFailure = failure;
        _hasReply = true;
    }
    /// <summary>
    /// Valid only while a settings question is pending.
    /// </summary>
    internal void SupplyAnswer(object? answer)
    {
        if (Question is null) throw new ApiException(409, "form_open_reference_state", "Otwarcie nie oczekuje na pytanie.");
        _answer = answer;
        Supply(null);
    }
    /// <summary>
    /// Resets every pause field before completing the reply, so the continuing script can pause
    /// again at once. If the opening was cancelled, it throws and leaves the pause in place.
    /// </summary>
    internal void Resume()
    {
        if (!Pending) return;
        Cancellation.ThrowIfCancellationRequested();
        if (!_hasReply || _reply is null) throw new ApiException(409, "form_open_reference_state", "Import nie ma wewnętrznego wyniku.");
        var reply = _reply;
        var failure = ReplyFailure;
        var answer = _answer;
        _waiting.Dispose();
        Pending = false;
        _hasReply = false;
        _reply = null;
        ReplyFailure = null;
        _boundary = Signal<bool>();
        Question = null;
        _answer = "";
        if (failure is null) reply.TrySetResult(answer);
        else reply.TrySetException(failure);
    }
    internal Exception? ReplyFailure;
    internal void Detach() { if (Context is not null) Context.AsyncInvoke = null; }
    /// <summary>
    /// Runs once. It fails any pending reply as cancelled and leaves the context with no host and
    /// an AsyncInvoke that returns cancelled. It then attaches fault observers to Opening and
    /// Completing before disposing the source.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancel.Cancel();
        _waiting.Dispose();
        _reply?.TrySetCanceled(_cancel.Token);
        Detach();
        if (Context is not null)
        {
            Context.Host = null;
            Context.AsyncInvoke = (_, _) => ValueTask.FromCanceled<object?>(new(true));
        }
        _host = null;
        Observe(Opening);
        Observe(Completing);
        _cancel.Dispose();
    }
    /// <summary>
    /// Reads Exception only from a faulted task, so that failure counts as observed.
    /// </summary>
    static void Observe(Task? task)
    {
        _ = task?.ContinueWith(t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    /// <summary>
    /// RunContinuationsAsynchronously stops completing a signal from running the awaiting code
    /// inline.
    /// </summary>
    static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
