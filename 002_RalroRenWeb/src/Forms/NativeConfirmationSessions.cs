/*
 * Holds questions that a native form action asks partway through a run, and replays the collected
 * answers when the action runs again. Issue stores a Pending snapshot under a random token and
 * returns the question's command. Take checks that the token still matches the same session, plan,
 * request input and form state, resolves the answer, and returns a Reply whose history holds every
 * answer so far. Reply.AnswerValue hands those answers out in order and throws
 * NativeFormConfirmation for the next question once they run out. Every access to the pending map
 * holds _gate and first purges entries that are five minutes old or older.
 */
namespace RalroRen.Web.Forms;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed class NativeConfirmationSessions
{
    /// <summary>
    /// Guards _pending; Take and Issue both purge and mutate the map under this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the hex token from Issue, compared ordinally so a token must match exactly.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// Answers for one rerun of the action, handed out in recorded order, together with the reads,
    /// effects, selection, adapter state and entries stored when the questions were issued.
    /// </summary>
    internal sealed class Reply(
        IReadOnlyList<Answered> history, SourceCepikReads? cepikReads = null, SourceRegistryReads? registryReads = null,
        SourceHttpEffects? httpEffects = null, NativeSelectionSessions.Reply? selection = null,
        string? adapterState = null, FormPreviewEntry? previewEntry = null, ScannerFormEntry? scannerEntry = null)
    {
        /// <summary>
        /// Index of the next history entry to hand out; it only moves forward.
        /// </summary>
        private int _position;
        internal FormPreviewEntry? PreviewEntry { get; } = previewEntry;
        internal ScannerFormEntry? ScannerEntry { get; } = scannerEntry;
        internal string? AdapterState { get; } = adapterState;
        /// <summary>
        /// True once every recorded answer is consumed; with an empty history it is true from the
        /// start, so the first question throws.
        /// </summary>
        internal bool Used => _position == history.Count;
        internal IReadOnlyList<Answered> History => history;
        internal SourceCepikReads? CepikReads { get; } = cepikReads;
        internal SourceRegistryReads? RegistryReads { get; } = registryReads;
        internal SourceHttpEffects? HttpEffects { get; } = httpEffects;
        internal NativeSelectionSessions.Reply? Selection { get; } = selection;
        internal int Answer(NativeSourceQuestion actual) => (int)AnswerValue(actual);
        internal string AnswerInput(NativeSourceQuestion actual) => (string)AnswerValue(actual);
        /// <summary>
        /// For example, with two stored answers the first two questions asked must equal history[0]
        /// and history[1] in that order, and a third question finds Used true and throws
        /// NativeFormConfirmation for it. A different question means the rerun took another path,
        /// which is reported as a 409 from Changed.
        /// </summary>
        internal object AnswerValue(NativeSourceQuestion actual)
        {
            if (Used) throw new NativeFormConfirmation(actual);
            var expected = history[_position];
            if (actual != expected.Question)
            {
                throw Changed();
            }
            _position++;
            return expected.Answer;
        }
    }
    /// <summary>
    /// Returns null when the request carries no confirmation data at all, so the action runs fresh.
    /// </summary>
    internal Reply? Take(
        FormEventRequest request, FormSessions.Lease lease, FormSessions.Lease? parent = null)
    {
        if (request.ConfirmationToken == null &&
            request.ConfirmationAnswer == null && request.InputAnswer == null &&
            request.InputCancelled == null)
        {
            return null;
        }
        // An answer without a token cannot be matched to any pending question.
        if (request.ConfirmationToken == null) throw Changed();
        lock (_gate)
        {
            Purge();
            // Every stored fingerprint must match: the session and scope, the same plan instance,
            // the hashed request input and form state, and the parent plan and state, which are
            // both null when there is no parent. An unknown or expired token, or any difference,
            // gives a 409.
            if (!_pending.TryGetValue(request.ConfirmationToken, out var pending) ||
                pending.SessionId != lease.Id || pending.Scope != lease.Scope ||
                !ReferenceEquals(pending.Plan, lease.Plan) ||
                pending.Input != Input(request) ||
                pending.State != State(lease) ||
                !ReferenceEquals(pending.ParentPlan, parent?.Plan) ||
                pending.ParentState != (parent == null
                    ? null : State(parent)))
            {
                throw Changed();
            }
            var answer = pending.Question.Response(
                request.ConfirmationAnswer, request.InputAnswer,
                request.InputCancelled);
            // Removing the entry makes the token single-use, so a repeated submit gets a 409.
            _pending.Remove(request.ConfirmationToken);
            return new Reply(pending.History.Append(new(
                    pending.Question, answer)).ToArray(), pending.CepikReads,
                pending.RegistryReads, pending.HttpEffects, pending.Selection,
                pending.AdapterState, pending.PreviewEntry, pending.ScannerEntry);
        }
    }

    internal sealed record Answered(NativeSourceQuestion Question, object Answer);

