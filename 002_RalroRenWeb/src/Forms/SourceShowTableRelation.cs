/*
 * Rewrites a child source's where clause by adding a parent relation filter and a soft-delete
 * filter, and detects context placeholders written inside quoted SQL literals.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Normalizes legacy source-relation and trash query contracts.</summary>
public static class SourceShowTableRelation
{
    /// <summary>
    /// Matches single-quoted SQL literals that contain doubled quotes or backslash escapes, with a
    /// 50 ms match timeout.
    /// </summary>
    private static readonly Regex SqlStrings = new(@"'(?:''|\\.|[^'\\])*'",
        RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(50));
    private static readonly Regex ContextToken = new(@"\$?:[A-Za-z_][A-Za-z0-9_.]*:",
        RegexOptions.NonBacktracking);
    /// <summary>
    /// True when any quoted literal contains a placeholder such as :id: or $:id:.
    /// </summary>
    internal static bool HasQuotedContext(string where) =>
        SqlStrings.Matches(where).Any(literal => ContextToken.IsMatch(literal.Value));

    /// <summary>
    /// Adds the parent relation filter and the soft-delete visibility filter to the
    /// source's where clause.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Normalize(
        IReadOnlyDictionary<string, string> source)
    {
        var normalized = new Dictionary<string, string>(source, StringComparer.Ordinal);
        var relationId = (source.GetValueOrDefault("relation_id", "") ?? "").Trim();
        if (relationId.Length > 0)
        {
            // relation_id may be a field or table.field, and each part must be a valid identifier.
            var parts = relationId.Split('.');
            if (parts.Length > 2 || parts.Any(part => !FormCatalog.ValidIdentifier(part)))
                throw new ApiException(422, "child_relation_invalid",
                    "Niepoprawne źródłowe pole relation_id tabeli podrzędnej.");
            var where = (source.GetValueOrDefault("where", "") ?? "").Trim();
            // Example: where a=1 with relation_id parent_id becomes "(a=1) AND parent_id=:id:".
            normalized["where"] = (where.Length == 0 ? "" : "(" + where + ") AND ") +
                relationId + "=:id:";
        }
        if (SoftDelete(source))
        {
            var table = source.GetValueOrDefault("table", "") ?? "";
            if (!FormCatalog.ValidIdentifier(table))
                throw new ApiException(422, "child_trash_schema",
                    "Usuwanie do kosza wymaga jednej tabeli źródłowej.");
            // The soft-delete step reads the where clause that already includes the relation
            // filter, so the two filters are combined.
            var where = (normalized.GetValueOrDefault("where", "") ?? "").Trim();
            // The clause is wrapped in parentheses only when SourceChildRelation.TryLink returns
            // null for it.
            if (where.Length > 0 && SourceChildRelation.TryLink(table, table, where) is null)
                where = "(" + where + ")";
            // IFNULL treats a missing row_status as 0, so only rows with a negative status are
            // hidden.
            normalized["where"] = (where.Length == 0 ? "" : where + " AND ") +
                "IFNULL(" + table + ".row_status,0)>=0";
        }
        return normalized;
    }

    /// <summary>
    /// Only the exact, case-sensitive string "true" enables soft delete.
    /// </summary>
    internal static bool SoftDelete(IReadOnlyDictionary<string, string> source) =>
        source.GetValueOrDefault("softdelete") == "true";

    /// <summary>
    /// Returns the relation_id field when it is a single valid identifier.
    /// </summary>
    public static string? AutoRelationField(
        IReadOnlyDictionary<string, string> source, string table)
    {
        // The value is trimmed, and an empty or invalid value gives null.
        var relation = (source.GetValueOrDefault("relation_id", "") ?? "").Trim();
        return FormCatalog.ValidIdentifier(relation) ? relation : null;
    }
}
