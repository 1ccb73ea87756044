/*
 * Runs the connection_profiles.pas script under a narrow host to decide which database file may be
 * opened, either a selected path through the fBrowse hook or the demo path through mnDemoDatabase.
 * The script can reach only three host functions, one global window object and a file dialog;
 * FileOpenHost answers any other name with a scope error and records each step the script takes.
 * The dialog returns the selected path at most once, and OpenDatabaseFile or OpenDatabaseDemo
 * approves that exact path only after the required earlier steps. Prepare then checks the recorded
 * state and returns the approved path or throws a validation error.
 */
using System.Globalization;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

// Opens only the Desktop demo file or a file chosen through the legacy connection_profiles.pas dialog.
internal static class SourceProfileFileOpen
{
    internal static string Prepare(PascalRuntime runtime, string root, string? selectedPath, CancellationToken ct)
    {
        // Browse mode: the path comes from the dialog and must be confirmed through
        // OpenDatabaseFile.
        return Prepare(runtime, root, selectedPath, false, ct);
    }

    internal static void PrepareDemo(PascalRuntime runtime, string root, string demoPath,
        CancellationToken ct)
    {
        // Demo mode only has to succeed; the approved path equals demoPath, so the result is
        // discarded.
        Prepare(runtime, root, demoPath, true, ct);
    }

