/*
 * Turns a field's "relationsearch" attribute, a restricted SELECT with at least two columns, an
 * optional WHERE and an optional ORDER BY, into a search description. Read returns null whenever
 * the attribute, the field's editor or any identifier fails its checks. Available then decides per
 * navigation item whether the search may be offered, using the license, the permissions and the
 * item's fields.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed record NavigationSearchRelation(string Name, string Caption);

internal sealed record SourceRelationSearch(
    NavigationSearchRelation Field,
    string Table,
    string[] Columns,
    string Where,
    (string Column, bool Descending)[] Order,
    System.Collections.Generic.IReadOnlyList<NavigationCondition> Conditions)
{
    /// <summary>
    /// The lazy WHERE group stops where an ORDER BY clause can match, and the column list needs at
    /// least one comma.
    /// </summary>
    private static readonly Regex Query = new(
        @"\ASELECT\s+(?<columns>[a-z_][a-z0-9_]*(?:\s*,\s*[a-z_][a-z0-9_]*)+)\s+FROM\s+(?<table>[a-z_][a-z0-9_]*)(?:\s+WHERE\s+(?<where>.+?))?(?:\s+ORDER\s+BY\s+(?<order>[a-z_][a-z0-9_]*(?:\s+(?:ASC|DESC))?(?:\s*,\s*[a-z_][a-z0-9_]*(?:\s+(?:ASC|DESC))?)*))?\z",
        RegexOptions.IgnoreCase | RegexOptions.Singleline |
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    internal static SourceRelationSearch Read(System.Xml.Linq.XElement field)
    {
        var declaration = ((string)field.Attribute("relationsearch"))?.Trim();
        // Missing, blank or over-4096-character declarations, and fields that are not searchable,
        // give no search.
        if (declaration is null or "" || declaration.Length > 4096 ||
            !RalroRen.Web.Columns.SourceColumnPolicy.Searchable(field)) return null;
        var editor = SourceFieldPicker.Editor(field).ToLowerInvariant();
        // Only fields whose editor is int or bigint can carry a relation search.
        if (editor != "int" && editor != "bigint") return null;
        var name = (string)field.Attribute("name");
        if (!FormCatalog.ValidIdentifier(name)) return null;
        var query = Query.Match(declaration.TrimEnd(';').TrimEnd());
        if (!query.Success) return null;
        var table = query.Groups["table"].Value;
        var columns = query.Groups["columns"].Value.Split(',', System.StringSplitOptions.TrimEntries);
        // Without ORDER BY the group is empty and RemoveEmptyEntries leaves no terms.
        var order = query.Groups["order"].Value.Split(',',
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Select(term =>
            {
                // Splits on whitespace: "name DESC" gives (name, true) and "name" gives (name,
                // false).
                var parts = term.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                return (parts[0], parts.Length == 2 && parts[1].Equals("desc",
                    System.StringComparison.OrdinalIgnoreCase));
            }).ToArray();
        // At most 16 columns and 16 order terms are accepted, each a valid identifier.
        if (!FormCatalog.ValidIdentifier(table) || columns.Length > 16 ||
            !columns.All(FormCatalog.ValidIdentifier) || order.Length > 16 ||
            !order.All(term => FormCatalog.ValidIdentifier(term.Item1))) return null;
        return new SourceRelationSearch(
            new NavigationSearchRelation(name, (string)field.Attribute("caption") ?? name),
            table, columns, query.Groups["where"].Value, order,
            SourceFieldPicker.Conditions(field));
    }

    /// <summary>
    /// Both the relation's conditions and each field's conditions are evaluated with CurrentTable
    /// set to the item's table. Every item field whose physical column, or its name, matches the
    /// relation field must be searchable and pass its conditions. If no field matches, All is true
    /// and only the condition and blocked-table checks apply.
    /// </summary>
    internal static bool Available(SourceRelationSearch relation, NavigationItem item,
        Licensing.LicenseStatus license, NavigationPermissionContext permissions) =>
        NavigationConditions.Rejection(relation.Conditions, license,
            permissions with { CurrentTable = item.Table }) == null &&
        !permissions.ModuleAccess.BlockedTables.Contains(relation.Table) &&
        item.Fields.Where(field => string.Equals(field.PhysicalColumn ?? field.Name, relation.Field.Name,
            System.StringComparison.OrdinalIgnoreCase)).All(field => field.Searchable &&
            NavigationConditions.Rejection(field.Conditions, license,
                permissions with { CurrentTable = item.Table }) == null);
}
