/*
 * Runs the goToTask hook from the calendar Pascal module with a task id and checks that it behaves
 * as expected. VerifyAsync prepares the script with a narrow set of host functions. It runs the
 * hook with this class as the host. Invoke accepts exactly two calls in a fixed order, tracked in
 * phase. Anything else, including any global read, becomes a 422 ApiException.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourceWorkspaceCalendarTask : IPascalHost {
    private const string Source = "00_system/calendar.pas", Hook = "goToTask";
    /// <summary>
    /// The signature dictionary is case-insensitive, so the script may spell ExecuteJS or OpenForm
    /// in any case; each is declared with exactly the argument count Invoke checks.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new() { InstructionLimit = 1000, Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase) { ["ExecuteJS"] = new("string", 2, 2, true), ["OpenForm"] = new("string", 4, 4, true) } };
    private readonly string taskId;
    /// <summary>
    /// Counts accepted calls: 0 before any, 1 after ExecuteJS, 2 after OpenForm; it is reset only
    /// by constructing a new host.
    /// </summary>
    private int phase;

    public SourceWorkspaceCalendarTask(string id) { taskId = id; }

    internal static async Task VerifyAsync(PascalRuntime runtime, string modules, string id, CancellationToken ct) {
        var host = new SourceWorkspaceCalendarTask(id);
        var context = new PascalExecutionContext(new Dictionary<string, string>(), id, "dk_planner", "OpenCalendarTask") { Host = host, Cancellation = ct };
        try {
            var script = runtime.WithHostCapabilities(Capabilities).Prepare(Path.Combine(modules, Source), [Hook]);
            // The hook is rejected before it runs unless it lives in calendar_unit and takes one
            // argument, matching the single id passed on the next line.
            if (!script.HookSignatures.TryGetValue(Hook, out var signature) || signature.UnitName != "calendar_unit" || signature.ArgumentCount != 1) throw Invalid();
            var result = await script.ExecuteAsync(Hook, context, [id]);
            // Requiring phase 2 catches a script that stops after ExecuteJS; requiring an empty
            // result catches any extra output.
            if (host.phase != 2 || result.Result != "") throw Invalid();
        } catch (PascalRuntimeException exception) { throw Invalid(exception); }
    }

    /// <summary>
    /// The script is given no globals, so any read fails verification.
    /// </summary>
    public object GetGlobal(string name) => throw Invalid();

    public object Invoke(string name, IReadOnlyList<object> arguments) {
        // OpenForm before ExecuteJS, or either call repeated, falls through to the throw because
        // the phase no longer matches; the function name ignores case but every argument must
        // match exactly, and target must equal the id given to the constructor.
        if (phase == 0 && name.Equals("ExecuteJS", StringComparison.OrdinalIgnoreCase) && arguments != null && arguments.Count == 2 && arguments[0] is string function && function == "RunCodeResponse" && arguments[1] is string response && response == "&nbsp;") phase = 1;
        else if (phase == 1 && name.Equals("OpenForm", StringComparison.OrdinalIgnoreCase) && arguments != null && arguments.Count == 4 && arguments[0] is string form && form == "dk_planner" && arguments[1] is string mode && mode == "" && arguments[2] is string target && arguments[3] is string title && title == "" && target == taskId) phase = 2;
        else throw Invalid();
        return "";
    }

    /// <summary>
    /// Wrapping the optional cause keeps the underlying PascalRuntimeException available behind the
    /// same 422 error code.
    /// </summary>
    private static ApiException Invalid(System.Exception cause = null) => new(422, "calendar_task_source", "Nie można wykonać goToTask w modules/00_system/calendar.pas. Sprawdź odpowiedź i identyfikator zadania.", cause);
}