    private static string Prepare(PascalRuntime runtime, string root, string? selectedPath,
        bool demo, CancellationToken ct)
    {
        var path = Path.Combine(root, "00_system", "connection_profiles.pas");
        if (!ModuleFiles.Exists(path))
            throw new ApiException(422, "profile_file_source",
                "Brak skryptu wyboru pliku bazy connection_profiles.pas.");
        // These deliberately narrow capabilities are the only host leaf calls; all user predicates,
        // exact-path failure handling and widget state are interpreted by this profile script.
        Dictionary<string, PascalHostFunctionSignature> functions = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GetOpenDialog"] = new("TOpenDialog", 0, 0, true),
            ["OpenDatabaseFile"] = new("boolean", 2, 2, true),
            ["OpenDatabaseDemo"] = new("boolean", 0, 0, true)
        };
        // The script reads ActiveRecordForm as the profile window, and Hide and Show on it are
        // tracked to confirm the open.
        Dictionary<string, string> globals = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ActiveRecordForm"] = "TProfileWindow"
        };
        Dictionary<string, PascalHostObjectSignature> objects = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TOpenDialog"] = SourceFileDialog.Contract,
            ["TProfileWindow"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["Hide"] = new("void", 0, 0, true, false, true),
                ["Show"] = new("void", 0, 0, true, false, true)
            }, null, false)
        };
        // The host is created per run, so its approval and window state describe this execution
        // only.
        var host = new FileOpenHost(selectedPath, demo);
        PascalHostCapabilities capabilities = new()
        {
            DeferUnsupportedHostCalls = true,
            DeferSourceCallValidation = true,
            Functions = functions,
            Globals = globals,
            Objects = objects
        };
        // A five-second deadline and the caller's token bound the script run; the mode decides
        // both the label passed to the script and which hook executes.
        PascalExecutionContext context = new(new Dictionary<string, string>(), "0", "connection_profiles",
            demo ? "Demo" : "Browse")
        {
            Host = host, Cancellation = ct,
            ExecutionDeadline = DateTimeOffset.UtcNow.AddSeconds(5)
        };
        var result = runtime.WithHostCapabilities(capabilities).Execute(path,
            demo ? "mnDemoDatabase" : "fBrowse", context);
        // The window must be hidden exactly when a path was approved; for example, a script that
        // calls Hide, approves and then calls Show fails here. Browse mode also requires the
        // dialog to have run, and a selected path must end in approval; with no selection, no
        // approval and a visible window, the result is null.
        if (!result.HookFound || (!demo && !host.DialogExecuted)
            || host.Window.Hidden != (host.ApprovedPath is not null)
            || selectedPath is not null && host.ApprovedPath is null)
            throw new ApiException(422, "profile_file_incomplete",
                "Skrypt nie potwierdził otwarcia wybranego pliku.") { IsValidation = true };
        return host.ApprovedPath!;
    }

    /// <summary>
    /// A validation error shared by every host path that steps outside the allowed calls.
    /// </summary>
    private static ApiException ScopeError() =>
        new(422, "profile_file_scope",
            "Skrypt może otworzyć wyłącznie plik wybrany w bieżącym oknie.") { IsValidation = true };

    private sealed class FileOpenHost : IPascalHost
    {
        private readonly string? _selectedPath;
        private readonly bool _demo;
        private readonly SourceFileDialog _dialog;

        internal bool DialogExecuted { get; private set; }
        internal string? ApprovedPath { get; private set; }
        internal ProfileWindow Window { get; } = new();

        internal FileOpenHost(string? selectedPath, bool demo)
        {
            _selectedPath = selectedPath;
            _demo = demo;
            _dialog = new SourceFileDialog(
                _ =>
                {
                    // A second Execute is refused, so the script gets exactly one dialog result.
                    if (DialogExecuted)
                        throw ScopeError();
                    DialogExecuted = true;
                    // Supplying a sentinel tests whether the script uses Execute's real result and then
                    // requests the exact selected path; it is never a second explicit user choice.
                    return _selectedPath ?? "#2";
                },
                path => path == _selectedPath,
                false);
        }

        public object? GetGlobal(string name)
        {
            // ActiveRecordForm is the only global the script may read.
            if (!name.Equals("ActiveRecordForm", StringComparison.OrdinalIgnoreCase))
                throw ScopeError();
            return Window;
        }

        public object? Invoke(string name, IReadOnlyList<object?> args)
        {
            if (_demo)
            {
                // The demo open must come after Hide and may happen only once; a browse function
                // called in demo mode is a scope error.
                if (!name.Equals("OpenDatabaseDemo", StringComparison.OrdinalIgnoreCase)
                    || ApprovedPath is not null || !Window.Hidden)
                    throw ScopeError();
                ApprovedPath = _selectedPath;
                return true;
            }
            // Asking for the dialog has no side effect; only Execute counts as running it.
            if (name.Equals("GetOpenDialog", StringComparison.OrdinalIgnoreCase))
                return _dialog;
            // OpenDatabaseFile passes only after the dialog ran, with a real selection, once, with
            // the exact selected path and a second argument of "0".
            if (!name.Equals("OpenDatabaseFile", StringComparison.OrdinalIgnoreCase)
                || ApprovedPath is not null || !DialogExecuted || _selectedPath is null
                || Convert.ToString(args[0], CultureInfo.InvariantCulture) != _selectedPath
                || Convert.ToString(args[1], CultureInfo.InvariantCulture) != "0")
                throw ScopeError();
            ApprovedPath = _selectedPath;
            return true;
        }
    }

    private sealed class ProfileWindow : IPascalHostObject
    {
        public string? PascalType => "TProfileWindow";
        internal bool Hidden { get; private set; }

        public object? InvokeMember(string name, IReadOnlyList<object?> args)
        {
            // Member names match ignoring case; any name other than Hide or Show is a scope error,
            // and the state is left unchanged.
            var next = name.ToLowerInvariant() switch
            {
                "hide" => true,
                "show" => false,
                _ => throw ScopeError()
            };
            Hidden = next;
            return PascalNil.Instance;
        }

        /// <summary>
        /// Reading Hide or Show as a property performs the call, so property-style use in the
        /// script also changes visibility.
        /// </summary>
        public object? GetMember(string name) => InvokeMember(name, []);
        /// <summary>
        /// The window exposes no writable members or indexes.
        /// </summary>
        public void SetMember(string name, object? value) => throw ScopeError();
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw ScopeError();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw ScopeError();
    }
}
