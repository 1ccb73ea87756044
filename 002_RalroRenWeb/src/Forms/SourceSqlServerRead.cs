/*
 * Checks that a SQL Server query fits a small read-only SELECT grammar and prefixes bare table
 * names with the dbo schema. Prepare rejects empty or oversized text and text holding NUL, double
 * quotes or backticks, then tokenizes it. A recursive-descent parser walks the tokens through one
 * shared cursor, `_position`; each method consumes what it recognizes and throws a 422
 * ApiException on anything else. Common table expression bodies are parsed first so their names
 * become usable relations, then the main SELECT must consume every remaining token. Approved
 * tables written without a schema are recorded by token index, and Prepare splices "dbo." in front
 * of each at its text offset.
 */
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

internal sealed class SourceSqlServerRead
{
    /// <summary>
    /// Function names accepted in calls; CAST and CONVERT are handled separately in Function, and
    /// any other name followed by "(" is rejected.
    /// </summary>
    private static readonly HashSet<string> Functions = new(StringComparer.OrdinalIgnoreCase)
    {
        "ABS", "AVG", "CEILING", "COALESCE", "CONCAT", "COUNT", "DATEADD", "DATEDIFF", "DATEFROMPARTS",
        "DAY", "FLOOR", "GETDATE", "IIF", "ISNULL", "LEFT", "LEN", "LOWER", "LTRIM", "MAX", "MIN", "MONTH",
        "NULLIF", "REPLACE", "RIGHT", "ROUND", "ROW_NUMBER", "RTRIM", "SUBSTRING", "SUM", "SYSDATETIME",
        "TRIM", "UPPER", "YEAR"
    };
    /// <summary>
    /// Keywords that IsName refuses as bare names, so a trailing alias check stops at FROM, WHERE
    /// and similar words; bracketed forms such as [FROM] still count as names.
    /// </summary>
    private static readonly HashSet<string> Clauses = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS", "ON", "WHERE",
        "GROUP", "HAVING", "ORDER", "UNION", "ALL", "AS", "AND", "OR", "NOT", "LIKE", "IN", "IS",
        "NULL", "BY", "ASC", "DESC", "DISTINCT", "TOP", "BETWEEN", "EXISTS", "CASE", "WHEN", "THEN",
        "ELSE", "END", "WITH", "OVER", "PARTITION", "INTO", "INSERT", "UPDATE", "DELETE", "MERGE",
        "CREATE", "ALTER", "DROP", "TRUNCATE", "GRANT", "DENY", "REVOKE", "EXEC", "EXECUTE", "SET",
        "DECLARE", "WAITFOR", "DBCC", "USE", "OPTION", "OFFSET", "FETCH", "FOR", "PIVOT", "UNPIVOT",
        "APPLY", "EXCEPT", "INTERSECT", "TABLESAMPLE"
    };
    /// <summary>
    /// Target types that CAST and CONVERT may name.
    /// </summary>
    private static readonly HashSet<string> ConversionTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "BIGINT", "BINARY", "BIT", "CHAR", "DATE", "DATETIME", "DATETIME2", "DATETIMEOFFSET", "DECIMAL",
        "FLOAT", "INT", "MONEY", "NCHAR", "NUMERIC", "NVARCHAR", "REAL", "SMALLDATETIME", "SMALLINT",
        "SMALLMONEY", "TIME", "TINYINT", "UNIQUEIDENTIFIER", "VARBINARY", "VARCHAR"
    };
    private readonly IReadOnlyList<string> _tokens;
    private readonly IReadOnlySet<string> _tables;
    private int _position;
    /// <summary>
    /// Token indexes of table names written without "dbo.", appended in parse order; parsing moves
    /// forward through the text, so Prepare can copy forward between them.
    /// </summary>
    private readonly List<int> _unqualifiedTables = [];
    /// <summary>
    /// Names of CTEs parsed so far, matched case-sensitively.
    /// </summary>
    private readonly HashSet<string> _commonTables = new(StringComparer.Ordinal);

    public SourceSqlServerRead(IReadOnlyList<string> tokens, IReadOnlySet<string> tables)
    {
        _tokens = tokens;
        _tables = tables;
    }

    /// <summary>
    /// Yields "" past the end, so Is, Take and Expect simply fail there instead of indexing out of
    /// range.
    /// </summary>
    private string Current => _position < _tokens.Count ? _tokens[_position] : "";

    internal static string Prepare(string sql, IReadOnlySet<string> tables)
    {
        // Statements over 65536 characters are rejected, as are statements containing NUL, double
        // quotes or backticks.
        if (sql.Length is > 65536 or 0 || sql.IndexOfAny(['\0', '"', '`']) >= 0) throw Invalid();
        List<int> ints;
        IReadOnlyList<string> list;
        // `ints` receives one text offset per token; it is used when splicing in "dbo.", and
        // tokenizer failures become the same 422 error.
        try { ints = []; list = PascalDatabaseHost.ExactTokens(sql, ints, false, true); }
        catch (PascalRuntimeException) { throw Invalid(); }
        if (list.Count > 8192) throw Invalid();
        var source = new SourceSqlServerRead(list, tables);
        // SQL Server allows a common table expression before SELECT. Extract the
        // few supported CTE names, then let them be used as query relations.
        var cte = SourceSelectCtes.Parse(list, token => IsName(token) ? Identifier(token) : null);
        // Each CTE body must end exactly at its recorded End. Its name is added only after the
        // body parses, so it is not yet a relation inside its own body.
        foreach (var definition in cte.Definitions) { source._position = definition.Start; source.Select(0); if (source._position != definition.End) throw SourceSelectCtes.Invalid(); source._commonTables.Add(definition.Name); }
        source._position = cte.MainSelect;
        source.Select(0);
        // Leftover tokens, such as a second statement, fail the whole query.
        if (source._position != list.Count) throw Invalid();
        if (source._unqualifiedTables.Count == 0) return sql;
        // Each insertion adds the four characters of "dbo.". For example, "SELECT a FROM t" with t
        // at offset 14 becomes "SELECT a FROM dbo.t".
        var result = new StringBuilder(sql.Length + 4 * source._unqualifiedTables.Count);
        var copied = 0;
        foreach (var index in source._unqualifiedTables)
        {
            var start = ints[index]; result.Append(sql.AsSpan(copied, start - copied)).Append("dbo."); copied = start;
        }
        return result.Append(sql.AsSpan(copied)).ToString();
    }

    private void Select(int depth)
    {
        SelectBlock(depth);
        // UNION [ALL] chains blocks, and ORDER BY is accepted only once, after the last block.
        while (Take("UNION")) { Take("ALL"); SelectBlock(depth); }
        if (Take("ORDER")) { Expect("BY"); SortTerms(depth); }
    }

    private void SelectBlock(int depth)
    {
        Expect("SELECT");
        Take("DISTINCT");
        // TOP takes only a digit literal, optionally in parentheses, as in TOP (10).
        if (Take("TOP")) { var parenthesized = Take("("); if (!IsDigits(Current)) throw Invalid(); _position++; if (parenthesized) Expect(")"); }
        // After each select item, AS or any non-keyword name is taken as its alias.
        do { Expression(depth); if (Take("AS") || IsName(Current)) Name(); } while (Take(","));
        if (Take("FROM"))
        {
            Table(depth);
            for (; ; )
            {
                if (Take(",")) { Table(depth); continue; }
                // A CROSS, LEFT, RIGHT, FULL or INNER keyword without JOIN after it throws.
                // Otherwise a missing JOIN ends the FROM list, and only CROSS JOIN skips the ON
                // condition.
                var cross = Take("CROSS"); var outer = !cross && (Take("LEFT") || Take("RIGHT") || Take("FULL")); if (outer) Take("OUTER");
                var inner = !cross && !outer && Take("INNER");
                if (!Take("JOIN")) { if (cross || outer || inner) throw Invalid(); break; }
                Table(depth); if (!cross) { Expect("ON"); Expression(depth); }
            }
        }
        if (Take("WHERE")) Expression(depth);
        if (Take("GROUP")) { Expect("BY"); do Expression(depth); while (Take(",")); }
        if (Take("HAVING")) Expression(depth);
    }

    private void SortTerms(int depth)
    {
        do { Expression(depth); if (!Take("ASC")) Take("DESC"); } while (Take(","));
    }

    private void Table(int depth)
    {
        // A derived table is a nested SELECT and must be followed by an alias.
        if (Take("("))
        {
            Select(depth + 1);
            Expect(")");
            Take("AS"); Name();
            return;
        }
        var position = _position;
        var name = Name(); var qualified = false;
        if (Take("."))
        {
            // The only schema accepted is a literal lowercase "dbo".
            if (name != "dbo") throw Invalid();
            name = Name(); qualified = true;
        }
        // A name followed by "(" would be a table-valued function call, which is rejected.
        if (Is("(")) throw Invalid();
        // A bare name matching a CTE exactly is used as-is and gets no prefix. A bare name
        // matching one only up to case is rejected. Any other name must be in the approved set, or
        // a 403 is raised.
        if (!qualified && _commonTables.Contains(name)) { }
        else { if (!qualified && _commonTables.Contains(name, StringComparer.OrdinalIgnoreCase)) throw Invalid(); if (!_tables.Contains(name)) throw new ApiException(403, "source_extdb_table", "Tabela ExtDB MSSQL nie jest zatwierdzona dla tego połączenia."); if (!qualified) _unqualifiedTables.Add(position); }
        if (Take("AS") || IsName(Current)) Name();
    }

    private void Expression(int depth, bool allowLogical = true)
    {
        // Depth grows only through nested subexpressions, not chained operators, so "a+b+c" stays
        // at one level while 25 nested parentheses fail.
        if (depth > 24) throw Invalid();
        Term(depth);
        for (; ; )
        {
            // Postfix loop: after each term, an operator and the next term are consumed until no
            // operator follows.
            if (Take("IS")) { Take("NOT"); Expect("NULL"); }
            else
            {
                var negated = Take("NOT");
                // IN accepts a subquery or a comma-separated expression list.
                if (Take("IN")) { Expect("("); if (Is("SELECT")) Select(depth + 1); else { do Expression(depth + 1); while (Take(",")); } Expect(")"); }
                else if (Take("LIKE")) Term(depth);
                else if (Take("BETWEEN")) { Expression(depth + 1, false); Expect("AND"); Expression(depth + 1, false); }
                else
                {
                    // A NOT not followed by IN, LIKE or BETWEEN is invalid.
                    if (negated) throw Invalid();
                    // Accepts <, <=, <>, >, >=, AND, OR (where logical operators are allowed), =,
                    // and the arithmetic operators. Anything else ends the expression.
                    if (Take("<")) { if (!Take("=")) Take(">"); }
                    else if (Take(">")) Take("=");
                    else if (!allowLogical || (!Take("AND") && !Take("OR"))) { if (!Take("=") && !Take("+") && !Take("-") && !Take("*") && !Take("/") && !Take("%")) break; }
                    Term(depth);
                }
            }
        }
    }

    private void Term(int depth)
    {
        // Any number of prefix NOT, + or - signs is allowed.
        while (Take("NOT") || Take("+") || Take("-")) { }
        if (Take("*") || Take("NULL")) return;
        if (Take("EXISTS"))
        {
            Expect("("); Select(depth + 1); Expect(")");
            return;
        }
        if (Take("CASE"))
        {
            if (!Is("WHEN")) Expression(depth + 1);
            Expect("WHEN");
            do { Expression(depth + 1); Expect("THEN"); Expression(depth + 1); } while (Take("WHEN"));
            if (Take("ELSE")) Expression(depth + 1);
            Expect("END");
            return;
        }
        if (Take("("))
        {
            if (Is("SELECT")) Select(depth + 1); else Expression(depth + 1);
            Expect(")");
            return;
        }
        // Numbers arrive as digit tokens; a fraction is a "." token followed by another digit
        // token.
        if (IsDigits(Current)) { _position++; if (Take(".")) { if (!IsDigits(Current)) throw Invalid(); _position++; } return; }
        // A token starting with a quote is a string literal, optionally preceded by a separate N
        // token.
        if (Current.StartsWith('\'') || (Is("N") && _position + 1 < _tokens.Count && _tokens[_position + 1].StartsWith('\''))) { if (Is("N")) _position++; _position++; return; }
        // Any token followed by "(" is handled as a function call, so the function list governs
        // it.
        if (_position + 1 < _tokens.Count && _tokens[_position + 1] == "(") { Function(depth); return; }
        Name();
        // Allows qualified columns such as alias.col and alias.*.
        if (Take(".") && !Take("*")) Name();
    }

    private void Function(int depth)
    {
        // The name is upper-cased so that Functions and the CAST and CONVERT checks are
        // case-insensitive.
        var name = _tokens[_position++].ToUpperInvariant(); Expect("(");
        if (name == "CAST") { Expression(depth + 1); Expect("AS"); ConversionType(); Expect(")"); return; }
        if (name == "CONVERT") { ConversionType(); Expect(","); Expression(depth + 1); if (Take(",")) Expression(depth + 1); Expect(")"); return; }
        if (!Functions.Contains(name)) throw Invalid();
        if (name is "GETDATE" or "SYSDATETIME") { Expect(")"); return; }
        if (name == "ROW_NUMBER")
        {
            Expect(")"); Expect("OVER"); Expect("(");
            if (Take("PARTITION")) { Expect("BY"); do Expression(depth + 1); while (Take(",")); }
            Expect("ORDER"); Expect("BY"); SortTerms(depth + 1); Expect(")");
            return;
        }
        // Remaining functions need at least one argument, optionally preceded by DISTINCT;
        // COUNT(*) passes because Term accepts "*".
        Take("DISTINCT"); do Expression(depth + 1); while (Take(","));
        Expect(")");
    }

    private void ConversionType()
    {
        if (!ConversionTypes.Contains(Current)) throw Invalid();
        _position++;
        if (!Take("(")) return;
        // Accepts, for example, NVARCHAR(MAX) or DECIMAL(10,2); a size must be a digit literal.
        void number() { if (!IsDigits(Current)) throw Invalid(); _position++; }
        if (!Take("MAX")) number();
        if (Take(",")) number();
        Expect(")");
    }

    private static bool IsDigits(string text) => text.Length > 0 && text.All(char.IsAsciiDigit);
    /// <summary>
    /// Bracketed tokens always count as names, and Identifier strips their brackets.
    /// </summary>
    private static bool IsName(string text) => text.StartsWith('[') || (FormCatalog.ValidIdentifier(text) && !Clauses.Contains(text));
    private static string Identifier(string token) => token.StartsWith('[') ? token[1..^1] : token;
    private string Name() { if (!IsName(Current)) throw Invalid(); return Identifier(_tokens[_position++]); }
    private bool Is(string value) => Current.Equals(value, StringComparison.OrdinalIgnoreCase);
    private bool Take(string value) { if (!Is(value)) return false; _position++; return true; }
    private void Expect(string value) { if (!Take(value)) throw Invalid(); }
    private static ApiException Invalid() => new(422, "source_extdb_query_scope", "ExtDB MSSQL obsługuje pojedynczy SELECT z zatwierdzonych tabel dbo, bez zapisu, procedur, komentarzy i wskazówek tabel.");
}
