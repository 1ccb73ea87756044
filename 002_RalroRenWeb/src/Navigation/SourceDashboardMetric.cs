using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>
/// A dashboard widget that reads one SELECT: a &lt;metric&gt; shows the single result row under
/// its captions, a &lt;feed&gt; lists up to FeedLimit rows. The SQL comes from the sql attribute
/// or the element text and may use the catalogue tokens of list filters (:login_id:,
/// :today_start: ...), which are bound as parameters, never pasted into the text.
/// </summary>
internal sealed class SourceDashboardMetric
{
    private const string ParameterPrefix = "@g5_dash_";
    private const string LoginParameter = ParameterPrefix + "login_id";
    private static readonly Regex Token = new(":(?<name>[A-Za-z0-9_]+):", RegexOptions.CultureInvariant);
    private static readonly Regex OwnerEquality = new(
        @"\A(?:(?:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*\s*=\s*" + LoginParameter + "|" + LoginParameter
        + @"\s*=\s*(?:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*)\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly string[] Names =
        ["login_id", "today_now", "today_start", "today_end", "tomorrow_start", "tomorrow_end",
         "7days_start", "7days_end", "31days_start", "31days_end"];

    private readonly string sql;

    private SourceDashboardMetric(string sql, IReadOnlyList<string> captions, int feedLimit)
    {
        this.sql = sql;
        Captions = captions;
        FeedLimit = feedLimit;
    }

    /// <summary>Captions of the result columns, one per column, in column order.</summary>
    internal IReadOnlyList<string> Captions { get; }

    /// <summary>Rows a feed shows; 0 for a metric, which reads one row.</summary>
    internal int FeedLimit { get; }

    /// <summary>
    /// Null for any element that is no metric or feed, or that has no SQL, so the dashboard shows
    /// it as a widget needing an adapter instead of failing the whole menu.
    /// </summary>
    internal static SourceDashboardMetric? Read(XElement element)
    {
        var kind = element.Name.LocalName;
        if (kind is not ("metric" or "feed")) return null;
        var sql = ((string?)element.Attribute("sql") ?? element.Value).Trim();
        if (sql.Length == 0) return null;
        // Captions are separated by ';'. Without them a metric shows its one column under the
        // widget caption.
        var captions = ((string?)element.Attribute("captions") ?? "")
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (captions.Length == 0) captions = [(string?)element.Attribute("caption") ?? ""];
        var feedLimit = 0;
        if (kind == "feed")
        {
            // A feed shows 10 rows unless limit gives 1 to 50.
            feedLimit = 10;
            if (element.Attribute("limit") is { } limit
                && (!int.TryParse(limit.Value, NumberStyles.None, CultureInfo.InvariantCulture, out feedLimit)
                    || feedLimit is < 1 or > 50)) return null;
        }
        return new SourceDashboardMetric(sql, captions, feedLimit);
    }

    /// <summary>
    /// Binds the tokens for the signed-in user and the given moment, then proves the SELECT
    /// against the closed read profile, so Summary.Tables names every table it reads.
    /// </summary>
    internal (SourceSummarySql Summary, SourceSqlBoundCommand Command) Bind(string username, DateTime now)
    {
        if (!long.TryParse(username, NumberStyles.None, CultureInfo.InvariantCulture, out var login) || login < 1)
            throw new ApiException(401, "form_login_required", "Zaloguj się do aplikacji.");
        var values = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["login_id"] = login,
            ["today_now"] = Unix(now)
        };
        // The same windows as list filters: 00:01 to 23:59 of the offset day.
        foreach (var (name, days) in new[] { ("today", 0), ("tomorrow", 1), ("7days", 7), ("31days", 31) })
        {
            var day = now.Date.AddDays(days);
            values[name + "_start"] = Unix(day.AddMinutes(1));
            values[name + "_end"] = Unix(day.AddHours(23).AddMinutes(59));
        }
        var used = new List<(string Name, object Value)>();
        var text = new StringBuilder(sql.Length);
        var quoted = false;
        for (var index = 0; index < sql.Length;)
        {
            var character = sql[index];
            if (character == '\'') quoted = !quoted;
            // Tokens inside a string literal stay text; outside they become parameters.
            var token = !quoted && character == ':' ? Token.Match(sql, index) : Match.Empty;
            if (token.Success && token.Index == index)
            {
                var name = token.Groups["name"].Value;
                if (!values.TryGetValue(name, out var value))
                    throw new ApiException(422, "dashboard_metric_token", "Nieobsługiwany znacznik wskaźnika: " + name + ".");
                var parameter = ParameterPrefix + name;
                if (!used.Any(item => item.Name == parameter)) used.Add((parameter, value));
                text.Append(parameter);
                index += token.Length;
                continue;
            }
            text.Append(character);
            index++;
        }
        var bound = text.ToString();
        var summary = SourceSummarySql.Validate(bound,
            Names.Select(name => ParameterPrefix + name).ToHashSet(StringComparer.Ordinal), dashboardMetric: true);
        return (summary, new SourceSqlBoundCommand(bound, used.AsReadOnly()));
    }

    /// <summary>
    /// True only when the top-level WHERE has no OR and one of its AND terms compares a column
    /// with the signed-in user's id, so the rows read are the user's own.
    /// </summary>
    internal bool OwnActivityOnly(SourceSummarySql summary)
    {
        var terms = new List<string>();
        int depth = 0, start = -1;
        var quoted = false;
        var source = summary.Sql;
        for (var index = 0; index < source.Length; index++)
        {
            var character = source[index];
            if (character == '\'') { quoted = !quoted; continue; }
            if (quoted) continue;
            if (character == '(') { depth++; continue; }
            if (character == ')') { depth--; continue; }
            if (depth != 0 || !char.IsLetter(character) || index > 0 && (char.IsLetterOrDigit(source[index - 1]) || source[index - 1] is '_' or '.' or '@')) continue;
            var word = new string(source.Skip(index).TakeWhile(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            if (word.Equals("WHERE", StringComparison.OrdinalIgnoreCase)) start = index + word.Length;
            else if (start >= 0 && word.Equals("OR", StringComparison.OrdinalIgnoreCase)) return false;
            else if (start >= 0 && word.Equals("AND", StringComparison.OrdinalIgnoreCase))
            {
                terms.Add(source[start..index]);
                start = index + word.Length;
            }
            index += word.Length - 1;
        }
        if (start < 0) return false;
        terms.Add(source[start..]);
        return terms.Any(term => OwnerEquality.IsMatch(term.Trim()));
    }

    private static long Unix(DateTime date) =>
        new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc)).ToUnixTimeSeconds();
}
