/*
 * Builds a checked query plan for the invoice and order document lists from an XML list
 * definition, and decides which fixed SQL writes one machine-register list script may run.
 * TryCreate picks the document table by module and collects columns from field elements and from
 * getfields expressions. It adds LEFT JOIN clauses from leftjoinN attributes and keeps the autosum
 * template. Every expression goes through ValidateSql, which tokenizes it, rejects anything
 * outside a small allowlist of tables, functions and keywords, and records the tables it names in
 * a shared set that becomes RequiredTables. MachineListInitialization recognizes one navigation
 * item and, for it, permits only four UPDATE statements, and only from one host routine.
 */
using System.Text.RegularExpressions;
using System.Reflection;
using System.IO.Compression;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed record LegacyInvoiceListColumn(string Name, string Expression);

/// <summary>
/// Only TryCreate can build an instance, because the constructor is private, so every plan has
/// passed its validation.
/// </summary>
public sealed class LegacyInvoiceListPlan
{
    public IReadOnlyList<LegacyInvoiceListColumn> Columns { get; }
    /// <summary>
    /// Each clause starts with a space, so the concatenation can be appended straight after a FROM
    /// clause.
    /// </summary>
    public string Joins { get; }
    /// <summary>
    /// Still holds the :query: and :whereselected: markers, which SummarySql fills in.
    /// </summary>
    public string SummaryTemplate { get; }
    /// <summary>
    /// Sorted ordinally. Holds the document table, each join table and each table named after FROM
    /// or JOIN in any validated expression.
    /// </summary>
    public IReadOnlyList<string> RequiredTables { get; }

    private LegacyInvoiceListPlan(IReadOnlyList<LegacyInvoiceListColumn> columns,
        string joins,
        string summary,
        IReadOnlyList<string> requiredTables)
    {
        Columns = columns;
        Joins = joins;
        SummaryTemplate = summary;
        RequiredTables = requiredTables;
    }

