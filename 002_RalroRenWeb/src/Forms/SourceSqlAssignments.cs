/*
 * Checks the assignment list of an SQL SET clause and returns the assigned column names. It splits
 * the text at commas outside quotes and parentheses, and throws a 422 ApiException on comments,
 * semicolons, unbalanced parentheses, unclosed quotes, malformed or duplicate assignments, or more
 * than 256 names.
 */
namespace RalroRen.Web.Forms;

using System.Text.RegularExpressions;
using RalroRen.Web.Database;
internal static class SourceSqlAssignments
{
    internal static IReadOnlySet<string> Fields(string sql)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var start = 0;
        var depth = 0;
        for (var i = 0; i < sql.Length; i++)
        {
            var quote = sql[i];
            if (quote is '\'' or '"' or '`')
            {
                var closed = false;
                for (i++; i < sql.Length; i++)
                {
                    // Inside single or double quotes a backslash skips the next character, and a
                    // doubled quote stays inside the string.
                    if (quote != '`' && sql[i] == '\\') { i++; continue; }
                    if (sql[i] != quote) continue;
                    if (i + 1 < sql.Length && sql[i + 1] == quote) { i++; continue; }
                    closed = true; break;
                }
                if (!closed) throw Invalid();
                continue;
            }
            if (sql[i] == '(') depth++;
            else if (sql[i] == ')' && --depth < 0) throw Invalid();
            else if (sql[i] == ',' && depth == 0) { Add(sql[start..i], ref result); start = i + 1; }
            else if (sql[i] is '#' or ';' || i + 1 < sql.Length
                && sql.AsSpan(i, 2).SequenceEqual("--".AsSpan())
                || i + 1 < sql.Length && sql.AsSpan(i, 2).SequenceEqual("/*".AsSpan()))
                throw Invalid();
        }
        if (depth != 0) throw Invalid();
        Add(sql[start..], ref result);
        return result;
    }
    private static ApiException Invalid() =>
        new(422, "child_context_write_scope", "Niepoprawna lista pól SET polecenia XML.");
    private static void Add(string text, ref HashSet<string> result)
    {
        var match = Regex.Match(text,
            @"\A\s*`?(?<name>[a-z_][a-z0-9_]*)`?\s*=\s*\S[\s\S]*\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        // Add returns false for a name already present, ignoring case, so duplicates throw.
        if (!match.Success || !result.Add(match.Groups["name"].Value) || result.Count > 256)
            throw Invalid();
    }
}
