/*
 * Links legacy child forms to parent records, and builds a new child form's defaults from a
 * semicolon-separated template by substituting :name: tokens with parent values. It also
 * recognizes particular buttons on the dk_rejestr_umow:default form. For the invoice and order
 * hooks, it checks that the module's Pascal hook has the expected shape before wrapping it in a
 * FormLifecycleEvent. The order hook also gets a fingerprint of the script sources and a test of
 * whether the saved record still equals its captured baseline.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
namespace RalroRen.Web.Forms;

public static class SourceContextRelation
{
    /// <summary>
    /// Matches a name between colons, with an optional leading dollar, so both ":id:" and "$:id:"
    /// yield the name "id".
    /// </summary>
    private static readonly Regex Tokens = new(@"\$?:(?<name>[A-Za-z_][A-Za-z0-9_]*):", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null rather than throwing on any unusable input. The child column comes from the
    /// first column of the compiled predicate and is linked to the parent's "id".
    /// </summary>
    public static LegacyParentLink? TryLink(string parent, string child, string where)
    {
        if (!FormCatalog.ValidIdentifier(parent) || child is null || !FormCatalog.ValidIdentifier(child) || child.StartsWith("view_", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Names are de-duplicated case-insensitively; a clause with no tokens or more than 64
        // distinct ones gives no link.
        var references = Tokens.Matches(where).Select(match => match.Groups["name"].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (references.Length is 0 or > 64)
        {
            return null;
        }
        // Every token is bound to this one fresh object, so ReferenceEquals below shows that at
        // least one compiled parameter came from a token and not from a literal.
        var marker = new object();
        try
        {
            var plan = NavigationPredicate.Compile(where, child, null, references.ToDictionary(name => name, _ => marker, StringComparer.OrdinalIgnoreCase), false);
            if (!plan.ContextBound || !plan.Parameters.Any(parameter => ReferenceEquals(parameter.Value, marker)) || plan.Columns.Count == 0)
            {
                return null;
            }
            return new(parent, "id", child, plan.Columns[0], ":context:", null);
        }
        catch (ApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null parent values become empty strings. "id" and "relid" are assigned after the copy, so
    /// they override parent fields with those names in any letter case.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> Values(string id, IReadOnlyDictionary<string, string?> values)
    {
        var result = values.ToDictionary(pair => pair.Key, pair => (object?)(pair.Value ?? ""), StringComparer.OrdinalIgnoreCase);
        result["id"] = id;
        result["relid"] = id;
        return result;
    }

    /// <summary>
    /// For example "a=:id:;b=x" with id "7" gives a="7" and b="x". Keys are case-insensitive, so a
    /// repeated key keeps its last value. Every rejection is an ApiException with status 422.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Defaults(string text, string id, IReadOnlyDictionary<string, string?> parentValues, bool literalFieldValues = false)
    {
        if (text.Length > 32000)
        {
            throw new ApiException(422, "child_defaults_invalid", "Parametry nowego formularza przekraczają limit.");
        }
        var values = Values(id, parentValues);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting at the first '=' only lets the value itself contain '='.
            var kv = part.Split('=', 2);
            if (kv.Length != 2 || !FormCatalog.ValidIdentifier(kv[0].Trim()))
            {
                throw new ApiException(422, "child_defaults_invalid", "Niepoprawne parametry nowego formularza w XML.");
            }
            if (kv[0].Trim().Equals("runfnc", StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiException(422, "child_defaults_unsupported", "Polecenie runfnc w parametrach nowego formularza wymaga adaptera wykonania.");
            }
            var sourceExpression = kv[1].Trim();
            if (sourceExpression.StartsWith("$$", StringComparison.Ordinal))
            {
                throw new ApiException(422, "child_defaults_unsupported", "Parametr wyświetlanej etykiety wymaga mapy opcji pola rodzica.");
            }
            // A token with no matching value is put back as ":name:". If the whole result then
            // starts with a colon, it is cleared below, so "x=:brak:" gives x="". A text such as
            // "abc:brak:" keeps the unresolved token.
            var value = Tokens.Replace(sourceExpression, match => values.TryGetValue(match.Groups["name"].Value, out var current)
                ? Convert.ToString(current, System.Globalization.CultureInfo.InvariantCulture) ?? ""
                : ":" + match.Groups["name"].Value + ":");
            if (value.StartsWith(':'))
            {
                value = "";
            }
            // Applies only when the substituted value looks like a default expression. If the
            // template with its tokens removed differs from the template, it had at least one
            // token. If that remaining literal text is not itself such an expression, the
            // expression came from parent data, so it is encoded with PascalBinaryText.
            if (literalFieldValues && (SourceFormDefaults.Supported(value) || SourceFormDefaults.NeedsAdapter(value)))
            {
                var literal = Tokens.Replace(sourceExpression, "");
                if (literal != sourceExpression && !SourceFormDefaults.Supported(literal) && !SourceFormDefaults.NeedsAdapter(literal))
                {
                    value = PascalBinaryText.Encode(value);
                }
            }
            result[kv[0].Trim()] = value;
        }
        return result;
    }
}
internal static class SourceContractInvoice
{
    internal const string Hook = "mnUtworzFakture";
    /// <summary>
    /// True only for the btn4 button item whose $button is dodajDok, in either contract register
    /// module, with the hook named case-insensitively.
    /// </summary>
    internal static bool Matches(XmlForm form, LegacyFormLayoutAction? button, string hook) => form is not null
        && form.Key == "dk_rejestr_umow:default"
        && (form.Module is "03_rejestr_umow_aps" or "03_rejestr_umow_user")
        && button?.Kind == "xml-button-item" && button.Name == "btn4"
        && button.Attributes.GetValueOrDefault("$button") == "dodajDok"
        && hook.Equals(Hook, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns null unless the hook exists in unit dk_rejestr_umow with no arguments and an
    /// analysis the runtime supports. The resulting event carries the single script and the
    /// ContractInvoice flag.
    /// </summary>
    internal static FormLifecycleEvent? Prepare(PascalRuntime runtime)
    {
        var script = runtime.PrepareModuleScript("03_rejestr_umow", "scripts_rejestr.pas", Hook);
        if (script is null || !script.Analysis.IsSupported || !script.HookSignatures.TryGetValue(Hook, out var signature)
            || signature.ArgumentCount != 0
            || !signature.UnitName.Equals("dk_rejestr_umow", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var calls = script.InspectNativeCalls([Hook]);
        // Requires at least one OpenForm call with exactly four literal arguments: dk_faktury,
        // idsprzedazowa, "0", and a null fourth entry.
        if (!calls.Any(call => call.Name.Equals("OpenForm", StringComparison.OrdinalIgnoreCase) && call.LiteralArguments is { Count: 4 } values
            && values[0] == "dk_faktury"
            && values[1] == "idsprzedazowa"
            && values[2] == "0"
            && values[3] is null))
        {
            return null;
        }
        return new(
            [new(signature.UnitName, script)],
            [Hook],
            Array.Empty<object>())
        { ContractInvoice = true };
    }
}
internal static class SourceContractLineCopy
{
    internal const string Hook = "WczytajPozycjeUmowy";
    /// <summary>
    /// The aps module triggers through the btn5 button item with $button dodajDok, the user module
    /// through the plain xml-button button2. This class has no Prepare step.
    /// </summary>
    internal static bool Matches(XmlForm form, LegacyFormLayoutAction? button, string hook) => form.Key == "dk_rejestr_umow:default"
        && hook.Equals(Hook, StringComparison.OrdinalIgnoreCase)
        && ((form.Module == "03_rejestr_umow_aps" && button?.Kind == "xml-button-item" && button.Name == "btn5"
            && button.Attributes.GetValueOrDefault("$button") == "dodajDok")
            || (form.Module == "03_rejestr_umow_user" && button?.Kind == "xml-button" && button.Name == "button2"));
}
internal static class SourceContractOrder
{
    internal const string Hook = "mnUtworzZlecenie";
    /// <summary>
    /// Accepts either the btn3 button item with $button dodajDok or the record-menu button
    /// popupOpcje_mnUtworzZlecenie.
    /// </summary>
    internal static bool Matches(XmlForm form, LegacyFormLayoutAction? button, string hook) => form.Key == "dk_rejestr_umow:default"
        && (form.Module == "03_rejestr_umow_aps" || form.Module == "03_rejestr_umow_user")
        && hook.Equals(Hook, StringComparison.OrdinalIgnoreCase)
        && ((button?.Kind == "xml-button-item" && button.Name == "btn3"
            && button.Attributes.GetValueOrDefault("$button") == "dodajDok")
            || (button?.Kind == "xml-button" && button.Name == "popupOpcje_mnUtworzZlecenie"
                && button.Attributes.GetValueOrDefault("$record-menu") == "true"));
    internal static FormLifecycleEvent? Prepare(PascalRuntime runtime)
    {
        var script = runtime.PrepareModuleScript("03_rejestr_umow", "scripts_rejestr.pas", Hook);
        if (script is null || !script.Analysis.IsSupported || !script.HookSignatures.TryGetValue(Hook, out var signature)
            || signature.ArgumentCount != 0 || !signature.UnitName.Equals("dk_rejestr_umow", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var calls = script.InspectNativeCalls([Hook]);
        // Both calls must be present: a SaveForm with no arguments, and an OpenForm of
        // dk_zleceniasprawy with literals "", "0" and a null fourth entry.
        if (!calls.Any(call => call.Name.Equals("SaveForm", StringComparison.OrdinalIgnoreCase) && call.ArgumentCount == 0)
            || !calls.Any(call => call.Name.Equals("OpenForm", StringComparison.OrdinalIgnoreCase)
                && call.LiteralArguments is { Count: 4 } values && values[0] == "dk_zleceniasprawy"
                && values[1] == "" && values[2] == "0" && values[3] is null))
        {
            return null;
        }
        return new(
            [new(signature.UnitName, script)], [Hook], Array.Empty<object>())
        { ContractOrder = true };
    }
    internal static string SourceState(FormLifecycleEvent action)
    {
        // Single throws unless the event holds exactly one script, which Prepare guarantees.
        var script = action.Scripts.Single().Script;
        // Sorting the hashes by key makes the serialized JSON, and so the uppercase hex SHA-256,
        // independent of dictionary order.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            script.SourceHashes.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))));
    }
    /// <summary>
    /// True only for a valid physical record with no pending reports, while the active host call is
    /// this hook in dk_rejestr_umow and a baseline was captured. Every persisted, editable field
    /// must then compare equal to its baseline, with missing entries read as "".
    /// </summary>
    internal static bool SavedUnchanged(XmlForm form, PascalExecutionContext context)
        => SourceListRow.ValidPhysical(context.RecordId)
            && context.PendingReports.Count == 0 && context.ActiveHostCallSite is { UnitName: "dk_rejestr_umow", Routine: Hook }
            && context.HostValues.ContainsKey("native:baselineCaptured")
            && form.Fields.Where(field => field.Persist && !field.ReadOnly)
                .All(field => SourcePrintMenuPolicy.ValuesEqual(field,
                    context.HostValues.GetValueOrDefault("native:baseline:" + field.Name, ""),
                    context.Values.GetValueOrDefault(field.Name, "")));
}
