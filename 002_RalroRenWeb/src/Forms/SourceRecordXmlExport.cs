/*
 * Turns a form table's export attribute, written as "childTable:SELECT ...", into a checked query
 * that reads a parent record's child rows, and builds a sanitized XML file name for the export.
 * Read checks the declaration in stages: the shape of the split, a fixed SELECT pattern with an
 * optional lookup join, the projection, and then SourceSummarySql.Validate with only the record
 * parameter allowed. Every rejection in Read becomes the same 422 error. FileName does not depend
 * on Read.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

/// <summary>How a child item is read from the already bounded parent/source row.</summary>
internal sealed record SourceRecordXmlExport(
    string ChildTable,
    string Relation,
    SourceSummarySql Query)
{
    /// <summary>
    /// Every ":id:" in the declared SQL is replaced with this name, and it is the only parameter
    /// that validation accepts.
    /// </summary>
    internal const string RecordParameter = "@export_record_id";

    /// <summary>
    /// A missing attribute gives null, so a table is allowed unless export is "none", compared
    /// trimmed and case-insensitively.
    /// </summary>
    internal static bool Allowed(XElement table) =>
        !string.Equals(
            table.Attribute("export")?.Value.Trim(), "none",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A table counts as declared only when export is allowed and has a non-blank value.
    /// </summary>
    internal static bool Declared(XElement table) =>
        Allowed(table) && !string.IsNullOrWhiteSpace(
            (string?)table.Attribute("export"));

    /// <summary>
    /// Reads only a statically declared item table. The request supplies neither
    /// SQL nor a table: the stored source query's parent table is the identity root
    /// and a declared child-table filter selects rows, preserving the
    /// value-search/LEFT JOIN convention.
    /// </summary>
    internal static SourceRecordXmlExport Read(XElement table, string parentTable)
    {
        if (!Declared(table))
            throw new Database.ApiException(
                404, "record_xml_export_missing",
                "Formularz nie ma deklaracji eksportu rekordu.");
        // The split stops at the first colon, so the ":id:" tokens in the SQL stay intact; for
        // example, "items:SELECT * FROM items WHERE order_id = :id:" gives "items" and the SELECT.
        var declaration = ((string)table.Attribute("export")!).Split(
            ':', 2, StringSplitOptions.TrimEntries);
        // The child table must be a valid identifier and must differ from the parent table, and
        // the SQL can be at most 32,768 characters.
        if (declaration.Length != 2
            || !FormCatalog.ValidIdentifier(declaration[0])
            || declaration[0].Equals(parentTable, StringComparison.OrdinalIgnoreCase)
            || declaration[1].Length > 32_768)
            throw Invalid();
        var selection = RelatedSelect.Match(declaration[1]);
        string detectedRelation = selection.Groups["field"].Value;
        string? configuredRelation = (string?)table.Attribute("export_relation");
        // export_relation can only restate the WHERE field, ignoring case; any other name is
        // rejected.
        string relation = configuredRelation ?? detectedRelation;
        if (!selection.Success || !FormCatalog.ValidIdentifier(relation)
            || !relation.Equals(detectedRelation, StringComparison.OrdinalIgnoreCase)
            || !declaration[0].Equals(
                selection.Groups["child"].Value, StringComparison.OrdinalIgnoreCase))
            throw Invalid();
        // Every listed column belongs to the declared child or its single lookup;
        // SELECT * is only accepted when there is no lookup join.
        string[] projection = selection.Groups["projection"].Value
            .Split(',', StringSplitOptions.TrimEntries);
        string childStar = declaration[0] + ".*";
        string lookup = selection.Groups["lookup"].Value;
        // Without a lookup, the projection must be a single "*" or "child.*"; with a lookup, it
        // must have exactly two entries, one "child.*" and one "lookup.column".
        if (lookup.Length == 0
            ? projection.Length != 1 || (projection[0] != "*"
                && !projection[0].Equals(childStar, StringComparison.OrdinalIgnoreCase))
            : projection.Length != 2
            || projection.Count(value => value.Equals(childStar, StringComparison.OrdinalIgnoreCase)) != 1
            || projection.Count(value => value.StartsWith(
                    lookup + ".", StringComparison.OrdinalIgnoreCase)
                && FormCatalog.ValidIdentifier(value[(lookup.Length + 1)..])) != 1)
            throw Invalid();

        // The regex has already required the SQL to end with "= :id:".
        string sql = declaration[1].Replace(
            ":id:", RecordParameter, StringComparison.OrdinalIgnoreCase);
        SourceSummarySql query;
        try
        {
            query = SourceSummarySql.Validate(sql, new HashSet<string> { RecordParameter }, null, false, false);
        }
        catch (Database.ApiException exception)
        {
            // The inner exception is kept, but callers only see the generic 422.
            throw Invalid(exception);
        }
        // The validated query must have exactly one primary table, and it must be the declared
        // child.
        return query.PrimaryTables.Count != 1
            || !query.PrimaryTables.Contains(declaration[0])
            ? throw Invalid()
            : new SourceRecordXmlExport(declaration[0], relation, query);
    }

    /// <summary>
    /// The pattern is anchored at both ends, and any lookup join must compare lookup.id with a
    /// column of the child table.
    /// </summary>
    private static readonly Regex RelatedSelect = new(
        @"\ASELECT\s+(?<projection>.*?)\s+FROM\s+(?<child>[A-Za-z_][A-Za-z0-9_]*)\s+" +
        @"(?:LEFT\s+JOIN\s+(?<lookup>[A-Za-z_][A-Za-z0-9_]*)\s+ON\s+\k<lookup>\.id\s*=\s*" +
        @"\k<child>\.[A-Za-z_][A-Za-z0-9_]*\s+)?WHERE\s+(?:\k<child>\s*\.\s*)?" +
        @"(?<field>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*:id:\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Matches ":name:" tokens, with or without a leading "$".
    /// </summary>
    private static readonly Regex FileField = new(@"\$?:([A-Za-z_][A-Za-z0-9_]*):",
        RegexOptions.CultureInvariant);
    private static readonly Regex UnsafeFileCharacter =
        new(@"[\\/:*?""<>|\p{C}]", RegexOptions.CultureInvariant);
    private static Database.ApiException Invalid(Exception? inner = null) => new(
        422, "record_xml_export_source",
        "Eksport rekordu wymaga źródłowego SELECT tabeli pozycji z warunkiem klucza rodzica. Sprawdź export i export_relation w XML.",
        inner);

    /// <summary>
    /// Renders only declarative :field: tokens through the supplied field lookup.
    /// No expression is accepted.
    /// </summary>
    internal static string FileName(string pattern, string parentTable,
        string id, Func<string, string?> fieldValue)
    {
        // A field without a value renders as an empty string.
        string rendered = FileField.Replace(
            pattern, match => fieldValue(match.Groups[1].Value) ?? "");
        rendered = UnsafeFileCharacter.Replace(rendered, "-").Trim(' ', '.');
        // The export adds the extension authoritatively once.
        if (rendered.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            rendered = rendered[..^4].TrimEnd(' ', '.');
        // If nothing usable is left, the name falls back to the parent table and id; for example,
        // "orders" and "42" give "orders-42".
        if (rendered.Length == 0) rendered = parentTable + "-" + id;
        // The name is cut to 120 characters before ".xml" is added, so the result is at most 124
        // characters.
        return rendered[..Math.Min(120, rendered.Length)] + ".xml";
    }
}
