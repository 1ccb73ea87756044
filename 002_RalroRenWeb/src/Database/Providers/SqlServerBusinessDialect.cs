/*
 * Compile and CompileView both run Translate, a single left-to-right scan that copies the text
 * into a new buffer and rewrites each token as it is met. While scanning, it tracks parenthesis
 * depth, whether a top-level ORDER BY was seen, and any LIMIT operands, and it collects parameter
 * names in the order they appear. The OFFSET/FETCH tail is added only after the scan, and its
 * operands are bound last, so their placeholders come after every other one. Compile then checks
 * the read-only rule and sets the insert flag on the rewritten text.
 */
using System.Text;

namespace RalroRen.Web.Database.Providers;

/// <summary>One application statement in SQL Server form: its text, the names of its positional
/// parameters in order (a name used twice is listed twice) and whether it inserts a row.</summary>
internal sealed record SqlServerBusinessPlan(string Sql, IReadOnlyList<string> Parameters, bool Insert);

/// <summary>
/// Rewrites the application's MySQL-style statements for SQL Server over ODBC: backtick names
/// become bracketed, the open database's prefix becomes dbo, named parameters become positional,
/// a top-level LIMIT becomes OFFSET/FETCH, row-lock clauses are dropped and a few MySQL functions
/// take their SQL Server names. A shape it cannot rewrite is refused with 422 before it runs.
/// </summary>
internal static class SqlServerBusinessDialect
{
    /// <summary>
    /// A name is renamed only when "(" follows it and it is not preceded by '.', so a column called
    /// NOW or t.NOW keeps its name.
    /// </summary>
    private static readonly Dictionary<string, string> Functions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IFNULL"] = "ISNULL", ["NOW"] = "SYSDATETIME", ["OCTET_LENGTH"] = "DATALENGTH", ["CHAR_LENGTH"] = "LEN"
    };

    internal static SqlServerBusinessPlan Compile(string sql, string database, bool readOnly)
    {
        // The read-only check runs on the rewritten text, where FirstWord sees no literal or
        // quoted name.
        var plan = Translate(sql, database);
        // A read-only transaction is recorded by BusinessDb only; SQL Server would accept the
        // write, so it is refused here.
        var first = FirstWord(plan.Sql);
        // FirstWord skips leading '(', so "(SELECT ...)" counts as a read.
        if (readOnly && first is not ("SELECT" or "WITH"))
            throw new ApiException(409, "read_only_transaction", "Operacja tylko do odczytu nie może zmieniać danych.");
        // Translate always returns false for Insert, and only here does it become true.
        return plan with { Insert = first == "INSERT" };
    }

    /// <summary>
    /// Views skip the read-only check and keep Insert false.
    /// </summary>
    internal static SqlServerBusinessPlan CompileView(string sql, string database) => Translate(sql, database);

    private static SqlServerBusinessPlan Translate(string sql, string database)
    {
        var output = new StringBuilder(sql.Length + 32);
        var parameters = new List<string>();
        // Depth stays 0 outside parentheses; ORDER BY, FOR UPDATE, LOCK IN and LIMIT are handled
        // only at depth 0, and a LIMIT inside a subquery is refused.
        var depth = 0;
        var ordered = false;
        string? limit = null, offset = null;
        for (var i = 0; i < sql.Length;)
        {
            var ch = sql[i];
            if (ch is '\'' or '"')
            {
                // MySQL string literals (single or double quoted, backslash escapes) become
                // Unicode literals.
                var text = new StringBuilder();
                for (i++; i < sql.Length; i++)
                {
                    // A backslash keeps the next character as it is, and a doubled quote stands
                    // for one quote.
                    if (sql[i] == '\\' && i + 1 < sql.Length) { text.Append(sql[++i]); continue; }
                    if (sql[i] == ch) { if (i + 1 < sql.Length && sql[i + 1] == ch) { text.Append(ch); i++; continue; } break; }
                    text.Append(sql[i]);
                }
                // A literal with no closing quote reaches the end of the text and is refused.
                if (i >= sql.Length) throw Unsupported();
                i++;
                // For example 'it''s' collects it's and is written N'it''s'; "abc" becomes N'abc'.
                output.Append("N'").Append(text.Replace("'", "''")).Append('\'');
            }
            else if (ch == '`')
            {
                var end = sql.IndexOf('`', i + 1);
                if (end < 0) throw Unsupported();
                // With database shop, `shop`.`orders` becomes dbo.[orders] and `a]b` becomes
                // [a]]b].
                var name = sql[(i + 1)..end];
                i = end + 1;
                // The open database's own prefix is the dbo schema on SQL Server.
                if (name == database && i < sql.Length && sql[i] == '.') { output.Append("dbo."); i++; }
                else output.Append('[').Append(name.Replace("]", "]]")).Append(']');
            }
            else if (ch == '@' && i + 1 < sql.Length && sql[i + 1] == '@')
            {
                // @@ system variables are copied unchanged and are not counted as parameters.
                var start = i; i += 2;
                while (i < sql.Length && (char.IsAsciiLetterOrDigit(sql[i]) || sql[i] is '_' or '.')) i++;
                output.Append(sql, start, i - start);
            }
            else if (ch == '@')
            {
                var start = i++;
                while (i < sql.Length && (char.IsAsciiLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
                // An @ with no name after it is refused.
                if (i - start < 2) throw Unsupported();
                // A name is recorded each time it appears, so "@id = @id" gives "? = ?" with
                // parameters [@id, @id].
                parameters.Add(sql[start..i]);
                output.Append('?');
            }
            else if (ch == '(') { depth++; output.Append(ch); i++; }
            else if (ch == ')') { depth--; output.Append(ch); i++; }
            else if (char.IsAsciiLetter(ch) || ch == '_')
            {
                var start = i;
                while (i < sql.Length && (char.IsAsciiLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
                var word = sql[start..i];
                var upper = word.ToUpperInvariant();
                // A word after '.' is part of a qualified name and is never taken for a keyword or
                // function.
                var previous = output.Length > 0 ? output[^1] : ' ';
                if (previous == '.') { output.Append(word); continue; }
                // BINARY is dropped together with the spaces after it only when an operand follows
                // it.
                if (upper == "BINARY" && NextIsOperand(sql, i)) { SkipSpaces(sql, ref i); continue; }
                if (upper == "CURDATE" && Follows(sql, i, "()")) { i = Skip(sql, i, "()"); output.Append("CAST(GETDATE() AS date)"); continue; }
                if (upper == "UNIX_TIMESTAMP" && Follows(sql, i, "()")) { i = Skip(sql, i, "()"); output.Append("DATEDIFF_BIG(SECOND,'19700101',SYSUTCDATETIME())"); continue; }
                // Skip consumes the "(", so depth is raised here to balance the ')' that the scan
                // will meet later.
                if (upper == "UNIX_TIMESTAMP" && Follows(sql, i, "(")) { i = Skip(sql, i, "("); depth++; output.Append("DATEDIFF_BIG(SECOND,'19700101',"); continue; }
                if (depth == 0 && upper == "ORDER" && Follows(sql, i, "BY")) ordered = true;
                // The lock word is skipped, and TrimEnd removes the space left before FOR.
                if (depth == 0 && upper == "FOR" && (Follows(sql, i, "UPDATE") || Follows(sql, i, "SHARE")))
                {
                    // Row locks are taken by the transaction's isolation on SQL Server.
                    SkipSpaces(sql, ref i);
                    while (i < sql.Length && char.IsAsciiLetter(sql[i])) i++;
                    TrimEnd(output);
                    continue;
                }
                if (depth == 0 && upper == "LOCK" && Follows(sql, i, "IN"))
                {
                    // Everything up to the end of MODE is dropped; with no MODE after it, the text
                    // is refused.
                    i = sql.IndexOf("MODE", i, StringComparison.OrdinalIgnoreCase) is var mode and >= 0 ? mode + 4 : throw Unsupported();
                    TrimEnd(output);
                    continue;
                }
                if (upper == "LIMIT")
                {
                    // A second LIMIT is refused, as is one inside parentheses.
                    if (depth != 0 || limit is not null) throw Unsupported();
                    limit = Operand(sql, ref i);
                    SkipSpaces(sql, ref i);
                    // LIMIT 10, 20 and LIMIT 20 OFFSET 10 both give offset 10 and limit 20.
                    if (i < sql.Length && sql[i] == ',') { i++; offset = limit; limit = Operand(sql, ref i); }
                    else if (Follows(sql, i, "OFFSET")) { i = Skip(sql, i, "OFFSET"); offset = Operand(sql, ref i); }
                    TrimEnd(output);
                    continue;
                }
                output.Append(Functions.TryGetValue(word, out var function) && Follows(sql, i, "(") ? function : word);
            }
            else { output.Append(ch); i++; }
        }
        if (limit is not null)
        {
            // OFFSET/FETCH needs an ORDER BY; without one the rows keep no particular order, as in
            // MySQL.
            if (!ordered) output.Append(" ORDER BY (SELECT NULL)");
            // For "SELECT * FROM t WHERE a=@a LIMIT @n" the result is "... WHERE a=? ORDER BY
            // (SELECT NULL) OFFSET 0 ROWS FETCH NEXT ? ROWS ONLY" with parameters [@a, @n].
            output.Append(" OFFSET ").Append(Bind(offset ?? "0", parameters)).Append(" ROWS FETCH NEXT ")
                .Append(Bind(limit, parameters)).Append(" ROWS ONLY");
        }
        return new SqlServerBusinessPlan(output.ToString().TrimEnd(), parameters, false);
    }

    /// <summary>
    /// A numeric operand is written as a literal, and a named one becomes another positional
    /// parameter.
    /// </summary>
    private static string Bind(string operand, List<string> parameters)
    {
        if (!operand.StartsWith('@')) return operand;
        parameters.Add(operand);
        return "?";
    }

    /// <summary>A LIMIT or OFFSET operand: a whole number or a named parameter.</summary>
    private static string Operand(string sql, ref int i)
    {
        SkipSpaces(sql, ref i);
        var start = i;
        if (i < sql.Length && sql[i] == '@') i++;
        while (i < sql.Length && (char.IsAsciiLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
        var operand = sql[start..i];
        // Anything other than digits or an @ name, such as an expression, is refused.
        if (operand.Length == 0 || !operand.StartsWith('@') && !operand.All(char.IsAsciiDigit)) throw Unsupported();
        return operand;
    }

    private static bool NextIsOperand(string sql, int i)
    {
        SkipSpaces(sql, ref i);
        // This decides whether BINARY is a cast prefix, as in BINARY `name` = @x, or something
        // else, such as a column named BINARY.
        return i < sql.Length && (sql[i] is '`' or '@' or '(' or '\'' || char.IsAsciiLetter(sql[i]));
    }

    private static bool Follows(string sql, int i, string text)
    {
        SkipSpaces(sql, ref i);
        // The word-boundary test applies only when text ends in a letter, so "BY" does not match
        // "BYTES", while "(" matches whatever comes after it.
        return string.Compare(sql, i, text, 0, text.Length, StringComparison.OrdinalIgnoreCase) == 0
            && (i + text.Length >= sql.Length || !char.IsAsciiLetterOrDigit(sql[i + text.Length]) || !char.IsAsciiLetter(text[^1]));
    }

    private static int Skip(string sql, int i, string text)
    {
        SkipSpaces(sql, ref i);
        // Skip does not compare the text, so every caller checks it first with Follows.
        return i + text.Length;
    }

    private static void SkipSpaces(string sql, ref int i)
    {
        while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
    }

    private static void TrimEnd(StringBuilder output)
    {
        while (output.Length > 0 && char.IsWhiteSpace(output[^1])) output.Length--;
    }

    private static string FirstWord(string sql)
    {
        // Leading whitespace and parentheses are removed, so "(\nWITH" yields WITH.
        var trimmed = sql.TrimStart(' ', '\t', '\r', '\n', '(');
        var end = 0;
        while (end < trimmed.Length && char.IsAsciiLetter(trimmed[end])) end++;
        return trimmed[..end].ToUpperInvariant();
    }

    /// <summary>
    /// This error carries status 422.
    /// </summary>
    private static ApiException Unsupported() => new(422, "mssql_query_unsupported",
        "To zapytanie ma postać, której nie można przenieść na SQL Server. Nie wykonano polecenia.");
}
