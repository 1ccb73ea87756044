/*
 * Lets Pascal print scripts put preview buttons into rendered HTML. Create registers a call under
 * a random id and returns an empty span marker. Extract later removes every marker and collects
 * the registered calls in the order their markers first appear. Arguments fits a call's stored
 * text to the target function's signature, and ContinueFrom carries earlier registrations into a
 * new instance under the same 32-button cap. SourcePrintHooks runs a named hook in each script
 * that declares it, records every run and returns the last result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Printing;

internal sealed partial class SourcePreviewActions
{
    /// <summary>
    /// Keyed by the 32-digit id from Create; ordinal comparison matches the marker text exactly.
    /// </summary>
    private readonly Dictionary<string, SourcePreviewCall> _calls = new(StringComparer.Ordinal);

    /// <summary>
    /// Accepts only lowercase hex, which is exactly what Guid format "N" produces, so every marker
    /// from Create matches.
    /// </summary>
    [GeneratedRegex(@"<span data-meteoryt-preview-action=""([0-9a-f]{32})""></span>", RegexOptions.CultureInvariant)]
    private static partial Regex Marker();

    internal string Create(IReadOnlyList<object> arguments)
    {
        // Label and handler are positional and required; color and argument are optional and
        // default to empty.
        var label = PascalDatabaseHost.Text(arguments[0]);
        var handler = PascalDatabaseHost.Text(arguments[1]).Trim();
        var color = arguments.Count > 2 ? PascalDatabaseHost.Text(arguments[2]) : "";
        var passed = arguments.Count > 3 ? PascalDatabaseHost.Text(arguments[3]) : "";
        if (!FormCatalog.ValidIdentifier(handler))
            throw new ApiException(422, "source_preview_handler", "Przycisk podglądu wymaga nazwy jednej funkcji Pascala.");
        // The count is checked before adding, so one instance holds at most 32 calls; with 32
        // registered, the next Create throws.
        if (string.IsNullOrWhiteSpace(label) || label.Length > 300 || passed.Length > 32768 || _calls.Count >= 32)
            throw new ApiException(422, "source_preview_button_limit", "Przycisk podglądu ma pusty lub za długi opis, za długi argument lub przekroczono limit przycisków.");
        var id = Guid.NewGuid().ToString("N");
        // The color is trimmed and lowercased first, so " Orange " becomes "warning"; an empty or
        // unknown color gives "secondary".
        var variant = color.Trim().ToLowerInvariant() switch {
            "green" or "success" => "success",
            "red" or "danger" => "danger",
            "warning" or "orange" => "warning",
            "primary" or "blue" or "info" => "primary",
            _ => "secondary"
        };
        _calls.Add(id, new(new(id, label, variant), handler, passed));
        return $"<span data-meteoryt-preview-action=\"{id}\"></span>";
    }

    internal string Extract(string html, out IReadOnlyList<SourcePreviewCall> calls)
    {
        var found = new List<SourcePreviewCall>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Every marker becomes an empty string, known or not. Unknown ids add no call, and seen
        // keeps a repeated marker from listing its button twice.
        var output = Marker().Replace(html, match => {
            var id = match.Groups[1].Value;
            if (seen.Add(id) && _calls.TryGetValue(id, out var call))
                found.Add(call);
            return "";
        });
        calls = found;
        return output;
    }

    internal void ContinueFrom(SourcePreviewActions previous)
    {
        // TryAdd keeps this instance's entry when both hold the same id. The limit is checked only
        // after merging, so the merged entries stay even when it throws.
        foreach (var action in previous._calls)
            _calls.TryAdd(action.Key, action.Value);
        if (_calls.Count > 32)
            throw new ApiException(422, "source_preview_button_limit", "Przekroczono limit przycisków podglądu.");
    }

    internal static object?[] Arguments(PascalHookSignature signature, SourcePreviewCall call)
    {
        if (signature.ArgumentCount == 0)
            return Array.Empty<object?>();
        // Only a single by-value parameter can take the stored argument.
        if (signature.ArgumentCount == 1 && !signature.Parameters[0].ByReference)
        {
            var kind = signature.Parameters[0].Type.ToLowerInvariant();
            if (kind is "string" or "ansistring" or "widestring" or "variant")
                return [call.Argument];
            // The text is parsed with the invariant culture and passed as decimal; "42" becomes
            // 42m, while "4.2" fails and falls through to the exception.
            if (kind == "integer" && int.TryParse(call.Argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                return [(decimal)number];
        }
        throw new ApiException(422, "source_preview_signature", $"Funkcja {call.Handler} wymaga sygnatury bez argumentów albo jednego argumentu tekstowego lub Integer.");
    }
}

internal sealed class SourcePrintHooks(IReadOnlyList<FormPreparedScript> scripts, PascalExecutionContext context, List<HookRun> runs
    , bool nativeHost) : ILegacyPrintHookHost
{
    public bool FunctionExists(string name) => scripts.Any(script => script.Script.HookSignatures.ContainsKey(name));

    public async ValueTask<string> InvokeAsync(string name, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var result = "";
        // Scripts run in list order and each result overwrites the last. The return value is
        // therefore the last declaring script's result, or empty when no script declares the hook.
        foreach (var script in scripts.Where(script => script.Script.HookSignatures.ContainsKey(name)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Native hosting converts the arguments to the hook's signature; otherwise they pass
            // as plain strings.
            var call = nativeHost
                ? NativePrintHookArguments.Resolve(script.Script.HookSignatures[name], arguments)
                : arguments.Cast<object?>().ToArray();
            var execution = await script.Script.ExecuteAsync(name, context, call);
            runs.Add(new(name, script.Name, execution.Result));
            result = execution.Result;
        }
        return result;
    }
}

internal sealed record SourceDefaultPrintSnapshot(SourceRecordPrintResult Rendered, IReadOnlyList<string> Warnings)
{
    internal string? MailRecipient { get; init; }
}

public sealed record SourcePrintDocument(string JobId, string Title, string Html, string Mode
    , IReadOnlyList<string> Warnings, IReadOnlyList<LegacyTemplateSourceInfo> Sources)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so serialization always writes an array.
    /// </summary>
    public IReadOnlyList<string> MissingValuePaths { get; init; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SourcePreviewAction>? Actions { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool InformationOnly { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CanPrepareMail { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CanPrintDuplicate { get; init; }
    /// <summary>
    /// Because the property is internal, System.Text.Json skips it by default, so handler names and
    /// arguments stay out of the serialized document.
    /// </summary>
    internal IReadOnlyList<SourcePreviewCall> PreviewCalls { get; init; } = [];
}
