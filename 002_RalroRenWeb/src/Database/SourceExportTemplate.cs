using System.Text;

namespace RalroRen.Web.Database;

/// <summary>
/// Text helpers of the template exports: {name} placeholders and CSV field escaping.
/// </summary>
internal static class SourceExportTemplate
{
    /// <summary>
    /// A CSV field is written between double quotes, so a quote inside it is doubled.
    /// </summary>
    internal static string Csv(string value) => value.Replace("\"", "\"\"", StringComparison.Ordinal);

    /// <summary>
    /// Replaces every {name} whose name has a value; other braces, such as {expression:...}, are
    /// left for the writer that evaluates them.
    /// </summary>
    internal static string Expand(string text, IReadOnlyDictionary<string, string> values)
    {
        var result = new StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var open = text.IndexOf('{', index);
            var close = open < 0 ? -1 : text.IndexOf('}', open + 1);
            if (close < 0)
            {
                result.Append(text, index, text.Length - index);
                break;
            }
            result.Append(text, index, open - index);
            var name = text[(open + 1)..close];
            if (values.TryGetValue(name, out var value))
            {
                result.Append(value);
                index = close + 1;
            }
            else
            {
                result.Append('{');
                index = open + 1;
            }
        }
        return result.ToString();
    }
}
