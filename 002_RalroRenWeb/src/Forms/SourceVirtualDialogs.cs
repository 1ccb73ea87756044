/*
 * Two pieces of form plumbing live here. SourceVirtualDialogs keeps a lock-guarded table of
 * single-use tokens for list dialogs opened from a caller's form session. A token is issued, bound
 * once to a child form session, kept alive or moved as that child navigates, marked ready when it
 * closes, and finally taken once by the same caller. SourceWarehouseForeignKey checks that the
 * maintenance form's XML and Pascal script declare one checkbox option and one guarded
 * CreateForeignKey call with a fixed relation, and fingerprints that source. At run time it
 * approves a matching request by throwing itself.
 */
using System.Security.Cryptography;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Jednorazowe listy okna są powiązane z właścicielem i przygotowanym kandydatem zapisu.</summary>
internal sealed class SourceVirtualDialogs
{
    internal const string ContextKey = "native:virtual-dialog";
    internal const string ResultContextKey = "native:virtual-result-dialog";
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by token with ordinal comparison. Every access happens under _gate.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    internal sealed class Pending(string token, FormSessionScope caller, FormOpenCommand command, string fingerprint)
    {
        internal readonly string Token = token, Fingerprint = fingerprint; internal readonly FormSessionScope Caller = caller; internal readonly FormOpenCommand Command = command;
        /// <summary>
        /// Entries start with five minutes to live. Ready means the child dialog has closed, and
        /// Accepted records how it closed.
        /// </summary>
        internal readonly SourceRuntimeBuffers Buffers = new(); internal DateTimeOffset Expires = DateTimeOffset.UtcNow.AddMinutes(5); internal string? ChildSession; internal FormSessionScope? ChildScope; internal bool Ready, Accepted;
        /// <summary>
        /// Physical is set only through IssueRecord. InitialBuffers and Write are set only through
        /// IssueResult.
        /// </summary>
        internal bool Physical; internal SourceRuntimeBuffers? InitialBuffers; internal FormService.ListVirtualWrite? Write; internal string? RecordId;
    }
    internal Pending Issue(FormSessionScope caller, FormOpenCommand command, string fingerprint) => IssueCore(caller, command, fingerprint, false);
    internal Pending IssueRecord(FormSessionScope caller, FormOpenCommand command, string fingerprint) => IssueCore(caller, command, fingerprint, true);
    internal Pending IssueResult(FormSessionScope caller, FormOpenCommand command, string fingerprint, SourceRuntimeBuffers initial, FormService.ListVirtualWrite write) =>
        IssueCore(caller, command, fingerprint, false, initial, write);
    private Pending IssueCore(FormSessionScope caller, FormOpenCommand command, string fingerprint, bool physical,
        SourceRuntimeBuffers? initial = null, FormService.ListVirtualWrite? write = null)
    {
        // Physical dialogs skip this check. Other dialogs must target record "0", and without
        // initial buffers only the two listed 01_szkolenia forms qualify. IssueResult with buffers
        // and RecordId "0" may target any module.
        if (!physical && (command.RecordId != "0" || (initial == null && (command.Module != "01_szkolenia" ||
            command.FormKey is not ("dk_trener:default" or "dk_ocena:default"))))) throw new ApiException(422, "list_dialog_target", "Nieobsługiwany cel źródłowego okna listy.");
        // Expired entries are purged first so they do not count toward the cap of 64 live entries,
        // which is reported as 429.
        lock (_gate) { Purge(); if (_pending.Count >= 64) throw new ApiException(429, "list_dialog_limit", "Zamknij wcześniejsze okna listy.");
            // The token is 32 random bytes, which become 64 hex characters.
            var pending = new Pending(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), caller, command, fingerprint) { Physical = physical, Write = write };
            // The snapshot is kept as the starting state and copied into the working buffers, so
            // both begin equal.
            if (initial != null) { pending.InitialBuffers = initial.SnapshotForResult(); pending.Buffers.CommitFrom(pending.InitialBuffers); }
            _pending.Add(pending.Token, pending); return pending; }
    }
    /// <summary>
    /// Only result dialogs (those with InitialBuffers) pass, and only while open and bound to
    /// exactly this child session and scope.
    /// </summary>
    internal Pending ResultChild(string token, string session, FormSessionScope scope)
    { lock (_gate) { Purge(); if (!_pending.TryGetValue(token, out var p) || p.InitialBuffers == null || p.Ready || p.ChildSession != session ||
            p.ChildScope != scope) throw Expired(); return p; } }
    internal Pending Get(string token, FormSessionScope caller)
    { lock (_gate) { Purge(); if (!_pending.TryGetValue(token, out var p) || p.Caller != caller) throw Expired(); return p; } }
    /// <summary>
    /// Buffer access is refused once the dialog is ready, and when the module or form key differs
    /// from the issued command.
    /// </summary>
    internal SourceRuntimeBuffers Buffers(string token, string module, string key)
    { lock (_gate) { Purge(); if (!_pending.TryGetValue(token, out var p) || p.Ready || p.Command.Module != module || p.Command.FormKey != key)
            throw Expired(); return p.Buffers; } }
    internal void Bind(string token, FormRecord child, FormSessionScope scope)
    {
        // Binding works only once, because ChildSession must still be null. The child must be a
        // live, not-closing form for the issued record, module and key, and its scope must share
        // connection, user, branch and login times with the caller.
        lock (_gate) { Purge(); if (!_pending.TryGetValue(token, out var p) || p.ChildSession != null || p.Ready || child.SessionId == null || child.CloseRequested ||
            child.RecordId != p.Command.RecordId || scope.RecordId != p.Command.RecordId ||
            child.Form.Module != p.Command.Module || child.Form.Key != p.Command.FormKey || scope.Module != child.Form.Module || scope.FormKey != child.Form.Key ||
            scope.ConnectedAt != p.Caller.ConnectedAt || scope.UserId != p.Caller.UserId || scope.BranchId != p.Caller.BranchId ||
            scope.LoggedInAt != p.Caller.LoggedInAt) throw Expired();
            // A bound dialog gets thirty minutes instead of the initial five.
            p.ChildSession = child.SessionId; p.ChildScope = scope; p.Expires = DateTimeOffset.UtcNow.AddMinutes(30); }
    }
    internal void ReplaceChild(string session, FormSessionScope scope, FormRecord next, FormSessionScope nextScope)
    {
        // Applies to every open entry whose child is the session that is moving to another form.
        lock (_gate) { Purge(); foreach (var p in _pending.Values.Where(entry => entry.ChildSession == session && !entry.Ready))
        {
            // The old scope may differ from the given scope only in RecordId. The new scope must
            // be that scope moved to record "0" of the next form, and the next form must be a new
            // record that is either closing or has a session.
            var old = p.ChildScope; if (old == null || old with { RecordId = scope.RecordId } != scope ||
                scope with { RecordId = "0", Module = next.Form.Module, FormKey = next.Form.Key } != nextScope ||
                next.RecordId != "0" || !(next.CloseRequested || next.SessionId != null)) throw Expired();
            // If the next form is already closing, the entry becomes ready and unaccepted with
            // RecordId "0". Otherwise it stays open and any earlier RecordId is cleared.
            p.ChildSession = next.SessionId; p.ChildScope = nextScope; p.Ready = next.CloseRequested; p.Accepted = false;
            p.RecordId = next.CloseRequested ? "0" : null; p.Expires = DateTimeOffset.UtcNow.AddMinutes(30);
        } }
    }
    internal void KeepAlive(string session, FormSessionScope scope) { lock (_gate) { Purge();
        // Matches the exact scope or, for physical dialogs, a scope that differs only in RecordId,
        // so a record that has received an id still finds its entry. The stored scope is then
        // updated to the new one.
        var p = _pending.Values.SingleOrDefault(p => p.ChildSession == session && !p.Ready && (p.ChildScope == scope ||
            (p.Physical && p.ChildScope != null && p.ChildScope == scope with { RecordId = p.ChildScope.RecordId }))); if (p != null) { p.ChildScope = scope; p.Expires = DateTimeOffset.UtcNow.AddMinutes(30); } } }
    internal void Closed(string session, FormSessionScope scope, bool accepted) => ClosedRecord(session, scope, accepted, null);
    internal void ClosedRecord(string session, FormSessionScope scope, bool accepted, string? recordId)
    { lock (_gate) { Purge(); var p = _pending.Values.SingleOrDefault(p => p.ChildSession == session && !p.Ready &&
        (p.ChildScope == scope || (p.Physical && p.ChildScope != null && p.ChildScope == scope with { RecordId = p.ChildScope.RecordId })));
        // A closed entry has five minutes to be taken.
        if (p == null) return; p.Ready = true; p.Accepted = accepted; p.Expires = DateTimeOffset.UtcNow.AddMinutes(5);
        // Physical dialogs report the explicit record id if one is given, otherwise the closing
        // scope's record.
        if (p.Physical) p.RecordId = recordId ?? scope.RecordId;
        // A rejected dialog discards whatever was written into its working buffers.
        if (!accepted) p.Buffers.Reset(); } }
    internal Pending Take(string token, FormSessionScope caller)
    {
        // Calls Get while already holding the lock. A dialog that is still open gives 409, and
        // removing the entry makes the token usable only once.
        lock (_gate) { var pending = Get(token, caller); if (!pending.Ready) throw new ApiException(409, "list_dialog_pending", "Najpierw zakończ otwarte okno listy.");
            _pending.Remove(token); return pending; }
    }
    internal void Revoke(string token) { lock (_gate) _pending.Remove(token); }
    internal void Clear() { lock (_gate) _pending.Clear(); }
    /// <summary>
    /// Keys are copied to an array before removal so the dictionary is not changed while it is
    /// being enumerated.
    /// </summary>
    private void Purge() { foreach (var key in _pending.Where(p => p.Value.Expires <= DateTimeOffset.UtcNow).Select(p => p.Key).ToArray()) _pending.Remove(key); }
    /// <summary>
    /// One shared error covers unknown, expired and mismatched tokens, so callers cannot tell these
    /// cases apart.
    /// </summary>
    private static ApiException Expired() => new(409, "list_dialog_expired", "Okno listy wygasło albo pochodzi z innej sesji. Otwórz opcję ponownie.");
}
/// <summary>Jedyna odmiana obcego skopiowanego guardem: relacja magazynowej pozycji konserwacji.</summary>
internal sealed class SourceWarehouseForeignKey : Exception
{
    /// <summary>
    /// Carries the checkbox caption, the source fingerprint, the module, the script name and the
    /// line of the CreateForeignKey call.
    /// </summary>
    internal sealed record Definition(string Caption, string Fingerprint, string Module, string Script, int Line);
    /// <summary>
    /// The relation runs from dk_dokumenty_pr.id_dokumentu to dk_dokumenty.id, in the same order
    /// Matches expects.
    /// </summary>
    internal const string Lines = "dk_dokumenty_pr", Owner = "id_dokumentu", Headers = "dk_dokumenty", HeaderId = "id";
    internal const string Option = "kon_klucze_obce", Function = "CreateForeignKey", FormKey = "dk_konserwacja:default";
    private const string Hook = "fonsavebefore", Unit = "konserwacja";
    internal static bool Form(XmlForm form) =>
        form.Module is "00_system" or "00_system_apk_user" && form.Key == FormKey;
    internal static void Request(Pascal.PascalExecutionContext context, IReadOnlyList<object?> args, bool allowed)
    {
        // The request is rejected unless it is allowed, runs on dk_konserwacja with the option set
        // to "1", and comes from the konserwacja unit's fonsavebefore hook. Names are compared
        // case-insensitively.
        if (!allowed || context.TableName != "dk_konserwacja" || context.Values.GetValueOrDefault(Option) != "1" ||
            context.ActiveHostCallSite is not { } call || !Same(call.UnitName, Unit) || !Same(call.Routine, Hook))
            throw new ApiException(422, "schema_foreign_key_context",
                "Utworzenie klucza wymaga zatwierdzonego planu konserwacji pozycji magazynowych.");
        // The arguments, taken as text, must be exactly the four relation names in order.
        if (!Matches(args.Select(PascalDatabaseHost.Text)))
            throw new ApiException(422, "schema_foreign_key_relation",
                "Ta komenda konserwacji może zaplanować tylko klucz pozycji dokumentów magazynowych.");
        // A request that passes every check ends by throwing an instance of this class rather than
        // returning normally.
        throw new SourceWarehouseForeignKey();
    }
    internal static Definition Read(XmlForm form)
    {
        // The form must match, carry runtime XML and have exactly one script.
        if (!Form(form) || form.RuntimeSource is not { } document || form.Scripts.Count != 1)
            throw SourceInvalid("Brakuje deklaracji pola kon_klucze_obce lub skryptu formularza Konserwacja.");
        // Take(2) with the single-element pattern rejects both a missing table and a duplicated
        // one.
        var tables = document.Descendants("table").Where(node => (string?)node.Attribute("name") == "dk_konserwacja").Take(2).ToArray();
        if (tables is not [var table]) throw SourceInvalid("Brakuje deklaracji pola kon_klucze_obce lub skryptu formularza Konserwacja.");
        var fields = table.Elements("field").Where(node => (string?)node.Attribute("name") == Option).Take(2).ToArray();
        // The option must be one checkbox field with a non-empty caption.
        if (fields is not [var field] || (string?)field.Attribute("mtype") != "checkbox" || (string?)field.Attribute("caption") is not { Length: > 0 } caption)
            throw SourceInvalid("Brakuje deklaracji pola kon_klucze_obce lub skryptu formularza Konserwacja.");
        var path = form.Scripts[0];
        string source;
        Pascal.ParsedProgram program;
        // Read failures, permission failures and syntax failures all become the same source error.
        try { source = RalroRen.Web.Modules.ModuleFiles.ReadText(path); program = new Pascal.PascalParser(Pascal.PascalLexer.Read(source, path)).ParseProgram(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Pascal.SyntaxFailure)
        { throw SourceInvalid("Nie można odczytać jednostki konserwacja."); }
        // The parsed unit must be konserwacja, free of diagnostics, with a fonsavebefore routine
        // whose body is a block.
        if (!Same(program.UnitName, Unit) || program.Diagnostics.Count > 0 || !program.Routines.TryGetValue(Hook, out var routine) ||
            routine.Diagnostics.Count > 0 || routine.Body is not Pascal.Block body)
            throw SourceInvalid("Nie można odczytać konserwacja.fonsavebefore.");
        // Exactly one top-level if statement in that body may test the option, and its then-branch
        // must be a block.
        var guards = body.Statements.OfType<Pascal.Conditional>().Where(statement => IsOptionGuard(statement.Condition)).Take(2).ToArray();
        if (guards is not [Pascal.Conditional guard] || guard.Then is not Pascal.Block branch)
            throw SourceInvalid("Brakuje jednoznacznego warunku pola kon_klucze_obce w fonsavebefore.");
        // Only try statements without finally, placed directly in that branch, are searched. A
        // call counts whether it appears as a statement or as an expression, and exactly one
        // CreateForeignKey must be found.
        var calls = branch.Statements.OfType<Pascal.TryStatement>().Where(attempt => !attempt.Finally).SelectMany(attempt => attempt.Body)
            .Select(statement => statement switch { Pascal.Invocation { Call: { } call } => call, Pascal.ExpressionInvocation { Expression: Pascal.Call call } => call, _ => null })
            .OfType<Pascal.Call>().Where(call => Same(call.Identifier, Function)).Take(2).ToArray();
        // Arguments that are not string literals become "" and so fail the match.
        if (calls is not [{ } call] || !Matches(call.Arguments.Select(argument => argument is Pascal.Literal { Value: string word } ? word : "")))
            throw SourceInvalid("Wywołanie CreateForeignKey w fonsavebefore nie wskazuje oryginalnej relacji magazynowej.");
        // Module, unformatted table XML and script source are joined with newlines and hashed with
        // SHA-256, so a change to any of them changes the fingerprint.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            form.Module + "\n" + table.ToString(System.Xml.Linq.SaveOptions.DisableFormatting) + "\n" + source)));
        return new(caption, fingerprint, form.Module, form.ScriptNames[0], call.At.Line);
    }
    /// <summary>
    /// Accepts only GetValue('kon_klucze_obce', '', false) = '1', comparing the function and option
    /// names case-insensitively.
    /// </summary>
    private static bool IsOptionGuard(Pascal.Expression? expression) =>
        expression is Pascal.Binary { Operator: "=", Left: Pascal.Call { Identifier: var identifier, Arguments.Count: 3 } getter, Right: Pascal.Literal { Value: "1" } } &&
        getter.Arguments[0] is Pascal.Literal { Value: string table } && getter.Arguments[1] is Pascal.Literal { Value: "" } && getter.Arguments[2] is Pascal.Literal { Value: false }
        && Same(identifier, "GetValue") && Same(table, Option);
    /// <summary>
    /// Order-sensitive and case-insensitive. A missing, extra or reordered argument fails.
    /// </summary>
    private static bool Matches(IEnumerable<string?> args) => args.SequenceEqual([Lines, Owner, Headers, HeaderId], StringComparer.OrdinalIgnoreCase);
    private static bool Same(string left, string right) => left.Equals(right, StringComparison.OrdinalIgnoreCase);
    internal static ApiException SourceInvalid(string detail) => new(422, "schema_foreign_key_source",
        detail + " Sprawdź formularz dk_konserwacja i jednostkę konserwacja.pas.");
}
