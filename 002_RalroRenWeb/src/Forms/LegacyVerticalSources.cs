/*
 * Adds a vertical layout to one table's form in a module XML document when that form has none,
 * taking it from sibling XML files in an "inc" folder beside the document's source path. At most
 * 1024 files are scanned. The tables that carry a vertical are cached per folder and reused until
 * a size and timestamp stamp changes. The document is cloned before any edit, so the caller's
 * instance is never modified. A single match supplies the section and page skeleton plus
 * vertical_target routes, while several matches add two empty vertical elements.
 */
using System.Collections.Concurrent;
using System.Xml.Linq;
using RalroRen.Web.Modules;
namespace RalroRen.Web.Forms;
// Imported module folders frequently keep their concrete vertical widget only in
// sibling MTL/XML helpers. Keep the compatibility input immutable instead of
// replacing canonical section metadata.
internal static class LegacyVerticalSources
{
    private static readonly ConcurrentDictionary<string, Cached> Cache = new(StringComparer.OrdinalIgnoreCase);
    internal static XDocument View(XDocument document, string tableName, string variant)
    {
        XElement? current = document.Descendants("tables").Elements("table").FirstOrDefault(table =>
            (string?)table.Attribute("name") == tableName && ((string?)table.Attribute("idname") ?? "default") == variant);
        // The document is returned as is when the table or its form is missing, when the form
        // already has a vertical, or when the document lacks a ModuleXmlOrigin annotation.
        if (current?.Element("form") is not { } currentForm || currentForm.Element("vertical") is not null || document.Annotation<ModuleXmlOrigin>() is not { } origin)
            return document;
        string inc = Path.Combine(Path.GetDirectoryName(origin.Path)!, "inc");
        if (!Directory.Exists(inc))
            return document;
        // Taking 1025 shows that the limit was exceeded without listing the whole folder, and an
        // oversized folder leaves the document unchanged.
        string[] files = ModuleFiles.EnumerateXml(inc).Take(1025).ToArray();
        if (files.Length > 1024) return document;
        // The stamp covers each XML file and its sibling .mtl file, where one exists, by path,
        // length and last-write ticks, so editing either file invalidates the cache.
        string stamp = string.Join('|', files.SelectMany(path => new[] { path, Path.ChangeExtension(path, ".mtl") })
            .Where(File.Exists).Select(path => { var info = new FileInfo(path); return $"{path}:{info.Length}:{info.LastWriteTimeUtc.Ticks}"; }));
        if (!Cache.TryGetValue(inc, out Cached? cached) || cached.Stamp != stamp)
        {
            var verticals = new List<XElement>();
            foreach (string path in files)
            {
                // A plain ordinal text search skips files without "<vertical" before any XML
                // parsing is done.
                if (!ModuleFiles.ReadText(path, 2_000_000, false).Contains("<vertical", StringComparison.Ordinal))
                    continue;
                XDocument moduleDocument = ModuleFiles.ReadXml(path);
                // Each table is copied with new XElement so the cached tables are detached from
                // the parsed module document.
                verticals.AddRange(moduleDocument.Root!.DescendantsAndSelf("table")
                    .Where(table => table.Element("form")?.Element("vertical") is not null)
                    .Select(table => new XElement(table)));
            }
            cached = new(stamp, verticals);
            // The cache is bounded by emptying it entirely once it holds more than 128 folders.
            if (Cache.Count > 128) Cache.Clear();
            Cache[inc] = cached;
        }
        // Two results are enough to tell none, exactly one, and ambiguous apart.
        XElement[] matches = cached.Tables.Where(table => (string?)table.Attribute("name") == tableName && ((string?)table.Attribute("idname") ?? "default") == variant).Take(2).ToArray();
        if (matches.Length == 0) return document;
        document = XmlSourceLocations.Clone(document);
        // First cannot fail here, because the same table was already found in the original
        // document before cloning.
        XElement current2 = document.Descendants("tables").Elements("table").First(table =>
            (string?)table.Attribute("name") == tableName && ((string?)table.Attribute("idname") ?? "default") == variant);
        if (matches.Length != 1)
        {
            current2.Element("form")!.Add(new XElement("vertical"), new XElement("vertical"));
            return document;
        }
        XElement reference = matches[0];
        XElement sourceVertical = reference.Element("form")!.Element("vertical")!;
        // Only the attributes of the vertical, its sections and their pages are copied, not the
        // children of the pages.
        current2.Element("form")!.Add(new XElement("vertical",
            sourceVertical.Attributes(),
            sourceVertical.Elements("section").Select(section => new XElement("section", section.Attributes(),
                section.Elements("page").Select(page => new XElement("page", page.Attributes()))))));
        // Each element is mapped by RouteKey to the nearest non-blank vertical_target on itself or
        // an ancestor below the reference table. Keys that lead to different targets are dropped.
        Dictionary<string, string> targets = reference.Descendants().Where(element => element.Name.LocalName is "field" or "panel" or "showtable" or "object" or "button")
            .Select(element => new
            {
                Key = RouteKey(element),
                Target = element.AncestorsAndSelf().TakeWhile(parent => !ReferenceEquals(parent, reference))
                    .Select(parent => (string?)parent.Attribute("vertical_target")).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
            }).Where(route => route.Target is not null).GroupBy(route => route.Key).Where(group => group.Select(route => route.Target).Distinct().Count() == 1)
            .ToDictionary(group => group.Key, group => group.First().Target!, StringComparer.Ordinal);
        // Targets already present in the current document are kept, and only missing ones are
        // filled in.
        foreach (XElement element in current2.Descendants().Where(element => element.Name.LocalName is "field" or "panel" or "showtable" or "object" or "button"))
            if (element.Attribute("vertical_target") is null && targets.TryGetValue(RouteKey(element), out string? target)) element.SetAttributeValue("vertical_target", target);
        return document;
    }

    /// <summary>
    /// For example, a field named "x" gives "field|x|", while an object named "o" of type "grid" on
    /// page "p1" gives "object|o|grid|p1".
    /// </summary>
    internal static string RouteKey(XElement element) => element.Name.LocalName + "|" + (string?)element.Attribute("name") + "|" + (element.Name == "object" ? (string?)element.Attribute("type") + "|" + (string?)element.Ancestors("page").FirstOrDefault()?.Attribute("name") : string.Empty);
    private sealed record Cached(string Stamp, IReadOnlyList<XElement> Tables);
}
