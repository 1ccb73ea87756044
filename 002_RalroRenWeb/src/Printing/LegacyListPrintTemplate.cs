/*
 * Renders a list print template into one string. Text outside each {beginrow}…{endrow} block is
 * filled once from globals, and each block body is repeated for every row, with row values taking
 * precedence over globals. {_list_} inserts standardHtml as is, while other values are
 * HTML-encoded. Oversized input or output and malformed blocks raise a 422 error.
 */
using System.Text;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Printing;

public static class LegacyListPrintTemplate
{
    /// <summary>
    /// Names start with a letter or underscore and may contain dots. Matching times out after one
    /// second.
    /// </summary>
    private static readonly Regex Tokens = new(@"\{(?<name>[\p{L}_][\p{L}\p{N}_.]*)(?<nl>\|nl2br)?\}", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public static string Render(string template, IReadOnlyList<IReadOnlyDictionary<string, string>> rows, IReadOnlyDictionary<string, string> globals, string standardHtml)
    {
        if (template.Length > 2_000_000 || rows.Count > 5_000) throw Failure("size", "Szablon lub lista przekracza limit wydruku (5000 rekordów).");
        var output = new StringBuilder();
        var appended = (string text) =>
        {
            // The long cast avoids int overflow. The check runs before appending, so output stays
            // within 8,000,000 characters.
            if ((long)output.Length + text.Length > 8_000_000) throw Failure("size", "Wydruk przekracza limit 8 MB. Zawęź filtry.");
            output.Append(text);
        };
        var replace = (string text, IReadOnlyDictionary<string, string>? row, int index) => Tokens.Replace(text, match =>
        {
            var name = match.Groups["name"].Value;
            if (name == "_list_") return standardHtml;
            // Inside rows, "lp" is the 1-based row number; outside rows it falls back to globals.
            // A key missing from the row also falls back to globals.
            var value = (name == "lp" && row != null ? index.ToString(System.Globalization.CultureInfo.InvariantCulture) : row?.GetValueOrDefault(name)) ?? globals.GetValueOrDefault(name);
            if (value == null) return "";
            var encoded = System.Net.WebUtility.HtmlEncode(value);
            // CRLF and CR are normalized first, so "a\r\nb" becomes "a<br />b" with a single
            // break.
            return match.Groups["nl"].Success ? encoded.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "<br />") : encoded;
        });

        var search = 0;
        while (true)
        {
            var begin = template.IndexOf("{beginrow}", search, StringComparison.Ordinal);
            var end = template.IndexOf("{endrow}", search, StringComparison.Ordinal);
            if (begin < 0)
            {
                if (end >= 0) throw Failure("blocks", "Brak początku bloku beginrow w szablonie listy.");
                appended(replace(template[search..], null, 0));
                break;
            }
            // This also catches end = -1, meaning no {endrow} follows.
            if (end < begin) throw Failure("blocks", "Brak końca bloku endrow w szablonie listy.");
            var nested = template.IndexOf("{beginrow}", begin + 10, StringComparison.Ordinal);
            if (nested >= 0 && nested < end) throw Failure("blocks", "Zagnieżdżony blok beginrow nie jest obsługiwany przez stary wydruk listy.");
            appended(replace(template[search..begin], null, 0));
            // 10 and 8 are the lengths of "{beginrow}" and "{endrow}".
            var rowTemplate = template[(begin + 10)..end];
            for (var i = 0; i < rows.Count; i++) appended(replace(rowTemplate, rows[i], i + 1));
            search = end + 8;
        }
        return output.ToString();
    }

    private static ApiException Failure(string code, string message) => new(422, "list_print_" + code, message, null);
}
