/*
 * Parses a form-variant condition of the form "#if#field#variant|variant..." into a field name and
 * an ordered list of variant identifiers, then picks one variant from a stored value. Variant 0 is
 * the default for new records and for non-integer values. Integer values are shifted by one before
 * indexing, and any malformed condition or out-of-range index raises a 422 ApiException.
 */
using System.Globalization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public sealed record SourceFormVariant(string Field, IReadOnlyList<string> Variants)
{ public string Default => Variants[0];
    public static SourceFormVariant Parse(string value)
    {
        if (!value.StartsWith("#if#", StringComparison.Ordinal)) return null;
        // The field name starts at index 4, after the prefix. A separator below 5 means no closing
        // '#' was found or the field is empty.
        int separator = value.IndexOf('#', 4);
        if (separator < 5) throw Invalid();
        string field = value[4..separator];
        if (field.Split('.').Length is < 1 or > 2 || !field.Split('.').All(FormCatalog.ValidIdentifier))
            throw Invalid();
        // Each part may carry a "label?" prefix, and only the text after the first '?' is kept.
        // For example, "x ? B | C" gives ["B", "C"].
        string[] variants = [.. value[(separator + 1)..].Split('|')
            .Select(part => part.Contains('?') ? part[(part.IndexOf('?')+1)..].Trim() : part.Trim())];
        if (variants.Length is < 1 or > 256 || variants.Any(v => !FormCatalog.ValidIdentifier(v)))
            throw Invalid();
        return new(field, variants);
    }
    public string Resolve(string value, bool isNew)
    { if (isNew || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
            return Default;
        // Widening to long keeps int.MaxValue + 1 from overflowing. An index of -1 selects
        // Variants[0], and 0 selects Variants[1].
        long variant = (long)index + 1;
        if (variant < 0 || variant >= Variants.Count) throw Invalid();
        return Variants[(int)variant]; }
    private static ApiException Invalid() => new(422, "form_variant_invalid",
        "Nieobsługiwany warunek wyboru wariantu formularza lub wartość poza jego zakresem.");
}
