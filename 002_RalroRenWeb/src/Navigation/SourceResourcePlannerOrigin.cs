/*
 * Turns a resource-planner XML element into a navigation item, its parsed definition and a
 * revision hash. Read parses the definition, builds a substitute item element and gives it the
 * element's attributes and a query with the definition's table plus any if-prefixed attributes of
 * the source query. It then nests that item in attribute-only copies of each ancestor and passes
 * it to the catalog's item reader. MenuItem falls back to a placeholder item when reading throws
 * an ApiException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Navigation;

/// <summary>Exact XML strictly owned by the native resource-planner desktop window.</summary>
internal sealed record SourceResourcePlannerOrigin(NavigationItem Item,
    SourceResourcePlannerDefinition Definition, string Revision)
{
    internal static NavigationItem MenuItem(string module, string menu, XElement element)
    {
        try { return Read(module, menu, (string?)element.Attribute("name") ?? "", element).Item; }
        catch (ApiException error)
        {
            var name = (string?)element.Attribute("name") ?? "";
            var caption = (string?)element.Attribute("caption") ?? name;
            // Conditions are gathered root first from every if-prefixed attribute on the element
            // and its ancestors, so the placeholder keeps the same visibility gates as a readable
            // item.
            var conditions = element.AncestorsAndSelf().Reverse()
                .SelectMany(node => node.Attributes()
                    .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal)))
                .Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray();
            // The placeholder carries the error message, has no actions and keeps the
            // "resource-planner" view kind, so the failure surfaces on the item itself rather than
            // dropping it from the menu.
            return ForDesktop(new NavigationItem(module, menu, name, caption, null, "default", null, false, false,
                error.Message,
                [], new Dictionary<string, string>(), conditions, [], [], "") with
            { ViewKind = "resource-planner", Actions = [],
                XmlSource = XmlDiagnosticContext.Describe(element, module, menu, name, caption, null) });
        }
    }

    internal static SourceResourcePlannerOrigin Current(NavigationCatalog catalog,
        string module, string menu, string name)
    {
        var element = catalog.CurrentResourcePlannerElement(module, menu, name);
        return Read(module, menu, name, element);
    }

    internal static SourceResourcePlannerOrigin Read(string module, string menu, string name, XElement element)
    {
        var definition = SourceResourcePlannerDefinition.Read(module, menu, element);
        var query = new XElement("query", new XAttribute("table", definition.Table));
        var sourceQuery = element.Element("query");
        if (sourceQuery is not null)
            query.Add(sourceQuery.Attributes()
                .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal)));
        var itemElement = new XElement("item", element.Attributes(), query);
        XElement node = itemElement;
        // Each pass wraps the chain built so far in a copy of the next ancestor that keeps its
        // name and attributes but no other children. The item reader therefore sees the same
        // ancestor attributes as the source.
        foreach (var parent in element.Ancestors())
            node = new XElement(parent.Name, parent.Attributes(), node);
        // Roots the outermost wrapper in a document, so the substitute item element has a non-null
        // Document.
        _ = new XDocument(node);
        var synthetic = NavigationCatalog.ReadCurrentItem(module, menu, itemElement) with
        {
            ViewKind = "resource-planner",
            Actions = [],
            XmlSource = XmlDiagnosticContext.Describe(element, module, menu, name, definition.Caption, definition.Table)
        };
        // Ancestors are listed outermost first, with attributes only. A change to a sibling
        // element leaves the revision unchanged, while a change to any ancestor attribute or to
        // the element itself produces a new hash.
        var parentSegments = string.Join('\n', element.Ancestors().Reverse().Select(parent =>
            new XElement(parent.Name, parent.Attributes()).ToString(SaveOptions.DisableFormatting)));
        var revision = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "resource-planner\n" + parentSegments + "\n" +
            element.ToString(SaveOptions.DisableFormatting))));
        return new(ForDesktop(synthetic), definition, revision);
    }

    /// <summary>Exact SQLite copy carries only that module's browser development gate.</summary>
    private static NavigationItem ForDesktop(NavigationItem item) =>
        item is not { Module: "02_zaplanowane_zadania", Menu: "menu1", Name: "planner1" }
            ? item
            : item with
            {
                Conditions =
                [
                    .. item.Conditions,
                    new NavigationCondition("ifdevelopermode", "true")
                ]
            };
}
