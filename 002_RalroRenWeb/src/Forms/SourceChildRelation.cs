/*
 * Parses a child tab's relation predicate into filters by splitting it on AND and matching each
 * term against one of two anchored patterns. The patterns are a plain comparison and an
 * ifnull(field, n) comparison, and any other term rejects the whole predicate. Parse turns a
 * failed TryParse into a 422 ApiException. TryLink reuses TryParse to build a parent link from the
 * parent's id column to the child field compared with :id:. Literal converts a parsed value into a
 * decimal or an unquoted string.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Parses the simple OpenZbiory relation predicate used by child tabs.</summary>
public static class SourceChildRelation
{
    /// <summary>
    /// One comparison with an optional table prefix, whose value is :id:, a signed decimal number,
    /// or a single-quoted string using '' as an escaped quote.
    /// </summary>
    private static readonly Regex Term = new(
        @"^\s*(?:(?<table>[a-zA-Z_][a-zA-Z0-9_]*)\.)?(?<field>[a-zA-Z_][a-zA-Z0-9_]*)\s*" +
        @"(?<op>=|<>|>=|<=|>|<)\s*(?<value>:id:|[+-]?[0-9]+(?:\.[0-9]+)?|" +
        @"'(?:[^']|'')*')\s*$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches ifnull(field, integer) compared with a number; it is case-insensitive, so IFNULL
    /// also matches, and its value can never be :id: or a quoted string.
    /// </summary>
    private static readonly Regex NullTerm = new(
        @"^\s*ifnull\(\s*(?:(?<table>[a-zA-Z_][a-zA-Z0-9_]*)\.)?" +
        @"(?<field>[a-zA-Z_][a-zA-Z0-9_]*)\s*,\s*(?<null>[+-]?[0-9]+)\s*\)\s*" +
        @"(?<op>=|<>|>=|<=|>|<)\s*(?<value>[+-]?[0-9]+(?:\.[0-9]+)?)\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Parent marks the term whose value is :id:; NullValue is set only for ifnull terms.
    /// </summary>
    public sealed record Filter(
        string Field,
        string Operator,
        string Value,
        string? NullValue,
        bool Parent);

    /// <summary>Splits a simple AND predicate without changing SQL semantics.</summary>
    public static IReadOnlyList<Filter> Parse(string child, string where)
    {
        if (!TryParse(child, where, out var filters))
            throw Unsupported();
        return filters;
    }

    /// <summary>Parses a simple predicate without changing the source read.</summary>
    private static bool TryParse(string child, string where, out IReadOnlyList<Filter> filters)
    {
        filters = Array.Empty<Filter>();
        // An empty predicate, one over 4000 characters, or an invalid child name fails before any
        // matching.
        if (!FormCatalog.ValidIdentifier(child) || where.Length is > 4000 or 0)
            return false;
        var parsed = new List<Filter>();
        const string AndPattern = @"\s+AND\s+";
        // "id_sprawy=:id: and typ<>'X'" splits into two terms; a quoted literal containing " and "
        // is split too, so its halves fail to match and the predicate is rejected.
        var parts = Regex.Split(
            where,
            AndPattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        foreach (var part in parts)
        {
            Match match = Term.Match(part);
            string? nullValue = null;
            if (!match.Success)
            {
                match = NullTerm.Match(part);
                if (match.Success)
                    nullValue = match.Groups["null"].Value;
            }
            // A table prefix is accepted only when it names the child table itself.
            if (!match.Success || match.Groups["table"].Success &&
                match.Groups["table"].Value != child)
                return false;
            string value = match.Groups["value"].Value;
            if (value.Length > 500 || value.Any(char.IsControl))
                return false;
            bool parent = value == ":id:";
            // The parent marker is allowed only in an equality.
            if (parent && (nullValue != null || match.Groups["op"].Value != "="))
                return false;
            parsed.Add(new Filter(
                match.Groups["field"].Value,
                match.Groups["op"].Value,
                value,
                nullValue,
                parent));
        }
        // Exactly one :id: term is required; zero or two fail.
        if (parsed.Count(filter => filter.Parent) != 1)
            return false;
        filters = parsed.ToArray();
        return true;
    }

    /// <summary>
    /// Returns the bounded native parent lookup for a safely parsed child.
    /// </summary>
    public static LegacyParentLink? TryLink(string parent, string child, string where)
    {
        // A null child or one starting with "view_" also yields null, because the comparison is
        // against false.
        if (!FormCatalog.ValidIdentifier(parent) ||
            child?.StartsWith("view_", StringComparison.Ordinal) != false ||
            !TryParse(child, where, out var filters))
            return null;
        var parentFilter = filters.Single(item => item.Parent);
        // Links the parent's id column to whichever child field was compared with :id:; any other
        // filters do not appear in the link.
        return new LegacyParentLink(
            parent,
            "id",
            child,
            parentFilter.Field,
            ":id:",
            null);
    }

    public static object Literal(string value)
    {
        // "12.50" becomes 12.50m, and "'O''Brien'" loses its outer quotes and becomes O'Brien.
        if (!value.StartsWith('\''))
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        return value[1..^1].Replace("''", "'", StringComparison.Ordinal);
    }
    private static ApiException Unsupported() => new(
        422,
        "child_relation_unsupported",
        "Powiązanie tabeli wymaga pojedynczego :id: oraz obsługiwanych warunków AND w źródłowym XML.",
        null);
}
