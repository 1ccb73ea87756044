/*
 * Rewrites or inspects single SQL commands using anchored regular expressions and a small
 * character scanner. It turns a bare TRUNCATE into a DELETE FROM on the same table, pulls the
 * variable name out of a SET @name assignment of a literal, and checks that every @name outside
 * quotes is in a given set. The methods share no state.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Forms;

internal static class PascalSqlCommandCompatibility
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;
    /// <summary>
    /// Only a single plain or backtick-quoted table name is accepted, so "TRUNCATE TABLE `orders`"
    /// matches and becomes "DELETE FROM `orders`", while a schema-qualified name does not match and
    /// the text is returned unchanged.
    /// </summary>
    private static readonly Regex Truncate = new(@"\ATRUNCATE\s+(?:TABLE\s+)?(?<table>`?[a-z_][a-z0-9_]*`?)\s*\z", Options);
    /// <summary>
    /// The assigned value must be a signed number, NULL or one single-quoted string, and the name
    /// is limited to 64 characters.
    /// </summary>
    private static readonly Regex Assignment = new(@"\ASET\s+@(?<name>[a-z_][a-z0-9_]{0,63})\s*(?:=|:=)\s*(?:[+-]?[0-9]+(?:\.[0-9]+)?|NULL|'(?:[^'\\]|''|\\.)*')\s*\z", Options);

    internal static string? Transactional(string sql)
    {
        var match = Truncate.Match(sql.Trim());
        return match.Success ? $"DELETE FROM {match.Groups["table"].Value}" : sql;
    }

    internal static string? UserVariable(string sql)
    {
        // Text over 4096 characters returns null without running the regex.
        if (sql.Length > 4096) return null;
        var match = Assignment.Match(sql.Trim());
        return match.Success ? match.Groups["name"].Value : null;
    }

    internal static bool OnlyDeclaredVariables(string sql, IReadOnlySet<string> names)
    {
        var referenced = false;
        for (var cursor = 0; cursor < sql.Length; cursor++)
        {
            if (sql[cursor] is '`' or '\'' or '"')
            {
                var quote = sql[cursor++];
                for (; cursor < sql.Length; cursor++)
                {
                    // Inside single or double quotes a backslash skips the next character and a
                    // doubled quote stays inside the literal; backtick identifiers only honour the
                    // doubled form.
                    if (quote != '`' && sql[cursor] == '\\') cursor++;
                    else if (sql[cursor] == quote)
                    {
                        if (cursor + 1 < sql.Length && sql[cursor + 1] == quote) cursor++;
                        else break;
                    }
                }
                continue;
            }
            if (sql[cursor] != '@') continue;
            var start = ++cursor;
            while (cursor < sql.Length && (char.IsAsciiLetterOrDigit(sql[cursor]) || sql[cursor] == '_')) cursor++;
            // A bare "@" with no name characters, such as the first "@" of "@@x", or any name
            // missing from the set fails the whole check.
            if (cursor == start || !names.Contains(sql[start..cursor])) return false;
            referenced = true;
            // Step back one character because the for loop's increment would otherwise skip the
            // character that ended the name.
            cursor--;
        }
        // Text that names no variable at all also returns false.
        return referenced;
    }
}
