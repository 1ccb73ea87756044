/*
 * Decides whether one SchemaChange is additive DDL of a fixed shape: a CREATE TABLE ending in the
 * exact engine and charset suffix, an ALTER TABLE … ADD COLUMN, or a CREATE INDEX on a single
 * column. Allows compares the SQL text with these shapes exactly; for CREATE TABLE, Split cuts the
 * body into top-level items and ReadColumn and the regexes check each one. Anything that does not
 * match returns false, and the g5_schema_migrations table is always refused.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Schema;

/// <summary>
/// Enforced non-destructive subset of upstream XML DDL.
/// </summary>
internal static class XmlAdditiveDdl
{
    /// <summary>
    /// The backticks are part of the pattern, so every captured name includes them, and every
    /// comparison uses the backticked form.
    /// </summary>
    private const string Identifier = "`[A-Za-z0-9_]{1,64}`";
    private const string CreateSuffix = ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci ROW_FORMAT=DYNAMIC";

    internal static bool Allows(SchemaChange change)
    {
        if (!FormCatalog.ValidIdentifier(change.Table)
            || change.Table.Equals("g5_schema_migrations", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var table = "`" + change.Table + "`";
        if (change.Kind == "create_table")
        {
            var prefix = "CREATE TABLE " + table + " (";
            if (change.Column is not null
                || !change.Sql.StartsWith(prefix, StringComparison.Ordinal)
                || !change.Sql.EndsWith(CreateSuffix, StringComparison.Ordinal))
            {
                return false;
            }
            // The body is the text between "CREATE TABLE `t` (" and the fixed suffix.
            var body = change.Sql[prefix.Length..^CreateSuffix.Length];
            var parts = Split(body);
            if (parts is null)
            {
                return false;
            }
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var indexed = new List<string>();
            string? primary = null;
            foreach (var part in parts)
            {
                // Each item must be a column definition, a single PRIMARY KEY or a KEY. A repeated
                // column name rejects the whole statement.
                var read = ReadColumn(part, true);
                if (read is not null)
                {
                    if (!columns.Add(read))
                    {
                        return false;
                    }
                    continue;
                }
                var primaryMatch = Primary.Match(part);
                if (primaryMatch.Success)
                {
                    if (primary is not null)
                    {
                        return false;
                    }
                    primary = primaryMatch.Groups["column"].Value;
                    continue;
                }
                var key = Key.Match(part);
                if (!key.Success)
                {
                    return false;
                }
                indexed.Add(key.Groups["column"].Value);
            }
            // A primary key is required, and both it and every KEY column must be declared in this
            // statement.
            return primary is not null && columns.Contains(primary) && indexed.All(columns.Contains);
        }
        if (!FormCatalog.ValidIdentifier(change.Column))
        {
            return false;
        }
        var column = "`" + change.Column + "`";
        if (change.Kind == "add_column")
        {
            var prefix = "ALTER TABLE " + table + " ADD COLUMN ";
            // ReadColumn is called with create false here, so AUTO_INCREMENT is refused for an
            // added column.
            return change.Sql.StartsWith(prefix, StringComparison.Ordinal)
                && ReadColumn(change.Sql[prefix.Length..], false) == column;
        }
        if (change.Kind != "add_index") return false;
        var match = Index.Match(change.Sql);
        return match.Success && match.Groups["table"].Value == table
            && match.Groups["column"].Value == column;
    }

    /// <summary>
    /// Returns the backticked column name, or null. AUTO_INCREMENT is allowed only inside CREATE
    /// TABLE, only on an integer type and only without a DEFAULT. A CHECK must name the same column
    /// it belongs to.
    /// </summary>
    private static string? ReadColumn(string sql, bool create)
    {
        var match = Column.Match(sql);
        if (!match.Success
            || match.Groups["auto"].Success && (!create || match.Groups["default"].Success
                || match.Groups["type"].Value is not ("TINYINT" or "SMALLINT" or "INT" or "BIGINT")))
        {
            return null;
        }
        var name = match.Groups["name"].Value;
        return match.Groups["check"].Success && match.Groups["check"].Value != name ? null : name;
    }
    /// <summary>
    /// Splits on commas outside quotes and parentheses. For example, "`a` VARCHAR(10) NULL, KEY `k`
    /// (`a`)" gives two items. Returns null for a backslash inside quotes, an unclosed quote, or
    /// unbalanced parentheses.
    /// </summary>
    internal static List<string>? Split(string body)
    {
        var parts = new List<string>();
        var start = 0; var depth = 0; var quote = '\0';
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            if (quote != '\0')
            {
                if (c == '\\') return null;
                if (c == quote)
                {
                    // A doubled quote character is an escaped quote and keeps the quoted state.
                    if (i + 1 < body.Length && body[i + 1] == quote) i++;
                    else quote = '\0';
                }
                continue;
            }
            if (c is '\'' or '`') { quote = c; continue; }
            if (c == '(') depth++;
            else if (c == ')' && --depth < 0) return null;
            else if (c == ',' && depth == 0) { parts.Add(body[start..i].Trim()); start = i + 1; }
        }
        if (quote != '\0' || depth != 0) return null;
        parts.Add(body[start..].Trim());
        return parts;
    }

    /// <summary>
    /// Nullability must be exactly NULL or NOT NULL AUTO_INCREMENT. A default must be a number or a
    /// single-quoted string without backslashes or control characters. NonBacktracking keeps
    /// matching time linear in the input length.
    /// </summary>
    private static readonly Regex Column = new(
        @"\A(?<name>" + Identifier + @") (?<type>TINYINT|SMALLINT|INT|BIGINT|DOUBLE|DECIMAL\(17,6\)|VARCHAR\([1-9][0-9]{0,4}\)|TEXT|LONGTEXT|DATE|DATETIME|TIME|TIMESTAMP|LONGBLOB)(?: NULL|(?<auto> NOT NULL AUTO_INCREMENT))(?: DEFAULT (?<default>[-+]?[0-9]+(?:\.[0-9]+)?|'(?:[^'\\\p{Cc}]|'')*'))?(?: CHECK \(CHAR_LENGTH\((?<check>" + Identifier + @")\) <= [1-9][0-9]{0,4}\))?\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// The optional (191) is the only prefix length accepted on an index column.
    /// </summary>
    private static readonly Regex Key = new(
        @"\AKEY (?<index>" + Identifier + @") \((?<column>" + Identifier + @")(?:\(191\))?\)\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex Primary = new(
        @"\APRIMARY KEY \((?<column>" + Identifier + @")\)\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex Index = new(
        @"\ACREATE INDEX " + Identifier + @" ON (?<table>" + Identifier + @") \((?<column>" + Identifier + @")(?:\(191\))?\)\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
}