    internal FormConfirmationCommand Issue(
        FormEventRequest request, FormSessions.Lease lease, NativeSourceQuestion question,
        Reply? previous = null, SourceCepikReads? cepikReads = null, SourceRegistryReads? registryReads = null,
        SourceHttpEffects? httpEffects = null, NativeSelectionSessions.Reply? selection = null, FormSessions.Lease? parent = null, string? adapterState = null)
    {
        // A request that brought a token or an answer must have had its replay consumed to the
        // end; otherwise the rerun diverged from the recorded questions.
        if ((request.ConfirmationToken != null ||
                request.ConfirmationAnswer != null) &&
            previous?.Used != true)
        {
            throw Changed();
        }
        var history = previous?.History ?? [];
        // Caps the chain at 16 answered questions, so a 17th question in one action gets a 422.
        if (history.Count >= 16)
        {
            throw new ApiException(
                422, "form_confirmation_sequence_limit",
                "Zbyt wiele kolejnych pytań w jednej akcji formularza.");
        }
        lock (_gate)
        {
            Purge();
            // Drops any earlier pending question of the same session, leaving each session at most
            // one outstanding token.
            foreach (var id in _pending
                .Where(pair => pair.Value.SessionId == lease.Id)
                .Select(pair => pair.Key)
                .ToArray())
            {
                _pending.Remove(id);
            }
            // Global cap across all sessions, checked after that removal.
            if (_pending.Count >= 128)
            {
                throw new ApiException(
                    429, "form_confirmation_limit",
                    "Zamknij wcześniejsze pytania formularzy.");
            }
            // 24 random bytes give a 48-character uppercase hex token.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            // Values passed in override those carried from previous, and a new selection is stored
            // through Replay().
            _pending.Add(
                token, new(
                    lease.Id, lease.Scope, lease.Plan, Input(request),
                    State(lease), question, history,
                    DateTimeOffset.UtcNow, cepikReads ?? previous?.CepikReads,
                    registryReads ?? previous?.RegistryReads,
                    httpEffects ?? previous?.HttpEffects,
                    selection?.Replay() ?? previous?.Selection,
                    parent?.Plan,
                    parent == null ? null : State(parent),
                    adapterState ?? previous?.AdapterState,
                    request.PreviewEntry ?? previous?.PreviewEntry,
                    request.ScannerEntry ?? previous?.ScannerEntry));
            return question.Command(token);
        }
    }

    /// <summary>
    /// Fingerprint of what the request asks for; sorting values by key keeps dictionary order from
    /// changing the hash.
    /// </summary>
    internal static string Input(FormEventRequest request) => Hash(new
    {
        request.Field, request.Page, request.Section, request.Button,
        request.ButtonItem, request.EventKind, request.KeyCode,
        request.Print, request.PrintTemplateId, request.PrintVersion,
        request.Lifecycle,
        Values = request.Values
            .OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray(),
        DynamicValues = request.DynamicValues?
            .OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray()
    });

    internal static string State(FormSessions.Lease lease) =>
        State(lease, lease.Context);

    /// <summary>
    /// Fingerprint of session state, so a change to version, revision, values, globals, host
    /// values, pending reports or buttons between Issue and Take makes Take fail.
    /// </summary>
    internal static string State(
        FormSessions.Lease lease, PascalExecutionContext context) => Hash(new
    {
        lease.Version, lease.AfterAddSaveRevision,
        context.PendingReports,
        Values = context.Values.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToArray(),
        Globals = context.Globals
            .OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray(),
        HostValues = context.HostValues
            .OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray(),
        context.Buttons
    });

    /// <summary>
    /// SHA-256 of the serialized JSON, returned as 64 hex characters; the callers sort dictionaries
    /// so equal content gives equal JSON.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(value))));

    private static ApiException Changed() => new(
        409, "form_confirmation_changed",
        "Pytanie wygasło lub formularz zmienił się. " +
        "Uruchom tę akcję ponownie.");
    /// <summary>
    /// Runs under _gate. An entry created exactly 300 seconds ago is already removed because the
    /// test is &gt;=. ToArray copies the keys first, because the dictionary cannot change while it
    /// is being enumerated.
    /// </summary>
    private void Purge()
    {
        foreach (var id in _pending
            .Where(pair => DateTimeOffset.UtcNow - pair.Value.CreatedAt
                >= TimeSpan.FromMinutes(5))
            .Select(pair => pair.Key)
            .ToArray())
        {
            _pending.Remove(id);
        }
    }

    /// <summary>
    /// Snapshot kept per token and compared or reused by Take.
    /// </summary>
    private sealed record Pending(
        string SessionId, FormSessionScope Scope,
        FormLifecyclePlan Plan, string Input,
        string State,
        NativeSourceQuestion Question,
        IReadOnlyList<Answered> History, DateTimeOffset CreatedAt,
        SourceCepikReads? CepikReads = null,
        SourceRegistryReads? RegistryReads = null,
        SourceHttpEffects? HttpEffects = null,
        NativeSelectionSessions.Reply? Selection = null,
        FormLifecyclePlan? ParentPlan = null,
        string? ParentState = null,
        string? AdapterState = null,
        FormPreviewEntry? PreviewEntry = null,
        ScannerFormEntry? ScannerEntry = null);
}
