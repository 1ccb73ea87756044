/*
 * Rewrites ODBC-style {fn DATEADD(unit, amount, value)} escapes into
 * TIMESTAMPADD(UNIT,amount,value) and copies everything else verbatim, including quoted text. The
 * public Adapt returns the input untouched unless it contains a '{'. The private Adapt scans the
 * text, and Word, Space and QuotedEnd move a shared cursor by reference. The amount and value
 * arguments are adapted recursively so nested escapes are rewritten as well.
 */
namespace RalroRen.Web.Forms;

internal static class PascalSqlDialect
{
    /// <summary>
    /// Units are matched without regard to case after any SQL_TSI_ prefix is removed.
    /// </summary>
    private static readonly HashSet<string> Units = new(["SECOND", "MINUTE", "HOUR", "DAY", "WEEK", "MONTH", "QUARTER", "YEAR"], StringComparer.OrdinalIgnoreCase);

    internal static string Adapt(string sql) => sql.Contains('{') ? Adapt(sql, 0) : sql;

    private static string Adapt(string sql, int depth)
    {
        // The recursion stops with a failure beyond 32 nested escape levels.
        if (depth > 32) throw PascalDatabaseHost.Failure("Zbyt wiele zagnieżdżeń DATEADD w SQL.");
        var output = new System.Text.StringBuilder(sql.Length);
        for (var index = 0; index < sql.Length;)
        {
            // cursor is a scratch copy, so when Word does not match, index still points at the
            // '{', which is then copied as plain text.
            var cursor = index;
            if (sql[index] is '"' or '\'' or '`') { var end = QuotedEnd(sql, index); output.Append(sql, index, end - index); index = end; }
            else if (sql[index] is '{' && Word(sql, ref cursor, "fn", true) && Word(sql, ref cursor, "DATEADD"))
            {
                Space(sql, ref cursor);
                if (cursor >= sql.Length || sql[cursor++] != '(') throw Invalid();
                // depthSkip counts the open parentheses inside the arguments, so only top-level
                // commas are recorded, and a ')' ends the call only at depth zero.
                var start = cursor; var depthSkip = 0; var commas = new List<int>();
                while (cursor < sql.Length && !(sql[cursor] == ')' && depthSkip == 0))
                    if (sql[cursor] is '"' or '\'' or '`') cursor = QuotedEnd(sql, cursor);
                    else { if (sql[cursor] == '(') depthSkip++; else if (sql[cursor] == ')') depthSkip--; else if (sql[cursor] == ',' && depthSkip == 0) commas.Add(cursor); cursor++; }
                // Exactly three arguments are required, followed by a closing parenthesis.
                if (cursor >= sql.Length || commas.Count != 2) throw Invalid();
                // For example, "sql_tsi_day" becomes "day" here and "DAY" in the output.
                var unit = sql[start..commas[0]].Trim(); if (unit.StartsWith("SQL_TSI_", StringComparison.OrdinalIgnoreCase)) unit = unit[8..];
                if (!Units.Contains(unit)) throw PascalDatabaseHost.Failure("Nieobsługiwana jednostka źródłowego DATEADD.");
                var amount = sql[(commas[0] + 1)..commas[1]].Trim(); var value = sql[(commas[1] + 1)..cursor].Trim(); if (amount.Length == 0 || value.Length == 0) throw Invalid();
                // Skips the ')' and then requires a closing '}', with optional whitespace before
                // it.
                cursor++; Space(sql, ref cursor); if (cursor >= sql.Length || sql[cursor++] != '}') throw Invalid();
                // "{fn DATEADD(day, 1, {fn DATEADD(hour, 2, d)})}" becomes
                // "TIMESTAMPADD(DAY,1,TIMESTAMPADD(HOUR,2,d))".
                output.Append("TIMESTAMPADD(").Append(unit.ToUpperInvariant()).Append(',').Append(Adapt(amount, depth + 1)).Append(',').Append(Adapt(value, depth + 1)).Append(')');
                index = cursor;
            }
            else output.Append(sql[index++]);
        }
        return output.ToString();
    }

    private static bool Word(string sql, ref int cursor, string word, bool brace = false)
    {
        // With brace set, the cursor first steps over the '{' that the caller has already checked.
        if (brace) cursor++;
        Space(sql, ref cursor);
        if (!sql.AsSpan(cursor).StartsWith(word, StringComparison.OrdinalIgnoreCase)) return false;
        cursor += word.Length;
        // The word must end at a boundary, so "DATEADDX" does not count as DATEADD.
        return cursor == sql.Length || !(char.IsAsciiLetterOrDigit(sql[cursor]) || sql[cursor] == '_');
    }
    private static void Space(string sql, ref int cursor) { while (cursor < sql.Length && char.IsWhiteSpace(sql[cursor])) cursor++; }
    /// <summary>
    /// Returns the index just past the closing quote, treating a doubled quote as part of the text.
    /// An unclosed quote anywhere in the text throws the DATEADD syntax failure.
    /// </summary>
    private static int QuotedEnd(string sql, int start) { var quote = sql[start]; var cursor = start + 1; while (cursor < sql.Length) { if (sql[cursor] == '\\' && quote != '`') cursor += 2; else if (sql[cursor++] == quote) { if (cursor < sql.Length && sql[cursor] == quote) cursor++; else return cursor; } } throw Invalid(); }
    private static Exception Invalid() => PascalDatabaseHost.Failure("Nieprawidłowa składnia źródłowego DATEADD.");
}
