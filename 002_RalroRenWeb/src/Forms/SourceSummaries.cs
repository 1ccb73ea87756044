/*
 * Checks summary inputs before any query runs: selected record ids become distinct non-zero longs,
 * and summary SQL text must fit a closed token-level profile of one MySQL SELECT. Validate first
 * splits the text into tokens with a regex, rejecting comments, unbound @parameters and unmatched
 * characters. It then walks the tokens, tracking parenthesis depth, whether each depth is inside a
 * FROM list, and the table names and aliases introduced by FROM/JOIN. A last pass checks every
 * dotted reference against those names. Each rejection is built by Bad as a 422 ApiException.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Forms;

/// <summary>Legacy summary keeps the table Selection property. This accepts up to 200 selected records.</summary>
public static class SourceSummarySelection
{
    /// <summary>
    /// Returns ids in first-seen order with duplicates dropped, and null gives an empty list. The
    /// 200 cap applies to the raw count, so 201 entries that collapse to one id are still rejected.
    /// </summary>
    public static IReadOnlyList<long> Normalize(IReadOnlyList<string>? ids)
    {
        if (ids is null) return [];
        if (ids.Count > 200) throw new ApiException(422, "summary_selection", "Podsumowanie obsługuje do 200 zaznaczonych rekordów.");
        List<long> values = [];
        foreach (string raw in ids)
        {
            // Only digits with an optional leading sign parse under invariant culture, so " 12",
            // "1,2" and values beyond long's range fail; zero is rejected explicitly. Example:
            // ["5","-3","5"] yields [5,-3].
            if (!long.TryParse(raw, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long id) || id == 0)
                throw new ApiException(422, "summary_selection", "Nieprawidłowy rekord podsumowania.");
            if (!values.Contains(id)) values.Add(id);
        }
        return values;
    }
}

/// <summary>A summary source is executable only after a lexical MySQL SELECT profile proves its table names. Arbitrary queries remain unavailable.</summary>
public sealed record SourceSummarySql(
    string Sql,
    IReadOnlyList<string> Tables)
{
    /// <summary>
    /// Tables named directly after FROM, not after JOIN, as collected by Validate.
    /// </summary>
    public IReadOnlySet<string> PrimaryTables { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tables named after FROM, JOIN or STRAIGHT_JOIN in this text only; unlike Tables, it leaves
    /// out inheritedTables.
    /// </summary>
    internal IReadOnlySet<string> ReadTables { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Function names accepted before "(" in every profile.
    /// </summary>
    private static readonly HashSet<string> Calls = new(StringComparer.OrdinalIgnoreCase) { "SUM", "MIN", "MAX", "AVG", "COUNT", "ROUND", "CAST", "DECIMAL", "IFNULL", "COALESCE", "NULLIF", "TIME_FORMAT", "SEC_TO_TIME", "DATE_FORMAT", "UNIX_TIMESTAMP", "NOW", "ABS", "TRIM" };
    /// <summary>
    /// Keywords that may precede "(" in every profile; they are also never taken as a table alias.
    /// </summary>
    private static readonly HashSet<string> Syntax = new(StringComparer.OrdinalIgnoreCase) { "SELECT", "FROM", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "ON", "WHERE", "AS", "CASE", "WHEN", "THEN", "ELSE", "END", "AND", "OR", "NOT", "IS", "NULL", "IN", "LIKE", "DISTINCT", "BETWEEN", "DATE", "CHAR", "SIGNED", "UNSIGNED", "CURRENT_DATE" };
    /// <summary>
    /// Function names accepted before "(" only when tableQuery is true.
    /// </summary>
    private static readonly HashSet<string> TableCalls = new(StringComparer.OrdinalIgnoreCase)
    {
        "CONVERT", "CHARSET", "IF", "CONCAT", "CONCAT_WS", "GROUP_CONCAT", "LOWER", "UPPER", "LCASE", "UCASE",
        "LENGTH", "CHAR_LENGTH", "SUBSTRING", "SUBSTR", "SUBSTRING_INDEX", "REPLACE", "DATE", "DATEDIFF",
        "TIMESTAMPDIFF", "DATE_ADD", "DATE_SUB", "FROM_UNIXTIME", "FLOOR", "CEIL", "CEILING", "GREATEST", "LEAST", "YEAR", "MONTH", "DAY", "WEEK", "FORMAT", "INT", "INTEGER"
    };
    /// <summary>
    /// Clause keywords accepted before "(" in table queries; there they are also not read as a
    /// table alias.
    /// </summary>
    private static readonly HashSet<string> TableSyntax = new(StringComparer.OrdinalIgnoreCase)
        { "GROUP", "BY", "ORDER", "HAVING", "LIMIT", "OFFSET", "ASC", "DESC", "UNION", "ALL", "SEPARATOR", "INTERVAL", "CROSS" };
    /// <summary>
    /// Extra function names accepted only for dashboard metrics.
    /// </summary>
    private static readonly HashSet<string> DashboardCalls = new(StringComparer.OrdinalIgnoreCase) { "FROM_UNIXTIME", "CONCAT", "LPAD", "FLOOR" };

    /// <summary>Visible/global summary columns accept the same projection expression profile; union, grouping and limits are outside it unless a table query is validated.</summary>
    public static SourceSummarySql Validate(string sql, IReadOnlySet<string>? parameters = null, IReadOnlyList<string>? inheritedTables = null, bool tableQuery = false, bool dashboardMetric = false)
    {
        // Text must be 1 to 32768 characters long.
        if (sql.Length is > 32 * 1024 or 0) throw Bad("Pusty SELECT albo przekroczony limit 32768 znaków.");
        List<string> tokens = [];
        HashSet<int> quoted = [];
        for (int i = 0; i < sql.Length;)
        {
            if (char.IsWhiteSpace(sql[i])) { i++; continue; }
            // Alternatives in order: single-quoted literal with doubled quotes and no backslash or
            // NUL, backtick identifier that may hold dots, @parameter, bare word, unsigned integer
            // or decimal, two-character comparisons, single punctuation. Two-character operators
            // come first, so "<=" is one token rather than "<" then "=". A "#" or ";" matches
            // nothing and fails here.
            Match token = Regex.Match(sql[i..], @"\A(?:'(?:[^'\\\x00]|'')*'|`[A-Za-z_][A-Za-z0-9_.]*`|@[A-Za-z_][A-Za-z0-9_]*|[A-Za-z_][A-Za-z0-9_]*|[0-9]+(?:\.[0-9]+)?|<>|>=|<=|!=|[().,+*/=<>-])");
            if (!token.Success) throw Bad($"Nieobsługiwany znak lub token SQL na pozycji {i}. Sprawdź źródłową składnię; nie wykonano zapytania.");
            string value = token.Value;
            bool needsComment = value is "-" or "/" && i + 1 < sql.Length && sql.Substring(i, 2) is "--" or "/*";
            if (needsComment) throw Bad("Komentarz SQL nie jest dozwolony w zamkniętym profilu SELECT.");
            if (value.StartsWith('@') && (parameters is null || !parameters.Contains(value))) throw Bad($"SELECT wskazuje niezwiązany parametr: {value}.");
            // Backticks are stripped when stored, so this set of token indexes is the only later
            // record that a token was quoted.
            if (value.StartsWith('`')) quoted.Add(tokens.Count);
            tokens.Add(value.StartsWith('`') ? value[1..^1] : value);
            i += value.Length;
            // The check follows the add, so the 4097th token throws.
            if (tokens.Count > 4096) throw Bad("Przekroczono limit 4096 tokenów SELECT.");
        }
        // The first token must be a bare, unquoted SELECT.
        if (tokens.Count == 0 || quoted.Contains(0) || !tokens[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase)) throw Bad("Źródło odczytu musi być pojedynczym SELECT.");

        // Inherited tables only seed the names that dotted references may use. They never enter
        // PrimaryTables or ReadTables.
        HashSet<string> allowedTables = new(inheritedTables ?? [], StringComparer.OrdinalIgnoreCase);
        HashSet<string> allowedQualifiers = new(StringComparer.OrdinalIgnoreCase);
        int depth = 0;
        HashSet<string> primaryTables = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> readTables = new(StringComparer.OrdinalIgnoreCase);
        // Maps each depth to whether its tokens are inside a FROM table list. Opening "(" resets
        // the new depth to false.
        Dictionary<int, bool> fromScope = [];
        for (int i = 0; i < tokens.Count; i++)
        {
            string t = tokens[i];
            if (t == "(") { if (++depth > 40) throw Bad("Przekroczono 40 poziomów nawiasów SELECT."); fromScope[depth] = false; }
            else if (t == ")") { if (--depth < 0) throw Bad("Nadmiarowy zamykający nawias SELECT."); }
            else if (t.StartsWith('\'')) continue;
            else if (quoted.Contains(i) && t.Contains('.'))
            {
                // A quoted name with a dot passes only in a table query, right after an unquoted
                // AS, and not followed by "." or "(". Example: SELECT x AS `a.b` passes with
                // tableQuery and throws without it.
                bool columnAlias = !tableQuery || i == 0 || quoted.Contains(i - 1) ||
                    !tokens[i - 1].Equals("AS", StringComparison.OrdinalIgnoreCase);
                if (columnAlias || i + 1 < tokens.Count && tokens[i + 1] is "." or "(")
                    throw Bad("Cytowana nazwa jest dozwolona wyłącznie jako alias wyniku AS w projekcji tabeli.");
            }
            else
            {
                string w = t.ToUpperInvariant();
                // Tokens that are backticked or come right after "." are column or alias names, so
                // t.from does not open a FROM scope.
                bool unquoted = !quoted.Contains(i) && (i == 0 || tokens[i - 1] != ".");
                if (unquoted && w == "FROM") fromScope[depth] = true;
                else if (unquoted && w is "WHERE" or "GROUP" or "ORDER" or "LIMIT" or "UNION" or "HAVING" or "SELECT") fromScope[depth] = false;
                // Example: in "SELECT a, b FROM t, u" the commas before FROM pass, and the one
                // after FROM throws.
                if (t == "," && fromScope.GetValueOrDefault(depth))
                    throw Bad("Niejawne złączenie tabel przecinkiem nie ma adaptera w tym kontekście; wymagany jawny JOIN.");
                // Write and DDL keywords are rejected anywhere unquoted, even as column names.
                // REPLACE passes only as a function call in a table query, and non-table profiles
                // also reject grouping, ordering, limits and unions.
                if (!quoted.Contains(i) && (w is "INSERT" or "UPDATE" or "DELETE" or "CREATE" or "CALL" or "DROP" or "INTO" or "LOCK" or "WITH" or "ALTER" or "SET" or "FOR" or "OUTFILE" or "DUMPFILE" or "PROCEDURE" ||
                    (w == "REPLACE" && (!tableQuery || i + 1 >= tokens.Count || tokens[i + 1] != "(")) ||
                    (!tableQuery && w is "UNION" or "LIMIT" or "HAVING" or "GROUP" or "ORDER")))
                    throw Bad($"Niedozwolona operacja albo klauzula SQL w tym profilu odczytu: {w}.");
                if (quoted.Contains(i) && i + 1 < tokens.Count && tokens[i + 1] == "(")
                    throw Bad("Cytowana nazwa funkcji SQL nie należy do kontraktu odczytu.");
                // Example: COUNT( passes in every profile; CONCAT( passes only with tableQuery or
                // dashboardMetric; LPAD( passes only with dashboardMetric.
                if (i + 1 < tokens.Count && tokens[i + 1] == "(" && char.IsAsciiLetter(t[0]) && !Calls.Contains(t) && !Syntax.Contains(t)
                    && (!tableQuery || (!TableCalls.Contains(t) && !TableSyntax.Contains(t)))
                    && (!dashboardMetric || !DashboardCalls.Contains(t))) throw Bad($"Brak adaptera funkcji SQL w tym profilu odczytu: {t}.");
                // A derived table must open directly with SELECT. STRAIGHT_JOIN counts only while
                // the current depth is inside a FROM list.
                if (unquoted && (w is "FROM" or "JOIN" || w == "STRAIGHT_JOIN" && fromScope.GetValueOrDefault(depth)) && i + 1 < tokens.Count && tokens[i + 1] == "(")
                {
                    int q = i + 2;
                    if (q >= tokens.Count || quoted.Contains(q) || !tokens[q].Equals("SELECT", StringComparison.OrdinalIgnoreCase))
                        throw Bad("Nawias po FROM/JOIN musi zawierać bezpośredni SELECT, nie listę tabel.");
                }
                if (unquoted && (w is "FROM" or "JOIN" || w == "STRAIGHT_JOIN" && fromScope.GetValueOrDefault(depth)) && i + 1 < tokens.Count && tokens[i + 1] != "(")
                {
                    string table = tokens[i + 1];
                    // System schemas are refused by name as the table token.
                    if (!FormCatalog.ValidIdentifier(table)
                        || table.Equals("mysql", StringComparison.OrdinalIgnoreCase)
                        || table.Equals("sys", StringComparison.OrdinalIgnoreCase)
                        || table.Equals("information_schema", StringComparison.OrdinalIgnoreCase)
                        || table.Equals("performance_schema", StringComparison.OrdinalIgnoreCase))
                        throw Bad("FROM/JOIN wymaga poprawnej tabeli aplikacji; tabele systemowe są zabronione.");
                    // Rejects a database-qualified name such as db.t, and a comma list directly
                    // after the table.
                    if (i + 2 < tokens.Count && tokens[i + 2] is "." or ",")
                        throw Bad("Nieobsługiwany prefiks innej bazy lub niejawna lista tabel po FROM/JOIN.");
                    allowedTables.Add(table);
                    readTables.Add(table);
                    if (w == "FROM") primaryTables.Add(table);
                    // The alias is an optional AS followed by an identifier that is quoted or not
                    // a keyword. Example: "FROM orders o WHERE" adds o; in "FROM orders WHERE",
                    // WHERE is in Syntax and adds nothing.
                    int alias = i + 2;
                    if (alias < tokens.Count && !quoted.Contains(alias) && tokens[alias].Equals("AS", StringComparison.OrdinalIgnoreCase)) alias++;
                    if (alias < tokens.Count && FormCatalog.ValidIdentifier(tokens[alias]) && (quoted.Contains(alias) || !Syntax.Contains(tokens[alias]) && (!tableQuery || !TableSyntax.Contains(tokens[alias]))))
                    {
                        allowedQualifiers.Add(tokens[alias]);
                        // Catches "FROM t a, u", which the FROM-scope comma check would also
                        // reject later.
                        if (alias + 1 < tokens.Count && tokens[alias + 1] == ",") throw Bad("Niejawne dołączenie kolejnej tabeli po aliasie wymaga jawnego JOIN.");
                    }
                }
                // Any unquoted AS alias becomes an allowed column qualifier.
                if (unquoted && w == "AS" && i + 1 < tokens.Count && FormCatalog.ValidIdentifier(tokens[i + 1])) allowedQualifiers.Add(tokens[i + 1]);
            }
        }
        if (depth != 0) throw Bad("Niedomknięte nawiasy zapytania SELECT.");
        // Each X.Y needs X among allowed tables or qualifiers, and X.Y.Z or X.Y( is refused.
        // Qualifiers come from the whole text, so an alias declared later still covers an earlier
        // reference. Example: SELECT o.total FROM orders o passes; SELECT p.total FROM orders o
        // throws on p.
        for (int i = 0; i < tokens.Count - 2; i++)
            if (tokens[i + 1] == "." && (!allowedTables.Contains(tokens[i]) && !allowedQualifiers.Contains(tokens[i]) || i + 3 < tokens.Count && tokens[i + 3] is "." or "("))
                throw Bad($"Kolumna wskazuje alias/tabelę spoza dopuszczonych FROM/JOIN lub wieloczłonową ścieżkę: {tokens[i]}.");
        // Tables includes the inherited tables as well as those found here.
        return new SourceSummarySql(sql, allowedTables.ToArray()) { PrimaryTables = primaryTables, ReadTables = readTables };
    }

    internal static ApiException Bad(string? reason = null)
    {
        // Appends at most the first two diagnostic context lines, and only when there is any text.
        string location = string.Join(Environment.NewLine, XmlDiagnosticContext.Lines(XmlDiagnosticContext.Current).Take(2));
        return new(422, "summary_query_unsupported", "Podsumowanie zawiera nieobsługiwane zapytanie źródłowe. Nie zastąpiono go inną kalkulacją. " + (reason ?? "Niedozwolona struktura tabeli, aliasu, nawiasów lub tokenu SELECT.") + (location.Length == 0 ? "" : Environment.NewLine + location));
    }
}
