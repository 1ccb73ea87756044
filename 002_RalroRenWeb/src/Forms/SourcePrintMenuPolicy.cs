/*
 * Decides whether two text values of a form field count as equal, comparing numeric field types by
 * value so spellings such as 007 and 7, or 1,50 and 1.5, match.
 */
namespace RalroRen.Web.Forms;

public static class SourcePrintMenuPolicy
{
    internal static bool ValuesEqual(FormField field, string before, string after)
    {
        if (before == after) return true;

        string? left = Comparable(field, before);
        return left != null && left == Comparable(field, after);
    }

    private static string? Comparable(FormField field, string value)
    {
        bool integer = field.Type is "int" or "integer" or "bigint" or "smallint" or "tinyint";
        // Non-numeric types and empty values yield null, which ValuesEqual treats as unequal
        // unless the strings were identical.
        if (value.Length == 0 || !integer && field.Type is not "double" and not "float" and not "decimal" and not "currency" and not "numeric")
            return null;
        // Only integers are trimmed; a decimal with surrounding spaces fails the pattern.
        if (integer) value = value.Trim();

        string pattern = integer ? @"\A[+-]?[0-9]+\z" : @"\A[+-]?(?:[0-9]+(?:[.,][0-9]*)?|[.,][0-9]+)\z";
        if (!System.Text.RegularExpressions.Regex.IsMatch(
            value, pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return null;

        bool negative = value.StartsWith('-');
        string[] parts = value.TrimStart('+', '-').Replace(',', '.').Split('.');
        string whole = parts[0].TrimStart('0');
        if (whole.Length == 0) whole = "0";

        string fraction = parts.Length == 2 ? parts[1].TrimEnd('0') : "";
        // The sign survives only for nonzero results, so -0,00 and 0 both become 0.
        return (negative && (whole != "0" || fraction.Length > 0) ? "-" : "") + whole + (fraction.Length == 0 ? "" : "." + fraction);
    }
}
