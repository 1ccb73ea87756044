/*
 * Turns a form script's record-selection host call into a validated selection request, hands the
 * client a one-time token for it, and checks the answer that comes back. Read parses the call
 * arguments; Issue stores a Pending entry under a random token and returns the dialog command;
 * Take later matches the token against the same session lease, validates the chosen ids and
 * removes the entry. The Reply it returns gives the answer once, and only to a selection equal to
 * the stored one. All pending entries live in one dictionary guarded by a lock and purged after
 * five minutes.
 */
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// Exact record selection declared in a Meteoryt XML form resource.
internal sealed record NativeSourceSelection(
    string Table,
    string List,
    string Caption,
    string Field,
    PascalHostCallSite Site)
{
    internal string TargetFingerprint { get; init; } = "";
    internal string Where { get; init; } = "";
    internal bool Multiple { get; init; }
    internal bool ReturnsList { get; init; }
    internal bool Tabbed { get; init; }
    internal string? OriginModule { get; init; } = "";
    internal string? ListModule { get; init; }
    internal IReadOnlySet<string> AllowedTables { get; init; } = null!;
    internal string PageName { get; init; } = "";

    /// <summary>
    /// The window size key prefers ListModule and falls back to the caller's module, e.g.
    /// ListModule null, owner "M", Table "T", List "L" gives "selection:M:T:L".
    /// </summary>
    internal FormSelectionCommand Command(string token, string ownerModule) =>
        new(token, Caption) { WindowSizeKey = $"selection:{ListModule ?? ownerModule}:{Table}:{List}", Multiple = Multiple, Tabbed = Tabbed };

    internal bool WdbRowKeys { get; init; }

    internal bool WdbOwnerKeys { get; init; }

    /// <summary>
    /// "0" passes unchanged and is later turned into an empty result. Otherwise the answer is
    /// either joined keys or positive integer ids separated by ';', with at most 200 entries when
    /// Multiple and one otherwise.
    /// </summary>
    internal string ValidateAnswer(string value)
    {
        if (value == "0")
            return value;
        // && binds tighter than ||, so WdbRowKeys alone selects this path, while WdbOwnerKeys
        // needs a leading 'j'.
        if (WdbRowKeys || WdbOwnerKeys && value.StartsWith('j'))
        {
            if (value.Length is < 1 or > 48000) throw InvalidAnswer();
            var rows = value.Split(';');
            if (rows.Length > (Multiple ? 200 : 1) || rows.Distinct(StringComparer.Ordinal).Count() != rows.Length || rows.Any(row => !JoinedSelectionKey.Valid(row)))
                throw InvalidAnswer();
            return value;
        }
        if (value.Length is < 1 or > 4_096) throw InvalidAnswer();
        var parts = value.Split(';');
        if (parts.Length > (Multiple ? 200 : 1)) throw InvalidAnswer();
        var ids = new List<string>();
        var seen = new HashSet<long>();
        foreach (var part in parts)
        {
            // NumberStyles.None rejects signs and whitespace, and an empty part such as a trailing
            // ';' fails to parse. Duplicates are caught after parsing, so "7;07" is rejected.
            if (!long.TryParse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0 || !seen.Add(id)) throw InvalidAnswer();
            // Ids are re-emitted in canonical form, e.g. "007;12" returns "7;12".
            ids.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return string.Join(';', ids);
    }

    /// <summary>
    /// Explicit table and page arguments override this selection's Table and PageName; "0" yields a
    /// list with no values set.
    /// </summary>
    internal PascalStringList ResultList(string answer, string? selectedTable = null, string? selectedPage = null)
    {
        var result = new PascalStringList();
        if (answer == "0") return result;
        var values = (IPascalHostObject)result.GetMember("Values");
        values.SetIndex(["id"], answer);
        values.SetIndex(["table"], selectedTable ?? Table);
        values.SetIndex(["pagename"], selectedPage ?? PageName);
        values.SetIndex(["groups"], "");
        return result;
    }

    /// <summary>
    /// Scripts receive a string list or the raw answer, depending on ReturnsList; the no-selection
    /// answer "0" becomes "".
    /// </summary>
    internal object Result(string answer, string? selectedTable = null, string? selectedPage = null) =>
        ReturnsList ? ResultList(answer, selectedTable, selectedPage) : answer == "0" ? "" : answer;

    private static ApiException InvalidAnswer() => new(409, "form_selection_changed",
        "Wybierz poprawne rekordy z tej listy (maksymalnie 200). Nie powtarzaj identyfikatorów.");

    /// Normalizes only the bounded Records::Select arities (six or seven arguments)
    /// used by legacy XML forms. Every call must name the form-owned table as @name,
    /// the record list, caption, WHERE text, an empty field and the Temp result header.
    internal static NativeSourceSelection Read(XmlForm form,
        IReadOnlyList<object?> args, PascalHostCallSite? site, bool print = false)
    {
        // A null argument reads as an empty string.
        string Text(int i) => Convert.ToString(args[i], System.Globalization.CultureInfo.InvariantCulture) ?? "";
        if (site is null || args.Count is < 6 or > 7)
            throw Unsupported();
        // Without a leading '@' the owner is empty, which still has to pass ValidIdentifier.
        var owner = Text(0).StartsWith('@') ? Text(0)[1..] : "";
        if (!FormCatalog.ValidIdentifier(owner) || !FormCatalog.ValidIdentifier(Text(1)) ||
            Text(2).Length > 1_000 || Text(3).Length > 8_000 || Text(4) != "" || Text(5) != "Temp" ||
            (args.Count == 7 && (!print || Text(6) != "2")))
        {
            throw Unsupported();
        }
        // Field is always empty here and Multiple is always true; the other properties keep their
        // defaults.
        return new(owner, Text(1), Text(2), "", site)
        {
            Where = Text(3),
            OriginModule = form.Module,
            Multiple = true,
        };
    }

    private static ApiException Unsupported() => new(422, "form_selection_unsupported",
        "Ten wariant źródłowego wyboru rekordu wymaga osobnego adaptera.");
}

/// Form-instance continuation for a selection dialog. The token authorizes
/// exactly one answer for the same session, module/plan revision and frozen
/// variable state, and expires after five minutes.
internal sealed class NativeSelectionSessions
{
    /// <summary>
    /// Holds every value Matches compares against the current lease, plus the request input and the
    /// time used for expiry.
    /// </summary>
    private sealed record Pending(string SessionId, FormSessionScope Scope, FormLifecyclePlan Plan,
        string Input, string State, NativeSourceSelection Selection, DateTimeOffset CreatedAt,
        FormPreviewEntry? PreviewEntry);
    internal sealed class Reply
    {
        private readonly NativeSourceSelection _selection;
        private readonly string _id;

        public Reply(NativeSourceSelection selection, string id,
            int tab = 0, FormPreviewEntry? previewEntry = null, string window = "")
        {
            _selection = selection;
            _id = id;
            PreviewEntry = previewEntry;
            Tab = tab;
            Window = window;
        }

        internal FormPreviewEntry? PreviewEntry { get; }
        internal int Tab { get; }
        internal string Window { get; }

        /// <summary>
        /// The copy is a new instance, so its Used flag starts false and the same answer can be
        /// handed out again.
        /// </summary>
        internal Reply Replay() => new(_selection, _id, Tab, PreviewEntry, Window);

        internal bool Used { get; private set; }

        /// <summary>
        /// Record equality compares every property, so any change in the selection the script
        /// raises makes the answer invalid. A second call on the same instance also throws.
        /// </summary>
        internal string Answer(NativeSourceSelection actual)
        {
            if (Used || actual != _selection) throw Changed();
            Used = true;
            return _id;
        }
    }

    /// <summary>
    /// Returns null when the request carries no selection at all. A token or id that comes alone,
    /// or one mixed with confirmation or input answers, is rejected.
    /// </summary>
    internal Reply? Take(FormEventRequest request, FormSessions.Lease lease)
    {
        if (request.SelectionToken is null && request.SelectedId is null) return null;
        if (request.SelectionToken is null || request.SelectedId is null || request.ConfirmationToken is not null ||
            request.ConfirmationAnswer is not null || request.InputAnswer is not null || request.InputCancelled is not null)
        {
            throw Changed();
        }
        lock (_gate)
        {
            Purge();
            if (!_pending.TryGetValue(request.SelectionToken, out var pending) || !Matches(pending, lease) ||
                pending.Input != NativeConfirmationSessions.Input(request))
            {
                throw Changed();
            }
            // Validation and the tab check run before the entry is removed, so a rejected answer
            // leaves the token usable until it expires.
            var answer = pending.Selection.ValidateAnswer(request.SelectedId);
            if (request.SelectedTab is < 0 or > 31) throw Changed();
            _pending.Remove(request.SelectionToken);
            // The token is passed on as the Window value of the reply.
            return new(pending.Selection, answer, request.SelectedTab, pending.PreviewEntry, request.SelectionToken);
        }
    }

    /// <summary>
    /// Only reads the pending selection; unlike Take it does not consume the token.
    /// </summary>
    internal NativeSourceSelection Inspect(string token, FormSessions.Lease lease)
    {
        lock (_gate)
        {
            Purge();
            if (!_pending.TryGetValue(token, out var pending) || !Matches(pending, lease)) throw Changed();
            return pending.Selection;
        }
    }

    internal FormSelectionCommand Issue(FormEventRequest request, FormSessions.Lease lease, NativeSourceSelection selection)
    {
        if (request.SelectionToken is not null || request.SelectedId is not null || request.ConfirmationToken is not null)
            throw Changed();
        // The state snapshot is taken before the lock; Matches later compares it with a freshly
        // computed one.
        var state = lease.ReadPublishedContext(context => NativeConfirmationSessions.State(lease, context));
        lock (_gate)
        {
            Purge();
            // Earlier tokens from the same session are dropped, so each session has at most one
            // open selection.
            foreach (var stale in _pending.Where(pair => pair.Value.SessionId == lease.Id).Select(pair => pair.Key).ToArray())
                _pending.Remove(stale);
            // The limit of 128 applies across all sessions and is checked after expired entries
            // are purged.
            if (_pending.Count >= 128)
                throw new ApiException(429, "form_selection_limit", "Zamknij wcześniejsze okna wyboru.");
            // 24 random bytes give a 48-character hex token.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _pending.Add(token, new(lease.Id, lease.Scope, lease.Plan,
                NativeConfirmationSessions.Input(request), state, selection, DateTimeOffset.UtcNow, request.PreviewEntry));
            return selection.Command(token, lease.Scope.Module);
        }
    }

    /// <summary>
    /// Plan is compared by reference, so a plan object that has been replaced invalidates the token
    /// even when its content is equal.
    /// </summary>
    private static bool Matches(Pending pending, FormSessions.Lease lease) =>
        pending.SessionId == lease.Id && pending.Scope == lease.Scope && ReferenceEquals(pending.Plan, lease.Plan) && pending.State == NativeConfirmationSessions.State(lease);

    /// <summary>
    /// Removes entries that are five minutes old or older; it is called under the lock at the start
    /// of each public method.
    /// </summary>
    private void Purge()
    {
        foreach (var key in _pending.Where(pair => DateTimeOffset.UtcNow - pair.Value.CreatedAt >= TimeSpan.FromMinutes(5))
                     .Select(pair => pair.Key).ToArray()) _pending.Remove(key);
    }

    private static ApiException Changed() => new(409, "form_selection_changed",
        "Wybór wygasł lub formularz zmienił się. Kliknij Powiąż ponownie.");
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal comparison, so token lookup is exact and case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
}
