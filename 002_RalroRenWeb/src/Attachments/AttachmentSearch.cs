/*
 * Appends attachment search filters to an existing query. A free-text phrase is split into words
 * and matched with LIKE over the text-searchable columns. Optional advanced rules each become a
 * typed comparison. Caller field names only reach SQL through a fixed column table, and every user
 * value is bound as a numbered parameter. The command text must already end in a condition that "
 * AND (...)" can extend.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using System.Data.Common;
using System.Globalization;
using System.Text;

namespace RalroRen.Web.Attachments;

public sealed record AttachmentSearchRule(string Field, string Operator, string Value, string Join = "and");
public sealed record AttachmentSearchOptions(bool SplitWords = true, bool AllWords = true, bool InsideWords = true, IReadOnlyList<string>? Fields = null, IReadOnlyList<AttachmentSearchRule>? Advanced = null);

internal static class AttachmentSearch
{
    internal static void Apply(DbCommand query, string search, AttachmentSearchOptions options, bool downloads, bool modifiedDate, bool createdDate)
    {
        // Each API field maps to its SQL expression, a value type and whether free text may search
        // it. When a flag is false, the stored epoch seconds are converted to a datetime in SQL,
        // and downloads become NULL.
        var columns = new Dictionary<string, (string Sql, string Type, bool Text)>(StringComparer.Ordinal)
        {
            ["id"] = ("id", "number", true),
            ["name"] = ("nazwa", "text", true),
            ["size"] = ("wielkosc", "number", true),
            ["downloads"] = (downloads ? "pobran" : "NULL", "number", true),
            ["table"] = ("rel_type", "text", true),
            ["description"] = ("opis", "text", true),
            ["category"] = ("kategoria", "text", true),
            ["modifiedBy"] = ("modyf_id_users", "number", false),
            ["modifiedAt"] = (modifiedDate ? "modyf_time" : "TIMESTAMPADD(SECOND,modyf_time,'1970-01-01 00:00:00')", "date", false),
            ["createdAt"] = (createdDate ? "add_time" : "TIMESTAMPADD(SECOND,add_time,'1970-01-01 00:00:00')", "date", false),
        };
        static ApiException Bad() => new(422, "attachment_search_options", "Nieprawidłowe pole lub warunek wyszukiwania załączników.");
        // More than 16 fields, a null, unknown or non-searchable field, or more than 8 advanced
        // rules fails with 422 before any SQL is built.
        if (options.Fields?.Count > 16 || options.Fields?.Any(f => f is null || !columns.TryGetValue(f, out var column) || !column.Text) == true || options.Advanced?.Count > 8) throw Bad();
        // A null Fields list means every searchable column.
        var text = columns.Where(c => c.Value.Text && (options.Fields is null || options.Fields.Contains(c.Key))).Select(c => c.Value.Sql).ToArray();
        string Arg(object value)
        {
            // Names come from the current parameter count, so with three parameters already
            // present the next one is @searchOption3.
            var name = "@searchOption" + query.Parameters.Count;
            BusinessDb.AddWithValue(query.Parameters, name, value);
            return name;
        }
        // Both sides are lowercased and compared in one collation, so matching ignores case. '='
        // is the LIKE escape character that Escape writes.
        string Like(string sql, string pattern, bool negative = false) => Fold(sql) + (negative ? " NOT LIKE " : " LIKE ") + Fold(Arg(pattern)) + " ESCAPE '='";
        var phrase = search.Trim();
        // Splitting is on whitespace and keeps at most 64 terms. With SplitWords off, the whole
        // trimmed phrase is one term, and an empty phrase adds no filter.
        var words = (options.SplitWords ? phrase.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries) : [phrase]).Where(static w => w.Length > 0).Take(64);
        var split = new List<string>();
        foreach (var word in words)
        {
            // "==" means exact equality and "!=" means NOT LIKE without added wildcards. "!" means
            // NOT LIKE anywhere, "=" means starts with, and anything else means contains. Any term
            // starting with '!' joins its columns with AND, so "!foo" excludes rows where any
            // column contains foo. With no searchable columns, "(1=0)" matches nothing.
            var negative = word.StartsWith('!');
            split.Add(text.Length is 0 ? "(1=0)" : "(" + string.Join(negative ? " AND " : " OR ", text.Select(column =>
                word.StartsWith("==", StringComparison.Ordinal) ? Fold(column) + "=" + Fold(Arg(word[2..])) :
                Like(column, (word.StartsWith("!=", StringComparison.Ordinal) ? Escape(word[2..]) : word.StartsWith('!') ? "%" + Escape(word[1..]) + "%" : word.StartsWith('=') ? Escape(word[1..]) + "%" : ((options.InsideWords && phrase.Length > 1 ? "%" : "") + Escape(word) + "%")), negative))) + ")");
        }
        // AllWords requires every term to match; otherwise any single term is enough.
        if (split.Count > 0) query.CommandText += " AND (" + string.Join(options.AllWords ? " AND " : " OR ", split) + ")";

        // The first rule and each "and" rule open a new group, and "or" rules join the latest
        // group. For a(and), b(or), c(and) the result is (a OR b) AND (c).
        var groups = new List<List<string>>();
        foreach (var rule in options.Advanced ?? [])
        {
            if (rule is null || rule.Field is null || !columns.TryGetValue(rule.Field, out var column) || rule.Value is null || rule.Value.Length > 200 ||
                rule.Join is not ("and" or "or") || rule.Operator is not ("eq" or "ne" or "ge" or "gt" or "le" or "lt" or "contains" or "empty" or "notEmpty" or "notContains")) throw Bad();
            // Rules with an empty value are skipped unless the operator is empty, notEmpty or ne,
            // and skipped rules open no group.
            var remaining = rule.Value.Length is 0 && rule.Operator is not ("empty" or "notEmpty" or "ne");
            if (!remaining)
            {
                string condition;
                if (rule.Operator is "empty" || (rule.Value == "''" && rule.Operator is "eq")) condition = "(" + column.Sql + " IS NULL OR CAST(" + column.Sql + " AS CHAR)='')";
                else if (rule.Operator is "notEmpty" || ((rule.Value == "''" || (rule.Value.Length is 0 && column.Type == "text")) && rule.Operator is "ne")) condition = "(" + column.Sql + " IS NOT NULL AND CAST(" + column.Sql + " AS CHAR)<>'')";
                else if (rule.Operator is "contains" or "notContains") condition = Like(column.Sql, $"%{Escape(rule.Value)}%", rule.Operator == "notContains");
                else
                {
                    var comparison = rule.Operator switch { "eq" => "=", "ne" => "<>", "ge" => ">=", "le" => "<=", "gt" => ">", "lt" => "<", _ => null } ?? throw Bad();
                    object value = rule.Value;
                    if (column.Type is "number")
                    {
                        // A comma counts as the decimal point, so "1,5" becomes 1.5. Thousands
                        // separators and exponents are rejected.
                        if (!decimal.TryParse(rule.Value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)) throw Bad();
                        value = number;
                    }
                    else if (column.Type is "date")
                    {
                        // A date without an offset is read as UTC.
                        if (!DateTimeOffset.TryParse(rule.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var moment)) throw Bad();
                        value = moment.UtcDateTime;
                    }
                    condition = column.Type == "text" ? Fold(column.Sql) + comparison + Fold(Arg(value)) : column.Sql + comparison + Arg(value);
                }
                if (groups.Count is 0 || rule.Join == "and") groups.Add([]);
                groups[^1].Add("(" + condition + ")");
            }
        }
        foreach (var group in groups) query.CommandText += " AND (" + string.Join(" OR ", group) + ")";
    }

    internal static string Fold(string sql) => "LOWER(CONVERT(" + sql + " USING utf8mb4)) COLLATE utf8mb4_unicode_ci";
    /// <summary>
    /// A backslash makes the next character literal, so an escaped %, _ or = gets an '=' prefix. An
    /// unescaped '=' is doubled, while unescaped % and _ stay wildcards. For example, "a\%b%"
    /// becomes "a=%b%". A lone trailing backslash is copied unchanged.
    /// </summary>
    internal static string Escape(string value)
    {
        var result = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '\\' && i + 1 < value.Length)
            {
                c = value[++i];
                if (c is '%' or '=' or '_') result.Append('=');
                result.Append(c);
            }
            else
            {
                if (c == '=') result.Append('=');
                result.Append(c);
            }
        }
        return result.ToString();
    }
}
