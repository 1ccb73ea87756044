using System.Xml.Linq;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Columns;

internal static class ColumnFormFields
{
    /// <summary>
    /// Only the literal "false", trimmed and in any case, counts as hidden; a missing or other
    /// value leaves the element shown.
    /// </summary>
    static bool ExplicitlyHidden(XElement element) =>
        string.Equals(((string?)element.Attribute("visible"))?.Trim(),
            "false", StringComparison.OrdinalIgnoreCase);

    // A field is hidden if any ancestor is; only an explicit 'false' hides.
    internal static bool Hidden(XElement element) =>
        element.AncestorsAndSelf().Any(ExplicitlyHidden);

    // Grid-settings candidates are only 'permopt_visible' fields with no
    // hidden ancestor, so the picker offers nothing unreachable.
    internal static bool IncludeInColumnSettings(XElement field) =>
        (string?)field.Attribute("permopt_visible") == "true" &&
        !field.Ancestors().Any(ExplicitlyHidden);

    /// <summary>
    /// Builds the column metadata for one table element. The table must carry a 'name' attribute
    /// when it has no 'caption', otherwise the caption lookup throws.
    /// </summary>
    internal static ColumnTableMetadata Read(XElement table)
    {
        var form = table.Element("form");
        // A table with no form yields no pages, so every page lookup below falls back to null.
        var pages = form?.Elements("section").Elements("page").ToArray()
                    ?? [];
        // Only uniquely named pages can be resolved as targets.
        var namedPages = pages
            .GroupBy(p => (string?)p.Attribute("name") ?? "", StringComparer.Ordinal)
            .Where(g => g.Key.Length > 0 && g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);
        // Null when every page is hidden; fields that resolve their page this way then have no
        // announced caption.
        var firstPage = pages.FirstOrDefault(p => !Hidden(p));
        // A field counts only if its nearest table or view ancestor is this table, it is not
        // nested inside a non-category field, and it does not sit under showtable, query, list,
        // print or export.
        var fields = table.Descendants("field")
            .Where(field =>
                FormCatalog.ValidIdentifier((string?)field.Attribute("name") ?? "") &&
                (string?)field.Attribute("type") != "category" &&
                field.Ancestors().FirstOrDefault(e => e.Name.LocalName is "table" or "view") == table &&
                !field.Ancestors().TakeWhile(e => e != table)
                    .Any(e => e.Name == "field" && (string?)e.Attribute("type") != "category") &&
                !field.Ancestors().TakeWhile(e => e != table)
                    .Any(e => e.Name.LocalName is "showtable" or "query" or "list" or "print" or "export"));
        // 'addons' moves row actions to a grid menu. The static model carries one
        // caption, so only a lone addon qualifies.
        // A hidden addon's caption is not its state: likewise unconfirmed.
        var addons = form?.Descendants("object")
            .Where(o => (string?)o.Attribute("type") == "addons")
            .Take(2).ToArray();
        ColumnAdditionalFields? additional = null;
        // Zero addons or two or more leave the additional fields null.
        if (addons is [var addon])
        {
            // An addon bound to another table's category does not apply here.
            var hidden = Hidden(addon);
            // An addon with no category attribute applies to every table.
            var belongs = addon.Attribute("category") is not {} category
                || (string?)category == (string?)table.Attribute("name");
            if (!hidden && belongs)
            {
                // A hidden target page withdraws the addon.
                var target = (string?)addon.Attribute("target") ?? (string?)addon.Attribute("xtarget");
                // Without a target the addon belongs to its enclosing page. A target naming a
                // missing or duplicated page resolves to null, and the addon is kept with no
                // caption.
                var owner = target is null
                    ? addon.Ancestors("page").FirstOrDefault()
                    : namedPages.GetValueOrDefault(target);
                if (owner == null || !Hidden(owner))
                    additional = new(((string?)owner?.Attribute("caption"))?.Trim(),
                        SourceFieldPicker.Conditions(addon).Concat(
                            owner == null ? [] : SourceFieldPicker.Conditions(owner)).Distinct().ToArray());
            }
        }
        // Duplicate field names are merged case-insensitively. For example, fields "Name" and
        // "name" become one entry, and that entry takes the best-ranked variant.
        return new(
            (string?)table.Attribute("caption") ?? table.Attribute("name")!.Value,
            fields.GroupBy(f => f.Attribute("name")!.Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(field =>
                {
                    // Only pages directly under a form section count, so a page nested elsewhere
                    // is not taken as the owner.
                    var page = field.Ancestors("page")
                        .FirstOrDefault(e => e.Name == "page" && e.Parent?.Parent == form);
                    // Fields outside a form page resolve their page through the
                    // nearest 'target', falling back to the first visible page.
                    if (page == null)
                    {
                        var target = field.AncestorsAndSelf().TakeWhile(e => e != table)
                            .Select(e => (string?)e.Attribute("target")).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
                        // A target that names no unique page leaves the field pageless rather than
                        // falling back to the first page.
                        page = target == null ? firstPage : namedPages.GetValueOrDefault(target);
                    }
                    var announced = ((string?)page?.Attribute("caption"))?.Trim();
                    // A hidden page hides the field and removes it from column settings.
                    var targetHidden = page != null && Hidden(page);
                    var includeInSettings = !targetHidden && IncludeInColumnSettings(field);
                    // A blank or whitespace page caption becomes null, never empty.
                    return new ColumnFieldMetadata((string?)field.Attribute("caption"),
                        string.IsNullOrEmpty(announced) ? null : announced, Hidden(field) || targetHidden)
                    {
                        IncludeInColumnSettings = includeInSettings,
                        Configurable = SourceColumnPolicy.Configurable(field),
                        ColumnSettingsConditions = includeInSettings
                            ? SourceFieldPicker.Conditions(field).Concat(
                                page == null ? [] : SourceFieldPicker.Conditions(page)).Distinct().ToArray()
                            : [],
                        Type = (string?)field.Attribute("type"),
                        Searchable = SourceColumnPolicy.Searchable(field),
                        RelationSearch = SourceRelationSearch.Read(field),
                        Options = field.Elements("option")
                            .Where(o => o.Attribute("table") == null) // lookup entries are server-built
                            .Select(
                                o => new NavigationFieldOption((string?)o.Attribute("id") ?? o.Value, o.Value)).ToArray(),
                    };
                })
                .OrderBy(m => m.Hidden) // shown-and-included wins a duplicate name
                .ThenByDescending(m => m.IncludeInColumnSettings)
                .First(),
                StringComparer.OrdinalIgnoreCase),
            additional);
    }
}
