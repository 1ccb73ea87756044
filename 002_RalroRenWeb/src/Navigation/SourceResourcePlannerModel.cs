/*
 * Turns a planner's source SELECT text into validated SQL with named date parameters, and binds
 * those parameters when the data is read. Read rewrites #start# and #end# markers and the [[ ]]
 * escapes while keeping string literals and backtick names intact, collecting the parameter names.
 * ValidateQuery then passes a copy, with quoted names replaced by plain aliases, to
 * SourceSummarySql.Validate and maps the reported tables back. Bind later supplies values for
 * exactly the collected names, and two small records describe the items table and the display
 * layout.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Navigation;

internal sealed record SourceResourcePlannerQuery(SourceSummarySql Source,
    IReadOnlyList<string> DateParameters)
{
    /// <summary>
    /// Schema names compared case-insensitively against every table the validated query reads; any
    /// match rejects the query.
    /// </summary>
    private static readonly string[] input_system_tables =
        ["mysql", "sys", "information_schema", "performance_schema"];

    /// <summary>
    /// Returns null for empty text. With dates false no placeholder is recognized, so #start# stays
    /// literal text and DateParameters ends up empty.
    /// </summary>
    internal static SourceResourcePlannerQuery? Read(string text, bool dates)
    {
        if (text == "")
        {
            return null;
        }

        if (text.Length > 32768)
        {
            throw SourceResourcePlannerDefinition.Bad(
                "Źródłowy SELECT przekracza 32768 znaków.");
        }

        var builder = new StringBuilder();
        var parameters = new HashSet<string>(StringComparer.Ordinal);
        var position = 0;
        while (position < text.Length)
        {
            if (text[position] == '\'')
            {
                var start = position++;
                var string_value = new StringBuilder();
                var closed = false;
                while (position < text.Length)
                {
                    // A doubled quote is an escaped quote and stays in the collected value; any
                    // other quote closes the literal.
                    if (text[position] == '\'')
                    {
                        if (position + 1 < text.Length && text[position + 1] == '\'')
                        {
                            string_value.Append('\'');
                            position += 2;
                            continue;
                        }

                        position++;
                        closed = true;
                        break;
                    }

                    if (text[position] == '\\')
                    {
                        throw SourceResourcePlannerDefinition.Bad(
                            "Źródłowy SELECT z backslashem wymaga zgodnego profilu escapingu.");
                    }
                    string_value.Append(text[position++]);
                }
                if (!closed) throw SourceResourcePlannerDefinition.Bad(
                    "Źródłowy SELECT ma niedomknięty tekst.");
                var value = string_value.ToString();
                var signals = new List<string>();
                var copied = 0;
                // Splits the unescaped literal around placeholders and re-quotes each literal
                // piece: 'od #start#' yields 'od ' and @resource_planner_start_text, emitted as
                // CONCAT('od ',@resource_planner_start_text), while '#start#' alone becomes just
                // the parameter.
                for (var placeholder = 0; placeholder < value.Length;)
                {
                    var signal = PlaceholderAt(value, placeholder, dates);
                    if (signal is not null)
                    {
                        if (placeholder > copied)
                            signals.Add("'" + value[copied..placeholder]
                                .Replace("'", "''") + "'");
                        signals.Add(Parameter(signal, true, dates, parameters));
                        // Skips the name plus its two # signs; matching is case-insensitive, so
                        // #START# also maps to start.
                        placeholder += signal.Length + 2;
                        copied = placeholder;
                        continue;
                    }
                    placeholder++;
                }
                // A literal without placeholders is copied exactly as written, doubled quotes
                // included.
                if (signals.Count == 0)
                    builder.Append(text.AsSpan(start, position - start));
                else
                {
                    if (copied < value.Length)
                    {
                        signals.Add("'" + value[copied..]
                            .Replace("'", "''") + "'");
                    }
                    builder.Append(signals.Count == 1
                        ? signals[0]
                        : "CONCAT(" + string.Join(',', signals) + ")");
                }
                continue;
            }

            if (text[position] == '`')
            {
                var end = text.IndexOf('`', position + 1);
                if (end < 0) throw SourceResourcePlannerDefinition.Bad(
                    "Źródłowy SELECT ma niedomkniętą nazwę kolumny.");
                builder.Append(text.AsSpan(position, end - position + 1));
                position = end + 1;
                continue;
            }

            // Outside literals a placeholder becomes the parameter without _text, which Bind fills
            // with a number instead of text.
            var signal_name = PlaceholderAt(text, position, dates);
            if (signal_name is not null)
            {
                builder.Append(Parameter(signal_name, false, dates, parameters));
                position += signal_name.Length + 2;
                continue;
            }
            // Outside literals, ]] is written as > and [[ as <; inside literals both stay
            // unchanged.
            if (position + 1 < text.Length && text.AsSpan(position, 2)
                .SequenceEqual("]]"))
            {
                builder.Append('>');
                position += 2;
                continue;
            }
            if (position + 1 < text.Length && text.AsSpan(position, 2)
                .SequenceEqual("[["))
            {
                builder.Append('<');
                position += 2;
                continue;
            }

            builder.Append(text[position++]);
        }

        // DateParameters is sorted ordinally, so its order does not depend on where the
        // placeholders appear.
        return new(ValidateQuery(builder.ToString(), parameters), parameters
            .Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Validates a substituted copy of the SQL but returns the original text; only the table lists
    /// come from the validator, translated back to the names written in backticks.
    /// </summary>
    private static SourceSummarySql ValidateQuery(string sql,
        IReadOnlySet<string> parameters)
    {
        var builder = new StringBuilder();
        var generated = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var reverse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var position = 0;
        while (position < sql.Length)
        {
            if (sql[position] == '\'')
            {
                var start = position++;
                while (position < sql.Length)
                {
                    if (sql[position++] == '\'')
                    {
                        // After a quote, a second quote continues the literal; anything else, or
                        // the end of the text, closes it.
                        if (position >= sql.Length || sql[position] != '\'') break;
                        position++;
                    }
                }
                builder.Append(sql.AsSpan(start, position - start));
                continue;
            }
            if (sql[position] == '`')
            {
                var end = sql.IndexOf('`', position + 1);
                if (end < 0) throw SourceResourcePlannerDefinition.Bad(
                    "Niedomknięty identyfikator SELECT.");
                var name = sql[(position + 1)..end];
                if (!FormCatalog.ValidIdentifier(name))
                {
                    throw SourceResourcePlannerDefinition.Bad(
                        "Cytowana nazwa musi być jednym identyfikatorem, bez schematu lub wyrażenia.");
                }
                // The same name, compared case-insensitively, reuses one alias. A new alias starts
                // at the number of aliases so far and steps up while it occurs in the SQL or is
                // taken: if `Date` comes first and ResourcePlannerQuoted0 already appears in the
                // text, it becomes ResourcePlannerQuoted1.
                if (!generated.TryGetValue(name, out var unique))
                {
                    var attempt = generated.Count;
                    do
                    {
                        unique = "ResourcePlannerQuoted" + attempt++.ToString(
                            CultureInfo.InvariantCulture);
                    } while (sql.Contains(unique, StringComparison.OrdinalIgnoreCase)
                        || reverse.ContainsKey(unique));
                    generated.Add(name, unique);
                    reverse.Add(unique, name);
                }
                builder.Append(unique);
                position = end + 1;
                continue;
            }
            // An underscore that starts a word, at the beginning or after anything other than a
            // letter, digit or underscore, is followed to the end of its name. If optional
            // whitespace and then ( come next, the call is refused, so _x (1) fails while a_x(1)
            // is never checked.
            if (sql[position] == '_' && (position == 0 ||
                (!char.IsAsciiLetterOrDigit(sql[position - 1]) &&
                 sql[position - 1] != '_')))
            {
                var name_end = position + 1;
                while (name_end < sql.Length && (char.IsAsciiLetterOrDigit(sql[name_end])
                    || sql[name_end] == '_')) name_end++;
                var after = name_end;
                while (after < sql.Length && char.IsWhiteSpace(sql[after])) after++;
                if (after < sql.Length && sql[after] == '(')
                {
                    throw SourceResourcePlannerDefinition.Bad(
                        "Funkcja SQL z prefiksem podkreślenia nie ma adaptera w tym profilu odczytu.");
                }
            }
            builder.Append(sql[position++]);
        }

        var validated = SourceSummarySql.Validate(builder.ToString(), parameters,
            tableQuery: true);
        // Aliases are mapped back first, so a table written as `mysql` is compared under its
        // original name.
        var reads = validated.Tables.Select(name => reverse.GetValueOrDefault(name, name))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (reads.Any(table => input_system_tables.Contains(table, StringComparer.OrdinalIgnoreCase)))
        {
            throw SourceResourcePlannerDefinition.Bad(
                "Odczyt tabel systemowych nie należy do profilu planera.");
        }
        var primary = validated.PrimaryTables.Select(name =>
            reverse.GetValueOrDefault(name, name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return validated with { Sql = sql, Tables = reads, PrimaryTables = primary };
    }

    private static string? PlaceholderAt(string value, int position, bool dates)
    {
        if (!dates) return null;
        foreach (var name in new[] { "start", "end" })
        {
            if (value.AsSpan(position).StartsWith("#" + name + "#",
                StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }
        return null;
    }

    private static string Parameter(string slot, bool quoted, bool dates,
        ISet<string> parameters)
    {
        // Quoted placeholders get a _text suffix, which allows four names: start or end, each with
        // or without _text.
        var parameter = "@resource_planner_" + slot + (quoted ? "_text" : "");
        parameters.Add(parameter);
        return parameter;
    }

    internal IReadOnlyList<(string Name, object Value)> Bind(long start, long end)
    {
        // The difference is taken in decimal so extreme long values cannot overflow. It must be
        // positive and at most 172,800, so start 0 with end 172,800 passes and end 172,801 fails.
        if (end <= start || (decimal)end - start > 172_800)
        {
            throw SourceResourcePlannerDefinition.Bad(
                "Wymagany jest ograniczony zakres odczytu jednego dnia.");
        }

        return [..DateParameters.Select(name =>
        {
            // Each name gets start or end by its prefix. _text names receive the invariant string,
            // for example start 5 as "5", and the others get the boxed long.
            var value = name.StartsWith("@resource_planner_start", StringComparison.Ordinal)
                ? start : end;
            return (name, name.EndsWith("_text", StringComparison.Ordinal)
                ? value.ToString(CultureInfo.InvariantCulture) : (object)value);
        })];
    }
}

internal sealed record SourceResourcePlannerItems(string Table,
    SourceResourcePlannerQuery Query, string Pattern)
{
    /// <summary>
    /// Always 0, whatever Table, Query and Pattern hold.
    /// </summary>
    internal int IdentityOrdinal => 0;
}

internal sealed record SourceResourcePlannerDisplay(int Start, int End,
    int Scale, int Text, int Unit, int ActiveStart, int ActiveEnd, int From,
    int ItemsWidth, int ItemsHeight)
{
    /// <summary>
    /// Counts slots inclusively: Start 8 and End 17 give 10.
    /// </summary>
    internal int SlotCount => End - Start + 1;
}
