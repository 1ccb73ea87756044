/*
 * Recognises one fixed metadata query: SELECT table_name from information_schema.tables or
 * information_schema.columns, filtered by table name and schema and, for columns, by column name.
 * It yields the table and optional column only when the schema equals the given database.
 */
namespace RalroRen.Web.Forms;

using System.Text.RegularExpressions;
using RalroRen.Web.Database;

/// <summary>Exact OpenInvoice/source metadata-only query shapes.</summary>
public sealed record SourceMetadataProbe(
    string Table,
    string? Column) {
    private static readonly Regex Shape = new(
        @"\A\s*SELECT\s+table_name\s+FROM\s+information_schema\.(?<kind>tables|columns)\s+WHERE\s+table_name\s*=\s*'(?<table>[A-Za-z_][A-Za-z0-9_]*)'\s+AND\s+table_schema\s*=\s*'(?<database>[A-Za-z_][A-Za-z0-9_]*)'(?:\s+AND\s+column_name\s*=\s*'(?<column>[A-Za-z_][A-Za-z0-9_]*)')?\s*;?\s*\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
        TimeSpan.FromMilliseconds(100));

    public static bool TryParse(
        string sql,
        string database,
        out SourceMetadataProbe? probe) {
        probe = null;
        // Input over 200,000 characters is refused before matching, and the regex itself gives up
        // after 100 ms.
        if (sql.Length > 200_000) return false;
        var match = Shape.Match(sql);
        // Keywords match case-insensitively, but the schema must equal the database exactly and
        // ordinally.
        if (!match.Success
            || !match.Groups["database"].Value.Equals(
                database, StringComparison.Ordinal)) {
            return false;
        }
        var column = match.Groups["column"];
        // A columns query must carry a column_name clause and a tables query must not; a tables
        // query with one returns false.
        if (match.Groups["kind"].Value.Equals(
            "columns", StringComparison.OrdinalIgnoreCase) != column.Success) {
            return false;
        }
        probe = new(match.Groups["table"].Value,
            column.Success ? column.Value : null);
        return true;
    }
}
