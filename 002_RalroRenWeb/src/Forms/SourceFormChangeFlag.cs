using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Records the form-change effect requested by an imported form script. Only 0 and 1
// are accepted: 0 publishes a snapshot of the exposed form fields together with the
// change, 1 only marks the form as changed. Other values are ignored.
internal static class SourceFormChangeFlag
{
    internal const string Effect = "ui:FormChangeFlag";

    internal static object Set(PascalExecutionContext context, XmlForm form, object value)
    {
        var trimmed = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        var match = Regex.Match(trimmed, @"\A\s*(?<sign>[+-]?)(?:0[xX](?<hex>[0-9a-fA-F]+)|(?<decimal>[0-9]+))",
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        var digits = match.Groups["hex"].Success ? match.Groups["hex"].Value : match.Groups["decimal"].Value;
        // The prefix is checked on the unsigned text, so "0x" with no hex digits is rejected
        // instead of parsing as decimal 0.
        var unsigned = trimmed.TrimStart().TrimStart('+', '-');
        if (!match.Success || unsigned.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            !match.Groups["hex"].Success ||
            !long.TryParse(digits, match.Groups["hex"].Success ? NumberStyles.HexNumber : NumberStyles.None,
                CultureInfo.InvariantCulture, out var number) || number < 0)
            return PascalNil.Instance;
        // Negation runs after the non-negative parse, so "-1" becomes -1 and the unsigned cast
        // below turns it into a huge value that is rejected.
        if (match.Groups["sign"].Value == "-") number = -number;
        // Only 0 and 1 survive; "-0" is 0 and publishes a snapshot.
        if ((ulong)number > 1)
            return PascalNil.Instance;
        // Only fields that are exposed and already present in context.Values are published;
        // duplicate names differing only by case collapse to one entry.
        Dictionary<string, string?>? changeValues = number == 0
            ? form.Fields.Where(field => SourcePrivateFields.Expose(form, field.Name) &&
                    (!SourceSetupForms.Supports(form) || SourceSetupForms.Expose(form, field.Name)))
                .Select(field => field.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(context.Values.ContainsKey)
                .ToDictionary(name => name, name => context.Values[name], StringComparer.OrdinalIgnoreCase)
            : null;
        // The revision continues from the previous payload, so repeated calls in one run give 1,
        // 2, 3 and so on.
        long revision = context.HostValues.TryGetValue(Effect, out var currentPayload)
            ? JsonSerializer.Deserialize<Command>(currentPayload!, Json)!.Revision : 0;
        // The revision is a counter, not a value that can wrap; fail explicitly
        // at the ceiling rather than silently presenting an older form state.
        if (revision >= 9_007_199_254_740_990)
            throw new ApiException(422, "form_change_limit",
                "Przekroczono licznik zmian otwartego formularza. Otwórz go ponownie.");
        // A fresh token is issued on every call, so two requests with the same flag still differ.
        context.HostValues[Effect] = JsonSerializer.Serialize(
            new Command(Guid.NewGuid().ToString("N"), number == 1, changeValues, revision + 1), Json);
        return PascalNil.Instance;
    }

    internal sealed record Command(string Token, bool Changed,
        IReadOnlyDictionary<string, string?>? Values, long Revision);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
