/*
 * Runs one change or keyup hook of an editable collector field in a Pascal script under a narrowed
 * set of host capabilities, then reports which field values the hook altered. Run checks the event
 * and field against the plan, prepares the script, compares source hashes and checks the hook
 * signature before executing it. For the run, MethodHost replaces the context's host: it refuses
 * globals and functions outside the narrowed set and turns ShowAutoHint into an auto-hint prompt
 * for the same field. If the script leaves a visible prompt for this field, the trimmed field text
 * is searched, and a chosen row is reselected only when exactly one fresh result has its identity.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Globalization;

namespace RalroRen.Web.Forms;

internal static class SourcePhotoMethods
{
    /// <summary>
    /// Built once and shared by Prepare and by every MethodHost check, so the script analysis and
    /// the runtime gate use the same allow-list.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = CreateCapabilities();

    internal static Result Run(
        PascalRuntime runtime,
        string path,
        SourcePhotoPlan plan,
        PascalExecutionContext context,
        string field,
        string kind,
        int? keyCode,
        Action<string> requireHintTable,
        SourceAutoHints.Row? selected = null,
        IReadOnlyDictionary<string, string>? sourceHashes = null)
    {
        // Only change and keyup events on fields that are both visible and enabled get past this
        // point; anything else ends with 403.
        if (kind is not ("change" or "keyup") ||
            !plan.Fields.Any(control => control.Name == field && control.Editable))
            throw Unavailable();
        // Single throws unless FieldHooks yields exactly one hook name for this field, event and
        // key.
        string method = FormLifecyclePlan.FieldHooks(field, kind, keyCode).Single();
        if (!plan.Methods.Contains(method, StringComparer.OrdinalIgnoreCase))
            throw Unavailable();
        PascalPreparedScript script = runtime.WithHostCapabilities(Capabilities).Prepare(path, [method]);
        // When the caller sends the hashes it saw earlier, a different count or any differing
        // value means the script source changed since then, so the call ends with 409.
        if (sourceHashes is not null &&
            (sourceHashes.Count != script.SourceHashes.Count ||
             sourceHashes.Any(pair => script.SourceHashes.GetValueOrDefault(pair.Key) != pair.Value)))
            throw Changed();
        if (!script.Analysis.IsSupported)
            throw new PascalRuntimeException(script.Analysis.Diagnostics);
        // Keyup hooks must take exactly one by-value string parameter and change hooks none. For
        // example, keyCode 13 is passed as "13", formatted with the invariant culture.
        int expectedArgumentCount = kind == "keyup" ? 1 : 0;
        if (!script.HookSignatures.TryGetValue(method, out PascalHookSignature? signature) ||
            signature.ArgumentCount != expectedArgumentCount ||
            signature.Parameters.Any(parameter =>
                parameter.ByReference ||
                !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase)))
            throw new ApiException(422, "source_photo_method_signature", "Metoda kolektora ma brakującą lub niezgodną sygnaturę: " + method + ".");
        // Snapshot of the values before the hook runs, with case-insensitive keys, used later to
        // find what the hook changed.
        Dictionary<string, string> original = new(context.Values, StringComparer.OrdinalIgnoreCase);
        // Installed before the run so every host call from the script goes through the MethodHost
        // checks. A context with no host is treated as unavailable.
        context.Host = new MethodHost(context.Host ?? throw Unavailable(), context, field);
        List<HookRun> runs = [];
        FormLifecyclePlan.Run(
            [new FormPreparedScript(method, script)],
            method,
            context,
            runs,
            keyCode is null
                ? Array.Empty<object?>()
                : [keyCode.Value.ToString(CultureInfo.InvariantCulture)]);
        IReadOnlyList<SourceAutoHints.Row> choices = [];
        // A search happens only if the script left the auto-hint visible, bound to this field and
        // holding a ticket.
        if (context.HostValues.GetValueOrDefault("autohint:Visible") == "true" &&
            context.HostValues.GetValueOrDefault("native:autohint:Field") == field &&
            context.HostValues.TryGetValue("native:autohint:Ticket", out string? ticket))
        {
            string table = context.HostValues.GetValueOrDefault("native:autohint:Table", "");
            string search = context.Values.GetValueOrDefault(field, "").Trim();
            // For example, "  abc  " trims to "abc". Text over 100 characters ends with 400, and
            // empty text skips the search, leaving choices empty.
            if (search.Length > 100)
                throw new ApiException(400, "source_hint_query", "Podaj do 100 znaków wyszukiwania.");
            if (search.Length != 0)
            {
                requireHintTable(table);
                SourceAutoHints.Prompt prompt = new(
                    field,
                    table,
                    context.HostValues.GetValueOrDefault("native:autohint:Condition", ""),
                    ticket);
                SourceAutoHints.Callbacks callbacks = SourceAutoHints.PrepareCallbacks([new FormPreparedScript(method, script)]);
                choices = SourceAutoHints.Search(callbacks, context, prompt, search);
                if (selected is not null)
                {
                    // The selection must match exactly one current row by identity. No match or a
                    // duplicate means the hint list has changed.
                    SourceAutoHints.Row[] matches = [.. choices.Where(row => row.Identity == selected.Identity)];
                    if (matches.Length != 1) throw Changed();
                    SourceAutoHints.Select(callbacks, context, prompt, matches[0], runs);
                }
            }
        }
        // A selection with no current choices, because no prompt was open or the search text was
        // empty, is also treated as a change.
        if (selected is not null && choices.Count == 0) throw Changed();
        FormService.RequireCompletedNativeDatabase(context);
        // Only plan fields whose current value differs from the snapshot are reported. A field
        // absent from the snapshot counts as changed, because the lookup returns null.
        Dictionary<string, string> changes = plan.Fields
            .Where(control => context.Values.TryGetValue(control.Name, out string? value) &&
                              original.GetValueOrDefault(control.Name) != value)
            .ToDictionary(control => control.Name, control => context.Values[control.Name], StringComparer.Ordinal);
        // Choices are returned only when nothing was selected; after a selection the list is
        // empty.
        return new(changes, selected is null ? choices : []);
    }

    /// <summary>
    /// Narrows the invoice form capabilities to the listed functions, TStringList without file save
    /// or load, a TDatabase with a subset of members, TTable and TTableIndex as imported, and BinDB
    /// as the only global.
    /// </summary>
    private static PascalHostCapabilities CreateCapabilities()
    {
        PascalHostCapabilities imported = InvoiceFormPascalHost.Capabilities;
        HashSet<string> allowed = new(StringComparer.OrdinalIgnoreCase)
        {
            "GetValue", "SetValue", "GetBA", "SetBA", "GetOptions", "GetVariable", "ModuleExists",
            "ShowAutoHint", "CloseAutoHint", "HideAutoHint", "Explode", "ExplodeString", "TStringList.Create",
            "Delete", "Lang", "LangParam", "Toast"
        };
        Dictionary<string, PascalHostObjectSignature> objects = PascalStringList.ObjectContracts.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.OrdinalIgnoreCase);
        // The with expression copies the record and replaces only Members, so the shared contract
        // dictionaries are not changed.
        objects["TStringList"] = objects["TStringList"] with
        {
            Members = objects["TStringList"].Members
                .Where(pair => pair.Key is not ("SaveToFile" or "LoadFromFile"))
                .ToDictionary()
        };
        PascalHostObjectSignature database = imported.Objects["TDatabase"];
        objects["TDatabase"] = database with
        {
            Members = database.Members
                .Where(pair => pair.Key is
                    "GetTable" or "GetValue" or "TableExists" or "FieldExists" or "GetVariable" or
                    "ModuleExists" or "AddSlashes" or "GetOptions")
                .ToDictionary()
        };
        objects["TTable"] = imported.Objects["TTable"];
        objects["TTableIndex"] = imported.Objects["TTableIndex"];
        return new()
        {
            Functions = imported.Functions.Where(pair => allowed.Contains(pair.Key)).ToDictionary(),
            Objects = objects,
            Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["BinDB"] = "TDatabase" },
            ValueTypeAliases = PascalNativeTypes.ValueAliases,
            UseOleVariantOperators = true,
            UseNativeNilConversions = true,
            UseNativeVariantParameters = true,
            UseNativeObjectAssignments = true
        };
    }

    private static ApiException Unavailable() =>
        new(403, "source_photo_method", "To zdarzenie nie należy do bieżącego pola kolektora.");

    private static ApiException Changed() =>
        new(409, "source_photo_hint_changed", "Podpowiedź zmieniła się. Wyszukaj i wybierz ponownie.");

    internal sealed record Result(
        IReadOnlyDictionary<string, string> Changes,
        IReadOnlyList<SourceAutoHints.Row> Choices);

    private sealed class MethodHost(
        IPascalHost inner,
        PascalExecutionContext context,
        string field) : IPascalHost
    {
        /// <summary>
        /// Only globals declared in Capabilities reach the inner host; any other name is refused.
        /// </summary>
        public object? GetGlobal(string name) =>
            Capabilities.GlobalType(name) is null
                ? throw Unavailable()
                : inner.GetGlobal(name);

        public object? Invoke(string name, IReadOnlyList<object?> arguments)
        {
            // The function name and argument count must fit the narrowed set. Every function
            // except ShowAutoHint is passed through to the inner host.
            if (!Capabilities.SupportsFunction(name, arguments.Count)) throw Unavailable();
            if (!name.Equals("ShowAutoHint", StringComparison.OrdinalIgnoreCase))
                return inner.Invoke(name, arguments);
            // The second argument must name the current field. The trimmed first argument and the
            // third open the prompt locally, and nil is returned without calling the inner host.
            if (!PascalDatabaseHost.Text(arguments[1]).Equals(field, StringComparison.OrdinalIgnoreCase))
                throw Unavailable();
            SourceAutoHints.OpenPrompt(
                context,
                PascalDatabaseHost.Text(arguments[0]).Trim(),
                field,
                PascalDatabaseHost.Text(arguments[2]),
                false);
            return PascalNil.Instance;
        }
    }
}

internal sealed record SourcePhotoField(
    string Name,
    string Caption,
    string Type,
    string Editor,
    string Default,
    bool Visible,
    bool Enabled,
    bool Match)
{
    public IReadOnlyList<FormOption> Options { get; init; } = [];
    /// <summary>
    /// Run accepts events only for fields that are both visible and enabled.
    /// </summary>
    internal bool Editable => Visible && Enabled;
}
