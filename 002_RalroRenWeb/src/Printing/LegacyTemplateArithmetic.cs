/*
 * Evaluates a small arithmetic and logic expression to a decimal by precedence climbing. Evaluate
 * removes spaces and no-break spaces, parses the whole text, rejects any leftover characters and
 * rounds the result to four places. Expression reads one Atom and then loops over binary
 * operators. Atom handles unary signs, negation, brackets, five named functions and number
 * literals. _position and _steps belong to one instance, so each evaluation needs a fresh
 * instance, and every error surfaces as FormatException.
 */
using System.Globalization;

namespace RalroRen.Web.Printing;

internal sealed class LegacyTemplateArithmetic(string text)
{
    private readonly string _text = text;
    private int _position;
    private int _steps;

    internal static decimal Evaluate(string text)
    {
        // Fail closed on oversized input.
        if (text.Length > 4096) throw new FormatException();
        // Removing the spaces joins tokens, so "1 2" is read as the single number 12.
        var evaluator = new LegacyTemplateArithmetic(text.Replace(" ", "").Replace("\u00A0", ""));
        var result = evaluator.Expression(0, 0);
        // Text left over after a complete expression, as in "1)", throws.
        if (evaluator._position != evaluator._text.Length) throw new FormatException();
        // For example, 2/3 rounds to 0.6667; ToEven rounds 0.00005 down to 0.0000.
        return decimal.Round(result, 4, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Every Take also counts as a step, so the 2048 limit covers all scanning. The depth limit
    /// only applies where a depth is passed in.
    /// </summary>
    private void Step(int depth = 0)
    {
        // Fail closed: bound the total work and the recursion depth.
        if (++_steps > 2048 || depth > 32) throw new FormatException();
    }
    private bool Take(string value)
    {
        Step();
        if (!_text.AsSpan(_position).StartsWith(value, StringComparison.Ordinal)) return false;
        _position += value.Length;
        return true;
    }
    /// <summary>
    /// Comparisons and ^ get 15, so they bind tighter than + and *. For example, "1+2=3" is read as
    /// 1+(2=3), which is 1+0 = 1.
    /// </summary>
    private static int Priority(string op) => op switch
    {
        "||" or "or" or "+" or "-" => 5,
        "&&" or "and" or "*" or "/" => 10,
        _ => 15
    };
    private decimal Expression(int minimum, int depth)
    {
        Step(depth);
        var left = Atom(depth);
        while (_position < _text.Length)
        {
            // Longer operators come first, so "<=>" is not read as "<=" and "<=" is not read as
            // "<".
            var op = new[] { "<=>", ">=", "<=", "<>", "=>", "&&", "||", "and", "or", "^", "=", ">", "<", "*", "/", "+", "-" }
                .FirstOrDefault(x => _text.AsSpan(_position).StartsWith(x, StringComparison.Ordinal));
            // The right operand is parsed with priority+1, which makes equal priorities
            // left-associative. For example, "8-3-2" gives (8-3)-2 = 3, and 2^3^2 gives 64.
            if (op is null || Priority(op) < minimum) return left;

            _position += op.Length;
            var right = Expression(Priority(op) + 1, depth + 1);
            left = op switch
            {
                "+" => left + right, "-" => left - right, "*" => left * right, "/" => left / right, "^" => Power(left, right),
                "<=>" or "=" => Bool(left == right), "<>" => Bool(left != right),
                ">=" => Bool(left >= right), "<=" => Bool(left <= right), ">" => Bool(left > right), "<" => Bool(left < right),
                "=>" => Bool(left == 0 || right != 0), "and" or "&&" => Bool(left != 0 && right != 0),
                "or" or "||" => Bool(left != 0 || right != 0), _ => throw new FormatException()
            };
        }
        return left;
    }

    private static decimal Bool(bool value) => value ? 1M : 0M;
    private static decimal Power(decimal value, decimal exponent)
    {
        // Only whole exponents from -256 to 256 are accepted; 2^-2 gives 1/4 = 0.25.
        if (exponent != decimal.Truncate(exponent) || exponent is < -256 or > 256) throw new FormatException();
        var count = (int)decimal.Abs(exponent);
        var result = 1M;
        while (count-- > 0) result *= value;
        return exponent < 0 ? 1M / result : result;
    }

    private decimal Atom(int depth)
    {
        Step(depth);
        if (Take("+")) return Atom(depth + 1);
        if (Take("-")) return -Atom(depth + 1);
        // Level 30 is above every operator priority, so negation takes a single atom. For example,
        // "not 0 + 1" gives (not 0)+1 = 2.
        if (Take("not") || Take("`")) return Bool(Expression(30, depth + 1) == 0);
        if (Take("("))
        {
            var value = Expression(0, depth + 1);
            return Take(")") ? value : throw new FormatException();
        }

        // Letters are read greedily, and only the five function names are allowed; "pi" or "max"
        // throws.
        if (_position < _text.Length && char.IsAsciiLetter(_text[_position]))
        {
            var start = _position;
            while (_position < _text.Length && char.IsAsciiLetter(_text[_position])) _position++;
            var name = _text[start.._position];
            if (name is not ("abs" or "sqr" or "sqrt" or "sign" or "power")) throw new FormatException();
            if (!Take("(")) throw new FormatException();
            var value = Expression(0, depth + 1);
            if (name == "power")
            {
                // power takes two arguments separated by a comma; every other function takes one.
                if (!Take(",")) throw new FormatException();
                var power = Expression(0, depth + 1);
                return Take(")") ? Power(value, power) : throw new FormatException();
            }
            return Take(")") ? name switch
            {
                "abs" => decimal.Abs(value), "sqr" => value * value, "sign" => decimal.Sign(value),
                "sqrt" when value >= 0 => (decimal)Math.Sqrt((double)value),
                _ => throw new FormatException()
            } : throw new FormatException();
        }

        // A literal is digits and dots with an optional exponent. An empty run, or text such as
        // "1.2.3", fails TryParse and throws.
        var begin = _position;
        while (_position < _text.Length && (char.IsAsciiDigit(_text[_position]) || _text[_position] == '.')) _position++;
        if (_position < _text.Length && _text[_position] is 'E' or 'e')
        {
            _position++;
            if (_position < _text.Length && _text[_position] is '+' or '-') _position++;
            while (_position < _text.Length && char.IsAsciiDigit(_text[_position])) _position++;
        }
        return begin != _position && decimal.TryParse(_text.AsSpan(begin, _position - begin), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var number)
            ? number : throw new FormatException();
    }
}
