/*
 * Recognises an UPDATE statement whose WHERE clause ties a single non-id column to the ":id:"
 * placeholder, and returns it as a related-row update. It checks the statement's shape with
 * regular expressions and then runs it through SourceNativeXmlUpdate, NavigationPredicate and
 * PascalDatabaseHost validation. Any mismatch, or an ApiException or PascalRuntimeException thrown
 * by those checks, gives null instead of an error.
 */
using System.Collections.Generic;
using System.Linq;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Where keeps the predicate text after WHERE, trimmed and without trailing semicolons, still
/// containing the placeholder.
/// </summary>
internal sealed record SourceRelatedXmlUpdate(
    string Table,
    string Relation,
    string Set,
    string Where)
{
    internal static SourceRelatedXmlUpdate Read(string sql)
    {
        try
        {
            // Two pieces means ":id:" occurs exactly once in the whole statement.
            if (sql.Split(":id:", System.StringSplitOptions.None).Length != 2)
                return null;
            var terms = SourceReadTableQuery.TopLevel(sql);
            var wheres = terms.Where(word => word.Text == "WHERE").ToArray();
            if (wheres.Length != 1) return null;
            // The header before WHERE must be "UPDATE table SET ..."; backticks around the table
            // name are optional.
            var header = System.Text.RegularExpressions.Regex.Match(
                sql[..wheres[0].Position],
                @"\A\s*UPDATE\s+`?(?<table>[a-z_][a-z0-9_]*)`?\s+SET\s+(?<set>[\s\S]+?)\s*\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                    System.Text.RegularExpressions.RegexOptions.NonBacktracking);
            if (!header.Success) return null;
            var table = header.Groups["table"].Value;
            var set = header.Groups["set"].Value;
            var predicate = sql[(wheres[0].Position + "WHERE".Length)..]
                .Trim().TrimEnd(';').Trim();
            var parts = SourceReadTableQuery.TopLevel(predicate);
            if (parts.Any(term => term.Text == "OR")) return null;
            int first = 0; var fragments = new List<string>();
            foreach (var and in parts.Where(term => term.Text == "AND"))
            {
                fragments.Add(predicate[first..and.Position]);
                // Skips the three letters of "AND", so "a = 1 AND b = :id:" yields the fragments
                // "a = 1 " and " b = :id:".
                first = and.Position + 3;
            }
            fragments.Add(predicate[first..]);
            // Keeps fragments of the form "[table.]column = :id:", and a qualifier is accepted
            // only if it names the updated table, ignoring case.
            var keys = fragments.Select(fragment => System.Text.RegularExpressions.Regex.Match(
                fragment,
                @"\A\s*(?:`?(?<table>[a-z_][a-z0-9_]*)`?\s*\.\s*)?`?(?<key>[a-z_][a-z0-9_]*)`?\s*=\s*:id:\s*\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                    System.Text.RegularExpressions.RegexOptions.NonBacktracking))
                .Where(match => match.Success && (!match.Groups["table"].Success ||
                    match.Groups["table"].Value.Equals(table,
                        System.StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            if (keys.Length != 1) return null;
            var key = keys[0];
            // A key of "id" is rejected, so the matched column must be some other column.
            if (key.Groups["key"].Value.Equals("id", System.StringComparison.OrdinalIgnoreCase))
                return null;
            var relation = key.Groups["key"].Value;
            var assigned = SourceSqlAssignments.Fields(set);
            // The relation column is taken out of the assigned fields before validation.
            assigned = assigned.Where(field => !field.Equals(relation,
                System.StringComparison.OrdinalIgnoreCase))
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            new SourceNativeXmlUpdate(table, "id", set, false).Validate(table, assigned);
            // The placeholder is replaced with 1 so the predicate and the whole statement can be
            // checked as concrete SQL.
            NavigationPredicate.Compile(predicate.Replace(":id:", "1",
                System.StringComparison.Ordinal), table);
            PascalDatabaseHost.ValidateStatement(
                sql.Replace(":id:", "1", System.StringComparison.Ordinal),
                "source_xml", true);
            return new SourceRelatedXmlUpdate(table, relation, set, predicate);
        }
        catch (Database.ApiException) { return null; }
        catch (Pascal.PascalRuntimeException) { return null; }
    }
}
