/*
 * Tracks where each XML element and attribute came from by attaching file, line and column points
 * as annotations. Capture stamps a loaded document, and Clone and Copy carry the points onto
 * copies. Find resolves a node's points by walking up to the nearest annotated node. Export
 * flattens the annotations into a map keyed by node position plus a hash of the document's
 * structure. Restore reapplies a map only when that hash matches.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RalroRen.Web.Modules;

/// <summary>Source identity annotations for one physical XML element and its physical attributes.</summary>
public static class XmlSourceLocations
{
    /// <summary>Element plus its physical attributes: the complete set of source-position annotation owners.</summary>
    internal static IEnumerable<XObject> Objects(XElement? root)
    {
        // Elements come in document order, each followed by its own attributes; Clone, Export,
        // Restore and Shape all pair nodes by position in this sequence. A null root yields an
        // empty sequence.
        return root?.DescendantsAndSelf().SelectMany(e => e.Attributes().Prepend((XObject)e)) ?? Array.Empty<XObject>();
    }

    /// <summary>
    /// For root "/data/mods/" and path "/data/mods/a/b.xml" this gives "mods/a/b.xml"; trimming the
    /// trailing separator makes GetFileName return "mods" rather than "".
    /// </summary>
    internal static string LogicalFile(string root, string path) => Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + "/" + Path.GetRelativePath(root, path).Replace('\\', '/');
    internal static void Capture(XDocument document, string path, string root)
    {
        var file = LogicalFile(root, path);
        foreach (var item in Objects(document.Root))
        {
            var info = (IXmlLineInfo)item;
            item.AddAnnotation(new XmlSourceOrigins([new(file, info.HasLineInfo() ? info.LineNumber : 0, info.HasLineInfo() ? info.LinePosition : 0)]));
        }
    }

    public static IReadOnlyList<XmlSourcePoint> Find(XObject node)
    {
        // An attribute's Parent is its element, so an unannotated attribute reports its element's
        // points.
        for (XObject? current = node; current != null; current = current.Parent)
        {
            var origins = current.Annotation<XmlSourceOrigins>();
            if (origins != null) return origins.Points;
        }
        return [];
    }

    /// <summary>Replaces or merges (bounded and deduplicated) source identity; an absent origin leaves the target unchanged.</summary>
    internal static void Copy(XObject source, XObject target, bool append = false)
    {
        var origins = source.Annotation<XmlSourceOrigins>();
        if (origins == null) return;
        // The target's points may come from an ancestor through Find; merged points are
        // deduplicated and capped at eight.
        var points = append ? Find(target).Concat(origins.Points).Distinct().Take(8).ToArray() : origins.Points;
        target.RemoveAnnotations<XmlSourceOrigins>();
        target.AddAnnotation(new XmlSourceOrigins(points));
    }

    public static XElement Clone(XElement source)
    {
        var copy = new XElement(source);
        // The copy keeps the original's node order, so Zip pairs each node with its counterpart.
        foreach (var pair in Objects(source).Zip(Objects(copy))) Copy(pair.First, pair.Second);
        return copy;
    }

    internal static XDocument Clone(XDocument source)
    {
        var copy = new XDocument(source);
        foreach (var pair in Objects(source.Root).Zip(Objects(copy.Root))) Copy(pair.First, pair.Second);
        return copy;
    }
    internal static XmlSourceMap Export(XDocument document)
    {
        var files = new List<string>();
        var points = new List<int[]>();
        var ordinal = 0;
        foreach (var item in Objects(document.Root))
        {
            foreach (var point in item.Annotation<XmlSourceOrigins>()?.Points ?? [])
            {
                var file = files.IndexOf(point.File);
                if (file < 0) { file = files.Count; files.Add(point.File); }
                // Each row is [node ordinal, file index, line, column]; ordinal counts every node,
                // annotated or not.
                points.Add(new[] { ordinal, file, point.Line, point.Column });
            }
            ordinal++;
        }
        return new XmlSourceMap(files.ToArray(), points.ToArray(), Shape(Objects(document.Root)));
    }

    /// <summary>Restores only an exact physical shape after allowed projection files validate every referenced point.</summary>
    internal static bool Restore(XDocument document, XmlSourceMap map, IReadOnlySet<string> allowedFiles)
    {
        var nodes = Objects(document.Root).ToArray();
        // Rejects a differing shape, any file outside allowedFiles, more than eight rows per node
        // on average, or any malformed or out-of-range row.
        if (map.Files == null || map.Points == null || map.Shape != Shape(nodes) || map.Files.Any(f => !allowedFiles.Contains(f)) || map.Points.Length > nodes.Length * 8 || map.Points.Any(p => p == null || p.Length != 4 || p[0] < 0 || p[0] >= nodes.Length || p[1] < 0 || p[1] >= map.Files.Length || p[2] < 0 || p[3] < 0)) return false;
        foreach (var group in map.Points.GroupBy(p => p[0]))
        {
            // Rows for one node become a single deduplicated annotation.
            nodes[group.Key].AddAnnotation(new XmlSourceOrigins(group.Select(p => new XmlSourcePoint(map.Files![p[1]], p[2], p[3])).Distinct().ToArray()));
        }
        return true;
    }

    /// <summary>
    /// Only names and order are hashed, so changed attribute values or text still match.
    /// </summary>
    private static string Shape(IEnumerable<XObject> nodes) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', nodes.Select(n => n is XAttribute a ? "@" + a.Name : ((XElement)n).Name.ToString())))));
}
