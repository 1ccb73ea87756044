/*
 * Runs a form's collector hook script in a closed host to get a SourcePhotoPlan. ResolveAsync
 * finds the one form script that defines the gallery or attachment hook, then checks that the plan
 * targets the current record and the chosen destination. ResolveListAsync runs a given hook with
 * record id "0" and requires that the plan names no record. Both go through ReadAsync, which fixes
 * the clock, installs a fresh collector as host, runs the hook and turns the first red
 * non-developer toast into a validation error. It also requires exactly one
 * CloudMultiAddPhotoRecord call, whose arguments Collect passes to SourcePhotoPlan.Read.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// A closed host that runs the source collector script and returns only its
// recognized photo plan.
internal sealed class SourcePhotoCollector(string table, string owner, Func<IReadOnlyList<object>, string>? readNumber) : IPascalHost
{
    /// <summary>
    /// GetFormID parses _formId as a decimal, so an owner that is not numeric throws at that call.
    /// </summary>
    private readonly string _table = table, _formId = owner;
    /// <summary>
    /// Stays null unless ReadAsync is given a callback, and then GetSymbolNext refuses.
    /// </summary>
    private readonly Func<IReadOnlyList<object>, string>? _readNumber = readNumber;
    private const string GalleryHook = "multiaddPhotoRecordRekordGlobal";
    internal const string AttachmentHook = "multiaddAttRecordRekordGlobal";
    /// <summary>
    /// Collect sets these: _calls counts collector calls and _plan holds the plan from the one
    /// allowed call.
    /// </summary>
    private SourcePhotoPlan? _plan;
    private int _calls;

    /// <summary>
    /// Bundles the plan, the script's source hashes and the clock value the run used.
    /// </summary>
    internal sealed record Options(SourcePhotoPlan Plan, IReadOnlyDictionary<string, string> Sources,
        DateTime ReferenceTime)
    {
        internal int MaximumSize => Plan.MaximumSize;
        internal bool AutoCamera => Plan.AutoCamera;
    }

    internal static async Task<Options?> ResolveAsync(PascalRuntime runtime, XmlForm form,
        string owner, CancellationToken ct, bool attachment = false)
    {
        var hook = attachment ? AttachmentHook : GalleryHook;
        var collectorRuntime = runtime.WithHostCapabilities(Capabilities);
        // Script paths are deduplicated case-insensitively and each is prepared with only this
        // hook. Scripts without the hook are dropped, none left gives null, and more than one is
        // invalid.
        var scripts = form.Scripts.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => collectorRuntime.Prepare(path, [hook]))
            .Where(script => script.HookSignatures.ContainsKey(hook)).ToArray();
        if (scripts.Length == 0) return null;
        if (scripts.Length != 1) throw SourcePhotoPlan.Invalid("Formularz musi wskazać jedno polecenie kolektora bez argumentów.");
        var evaluated = await ReadAsync(scripts[0], hook, form.Table, owner, ct);
        var (plan, _, _) = evaluated;
        // The plan must target this owner and the matching destination, a gallery plan must have
        // empty Output, and no plan may carry Fields or Methods.
        if (plan.RecordId != owner || plan.Destination != (attachment ? "attachment" : "gallery") ||
            (!attachment && plan.Output.Length > 0) || plan.Fields.Count > 0 || plan.Methods.Count > 0)
            throw SourcePhotoPlan.Invalid("Ustawienia kolektora muszą wskazywać bieżący rekord i wybrane miejsce zapisu zdjęć.");
        return evaluated;
    }
    internal static async Task<Options> ResolveListAsync(PascalRuntime runtime, string sourcePath, string hook,
        XmlForm form, PascalLoginIdentity? identity, CancellationToken ct,
        DateTime? referenceTime = null,
        Func<PascalExecutionContext, IReadOnlyList<object>, string>? readNumber = null)
    {
        // Lists have no current record, so "0" goes in as the owner and form id.
        var resolved = await ReadAsync(runtime.WithHostCapabilities(Capabilities).Prepare(sourcePath, [hook]),
            hook, form.Table, "0", ct, identity, referenceTime, readNumber);
        if (resolved.Plan.RecordId is not null) throw SourcePhotoPlan.Invalid("Kolektor listy nie może sam wskazać istniejącego rekordu.");
        resolved.Plan.BindValues(form, new Dictionary<string, string>(), null);
        return resolved;
    }
    private static async Task<Options>
        ReadAsync(PascalPreparedScript script, string hook, string table, string owner, CancellationToken ct,
            PascalLoginIdentity? identity = null, DateTime? referenceTime = null,
            Func<PascalExecutionContext, IReadOnlyList<object>, string>? readNumber = null)
    {
        // If the only diagnostics are missing-source ones, a pascal_file_missing error is reported
        // before the hook is looked up.
        if (PascalMissingSource.OnlyMissing(script.Analysis.Diagnostics))
            throw new ApiException(422, "pascal_file_missing", PascalMissingSource.Message(script.Analysis.Diagnostics));
        if (!script.HookSignatures.TryGetValue(hook, out var signature) || signature.ArgumentCount != 0)
            throw SourcePhotoPlan.Invalid("Polecenie kolektora wymaga funkcji bez argumentów.");
        // The time is read once, so LocalNow stays the same during the run and matches
        // Options.ReferenceTime.
        var captured = referenceTime ?? DateTime.Now;
        var context = new PascalExecutionContext(new Dictionary<string, string>(), owner, table, "photo-collector")
        { LoginIdentity = identity, LocalNow = () => captured, Cancellation = ct };
        // The wrapper closes over context so the callback receives it. The host is attached after
        // construction because it needs the context first.
        var host = new SourcePhotoCollector(table, owner, readNumber is null ? null : arguments => readNumber(context, arguments));
        context.Host = host;
        var execution = await script.ExecuteAsync(hook, context, []);
        var advisory = context.Messages.FirstOrDefault(message =>
            !message.DeveloperOnly && message.Kind == "toast" && message.Color == "red");
        if (advisory is not null)
            throw new ApiException(422, "source_photo_collector_notice", advisory.Text) { IsValidation = true };
        // The hook must be found, the collector called exactly once and a plan stored. Otherwise
        // the run is invalid.
        return execution.HookFound && host._calls == 1 && host._plan is { } plan
            ? new Options(plan, script.SourceHashes, captured)
            : throw SourcePhotoPlan.Invalid("Skrypt musi wywołać kolektor dokładnie raz.");
    }
    public object GetGlobal(string name) => name.Equals("ActiveHomeTableName", StringComparison.OrdinalIgnoreCase)
        ? _table : throw SourcePhotoPlan.Invalid("Nieobsługiwana zmienna kolektora.");
    public object Invoke(string name, IReadOnlyList<object> arguments)
    {
        string Text(int index) => Convert.ToString(arguments[index], CultureInfo.InvariantCulture) ?? "";
        // SetGetFormChange is allowed only after a plan exists and only with "1". CloudInfo
        // answers only "panel", with "". The collector's third argument defaults to "{}".
        return name.ToLowerInvariant() switch
        {
            "getformid" => decimal.Parse(_formId, CultureInfo.InvariantCulture),
            "setgetformchange" when _plan is not null && Text(0) == "1" => PascalNil.Instance,
            "lang" => Translate(Text(0), Text(1)),
            "langparam" => $"{Text(0)}={Text(1)}",
            "getsymbolnext" when _readNumber is not null => _readNumber(arguments),
            "langjsonvalue" => System.Text.Json.JsonEncodedText.Encode(Text(0)).ToString(),
            "cloudinfo" when Text(0).Equals("panel", StringComparison.OrdinalIgnoreCase) => "",
            "cloudmultiaddphotorecord" => Collect(Text(0), Text(1), arguments.Count == 3 ? Text(2) : "{}"),
            _ => throw SourcePhotoPlan.Invalid("Nieobsługiwana operacja źródłowego kolektora.")
        };
    }
    /// <summary>
    /// A "name=value" parameter replaces "{name}" in the text. For example, Translate("Max {n}",
    /// "n=5") returns "Max 5". With no '=' or a leading '=', the text comes back unchanged.
    /// LangParam builds exactly this parameter format.
    /// </summary>
    private static string Translate(string text, string parameter)
    {
        var split = parameter.IndexOf('=');
        return split <= 0 ? text : text.Replace("{" + parameter[..split] + "}",
            parameter[(split + 1)..], StringComparison.Ordinal);
    }
    private object Collect(string target, string fields, string settings)
    {
        // The call is counted before the plan is read, so a second call fails even when the first
        // one threw inside SourcePhotoPlan.Read.
        if (++_calls != 1) throw SourcePhotoPlan.Invalid("Skrypt musi wywołać kolektor dokładnie raz.");
        _plan = SourcePhotoPlan.Read(_table, target, fields, settings);
        return PascalNil.Instance;
    }
    /// <summary>
    /// Declares only the collector surface. Invoke still refuses any declared name whose guard
    /// fails.
    /// </summary>
    internal static readonly PascalHostCapabilities Capabilities = new()
    {
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["CloudMultiAddPhotoRecord"] = new("void", 2, 3, true), ["GetFormID"] = new("integer", 0, 0, true),
            ["SetGetFormChange"] = new("void", 1, 1, true), ["CloudInfo"] = new("string", 1, 1, true),
            ["Lang"] = new("string", 2, 2, true), ["LangParam"] = new("string", 2, 2, true),
            ["GetSymbolNext"] = new("string", 1, 3, true), ["LangJSONValue"] = new("string", 1, 1, true)
        },
        Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["ActiveHomeTableName"] = "string" }
    };
}
