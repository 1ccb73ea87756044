/*
 * Turns a summary template written as HTML-like markup into a list of formatted text runs, with
 * numeric field values filled in. `Parse` rewrites the template into XML first. `Render` then
 * walks the XML tree, drops elements whose `if*` conditions are rejected for the given license and
 * permissions, and replaces `%key%` placeholders with values from `Number`. `Requirements` and
 * `Fields` scan the same template for its conditions and field keys. Any oversized, malformed or
 * unsupported template fails with a 422 `ApiException`.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
namespace RalroRen.Web.Forms;
public static class SourceTableSummaryFormatting
{
    /// <summary>
    /// Matches text between two percent signs that is 1 to 512 characters long and contains no
    /// percent sign or line break; group 1 is the field key.
    /// </summary>
    private const string Placeholder = @"%([^%\r\n]{1,512})%";

    private static XElement Parse(string template)
    {
        if (template.Length > 32768) throw new ApiException(422, "summary_template", "Opis podsumowania jest zbyt duży.");
        // Brackets are rewritten before parsing, and &nbsp; becomes a space because XML has no
        // such entity.
        var normalized = template
            .Replace("[[", "<", StringComparison.Ordinal)
            .Replace("]]", ">", StringComparison.Ordinal)
            .Replace("&nbsp;", " ", StringComparison.Ordinal);
        // Only the tag name right after `<` or `</` is lowercased, so `<B>` becomes `<b>` while
        // attribute names and values keep their case for the later name checks.
        normalized = Regex.Replace(normalized, @"(<\/?)([A-Za-z][A-Za-z0-9]*)(?=[\s/>])", m => m.Groups[1].Value + m.Groups[2].Value.ToLowerInvariant());
        // An unclosed HTML-style `br` would make the XML parse fail, so it is rewritten as
        // self-closing.
        normalized = Regex.Replace(normalized, @"<br\s*>", "<br />", RegexOptions.IgnoreCase);
        // The synthetic root lets templates with bare text or several top-level elements parse,
        // and `Render` accepts `summary` as a name for this reason.
        try { return XElement.Parse("<summary>" + normalized + "</summary>"); }
        catch (XmlException) { throw new ApiException(422, "summary_template", "Niepoprawne znaczniki źródłowego podsumowania."); }
    }

    public static IReadOnlyList<NavigationCondition> Requirements(string? template)
    {
        if (string.IsNullOrWhiteSpace(template)) return [];
        try
        {
            // The child marker is removed so both halves are scanned, and every `if*` attribute is
            // collected at any depth, whether or not the conditions around it would hold.
            return Parse(template.Replace("@#@", " ", StringComparison.Ordinal)).DescendantsAndSelf().Attributes()
                .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                .Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray();
        }
        catch (ApiException) { return []; }
    }

    /// <summary>
    /// Case-insensitive duplicates keep the first spelling: `%Sum% %SUM%` gives just "Sum".
    /// </summary>
    public static IReadOnlyList<string> Fields(string template) => Regex.Matches(template, Placeholder)
        .Select(match => match.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Rescales the value to a fixed number of decimals with half-up rounding of its magnitude,
    /// then groups thousands with spaces and uses a comma as the decimal mark.
    /// </summary>
    public static string Number(string text, int precision = 2)
    {
        if (string.IsNullOrWhiteSpace(text)) text = "0";
        var match = Regex.Match(text, @"\A(?<sign>[+-]?)(?<whole>[0-9]+)(?:\.(?<fraction>[0-9]*))?(?:[eE](?<exponent>[+-]?[0-9]+))?\z");
        // Text that is not a plain decimal, such as ".5" or "1,5", comes back unformatted.
        if (!match.Success) return text;
        var fraction = match.Groups["fraction"].Value;
        var whole = match.Groups["whole"].Value;
        var exponent = match.Groups["exponent"].Success ? int.Parse(match.Groups["exponent"].Value, CultureInfo.InvariantCulture) : 0;
        // These bounds limit the size of the `BigInteger` parse and of the power of ten.
        if (Math.Abs(exponent) > 100 || whole.Length + fraction.Length > 512) throw new ApiException(422, "summary_number", "Wartość podsumowania przekracza obsługiwany zakres.");
        // Gives the number of decimals carried by the concatenated digits: "1.5e3" gives 1 - 3 =
        // -2 and digits 15, so the scale at precision 2 is 4, which yields 150000 and the result
        // "1 500,00".
        var decimalPlaces = fraction.Length - exponent;
        var digits = BigInteger.Parse(whole + fraction, CultureInfo.InvariantCulture);
        var scale = precision - decimalPlaces;
        if (scale >= 0) digits *= BigInteger.Pow(10, scale);
        else
        {
            var divisor = BigInteger.Pow(10, -scale);
            // For "1234.565" at precision 2, 1234565 / 10 gives 123456 remainder 5, and 5 * 2 >=
            // 10 rounds this up to 123457, giving "1 234,57".
            digits = BigInteger.DivRem(digits, divisor, out var remainder) + ((remainder * 2 >= divisor) ? 1 : 0);
        }
        // Padding keeps at least one integer digit, so 5 at precision 2 becomes "005", which gives
        // "0,05".
        var grouped = digits.ToString(CultureInfo.InvariantCulture).PadLeft(precision + 1, '0');
        var integer = precision == 0 ? grouped : grouped[..^precision];
        integer = Regex.Replace(integer, @"\B(?=(?:[0-9]{3})+(?![0-9]))", " ");
        // The minus sign is dropped when rounding reaches zero: "-0.004" gives "0,00".
        var sign = match.Groups["sign"].Value == "-" && digits != 0 ? "-" : "";
        return sign + integer + (precision == 0 ? "" : "," + grouped[^precision..]);
    }

    public static SourceTableSummary Render(string template, IReadOnlyDictionary<string, string> values,
        NavigationPermissionContext permissions, LicenseStatus license, bool selected = false, string currency = "", long parentId = 1, int precision = 2, bool requireFields = false)
    {
        if (template.Length > 32768) throw new ApiException(422, "summary_template", "Opis podsumowania jest zbyt duży.");
        // A positive `parentId` keeps the text before the marker, otherwise the text after it is
        // kept; without a marker the whole template is used.
        var childMarker = template.IndexOf("@#@", StringComparison.Ordinal);
        if (childMarker >= 0) template = parentId > 0 ? template[..childMarker] : template[(childMarker + 3)..];
        var root = Parse(template);
        var parts = new List<SourceSummaryPart>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        void Walk(XNode node, bool bold, bool italic, bool underline, int? size)
        {
            // Every visited node counts toward the limit, including text nodes and the root.
            if (++count > 512) throw new ApiException(422, "summary_template", "Podsumowanie ma zbyt wiele elementów.");
            if (node is XText text)
            {
                var replaced = Regex.Replace(text.Value, Placeholder, m =>
                {
                    var key = m.Groups[1].Value;
                    used.Add(key);
                    if (requireFields && !values.ContainsKey(key))
                        throw new ApiException(422, "summary_alias", "Zapytanie podsumowania nie zwraca pola: " + key);
                    // A missing key is formatted from "" as zero, for example "0,00".
                    return SourceTableSummaryFormatting.Number(values.GetValueOrDefault(key) ?? "", precision);
                });
                // The currency token is substituted after the numbers, and whitespace runs
                // collapse to one space, so only `br` produces line breaks.
                replaced = Regex.Replace(replaced.Replace("$waluta$", currency, StringComparison.Ordinal), @"\s+", " ");
                if (replaced.Length > 0) parts.Add(new SourceSummaryPart(replaced, bold, italic, underline, size));
                return;
            }
            if (node is not XElement element) return;
            var conditions = element.Attributes().Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                .Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray();
            if (conditions.Any(c => !NavigationConditions.Known(c))) throw new ApiException(422, "summary_condition", "Nieobsługiwany warunek opisu podsumowania.");
            // A rejected condition skips the element and its whole subtree before the name check,
            // so an unsupported element under a failing condition does not throw.
            if (NavigationConditions.Rejection(conditions, license, permissions) is not null) return;
            var name = element.Name.LocalName.ToLowerInvariant();
            if (name is not ("summary" or "font" or "span" or "strong" or "em" or "br" or "b" or "i" or "u"))
                throw new ApiException(422, "summary_template", "Nieobsługiwany element opisu podsumowania: " + name);
            if (name == "br") { parts.Add(new SourceSummaryPart("\n")); return; }
            // Only an integer `size` on `font` changes the size, clamped so 40 becomes 28; any
            // other value keeps the inherited size.
            if (name == "font" && int.TryParse((string?)element.Attribute("size"), out var declared)) size = Math.Clamp(declared, 12, 28);
            foreach (XNode child in element.Nodes()) Walk(child, bold || name is "b" or "strong", italic || name is "i" or "em", underline || name == "u", size);
        }
        Walk(root, false, false, false, null);
        // Only values whose keys were referenced are returned, with keys compared
        // case-insensitively.
        return new SourceTableSummary(values.Where(p => used.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase), parts, selected)
        { Precision = precision, Currency = currency };
    }
}
