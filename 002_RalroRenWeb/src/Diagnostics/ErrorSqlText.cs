/*
 * Prepares captured SQL text for error reports. Clean handles one statement: any credential-like
 * keyword hides the whole text, otherwise the text is cut to MaximumLength characters and stripped
 * of control characters. ForSubmission runs each of a snapshot's three commands through ShapeSql
 * so literals and comments are masked. Compact only shortens each command to 1024 characters and
 * flags it as truncated.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Diagnostics;

public static class ErrorSqlText
{
    public const int MaximumLength = 8 * 1024;
    /// <summary>
    /// Matches anywhere in the text, not only whole words, so a column such as pwd_hash also hides
    /// the statement; the 50 ms timeout bounds matching on very long input.
    /// </summary>
    private static readonly Regex Secrets = new(
        @"password|passwd|pwd|has[łl]o|secret|token|identified\s+by|authentication_string|connectionstring|authorization",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(50));

    public static string Clean(string sql, out bool truncated)
    {
        // Reports the original length even when a placeholder is returned below.
        truncated = sql.Length > MaximumLength;
        try
        {
            if (Secrets.IsMatch(sql))
                return "[zapytanie dotyczące poświadczeń — treść ukryta]";
        }
        catch (RegexMatchTimeoutException)
        {
            // A timed-out match cannot rule out a secret, so the text is hidden rather than
            // returned.
            return "[treść SQL ukryta]";
        }

        sql = sql[..Math.Min(sql.Length, MaximumLength)];
        return new string(sql.Where(c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray());
    }

    public static ErrorSqlSnapshot? ForSubmission(ErrorSqlSnapshot? value) => value is null ? null :
        new(Shape(value.Failed), Shape(value.Last), Shape(value.Planned));

    private static ErrorSqlCommand? Shape(ErrorSqlCommand? value) =>
        value is null ? null : value with { Sql = ShapeSql(value.Sql) };

    public static ErrorSqlSnapshot? Compact(ErrorSqlSnapshot? value) => value is null ? null :
        new(Short(value.Failed), Short(value.Last), Short(value.Planned));

    private static ErrorSqlCommand? Short(ErrorSqlCommand? value) =>
        value is { Sql.Length: > 1024 } ? value with { Sql = value.Sql[..1024], Truncated = true } : value;

    private static string ShapeSql(string sql)
    {
        // Deterministic redaction, not a SQL parser: the table shape stays visible
        // while string, numeric and comment data does not.
        var builder = new System.Text.StringBuilder();
        for (var index = 0; index < sql.Length; index++)
        {
            var character = sql[index];
            if (character is '[' or '`')
            {
                // A doubled closer, as in [a]]b], is an escaped bracket, and the identifier
                // continues past it.
                var close = character == '[' ? ']' : character;
                builder.Append(character);
                while (++index < sql.Length)
                {
                    builder.Append(sql[index]);
                    if (sql[index] != close)
                        continue;
                    if (index + 1 >= sql.Length || sql[index + 1] != close)
                        break;
                    builder.Append(sql[++index]);
                }
            }
            else if (character is '"' or '\'')
            {
                builder.Append('?');
                while (++index < sql.Length)
                {
                    // A backslash skips the next character, so 'it\'s' and 'it''s' each collapse
                    // to a single ?.
                    if (sql[index] == '\\')
                        index++;
                    else if (sql[index] == character)
                    {
                        if (index + 1 >= sql.Length || sql[index + 1] != character)
                            break;
                        index++;
                    }
                }
            }
            else if (character == '#' || character == '-' && index + 1 < sql.Length && sql[index + 1] == '-')
            {
                // Stops on the newline, which the for loop then steps over, so the whole comment
                // and its newline become one space.
                while (index < sql.Length && sql[index] != '\n')
                    index++;
                builder.Append(' ');
            }
            else if (character == '/' && index + 1 < sql.Length && sql[index + 1] == '*')
            {
                index += 2;
                while (index + 1 < sql.Length && (sql[index] != '*' || sql[index + 1] != '/'))
                    index++;
                index++;
                builder.Append(' ');
            }
            else if (char.IsDigit(character) && (index == 0 || !char.IsLetterOrDigit(sql[index - 1]) && sql[index - 1] != '_'))
            {
                // Only digits that start a token count, so t1 and col_2 stay; the run absorbs
                // letters, '+', '-' and '.', turning 1.5e-3 or 0x1F into a single ?.
                builder.Append('?');
                while (index + 1 < sql.Length && (char.IsLetterOrDigit(sql[index + 1]) || sql[index + 1] is '+' or '-' or '.'))
                    index++;
            }
            else
                builder.Append(character);
        }

        return builder.ToString();
    }
}
