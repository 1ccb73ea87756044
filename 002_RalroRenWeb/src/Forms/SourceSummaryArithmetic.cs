/*
 * Checks a user-written arithmetic expression for a summary column and rebuilds it as a normalized
 * string. A regex tokenizer accepts identifiers with at most one dot qualifier, unsigned numbers,
 * parentheses, commas and the four operators. A recursive-descent parser built from local
 * functions then reads the tokens. Expression is Product joined by + or -, Product is Atom joined
 * by * or /, and Atom is a signed atom, a parenthesized expression, ROUND, CAST to DECIMAL, a
 * column or a number. The local functions share the position and depth counters, and trusted
 * references are written back into the token list before the tokens are re-joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Forms;

public static class SourceSummaryArithmetic
{
    /// <summary>
    /// Without trusted references, every identifier must pass the numeric-column check.
    /// </summary>
    public static string Validate(string expression, string table, Func<string, bool> numericColumn) =>
        Validate(expression, table, numericColumn, null);

    /// <summary>
    /// Validates a SUMMARY expression and substitutes trusted form-local
    /// references. Identifiers may be bare result columns or correlated to
    /// the aggregated source; unknown external state is rejected.
    /// </summary>
    public static string Validate(
        string expression,
        string table,
        Func<string, bool> numericColumn,
        IReadOnlyDictionary<string, string>? trustedReferences)
    {
        // Expressions must be 1 to 512 characters long.
        if (expression.Length > 512 || expression.Length == 0)
        {
            throw SourceSummarySql.Bad();
        }

        List<string> tokens = new();
        for (int index = 0; index < expression.Length;)
        {
            if (char.IsWhiteSpace(expression[index]))
            {
                index++;
                continue;
            }

            // The anchored match reads one token from the rest of the string; any other character,
            // such as a quote or semicolon, fails the match and rejects the input. "a+1" becomes
            // ["a","+","1"].
            Match match = Regex.Match(
                expression[index..],
                @"\A(?:[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?|[0-9]+(?:\.[0-9]+)?|[(),+*/-])");
            if (!match.Success || tokens.Count >= 128)
            {
                throw SourceSummarySql.Bad();
            }

            tokens.Add(match.Value);
            index += match.Length;
        }

        int position = 0;
        int depth = 0;
        // Case-insensitive, so "round" matches the ROUND keyword; the position advances only on a
        // match.
        bool Take(string value)
        {
            if (position >= tokens.Count || !tokens[position].Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            position++;
            return true;
        }

        // Only plain integers pass TryParse, so "1.5" is rejected; out-of-range values are
        // rejected too.
        int Integer(int min, int max)
        {
            if (position >= tokens.Count
                || !int.TryParse(tokens[position++], out int value)
                || value < min
                || value > max)
            {
                throw SourceSummarySql.Bad();
            }

            return value;
        }

        void Atom()
        {
            // Depth counts active Atom calls, including unary chains such as "- - x", and is
            // capped at 20 to bound recursion.
            if (++depth > 20)
            {
                throw SourceSummarySql.Bad();
            }

            if (Take("+") || Take("-"))
            {
                Atom();
            }
            else if (Take("("))
            {
                Expression();
                if (!Take(")"))
                {
                    throw SourceSummarySql.Bad();
                }
            }
            else if (position + 1 < tokens.Count && tokens[position + 1] == "(" && Take("ROUND"))
            {
                Take("(");
                Expression();
                if (Take(","))
                {
                    Take("-");
                    Integer(0, 30);
                }
                if (!Take(")"))
                {
                    throw SourceSummarySql.Bad();
                }
            }
            else if (position + 1 < tokens.Count && tokens[position + 1] == "(" && Take("CAST"))
            {
                Take("(");
                Expression();
                if (!Take("AS") || !Take("DECIMAL") || !Take("(") )
                {
                    throw SourceSummarySql.Bad();
                }
                // Scale is limited to 0..min(precision, 30); DECIMAL(10,12) fails because its
                // maximum scale is 10.
                int precision = Integer(1, 65);
                if (!Take(","))
                {
                    throw SourceSummarySql.Bad();
                }
                Integer(0, Math.Min(precision, 30));
                if (!Take(")") || !Take(")"))
                {
                    throw SourceSummarySql.Bad();
                }
            }
            else
            {
                if (position >= tokens.Count)
                {
                    throw SourceSummarySql.Bad();
                }

                string token = tokens[position++];
                if (char.IsAsciiLetter(token[0]) || token[0] == '_')
                {
                    if (trustedReferences != null
                        && trustedReferences.TryGetValue(token, out string replacement))
                    {
                        // The replacement must be one or two valid identifiers. Because it returns
                        // early, depth is decremented here.
                        string[] trustedParts = replacement.Split('.');
                        if (trustedParts.Length is < 1 or > 2
                            || trustedParts.Any(part => !FormCatalog.ValidIdentifier(part)))
                        {
                            throw SourceSummarySql.Bad();
                        }
                        tokens[position - 1] = replacement;
                        depth--;
                        return;
                    }
                    string[] parts = token.Split('.');
                    // && binds before ||, so a qualifier other than the table is rejected, and so
                    // is any identifier whose last part is not a numeric column; with table
                    // "orders", "orders.amount" passes if amount is numeric.
                    if (parts.Length > 1 && !parts[0].Equals(table, StringComparison.OrdinalIgnoreCase)
                        || !numericColumn(parts[^1]))
                    {
                        throw SourceSummarySql.Bad();
                    }
                }
                else if (!char.IsAsciiDigit(token[0]))
                {
                    throw SourceSummarySql.Bad();
                }
            }

            depth--;
        }

        void Product()
        {
            Atom();
            while (Take("*") || Take("/"))
            {
                Atom();
            }
        }

        void Expression()
        {
            Product();
            while (Take("+") || Take("-"))
            {
                Product();
            }
        }

        Expression();
        // Leftover tokens, as in "a b", are rejected.
        if (position != tokens.Count)
        {
            throw SourceSummarySql.Bad();
        }

        // Removes the space before "(" after the keywords while keeping their original case:
        // "ROUND ( a , 2 )" becomes "ROUND( a , 2 )".
        return Regex.Replace(string.Join(' ', tokens),
            @"\b(ROUND|CAST|DECIMAL) \(", "$1(",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The alias depends only on the index; index 3 gives "g5_summary_expression_3".
    /// </summary>
    public static string Alias(string expression, int index) => "g5_summary_expression_" + index;
}
