/*
 * Splits a SQL batch into trimmed statements on semicolons outside quotes. Comments are removed
 * first: WithoutComments replaces each one with a space and rejects unclosed quotes and
 * executable, hinted, nested or unclosed block comments. Split then rescans the stripped text and
 * rejects any comment marker that is still left. A batch must hold between one and 50 non-empty
 * statements.
 */
using System.Text;

namespace RalroRen.Web.Forms;

internal static class PascalSqlWriteBatch
{
    internal static IReadOnlyList<string> Split(string sql)
    {
        // Text that is empty, longer than 200000 characters or contains a NUL character is
        // rejected before any scanning.
        if (sql.Length is 0 or > 200_000 || sql.Contains('\0')) throw PascalDatabaseHost.Failure("Niepoprawne zapytanie Pascal.");
        sql = WithoutComments(sql);
        var statements = new List<string>();
        var start = 0;
        for (var cursor = 0; cursor < sql.Length; cursor++)
        {
            if (sql[cursor] is '`' or '\'' or '"')
            {
                // The quote scan follows the same rules as WithoutComments, so a semicolon inside
                // a literal or identifier never splits the batch.
                var quote = sql[cursor++];
                var closed = false;
                for (; cursor < sql.Length; cursor++)
                    if (quote != '`' && sql[cursor] == '\\') cursor++;
                    else if (sql[cursor] == quote)
                    {
                        if (cursor + 1 < sql.Length && sql[cursor + 1] == quote) cursor++;
                        else { closed = true; break; }
                    }
                if (!closed) throw PascalDatabaseHost.Failure("Niedomknięty literał lub identyfikator SQL.");
            }
            else if (sql[cursor] == ';')
            {
                // Add rejects a blank statement, so "a;;b" or a leading ";" fails the whole batch.
                Add(sql[start..cursor]);
                start = cursor + 1;
            }
            else if (sql[cursor] == '#' || (cursor + 1 < sql.Length && (sql.AsSpan(cursor, 2).SequenceEqual("--") || sql.AsSpan(cursor, 2).SequenceEqual("/*"))))
                throw PascalDatabaseHost.Failure("Komentarze SQL nie są dozwolone.");
        }
        // A trailing semicolon leaves only whitespace here, so "a;" yields one statement and not
        // an empty second one.
        if (!string.IsNullOrWhiteSpace(sql[start..])) Add(sql[start..]);
        if (statements.Count == 0) throw PascalDatabaseHost.Failure("Pusta operacja SQL.");
        return statements.AsReadOnly();
        // Add runs in source order, so the 51st statement throws even when the text has many more.
        void Add(string statement)
        {
            if (string.IsNullOrWhiteSpace(statement)) throw PascalDatabaseHost.Failure("Pusta instrukcja w partii SQL.");
            if (statements.Count >= 50) throw PascalDatabaseHost.Failure("Partia SQL przekracza limit 50 instrukcji.");
            statements.Add(statement.Trim());
        }
    }

    private static string WithoutComments(string sql)
    {
        var output = new StringBuilder(sql.Length);
        for (var cursor = 0; cursor < sql.Length;)
        {
            if (sql[cursor] is '`' or '\'' or '"')
            {
                var start = cursor; var quote = sql[cursor++]; var closed = false;
                while (cursor < sql.Length)
                {
                    // A backslash escape consumes two characters, except inside backtick
                    // identifiers.
                    if (quote != '`' && sql[cursor] == '\\') cursor += 2;
                    else if (sql[cursor++] == quote) { if (cursor < sql.Length && sql[cursor] == quote) cursor++; else { closed = true; break; } }
                }
                if (!closed) throw PascalDatabaseHost.Failure("Niedomknięty literał lub identyfikator SQL.");
                output.Append(sql, start, cursor - start);
            }
            else if (sql[cursor] == '#' || (cursor + 2 < sql.Length && sql[cursor] == '-' && sql[cursor + 1] == '-' && char.IsWhiteSpace(sql[cursor + 2])))
            {
                while (cursor < sql.Length && sql[cursor] is not '\n' and not '\r') cursor++;
                // A "#" comment or a "--" comment followed by whitespace runs up to the line
                // break, which is kept; the comment text becomes one space.
                output.Append(' ');
            }
            else if (cursor + 1 < sql.Length && sql[cursor] == '/' && sql[cursor + 1] == '*')
            {
                var end = sql.IndexOf("*/", cursor + 2, StringComparison.Ordinal);
                if (end < 0 || (cursor + 2 < sql.Length && (sql[cursor + 2] is '!' or '+' || ((sql[cursor + 2] is 'M' or 'm') && cursor + 3 < sql.Length && sql[cursor + 3] == '!'))) || sql.IndexOf("/*", cursor + 2, end - cursor - 2, StringComparison.Ordinal) >= 0)
                    throw PascalDatabaseHost.Failure("Wykonujące, zagnieżdżone lub niedomknięte komentarze SQL nie są dozwolone.");
                output.Append(' ');
                cursor = end + 2;
            }
            else if (cursor + 1 < sql.Length && sql[cursor] == '-' && sql[cursor + 1] == '-') { output.Append("- - "); cursor += 2; }
            else output.Append(sql[cursor++]);
        }
        // A "--" that is not followed by whitespace, including one at the very end of the text,
        // was written out as "- - ", so for example "a--b" reaches Split as "a- - b".
        return output.ToString();
    }
}