    /// <summary>
    /// Returns null when the item is not one of the handled lists or yields no columns or more than
    /// 32. Throws a 422 ApiException when it is a handled list but holds something unsupported.
    /// </summary>
    public static LegacyInvoiceListPlan? TryCreate(string module, string menu, XElement item)
    {
        // The flag selects the order-table whitelist in TableName and also changes prefix
        // stripping and duplicate handling below.
        var orders = module == "05_zamowienia";
        if ((!(module is "04_faktury" or "05_zamowienia")
                || menu != "menu1"
                || (string?)item.Attribute("name") is not ("item1" or "item2" or "item3" or "item4")))
        {
            return null;
        }

        var query = item.Element("query");
        var documentTable = orders ? "dk_zamowienia" : "dk_faktury";
        // A missing query element compares as null here and so returns null.
        if ((string?)query?.Attribute("table") != documentTable)
        {
            return null;
        }

        var columns = new List<LegacyInvoiceListColumn>();
        // This set is shared with ValidateSql, which adds every table it finds.
        var dependencies = new HashSet<string>(StringComparer.Ordinal) { documentTable };
        foreach (var field in item.Elements("field").Where(f => f.Attribute("sql") != null))
        {
            var rawName = (string?)field.Attribute("name") ?? "";
            // For orders, a "dk_zamowienia." prefix is stripped here; OutputName itself strips
            // only "dk_faktury.". For example, "dk_zamowienia.numer" becomes "numer". An invalid
            // identifier gives null, which throws below.
            var name = OutputName(orders && rawName.StartsWith(documentTable + ".", StringComparison.OrdinalIgnoreCase)
                ? rawName[(documentTable.Length + 1)..] : rawName);
            var expression = field.Attribute("sql")!.Value;
            // Within the field columns, duplicates are found by an ordinal, case-sensitive
            // comparison.
            if (name is null || columns.Any(c => c.Name == name))
            {
                throw Unsupported();
            }
            ValidateSql(expression, dependencies, orders);
            columns.Add(new LegacyInvoiceListColumn(name, expression));
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // SplitExpressions is lazy. Its unbalanced-quote or unbalanced-parenthesis error only
        // surfaces after the earlier pieces have been processed in this loop.
        foreach (var raw in SplitExpressions((string?)query!.Attribute("getfields") ?? ""))
        {
            // For example, "SUM(kwota) as suma" gives the name "suma" and the expression
            // "SUM(kwota)".
            var alias = Regex.Match(raw, @"\s+as\s+([A-Za-z_][A-Za-z0-9_]*)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var qualified = Regex.Match(raw.Trim(), @"^([A-Za-z_][A-Za-z0-9_]*)\.([A-Za-z_][A-Za-z0-9_]*)$",
                RegexOptions.CultureInvariant);
            // Only aliased expressions, or bare table.column references to a table other than the
            // document table, become columns. For example, "dk_firmy.nazwa" yields "nazwa", while
            // "dk_faktury.numer" and empty pieces are skipped.
            if (!alias.Success && !(qualified.Success && qualified.Groups[1].Value != documentTable))
            {
                continue;
            }
            var name = alias.Success ? alias.Groups[1].Value : qualified.Groups[2].Value;
            if (!names.Add(name))
            {
                throw Unsupported();
            }
            var expression = alias.Success ? raw[..alias.Index].Trim() : raw.Trim();
            ValidateSql(expression, dependencies, orders);
            var existing = columns.SingleOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // For invoices, a getfields column may repeat a field column only when its
                // expression equals the field's trimmed expression exactly. For orders, any
                // overlap is rejected.
                if (orders || !existing.Expression.Trim().Equals(expression, StringComparison.Ordinal))
                {
                    throw Unsupported();
                }
                continue;
            }
            columns.Add(new LegacyInvoiceListColumn(name, expression));
        }
        // Too few or too many columns means the list is not handled, so null is returned rather
        // than an exception.
        if (columns.Count is <= 0 or > 32)
        {
            return null;
        }

        var joins = new List<string>();
        // The leftjoin attributes are taken in document order, so the joins keep their source
        // order.
        foreach (var attribute in query.Attributes()
                     .Where(a => Regex.IsMatch(a.Name.LocalName, "^leftjoin[0-9]+$")))
        {
            // The value splits at the first '#': the table comes before it and the ON condition
            // after it. For example, "dk_firmy#dk_firmy.id=dk_faktury.idf".
            var parts = attribute.Value.Split('#', 2);
            if (parts.Length != 2 || !TableName(parts[0], orders))
            {
                throw Unsupported();
            }
            dependencies.Add(parts[0]);
            ValidateSql(parts[1], dependencies, orders);
            joins.Add($" LEFT JOIN `{parts[0]}` ON {parts[1]}");
        }

        var summary = (string?)query.Attribute("showautosumquery") ?? "";
        // Each marker must appear exactly once, so SummarySql substitutes exactly one FROM source
        // and one WHERE clause.
        if (summary.Length == 0 || Count(summary, ":query:") != 1 || Count(summary, ":whereselected:") != 1)
        {
            throw Unsupported();
        }
        // The markers are filled with the document table and a trivial WHERE so the template
        // validates as ordinary SQL. For example, "SELECT SUM(netto) FROM :query: :whereselected:"
        // is checked as "SELECT SUM(netto) FROM dk_faktury WHERE 1=1".
        ValidateSql(
            summary.Replace(":query:", documentTable, StringComparison.Ordinal)
                .Replace(":whereselected:", "WHERE 1=1", StringComparison.Ordinal),
            dependencies, orders);
        return new LegacyInvoiceListPlan(columns, string.Concat(joins), summary,
            dependencies.Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Strips an 11-character "dk_faktury." prefix, matched case-insensitively. Returns null when
    /// the remainder, or the whole name, is not a valid identifier.
    /// </summary>
    public static string? OutputName(string source)
        => source.StartsWith("dk_faktury.", StringComparison.OrdinalIgnoreCase)
            ? FormCatalog.ValidIdentifier(source[11..]) ? source[11..] : null
            : FormCatalog.ValidIdentifier(source) ? source : null;

    /// <summary>
    /// The from and where arguments are put in as given; this method does not check them.
    /// </summary>
    public string SummarySql(string from, string where)
        => SummaryTemplate.Replace(":query:", from, StringComparison.Ordinal)
            .Replace(":whereselected:", where, StringComparison.Ordinal);

    /// <summary>
    /// Counts non-overlapping occurrences from the shrinkage in length. For example, a 30-character
    /// text holding ":query:" once shrinks to 23, and (30-23)/7 gives 1.
    /// </summary>
    private static int Count(string text, string marker)
        => (text.Length - text.Replace(marker, "", StringComparison.Ordinal).Length) / marker.Length;

    /// <summary>
    /// The comparison is case-sensitive. Order lists accept four fixed tables. Invoice lists accept
    /// five fixed names plus any name beginning "view_dk_faktury_".
    /// </summary>
    private static bool TableName(string name, bool orders = false)
        => FormCatalog.ValidIdentifier(name) && (orders
            ? name is "dk_zamowienia" or "dk_zamowienia_pr" or "dk_statusy_zam" or "dk_gallery"
            : name is "dk_faktury" or "dk_faktury_pr" or "dk_faktury_ksef" or "dk_firmy" or "view_faktury_pr_s"
                || name.StartsWith("view_dk_faktury_", StringComparison.Ordinal));

    private static ApiException Unsupported()
        => new(422, "invoice_list_projection_unsupported",
            "Źródłowa lista dokumentów zawiera nieobsługiwane wyrażenie lub złączenie. Nie zastąpiono go inną kalkulacją.", null);

    /// <summary>
    /// Works in two passes: tokenizing, then checking the tokens. It returns normally or throws
    /// Unsupported, and adds each table found after FROM or JOIN to dependencies.
    /// </summary>
    private static void ValidateSql(string sql, HashSet<string> dependencies, bool orders = false)
    {
        if (sql.Length is > 32 * 1024 or 0)
        {
            throw Unsupported();
        }
        var tokens = new List<string>();
        for (var i = 0; i < sql.Length;)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            // A doubled quote is an escaped quote inside the literal. A backslash, a NUL or an
            // unclosed literal is rejected. The whole literal becomes one "<literal>" token, so
            // its content is never checked as words.
            if (c == '\'')
            {
                i++;
                var closed = false;
                while (i < sql.Length)
                {
                    var ch = sql[i++];
                    if (ch == '\\' || ch == '\0')
                    {
                        throw Unsupported();
                    }
                    if (ch == '\'')
                    {
                        if (i < sql.Length && sql[i] == '\'')
                        {
                            i++;
                            continue;
                        }
                        closed = true;
                        break;
                    }
                }
                if (!closed)
                {
                    throw Unsupported();
                }
                tokens.Add("<literal>");
                continue;
            }
            if (char.IsAsciiLetter(c) || c == '_')
            {
                var start = i++;
                while (i < sql.Length && (char.IsAsciiLetterOrDigit(sql[i]) || sql[i] == '_'))
                {
                    i++;
                }
                tokens.Add(sql[start..i]);
                continue;
            }
            // Digits and dots form one token, so "1.5" stays whole.
            if (char.IsAsciiDigit(c))
            {
                var start = i++;
                while (i < sql.Length && (char.IsAsciiDigit(sql[i]) || sql[i] == '.'))
                {
                    i++;
                }
                tokens.Add(sql[start..i]);
                continue;
            }
            // Only these single characters are allowed, so ';', backticks and double quotes are
            // rejected, along with the comment markers. "<=" becomes two tokens.
            if (c is not ('(' or ')' or ',' or '=' or '<' or '>' or '*' or '+' or '-' or '.' or '/' or '!')
                || (i + 1 < sql.Length && sql.Substring(i, 2) is "--" or "/*" or "*/"))
            {
                throw Unsupported();
            }
            tokens.Add(c.ToString());
            i++;
            if (tokens.Count > 4096)
            {
                throw Unsupported();
            }
        }
        // Only these names, plus keywords, may be followed directly by an opening parenthesis.
        var functions = new HashSet<string>(["SUM", "ROUND", "CAST", "DECIMAL", "IFNULL", "TRIM",
            "UNIX_TIMESTAMP", "NOW", "DATE_FORMAT", "MAX", "COUNT"], StringComparer.OrdinalIgnoreCase);
        var keywords = new HashSet<string>(["CASE", "WHEN", "THEN", "ELSE", "END", "SELECT", "FROM",
            "WHERE", "AS", "AND", "OR", "NOT", "IS", "NULL", "LIKE", "IN", "DATE", "CHAR", "CURRENT_DATE"],
            StringComparer.OrdinalIgnoreCase);
        // Nesting may not exceed 40, may never go negative and must end at zero.
        var depth = 0;
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token == "(")
            {
                if (++depth > 40)
                {
                    throw Unsupported();
                }
                continue;
            }
            if (token == ")")
            {
                if (--depth < 0)
                {
                    throw Unsupported();
                }
                continue;
            }
            // Numbers, punctuation and "<literal>" skip the word checks, since "<literal>" starts
            // with '<'.
            if (!(char.IsAsciiLetter(token[0]) || token[0] == '_'))
            {
                continue;
            }
            var upper = token.ToUpperInvariant();
            // These words are rejected anywhere as bare tokens, even as column names.
            if (upper is "INSERT" or "UPDATE" or "DELETE" or "CREATE" or "REPLACE" or "OUTFILE"
                or "CALL" or "DROP" or "INTO" or "LOCK" or "ALTER" or "UNION" or "SLEEP" or "SET"
                or "FOR" or "DUMPFILE" or "BENCHMARK")
            {
                throw Unsupported();
            }
            // For example, "IFNULL(" and "IN(" pass, while an unlisted function call throws.
            if (i + 1 < tokens.Count && tokens[i + 1] == "(" && !functions.Contains(token)
                && !keywords.Contains(token))
            {
                throw Unsupported();
            }
            // A qualified call such as "t.f(" is rejected.
            if (i > 0 && tokens[i - 1] == "." && i + 1 < tokens.Count && tokens[i + 1] == "(")
            {
                throw Unsupported();
            }
            // A table named after FROM or JOIN must be whitelisted and is recorded as a dependency,
            // so RequiredTables also covers tables reached only through subqueries.
            if (upper is "FROM" or "JOIN" or "STRAIGHT_JOIN" && i + 1 < tokens.Count && tokens[i + 1] != "(")
            {
                // Steps over an optional AS and an alias to reach a following comma. In "FROM
                // dk_firmy AS f, dk_faktury_pr", the comma after "f" is checked.
                var after = i + 2;
                if (after < tokens.Count && tokens[after].Equals("AS", StringComparison.OrdinalIgnoreCase))
                {
                    after++;
                }
                if (after < tokens.Count && (char.IsAsciiLetter(tokens[after][0]) || tokens[after][0] == '_')
                    && !keywords.Contains(tokens[after]))
                {
                    after++;
                }
                // A table joined by a comma is checked as though it were named after FROM.
                if (after < tokens.Count && tokens[after] == ",")
                {
                    tokens[after] = "FROM";
                }
                if (!TableName(tokens[i + 1], orders))
                {
                    throw Unsupported();
                }
                // A schema-qualified name such as "FROM db.tabela" is rejected.
                if (i + 2 < tokens.Count && tokens[i + 2] == ".")
                {
                    throw Unsupported();
                }
                dependencies.Add(tokens[i + 1]);
            }
            // A qualifier before a dot must be a whitelisted table, except the name x.
            if (i + 1 < tokens.Count && tokens[i + 1] == "." && token != "x" && !TableName(token, orders))
            {
                throw Unsupported();
            }
            // An identifier between two dots means a three-part name, which is rejected.
            if (i > 0 && tokens[i - 1] == "." && i + 1 < tokens.Count && tokens[i + 1] == ".")
            {
                throw Unsupported();
            }
        }
        if (depth != 0)
        {
            throw Unsupported();
        }
    }

    /// <summary>
    /// Splits on commas at depth zero outside quotes and trims each piece. Text after a trailing
    /// comma yields nothing, while empty pieces between commas yield an empty string.
    /// </summary>
    private static IEnumerable<string> SplitExpressions(string source)
    {
        var start = 0;
        var depth = 0;
        var quoted = false;
        for (var i = 0; i < source.Length; i++)
        {
            if (source[i] == '\'')
            {
                // A doubled quote inside a literal keeps the scanner in quoted mode.
                if (quoted && i + 1 < source.Length && source[i + 1] == '\'')
                {
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (!quoted)
            {
                if (source[i] == '(')
                {
                    depth++;
                }
                else if (source[i] == ')')
                {
                    depth--;
                }
                else if (source[i] == ',' && depth == 0)
                {
                    yield return source[start..i].Trim();
                    start = i + 1;
                }
            }
        }
        if (quoted || depth != 0)
        {
            throw Unsupported();
        }
        if (start < source.Length)
        {
            yield return source[start..].Trim();
        }
    }
}

internal static class MachineListInitialization
{
    /// <summary>
    /// The statements are compared case-insensitively after whitespace is collapsed by Allows.
    /// </summary>
    private static readonly HashSet<string> Writes = new(StringComparer.OrdinalIgnoreCase)
    {
        "UPDATE dk_rej_urzadzen_prze SET ilosc_powiaz=(select sum(dk_rel_ru_prze.ilosc) as ilosc "
            + "FROM dk_rel_ru_prze WHERE dk_rej_urzadzen_prze.id=dk_rel_ru_prze.idr) WHERE 1=1",
        "UPDATE dk_rej_urzadzen_prze SET ilosc_uzyc=(select sum(dk_rel_ru_prze.ilosc) as ilosc "
            + "FROM dk_rel_ru_prze WHERE dk_rej_urzadzen_prze.id=dk_rel_ru_prze.id_urzadz) WHERE 1=1",
        "UPDATE dk_rej_urzadzen_prze SET ilosc_poz=sztuk-ilosc_uzyc WHERE 1=1",
        "UPDATE dk_rej_urzadzen_prze SET czas_pracy=(Select sum(dk_rm_czas_pracy.czas) as czas "
            + "FROM dk_rm_czas_pracy WHERE dk_rej_urzadzen_prze.id=dk_rm_czas_pracy.idr) WHERE 1=1",
    };

    /// <summary>
    /// All checks are exact and ordinal, and the list must have exactly one list script.
    /// </summary>
    internal static bool Matches(NavigationItem list)
        => list.Module == "01_rejestr_maszyn"
            && list.Table == "dk_rej_urzadzen_prze"
            && list.ListScripts.Count == 1
            && list.ListScripts[0].Module == "01_rejestr_maszyn"
            && list.ListScripts[0].File == "list_dk_rej_urzadzen_prze.pas";

    /// <summary>
    /// Allowed only while the table is dk_rej_urzadzen_prze and the active host call site is
    /// routine fodswiezIlosciMaszyny in unit functions_wspolne. The SQL is trimmed and each
    /// whitespace run becomes one space before the lookup.
    /// </summary>
    internal static bool Allows(PascalExecutionContext context, string sql)
    {
        if (context.TableName == "dk_rej_urzadzen_prze"
            && context.ActiveHostCallSite is { } site
            && site.UnitName.Equals("functions_wspolne", StringComparison.OrdinalIgnoreCase)
            && site.Routine.Equals("fodswiezIlosciMaszyny", StringComparison.OrdinalIgnoreCase))
        {
            return Writes.Contains(Regex.Replace(sql.Trim(), @"\s+", " "));
        }
        return false;
    }
}

public sealed record ModuleAccessEntry(string Module, string Caption, bool Hidden,
    IReadOnlyList<string> MainTables);

public sealed record SourceTableChoice(string Module, string Name, string Caption);
