/*
 * Checks each SQL statement a menu script sends against the rows and fields it was granted. Only
 * an UPDATE, or a DELETE if allowed, on the configured table passes. Its WHERE must name the owner
 * column with ids from the selection or from copies registered through AddCopy. Assignments must
 * stay within the allowed fields, and id and the owner column can never be set. A rejected
 * statement throws a 422 error. SupportsXmlTemplate runs the same checks on an XML SQL template
 * before it is offered.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourceSelectedRowsWritePolicy(string table, IReadOnlyList<string> ids,
    IReadOnlySet<string> fields, string ownerColumn = "id", bool allowDelete = false, bool allowExpressions = false) {
    /// <summary>
    /// Ids of rows copied during the action; they pass the id check, and when every target is a
    /// copy the audit columns may be set too.
    /// </summary>
    private readonly HashSet<string> _copies = new(StringComparer.Ordinal);
    /// <summary>
    /// The statement must end with WHERE key = number or key IN (list), optionally qualified by
    /// table, with an optional semicolon and nothing after it, such as "WHERE t.id IN (3, '4')".
    /// </summary>
    private const string RowSelector = @"\s+WHERE\s*(?:(?:`(?<scope>[a-z0-9_]+)`|(?<scope>[a-z0-9_]+))\s*\.\s*)?`?(?<key>[a-z0-9_]+)`?\s*(?:=\s*(?<id>[0-9]+)|IN\s*\((?<ids>[0-9, '\s]+)\))\s*;?\s*\z";
    private static readonly Regex Update = new(@"\A\s*UPDATE\s+`?(?<table>[a-z0-9_]+)`?\s+SET\s+(?<set>.+?)" + RowSelector,
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Delete = new(@"\A\s*DELETE\s+FROM\s+`?(?<table>[a-z0-9_]+)`?" + RowSelector, RegexOptions.IgnoreCase);
    private static readonly Regex Assignments = new(@"(?:\A|,)\s*`?(?<field>[a-z0-9_]+)`?\s*=\s*(?:@v[0-9]+|'(?:[^'\\]|''|\\.)*'|[+-]?[0-9]+(?:\.[0-9]+)?|NULL|NOW\(\))\s*(?=,|\z)", RegexOptions.IgnoreCase);
    internal void AddCopy(long id)
        => _copies.Add(id.ToString(CultureInfo.InvariantCulture));
    internal static bool SupportsXmlTemplate(string sql, bool allowExpressions = true) {
        // A template must target the selected row through :id:; it is tested with id 1, allowing
        // exactly the fields it assigns, and any rejection returns false.
        if (!sql.Contains(":id:", StringComparison.Ordinal)) return false;
        var test = sql.Replace(":id:", "1", StringComparison.Ordinal);
        var match = Update.Match(test);
        if (!match.Success) return false;
        try {
            var fields = SourceSqlAssignments.Fields(match.Groups["set"].Value);
            new SourceSelectedRowsWritePolicy(match.Groups["table"].Value, ["1"], fields, allowExpressions: allowExpressions).Validate(test);
            PascalDatabaseHost.ValidateStatement(test, "source_xml", true);
            return true;
        } catch (Exception ex) when (ex is ApiException or PascalRuntimeException) { return false; }
    }
    internal void Validate(string sql) {
        var match = Update.Match(sql);
        // DELETE is tried only when the text is not an UPDATE and the policy allows deletes.
        if (!match.Success && allowDelete) match = Delete.Match(sql);
        // The table, the key column and any table qualifier must all match the policy.
        if (!match.Success || !match.Groups["table"].Value.Equals(table, StringComparison.OrdinalIgnoreCase) ||
            !match.Groups["key"].Value.Equals(ownerColumn, StringComparison.OrdinalIgnoreCase) ||
            match.Groups["scope"].Success && !match.Groups["scope"].Value.Equals(table, StringComparison.OrdinalIgnoreCase))
            throw Rejected();
        // Quotes are trimmed from list items, so '4' and 4 both give "4".
        var reference = match.Groups["id"].Success ? new[] { match.Groups["id"].Value }
            : match.Groups["ids"].Value.Split(',').Select(s => s.Trim().Trim('\'')).ToArray();
        if (reference.Length == 0 || reference.Any(id => !ids.Contains(id, StringComparer.Ordinal) && !_copies.Contains(id)))
            throw Rejected();
        // A DELETE has no SET part, so passing the id check is enough.
        if (!match.Groups["set"].Success) return;
        var copiesOnly = reference.All(_copies.Contains);
        // In expression mode only the assigned field names are checked; their values are not
        // parsed.
        if (allowExpressions) {
            var fieldsWithExpressions = SourceSqlAssignments.Fields(match.Groups["set"].Value);
            if (fieldsWithExpressions.Any(name => name.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                name.Equals(ownerColumn, StringComparison.OrdinalIgnoreCase) || !fields.Contains(name)))
                throw Rejected();
            return;
        }
        var assignments = Assignments.Matches(match.Groups["set"].Value);
        // Joining the matches must rebuild the SET text exactly, so nothing unparsed can sit
        // between assignments.
        if (assignments.Count == 0 || string.Concat(assignments.Select(m => m.Value)) != match.Groups["set"].Value ||
            assignments.Any(m => {
            var system = m.Groups["field"].Value.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                         m.Groups["field"].Value.Equals(ownerColumn, StringComparison.OrdinalIgnoreCase);
            return system || !fields.Contains(m.Groups["field"].Value) &&
                !(copiesOnly && m.Groups["field"].Value is "add_id_users" or "add_time" or "modyf_id_users" or "modyf_time");
        })) throw Rejected();
    }
    private static ApiException Rejected()
        => new(422, "child_context_write_scope",
            "Funkcja menu próbuje zmienić dane poza zaznaczonymi pozycjami lub polami XML. Transakcję wycofano.");
}
