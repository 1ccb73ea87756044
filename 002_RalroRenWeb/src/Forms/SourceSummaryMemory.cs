/*
 * Evaluates a restricted SQL SELECT against in-memory data rather than a database: the child rows,
 * one header dictionary holding the parent's columns, and the parent's id. The parser tokenizes
 * the text once and compiles each selected expression into a closure over a Frame, so all parsing
 * happens before any row is read. Each selected column re-applies the FROM/WHERE predicate before
 * its expression runs. Aggregates and scalar subqueries read the filtered Rows, while plain column
 * references read the current Row. Most parse failures and non-numeric operands raise the
 * exception returned by SourceSummarySql.Bad().
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>In-memory evaluator for a proven summary subset: XML child/parent source and constants only.</summary>
public static class SourceSummaryMemory
{
    /// <summary>
    /// Parsing runs first, so malformed SQL throws before any row is read. The result maps each
    /// alias, ignoring case, to its invariant-culture text: decimals such as 12.5, bools as True or
    /// False, and null as an empty string. Two aliases that differ only in case make ToDictionary
    /// throw.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Evaluate(
        string sql, string child, string parent, long relationId,
        IReadOnlyDictionary<string, string> header, IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        var parser = new Parser(sql, child, parent);
        var output = parser.Query();
        // Row starts as the first row, but the wrapper built by Query replaces both Rows and Row
        // before each column is evaluated.
        var frame = new Frame(child, parent, relationId, header, rows, rows.FirstOrDefault());
        return output.ToDictionary(
            pair => pair.Name,
            pair => Convert.ToString(pair.Value(frame), CultureInfo.InvariantCulture) ?? "",
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compiled form of every expression: a closure that reads only the frame it is given, so one
    /// parse can be evaluated against different row sets.
    /// </summary>
    private delegate object? Value(Frame frame);
    /// <summary>
    /// Evaluation context: Rows is the set aggregates range over, Row is the current child row that
    /// bare columns read, and Header holds the parent's columns. Narrowing is done through
    /// with-copies.
    /// </summary>
    private sealed record Frame(
        string Child, string Parent, long ParentId,
        IReadOnlyDictionary<string, string> Header,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
        IReadOnlyDictionary<string, string>? Row = null);

    /// <summary>
    /// Recursive-descent parser that compiles tokens straight into Value closures; Evaluate creates
    /// one instance per call.
    /// </summary>
    private sealed class Parser
    {
        private readonly List<string> _tokens = new();
        /// <summary>
        /// _index is the read position in _tokens; _depth counts nested Expression calls so
        /// recursion stops past 40.
        /// </summary>
        private int _index, _depth;
        private readonly string _child, _parent;

        internal Parser(string sql, string child, string parent)
        {
            _child = child; _parent = parent;
            // The 32768-character and 4096-token limits bound the work spent on parsing.
            if (sql.Length > 32768) throw SourceSummarySql.Bad();
            for (int i = 0; i < sql.Length;)
            {
                if (char.IsWhiteSpace(sql[i])) { i++; continue; }
                // Anchored at the current position and tried in order, so :id: and :query: come
                // first and two-character operators beat their one-character prefixes. Quoted
                // strings allow a doubled quote but no backslash. Numbers carry no sign or
                // exponent; a leading minus is its own token.
                var match = Regex.Match(sql[i..], @"\A(?::id:|:query:|'(?:[^'\\]|'')*'|[A-Za-z_][A-Za-z0-9_]*|[0-9]+(?:\.[0-9]+)?|<>|>=|<=|[().,+*/=<>-])", RegexOptions.IgnoreCase);
                if (!match.Success) throw SourceSummarySql.Bad();
                _tokens.Add(match.Value);
                i += match.Length;
                if (_tokens.Count > 4096) throw SourceSummarySql.Bad();
            }
        }
        /// <summary>
        /// Yields an empty string past the end, so Is and Take fail there instead of indexing out
        /// of range.
        /// </summary>
        private string Current => _index < _tokens.Count ? _tokens[_index] : "";
        private bool Is(string text) => Current.Equals(text, StringComparison.OrdinalIgnoreCase);
        private bool Take(string text){ if (!Is(text)) return false; _index++; return true; }
        private void Need(string text){ if (!Take(text)) throw SourceSummarySql.Bad(); }
        private string Name() { var value = Current; if (!FormCatalog.ValidIdentifier(value)) throw SourceSummarySql.Bad(); _index++; return value; }

        /// <summary>
        /// Grammar: SELECT expr AS alias [, ...] followed by FROM, with at most 32 columns. Every
        /// token must be consumed, so trailing text is rejected.
        /// </summary>
        internal IReadOnlyList<(string Name, Value Value)> Query()
        {
            Need("SELECT");
            var selected = new List<(string, Value)>();
            do
            {
                var expression = Expression();
                Need("AS");
                selected.Add((Name(), expression));
                if (selected.Count > 32) throw SourceSummarySql.Bad();
            } while (Take(","));
            var predicate = From();
            if (_index != _tokens.Count) throw SourceSummarySql.Bad();
            // Each selected expression re-filters the rows on every evaluation, and aggregates see
            // only rows passing FROM's WHERE; Row is the first surviving row, or null
            // when none survive.
            return selected.Select(pair => (pair.Item1, (Value)(frame =>
            {
                var rows = frame.Rows.Where(row => True(predicate(frame with { Row = row }))).ToArray();
                return pair.Item2(frame with { Rows = rows, Row = rows.FirstOrDefault() });
            }))).ToArray();
        }

        /// <summary>
        /// Accepts FROM :query: or FROM child, then an optional LEFT JOIN parent ON condition and
        /// an optional WHERE. It returns a per-row predicate rather than filtered rows.
        /// </summary>
        private Value From()
        {
            Need("FROM");
            if (!Take(":query:") && !Name().Equals(_child, StringComparison.OrdinalIgnoreCase)) throw SourceSummarySql.Bad();
            Value join = _ => true;
            if (Take("LEFT"))
            {
                Need("JOIN");
                if (!Name().Equals(_parent, StringComparison.OrdinalIgnoreCase)) throw SourceSummarySql.Bad();
                Need("ON");
                join = Expression();
            }
            Value where = Take("WHERE") ? Expression() : _ => true;
            // A LEFT JOIN keeps unmatched child rows; WHERE reads their parent columns as null.
            return frame => True(where(True(join(frame)) ? frame : frame with { Header = new Dictionary<string, string>() }));
        }

        /// <summary>
        /// Precedence climbing: the right operand is parsed with precedence + 1, which makes
        /// operators of equal rank left-associative. For 1 - 2 - 3 the inner call stops at the
        /// second minus (4 &lt; 5), giving (1 - 2) - 3 = -4; for 1 + 2 * 3 it takes 2 * 3 first,
        /// giving 7.
        /// </summary>
        private Value Expression(int minimum = 0)
        {
            if (++_depth > 40) throw SourceSummarySql.Bad();
            var left = Atom();
            while (true)
            {
                var precedence = Precedence(Current);
                if (precedence < minimum || precedence <= 0) break;
                var operation = Current.ToUpperInvariant(); _index++;
                var right = Expression(precedence + 1);
                var previous = left;
                // previous holds the tree built so far for the closure. Both operands are
                // evaluated before Binary runs, so AND and OR do not short-circuit, and an error
                // on either side still throws.
                left = frame => Binary(operation, previous(frame), right(frame));
            }
            _depth--;
            return left;
        }

        private Value Atom()
        {
            // Unary minus, plus and NOT each take a single atom, so NOT a = b compares NOT a with
            // b; negating a comparison needs parentheses. Negating null stays null.
            if (Take("-")) { var inner = Atom(); return frame => { var value = Number(inner(frame)); return value is null ? null : -value.Value; }; }
            if (Take("+")) return Atom();
            if (Take("NULL")) return _ => null;
            if (Take("NOT"))
            {
                var inner = Atom(); return frame => !True(inner(frame));
            }
            if (Take(":id:")) return frame => (decimal)frame.ParentId;
            // Branches are tested in order and the first true one wins. With no match and no ELSE
            // the result is null.
            if (Take("CASE"))
            {
                var branches = new List<(Value Condition, Value Result)>();
                while (Take("WHEN"))
                {
                    var condition = Expression();
                    Need("THEN");
                    branches.Add((condition, Expression()));
                }
                var otherwise = Take("ELSE") ? Expression() : _ => null;
                Need("END");
                return frame =>
                {
                    foreach (var branch in branches)
                        if (True(branch.Condition(frame))) return branch.Result(frame);
                    return otherwise(frame);
                };
            }
            if (Take("("))
            {
                // Scalar subquery: its FROM predicate filters the enclosing frame's Rows, which
                // inside a selected column are already limited by the outer WHERE.
                if (Take("SELECT"))
                {
                    var value = Expression();
                    var filter = From();
                    Need(")");
                    return frame =>
                    {
                        var rows = frame.Rows.Where(row => True(filter(frame with { Row = row }))).ToArray();
                        return value(frame with { Rows = rows, Row = rows.FirstOrDefault() });
                    };
                }
                var parenthesized = Expression();
                Need(")");
                return parenthesized;
            }
            if (Current.StartsWith('\''))
            {
                // Strips the outer quotes and collapses doubled quotes, so 'it''s' yields it's.
                var raw = Current; var text = raw[1..^1].Replace("''", "'", StringComparison.Ordinal); _index++;
                return _ => text;
            }
            if (decimal.TryParse(Current, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var literal))
            { _index++; return _ => literal; }
            var name = Name();
            if (Take("("))
            {
                var function = name.ToUpperInvariant();
                if (function == "CAST")
                {
                    // Grammar is CAST(expr AS DECIMAL(p, s)), with p from 1 to 28 and s from 0 to
                    // p.
                    var inner = Expression(); Need("AS"); Need("DECIMAL"); Need("("); var precision = int.Parse(Current, CultureInfo.InvariantCulture); _index++; Need(","); var scale = int.Parse(Current, CultureInfo.InvariantCulture); _index++; Need(")"); Need(")");
                    if (precision is < 1 or > 28 || scale < 0 || scale > precision) throw SourceSummarySql.Bad();
                    return frame => { var number = Number(inner(frame)); return number is null ? null : Cast(number.Value, precision, scale); };
                }
                if (function is "SUM" or "MIN" or "MAX" or "AVG" or "COUNT")
                {
                    // COUNT(*) substitutes a constant 1 for each row, so it counts every row;
                    // COUNT(expr) counts only non-null results.
                    var countAll = Take("*");
                    var inner = countAll ? (Value)(_ => 1m) : Expression();
                    Need(")");
                    return frame =>
                    {
                        // Nulls are dropped first. COUNT maps the remaining values to 0, so text
                        // never reaches Number, while the other aggregates convert each value and
                        // throw on non-numeric text. With nothing left, SUM, AVG, MIN and MAX give
                        // null and COUNT gives 0.
                        var values = frame.Rows.Select(row => inner(frame with { Row = row })).Where(value => value is not null).Select(value => function == "COUNT" ? 0m : Number(value)!.Value).ToArray();
                        return function switch
                        {
                            "COUNT" => (object)(decimal)values.Length,
                            "SUM" => values.Length == 0 ? null : values.Sum(),
                            "AVG" => values.Length == 0 ? null : values.Average(),
                            "MIN" => values.Length == 0 ? null : values.Min(),
                            _ => values.Length == 0 ? null : values.Max()
                        };
                    };
                }
                var arguments = new List<Value> { Expression() };
                while (Take(",")) arguments.Add(Expression());
                Need(")");
                if (function is "IFNULL" or "COALESCE")
                    return frame => arguments.Select(argument => argument(frame)).FirstOrDefault(value => value is not null);
                // Rounds half away from zero: ROUND(2.5) is 3 and ROUND(-1.25, 1) is -1.3. The
                // scale argument is evaluated per frame and must fall in 0..28.
                if (function == "ROUND" && arguments.Count is 1 or 2)
                    return frame => { var number = Number(arguments[0](frame)); return number is null ? null : Round(number.Value, arguments.Count == 1 ? 0 : Convert.ToInt32(arguments[1](frame), CultureInfo.InvariantCulture)); };
                if (function == "ABS" && arguments.Count == 1)
                    return frame => { var number = Number(arguments[0](frame)); return number is null ? null : Math.Abs(number.Value); };
                throw SourceSummarySql.Bad();
            }
            // Bare names read the current child Row, and a qualifier must match the child or
            // parent name exactly. Parent columns come from Header, except parent.id, which comes
            // from ParentId. A null Row, as when no row survives the filter, makes child columns
            // null.
            var field = Take(".") ? Name() : name;
            var table = field == name ? _child : name;
            if (table != _child && table != _parent) throw SourceSummarySql.Bad();
            return frame => table == _parent && field == "id" ? (decimal)frame.ParentId : Parse((table == _parent ? frame.Header : frame.Row)?.GetValueOrDefault(field));
        }

        private static int Precedence(string token) => token.ToUpperInvariant() switch { "OR" => 1, "AND" => 2, "=" or "<>" or "<" or ">" or "<=" or ">=" => 3, "+" or "-" => 4, "*" or "/" => 5, _ => 0 };
        /// <summary>
        /// Column text that parses as a number, including signs and exponents, becomes a decimal,
        /// so '007' compares equal to 7; anything else stays a string.
        /// </summary>
        private static object? Parse(string? value) => value is null ? null : decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : value;
        /// <summary>
        /// Arithmetic and comparisons are numeric only: a bool or non-numeric string operand throws
        /// here.
        /// </summary>
        private static decimal? Number(object? value) => value switch { null => null, decimal number => number, _ => decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : throw SourceSummarySql.Bad() };
        /// <summary>
        /// Truthiness: a bool is taken as is, null and zero are false, and any other number is
        /// true.
        /// </summary>
        private static bool True(object? value) => value switch { bool result => result, _ => Number(value) is { } number && number != 0m };
        private static decimal Round(decimal value, int scale) => scale is < 0 or > 28 ? throw SourceSummarySql.Bad() : decimal.Round(value, scale, MidpointRounding.AwayFromZero);
        private static decimal Cast(decimal value, int precision, int scale)
        {
            var rounded = Round(value, scale);
            // limit is 10^(precision - scale), the smallest value with too many integer digits.
            // For DECIMAL(5,2) it is 1000, so 999.994 becomes 999.99, but 999.995 rounds to
            // 1000.00 and is rejected.
            var limit = 1m; for (int i = 0; i < precision - scale; i++) limit *= 10m;
            if (Math.Abs(rounded) >= limit) throw new ApiException(422, "summary_number", "Wartość przekracza precyzję CAST z definicji XML.");
            return rounded;
        }
        /// <summary>
        /// A comparison with a null side is false rather than null, so NOT (x = NULL) is true;
        /// arithmetic with a null side stays null.
        /// </summary>
        private static object? Binary(string operation, object? a, object? b) => operation switch
        {
            "AND" => True(a) && True(b),
            "OR" => True(a) || True(b),
            _ when a is null || b is null => operation is "=" or "<>" or "<" or ">" or "<=" or ">=" ? (object)false : null,
            _ => Compute(operation, Number(a)!.Value, Number(b)!.Value)
        };
        /// <summary>
        /// Division by zero raises Bad. Decimal overflow in the other operators throws the
        /// runtime's OverflowException.
        /// </summary>
        private static object Compute(string operation, decimal a, decimal b) => operation switch
        {
            "+" => a + b, "-" => a - b, "*" => a * b, "/" => b == 0 ? throw SourceSummarySql.Bad() : a / b,
            "=" => a == b, "<>" => a != b, "<" => a < b, ">" => a > b, "<=" => a <= b, ">=" => a >= b,
            _ => throw SourceSummarySql.Bad()
        };
    }
}
