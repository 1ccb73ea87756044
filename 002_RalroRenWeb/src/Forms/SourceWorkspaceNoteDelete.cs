/*
 * Runs the Delete hook from the notes Pascal module for one note id and checks the sequence of
 * host calls it makes. The confirmed flag decides what the message box returns. That answer
 * decides how far the script must go. Unconfirmed, it must stop after the prompt (phase 1).
 * Confirmed, it must issue the matching DELETE and then ask the page to drop the row (phase 3).
 * Any call out of order or with unexpected arguments throws a 422 ApiException.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourceWorkspaceNoteDelete : IPascalHost {
    private const string Source = "00_system/notes.pas";
    /// <summary>
    /// Declares the four host functions with their exact argument counts and the two integer
    /// globals the script may read; lookups ignore case.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new() { InstructionLimit = 1000, Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase) { ["Lang"] = new("string", 2, 2, true), ["MyMessageBox"] = new("integer", 3, 3, true), ["BinDB.ExecSQL"] = new("void", 1, 1, true), ["ExecuteJS"] = new("string", 2, 2, true) }, Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["MB_YESNO"] = "integer", ["MB_ICONQUESTION"] = "integer" } };
    private readonly string noteId;
    private readonly bool confirmed;
    /// <summary>
    /// Advances 0 → 1 on the prompt, 1 → 2 on the SQL, 2 → 3 on deleterow.
    /// </summary>
    private int phase;

    public SourceWorkspaceNoteDelete(string id, bool confirmed) { noteId = id; this.confirmed = confirmed; }

    internal static async Task VerifyAsync(PascalRuntime runtime, string modules, string id, bool confirmed, CancellationToken ct) {
        var host = new SourceWorkspaceNoteDelete(id, confirmed);
        var context = new PascalExecutionContext(new Dictionary<string, string>(), id, "dk_notes", "DeleteNote") { Host = host, Cancellation = ct };
        try {
            var script = runtime.WithHostCapabilities(Capabilities).Prepare(Path.Combine(modules, Source), ["Delete"]);
            if (!script.HookSignatures.TryGetValue("Delete", out var signature) || !signature.UnitName.Equals("notes", StringComparison.OrdinalIgnoreCase) || signature.ArgumentCount != 1) throw Invalid();
            var result = await script.ExecuteAsync("Delete", context, [id]);
            // The expected final phase depends on confirmed: unconfirmed must end at 1, confirmed
            // at 3, so skipping the delete or the row removal fails.
            if (result.Result != "" || host.phase != (confirmed ? 3 : 1)) throw Invalid();
        } catch (PascalRuntimeException exception) { throw Invalid(exception); }
    }

    /// <summary>
    /// Values are decimals because Invoke compares the message box flags as a decimal.
    /// </summary>
    public object GetGlobal(string name) => name.ToLowerInvariant() switch { "mb_yesno" => 4m, "mb_iconquestion" => 32m, _ => throw Invalid() };

    public object Invoke(string name, IReadOnlyList<object> arguments) {
        switch (name.ToLowerInvariant()) {
            // Lang is allowed any number of times before the prompt and echoes its key back, so
            // message text is never empty when the fallback is "".
            case "lang" when phase == 0 && arguments != null && arguments.Count == 2 && arguments[0] is string key && arguments[1] is string fallback && fallback == "": return key;
            // 36 equals the two globals served above added together, 4 + 32; body and title must
            // be non-empty.
            case "mymessagebox" when phase == 0 && arguments != null && arguments.Count == 3 && arguments[0] is string body && body.Length > 0 && arguments[1] is string title && title.Length > 0 && arguments[2] is decimal flags && flags == 36:
                phase = 1; return confirmed ? 6m : 7m;
            // Example: id 15 gives "DELETE FROM dk_notes WHERE id=15"; both strings are tokenized
            // the same way and compared token by token ignoring case; the guard on confirmed makes
            // any SQL after a refusal fail.
            case "bindb.execsql" when phase == 1 && confirmed && arguments != null && arguments.Count == 1 && arguments[0] is string sql && PascalDatabaseHost.Tokens(sql, true).SequenceEqual(PascalDatabaseHost.Tokens("DELETE FROM dk_notes WHERE id=" + noteId, true), StringComparer.OrdinalIgnoreCase): phase = 2; return "";
            case "executejs" when phase == 2 && arguments != null && arguments.Count == 2 && arguments[0] is string function && function == "deleterow" && arguments[1] is string row && row == noteId: phase = 3; return "";
            // Also reached by a prompt repeated after phase 0 or any call after phase 3.
            default: throw Invalid();
        }
    }

    /// <summary>
    /// Keeps the optional runtime exception as cause behind the note_delete_source code.
    /// </summary>
    private static ApiException Invalid(System.Exception cause = null) => new(422, "note_delete_source", "Nie można wykonać Delete w modules/00_system/notes.pas. Sprawdź potwierdzenie, identyfikator i odpowiedź deleterow.", cause);
}
