/*
 * Parses a table's afterload attribute once into date-difference assignments, checking every name
 * it uses against the form's fields, and later runs those assignments against an execution
 * context. The constructor accepts only statements of the form `field =
 * daysbetween|yearsbetween(a, b)` and rejects anything else with a 422 error. Apply turns each
 * operand into a DateTime and takes the absolute difference. It then writes the truncated whole
 * number back into the context's values as invariant text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed class SourceAfterLoad
{
    /// <summary>
    /// Parsed assignments in declaration order; empty when the attribute is missing or blank.
    /// </summary>
    private readonly Assignment[] _steps;
    private readonly IReadOnlyDictionary<string, FormField> _fields;

    public SourceAfterLoad(XElement table, XmlForm form)
    {
        string expression = (string?)table.Attribute("afterload") ?? "";
        // The lookup ignores case, so names in the expression match fields in any case, and two
        // form fields whose names differ only by case make the constructor throw.
        Dictionary<string, FormField> fields = new(StringComparer.OrdinalIgnoreCase);
        _fields = fields;
        // A blank expression returns before any field is indexed, so _fields stays empty and Apply
        // writes nothing.
        if (string.IsNullOrWhiteSpace(expression)) { _steps = Array.Empty<Assignment>(); return; }
        foreach (FormField field in form.Fields)
            if (!fields.TryAdd(field.Name, field)) throw Unsupported();
        List<Assignment> steps = new();
        foreach (string raw in expression.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each segment must match as a whole statement, and an operand is either a `:name:`
            // field reference or `#now#`, e.g. `Age = yearsbetween(:Born:, #now#)`.
            Match match = Regex.Match(raw, @"^(?<field>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?<function>daysbetween|yearsbetween)\(\s*(?<first>:[A-Za-z_][A-Za-z0-9_]*:|#now#)\s*,\s*(?<second>:[A-Za-z_][A-Za-z0-9_]*:|#now#)\s*\)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Allows at most 100 assignments, and a target that is not a form field is rejected
            // here.
            if (!match.Success || steps.Count >= 100 || !fields.TryGetValue(match.Groups["field"].Value, out FormField? target)) throw Unsupported();
            foreach (string group in new[] { "first", "second" })
                if (match.Groups[group].Value.StartsWith(':') && !fields.ContainsKey(match.Groups[group].Value.Trim(':'))) throw Unsupported();
            // Stores the form's own field name rather than the written one, so Values is keyed
            // with the field's casing; the function is lowered so Apply can compare it exactly.
            steps.Add(new(target.Name, match.Groups["function"].Value.ToLowerInvariant(), match.Groups["first"].Value, match.Groups["second"].Value));
        }
        _steps = steps.ToArray();
    }

    public void Apply(PascalExecutionContext context)
    {
        // Read once, so every `#now#` operand in every step sees the same instant.
        DateTime now = context.LocalNow();
        DateTime Date(string token)
        {
            if (token.Equals("#now#", StringComparison.OrdinalIgnoreCase)) return now;
            FormField field = _fields[token.Trim(':')];
            string stored = context.Values.GetValueOrDefault(field.Name, "");
            // Fields without the unix mask hold date text; masked fields hold epoch seconds.
            if (!SourceTemporalFields.UnixMask(field))
            {
                try { return PascalDates.Convert(stored); }
                catch (FormatException)
                {
                    throw new ApiException(422, "source_afterload_date", "Niepoprawna data obliczenia afterload: " + field.Caption);
                }
            }
            long seconds = SourceTemporalFields.Storage(field, stored);
            DateTimeOffset offset;
            try { offset = DateTimeOffset.FromUnixTimeSeconds(seconds); }
            catch (ArgumentOutOfRangeException) { throw Unsupported(); }
            // Takes the UTC clock value and clears the kind, so it subtracts as a plain date-time
            // against the other operand.
            return DateTime.SpecifyKind(offset.UtcDateTime, DateTimeKind.Unspecified);
        }
        foreach (Assignment step in _steps)
        {
            // Absolute, so operand order does not matter; e.g. 800 days gives yearsbetween
            // 800/365.25 ≈ 2.19, written as "2", and 1.5 days gives daysbetween "1".
            double difference = Math.Abs((Date(step.First) - Date(step.Second)).TotalDays);
            context.Values[step.Field] = Math.Truncate(step.Function == "yearsbetween" ? difference / 365.25 : difference)
                .ToString(CultureInfo.InvariantCulture);
        }
    }

    private static ApiException Unsupported() => new(422, "source_afterload_unsupported",
        "Nieobsługiwana deklaracja obliczenia afterload XML.");
    private sealed record Assignment(string Field, string Function, string First, string Second);
}
