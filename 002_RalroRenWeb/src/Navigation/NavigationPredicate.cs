/*
 * Translates a small condition language into a parameterized SQL WHERE fragment for one table,
 * returning the SQL text, the bound parameter values and the columns it reads. Compile checks the
 * table name and the source length, then a recursive-descent Parser pulls tokens one at a time
 * from Next and builds the SQL bottom-up through Or, And, Boolean, Value and Literal. Each
 * literal, context value and day offset becomes a numbered @navpN parameter, and each column is
 * rewritten as `table`.`column`. Input outside the grammar, or past the depth, token or length
 * limits, ends the parse with a 422 ApiException from Unsupported. The plan also records whether
 * the condition pins a column to a context parameter by equality.
 */
using System.Globalization;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
namespace RalroRen.Web.Navigation;
public static class NavigationPredicate
{
    /// <summary>
    /// Whitespace-only source yields an empty plan, but the table name is checked first, so an
    /// invalid table fails even then. When columns is given, each column reference must appear in
    /// it; contextValues supplies the values for :name: and $:name: references.
    /// </summary>
    public static NavigationPredicatePlan Compile(string source, string table, IReadOnlyList<string>? columns = null,
        IReadOnlyDictionary<string, object?>? contextValues = null, bool expandSourceTextParameters = false)
    {
        if (!FormCatalog.ValidIdentifier(table)) throw Unsupported();
        if (string.IsNullOrWhiteSpace(source)) return new NavigationPredicatePlan(string.Empty, [], []);
        if (source.Length > 16384) throw Unsupported();
        return new Parser(source, table, columns, contextValues, expandSourceTextParameters).Compile();
    }
    /// <summary>
    /// Every grammar rejection gets this 422 error: a fixed message, the optional detail after a
    /// cause label, and at most the first two lines of the current XML diagnostic context on new
    /// lines when that context is non-empty.
    /// </summary>
    internal static ApiException Unsupported(string? detail = null)
    {
        var context = string.Join(Environment.NewLine, XmlDiagnosticContext.Lines(XmlDiagnosticContext.Current).Take(2));
        var message = "Ta lista zawiera nieobsługiwany warunek XML lub odwołanie do innej tabeli. Odczyt został przerwany."
            + (detail is null ? "" : " Przyczyna: " + detail);
        return new ApiException(422, "navigation_condition_unsupported",
            context.Length == 0 ? message : message + Environment.NewLine + context);
    }
    /// <summary>
    /// Left and Right are parentheses; a Parameter token's Value is the bare name between the
    /// colons.
    /// </summary>
    private enum Kind { End, Identifier, Number, Text, Parameter, Operator, Left, Right, Comma, Dot }
    private sealed record Token(Kind Kind, string Value);
    /// <summary>
    /// Single-use parser with one token of lookahead in _token: each method inspects it and calls
    /// Advance to consume it.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _source;
        private readonly string _table;
        /// <summary>
        /// Maps each listed column case-insensitively to its listed spelling; null means column
        /// names are not checked.
        /// </summary>
        private readonly Dictionary<string, string>? _schema;
        private readonly IReadOnlyDictionary<string, object?>? _contextValues;
        private readonly bool _expandSourceTextParameters;
        private readonly List<NavigationParameter> _parameters = [];
        /// <summary>
        /// Case-insensitive, so without a schema the first spelling seen for a column is the one
        /// kept.
        /// </summary>
        private readonly HashSet<string> _columns = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _contextParameters = new(StringComparer.Ordinal);
        private int _position;
        private int _tokenCount;
        /// <summary>
        /// _depth and _valueDepth cap nesting of Boolean and Value calls at 32 and 16.
        /// </summary>
        private int _depth;
        private int _valueDepth;
        private Token _token;
        public Parser(string source, string table, IReadOnlyList<string>? columns, IReadOnlyDictionary<string, object?>? contextValues,
            bool expandSourceTextParameters)
        {
            _source = source; _table = table; _contextValues = contextValues; _expandSourceTextParameters = expandSourceTextParameters;
            if (columns is not null) _schema = columns.ToDictionary(c => c, c => c, StringComparer.OrdinalIgnoreCase);
            // Primes the lookahead so the first Word or Kind check sees a real token.
            _token = Next();
        }
        public NavigationPredicatePlan Compile()
        {
            var expression = Or();
            // Leftover tokens, such as an extra right parenthesis, are rejected rather than
            // ignored; columns are then sorted ordinally.
            if (_token.Kind != Kind.End) throw Unsupported();
            return new NavigationPredicatePlan(
                expression.Sql, _parameters.ToArray(), _columns.Order(StringComparer.Ordinal).ToArray()) { ContextBound = expression.ContextBound };
        }
        private BooleanSql Or()
        {
            var result = And();
            while (Word("OR"))
            {
                Advance();
                var right = And();
                result = new BooleanSql("(" + result.Sql + " OR " + right.Sql + ")", result.ContextBound && right.ContextBound);
            }
            return result;
        }
        private BooleanSql And()
        {
            var result = Boolean();
            while (Word("AND"))
            {
                Advance();
                var right = Boolean();
                // For AND one context-bound side is enough.
                result = new BooleanSql("(" + result.Sql + " AND " + right.Sql + ")", result.ContextBound || right.ContextBound);
            }
            return result;
        }
        private BooleanSql Boolean()
        {
            // Depth grows with nested NOT and parenthesized groups; operands of a flat AND/OR
            // chain return before the next one starts, so a long chain does not add up.
            if (++_depth > 32) throw Unsupported();
            try
            {
                // NOT takes only the next Boolean, so "NOT a = 1 AND b = 2" negates just the first
                // comparison; the result is never context-bound because BooleanSql defaults to
                // false.
                if (Word("NOT"))
                {
                    Advance();
                    return new BooleanSql("(NOT " + Boolean().Sql + ")");
                }
                // A parenthesized group re-enters at Or and passes its ContextBound through.
                if (_token.Kind == Kind.Left)
                {
                    Advance();
                    var inner = Or();
                    Require(Kind.Right);
                    Advance();
                    return new BooleanSql("(" + inner.Sql + ")", inner.ContextBound);
                }
                // Any other predicate starts with a column, function call or literal.
                var left = Value();
                if (Word("IS"))
                {
                    Advance();
                    // Only IS NULL and IS NOT NULL are accepted; IS TRUE or similar is rejected.
                    var not = Word("NOT");
                    if (not) Advance();
                    if (!Word("NULL")) throw Unsupported();
                    Advance();
                    return new BooleanSql("(" + left + (not ? " IS NOT NULL)" : " IS NULL)"));
                }
                // NOT here may only prefix IN or LIKE; "a NOT = 1" reaches the operator check
                // below and is rejected.
                var negative = Word("NOT");
                if (negative) Advance();
                if (Word("IN"))
                {
                    Advance();
                    Require(Kind.Left);
                    Advance();
                    // List items are literals or context values, never columns; the check before
                    // each comma caps the list at 100 items.
                    var values = new List<string> { Literal() };
                    while (_token.Kind == Kind.Comma)
                    {
                        if (values.Count >= 100) throw Unsupported();
                        Advance();
                        values.Add(Literal());
                    }
                    Require(Kind.Right);
                    Advance();
                    return new BooleanSql("(" + left + (negative ? " NOT IN (" : " IN (") + string.Join(',', values) + "))");
                }
                if (Word("LIKE"))
                {
                    Advance();
                    // The pattern is a single literal, so it is bound as a parameter.
                    return new BooleanSql("(" + left + (negative ? " NOT LIKE " : " LIKE ") + Literal() + ")");
                }
                if (negative || _token.Kind != Kind.Operator) throw Unsupported();
                var op = _token.Value;
                Advance();
                var right = Value();
                // Only "=" between a bare column (its SQL starts with a backtick) and a
                // context-sourced parameter counts: "status = :state:" gives "(`t`.`status` =
                // @navp0)" and is bound, while "TRIM(status) = :state:" or "status >= :state:" is
                // not.
                var contextBound = op == "=" && (left.StartsWith('`') && _contextParameters.Contains(right)
                    || right.StartsWith('`') && _contextParameters.Contains(left));
                return new BooleanSql("(" + left + " " + op + " " + right + ")", contextBound);
            }
            finally { _depth--; }
        }
        private string Value()
        {
            // CAST, DATE_ADD and DATE_SUB arguments recurse through here, so this bounds how
            // deeply they can nest.
            if (++_valueDepth > 16) throw Unsupported("Przekroczono głębokość wyrażeń filtra.");
            try { return ValueCore(); }
            finally { _valueDepth--; }
        }
        private string ValueCore()
        {
            // Non-identifiers and the words NULL, TRUE and FALSE are literals; any other
            // identifier is a column, or a function name when a parenthesis follows.
            if (_token.Kind != Kind.Identifier || Word("NULL") || Word("TRUE") || Word("FALSE")) return Literal();
            var name = _token.Value;
            Advance();
            if (_token.Kind == Kind.Left)
            {
                // Function names match case-insensitively against this fixed list; NOW takes no
                // arguments.
                if (name.Equals("NOW", StringComparison.OrdinalIgnoreCase))
                {
                    Advance();
                    Require(Kind.Right);
                    Advance();
                    return "NOW()";
                }
                // The inner value may itself be a function, but the target type must be DATE.
                if (name.Equals("CAST", StringComparison.OrdinalIgnoreCase))
                {
                    Advance();
                    var value = Value();
                    if (!Word("AS")) throw Unsupported();
                    Advance();
                    if (!Word("DATE")) throw Unsupported("Filtr obsługuje CAST wyłącznie do DATE.");
                    Advance();
                    Require(Kind.Right);
                    Advance();
                    return "CAST(" + value + " AS DATE)";
                }
                // The offset must be a whole number of days from -3660 to 3660 and is bound as its
                // own parameter: "DATE_ADD(NOW(), INTERVAL 7 DAY)" with no earlier parameters
                // gives "DATE_ADD(NOW(), INTERVAL @navp0 DAY)" with @navp0 = 7. A token like "7.5"
                // fails int parsing.
                if (name.Equals("DATE_ADD", StringComparison.OrdinalIgnoreCase) || name.Equals("DATE_SUB", StringComparison.OrdinalIgnoreCase))
                {
                    Advance();
                    var date = Value();
                    Require(Kind.Comma);
                    Advance();
                    if (!Word("INTERVAL")) throw Unsupported();
                    Advance();
                    if (_token.Kind != Kind.Number || !int.TryParse(_token.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var days)
                        || days is < -3660 or > 3660)
                        throw Unsupported("Przesunięcie daty wymaga całkowitej liczby dni od -3660 do 3660.");
                    // Registered after the date argument is parsed, so its number follows any
                    // parameters inside that argument.
                    var parameter = "@navp" + _parameters.Count.ToString(CultureInfo.InvariantCulture);
                    _parameters.Add(new NavigationParameter(parameter, days));
                    Advance();
                    if (!Word("DAY")) throw Unsupported("Przesunięcie daty obsługuje jednostkę DAY.");
                    Advance();
                    Require(Kind.Right);
                    Advance();
                    return name.ToUpperInvariant() + "(" + date + ", INTERVAL " + parameter + " DAY)";
                }
                // TRIM accepts only a column, not a literal or function.
                if (name.Equals("TRIM", StringComparison.OrdinalIgnoreCase))
                {
                    Advance();
                    var value = Column();
                    Require(Kind.Right);
                    Advance();
                    return "TRIM(" + value + ")";
                }
                // IFNULL is the last accepted name; it takes a column and a literal fallback.
                if (!name.Equals("IFNULL", StringComparison.OrdinalIgnoreCase))
                    throw Unsupported("Brak obsługi funkcji filtra: " + name + ".");
                Advance();
                var column = Column();
                Require(Kind.Comma);
                Advance();
                var fallback = Literal();
                Require(Kind.Right);
                Advance();
                return "IFNULL(" + column + "," + fallback + ")";
            }
            return Column(name);
        }
        /// <summary>
        /// Takes the next identifier, or the name already consumed by ValueCore, plus an optional
        /// "table.column" qualifier that must name the current table.
        /// </summary>
        private string Column(string? name = null)
        {
            if (name is null)
            {
                Require(Kind.Identifier);
                name = _token.Value;
                Advance();
            }
            if (_token.Kind == Kind.Dot)
            {
                if (!name.Equals(_table, StringComparison.OrdinalIgnoreCase))
                    throw Unsupported("Odwołanie do tabeli " + name + " poza bieżącą tabelą " + _table + "; wymagany kontekst złączenia.");
                Advance();
                Require(Kind.Identifier);
                name = _token.Value;
                Advance();
            }
            // Names that fail the identifier check or match these reserved words are rejected even
            // though they lexed as identifiers.
            if (!FormCatalog.ValidIdentifier(name)
                || new[] { "SELECT", "FROM", "WHERE", "AND", "OR", "NULL", "TRUE", "FALSE" }.Contains(name, StringComparer.OrdinalIgnoreCase))
                throw Unsupported();
            if (_schema is not null)
            {
                // The name is replaced with the schema spelling, so "STATUS" against a listed
                // "Status" is emitted as `t`.`Status`; a missing column raises a separate schema
                // error.
                if (!_schema.TryGetValue(name, out name!))
                    throw new ApiException(422, "navigation_schema_unsupported",
                        "Baza nie zawiera pola wymaganego przez źródłowy warunek tej listy.");
            }
            _columns.Add(name);
            // The table part is always the name passed to Compile, whatever case the qualifier
            // used.
            return Quote(_table) + "." + Quote(name);
        }
        private string Literal()
        {
            var contextParameter = _token.Kind == Kind.Parameter;
            object? value;
            // With expansion on, text goes through NavigationSourceParameters.ExpandText and
            // missing context values fail as unsupported; otherwise it is bound as written, with
            // doubled quotes already collapsed by Next.
            if (_token.Kind == Kind.Text) value = _expandSourceTextParameters
                ? NavigationSourceParameters.ExpandText(_token.Value, _contextValues ?? throw Unsupported())
                : _token.Value;
            else if (_token.Kind == Kind.Parameter)
            {
                // An unknown context name fails with child_context_missing, apart from grammar
                // errors.
                if (_contextValues is null || !_contextValues.TryGetValue(_token.Value, out value))
                    throw new ApiException(422, "child_context_missing", "Brakuje źródłowego parametru formularza: " + _token.Value + ".");
            }
            else if (_token.Kind == Kind.Number)
            {
                // "42" binds long 42, "3.5" binds decimal 3.5, an integer too large for long binds
                // as decimal; "1.2.3" lexes as one Number but fails here.
                if (!decimal.TryParse(_token.Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var number)) throw Unsupported();
                value = _token.Value.Contains('.') || !long.TryParse(_token.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole)
                    ? (object)number : whole;
            }
            else if (Word("NULL")) value = null;
            else if (Word("TRUE")) value = 1;
            else if (Word("FALSE")) value = 0;
            else throw Unsupported();
            Advance();
            var name = "@navp" + _parameters.Count.ToString(CultureInfo.InvariantCulture);
            // Marks the parameter as context-sourced for the equality check in Boolean.
            if (contextParameter) _contextParameters.Add(name);
            _parameters.Add(new NavigationParameter(name, value));
            return name;
        }
        /// <summary>
        /// Keywords match only identifier tokens, case-insensitively, so a quoted 'AND' stays text.
        /// </summary>
        private bool Word(string word) => _token.Kind == Kind.Identifier && _token.Value.Equals(word, StringComparison.OrdinalIgnoreCase);
        private void Require(Kind kind) { if (_token.Kind != kind) throw Unsupported(); }
        private void Advance() => _token = Next();
        private static string Quote(string value) => "`" + value + "`";
        /// <summary>
        /// Each call yields one token; past 1024 calls, the constructor's first call and the End
        /// token included, the parse is rejected.
        /// </summary>
        private Token Next()
        {
            if (++_tokenCount > 1024) throw Unsupported();
            while (_position < _source.Length && char.IsWhiteSpace(_source[_position])) _position++;
            if (_position == _source.Length) return new Token(Kind.End, "");
            var c = _source[_position++];
            // Context references are written ":name:" or "$:name:"; the name must pass the
            // identifier check, or NavigationSourceParameters.Known when expansion is on, and the
            // reference is rejected when no contextValues were given.
            if (c == '$' || c == ':')
            {
                if (c == '$' && (_position == _source.Length || _source[_position++] != ':')) throw Unsupported();
                var start = _position;
                while (_position < _source.Length && (char.IsAsciiLetterOrDigit(_source[_position]) || _source[_position] == '_')) _position++;
                var name = _source[start.._position];
                if ((!FormCatalog.ValidIdentifier(name) && !(_expandSourceTextParameters && NavigationSourceParameters.Known(name)))
                    || _position == _source.Length
                    || _source[_position++] != ':' || _contextValues is null) throw Unsupported();
                return new Token(Kind.Parameter, name);
            }
            if (char.IsAsciiLetter(c) || c == '_')
            {
                var start = _position - 1;
                while (_position < _source.Length && (char.IsAsciiLetterOrDigit(_source[_position]) || _source[_position] == '_')) _position++;
                return new Token(Kind.Identifier, _source[start.._position]);
            }
            // A minus starts a number only when a digit follows directly; dots are taken into the
            // token and validated later by Literal or DATE_ADD.
            if (char.IsAsciiDigit(c) || c == '-' && _position < _source.Length && char.IsAsciiDigit(_source[_position]))
            {
                var start = _position - 1;
                while (_position < _source.Length && (char.IsAsciiDigit(_source[_position]) || _source[_position] == '.')) _position++;
                return new Token(Kind.Number, _source[start.._position]);
            }
            // A doubled single quote stands for one quote; a backslash, a control character or a
            // missing closing quote rejects the text.
            if (c == '\'')
            {
                var value = new StringBuilder();
                while (_position < _source.Length)
                {
                    var ch = _source[_position++];
                    if (ch == '\\' || char.IsControl(ch)) throw Unsupported();
                    if (ch != '\'') { value.Append(ch); continue; }
                    if (_position < _source.Length && _source[_position] == '\'')
                    {
                        _position++;
                        value.Append('\'');
                        continue;
                    }
                    return new Token(Kind.Text, value.ToString());
                }
                throw Unsupported();
            }
            // A second "=" may follow any of these characters and ">" may follow "<"; the result
            // must be a listed comparison, so a bare "!" or "==" is rejected.
            if (c is '!' or '<' or '=' or '>')
            {
                var op = c.ToString();
                if (_position < _source.Length && (_source[_position] == '=' || c == '<' && _source[_position] == '>'))
                    op += _source[_position++];
                return op is "!=" or "<>" or "<=" or ">=" or "<" or "=" or ">"
                    ? new Token(Kind.Operator, op) : throw Unsupported();
            }
            // Doubled brackets spell comparisons: "[[" is <, "]]" is >, either followed by "="
            // adds =, and "[[]]" is <>. A single bracket falls to the switch and is rejected.
            if (c is '[' or ']' && _position < _source.Length && _source[_position] == c)
            {
                _position++;
                var result = c == '[' ? "<" : ">";
                if (c == '[' && _position + 1 < _source.Length && _source[_position] == ']' && _source[_position + 1] == ']')
                {
                    _position += 2;
                    return new Token(Kind.Operator, "<>");
                }
                if (_position < _source.Length && _source[_position] == '=')
                {
                    result += "=";
                    _position++;
                }
                return new Token(Kind.Operator, result);
            }
            return c switch
            {
                '(' => new Token(Kind.Left, "("),
                ')' => new Token(Kind.Right, ")"),
                ',' => new Token(Kind.Comma, ","),
                '.' => new Token(Kind.Dot, "."),
                _ => throw Unsupported()
            };
        }
        /// <summary>
        /// SQL text of a boolean subexpression and whether it pins a column to a context value.
        /// </summary>
        private sealed record BooleanSql(string Sql, bool ContextBound = false);
    }
}
