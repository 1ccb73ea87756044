/*
 * Turns a dashboard object in a navigation item's XML into rows of cells, and gives each list
 * widget a stable key built from the owning item's name and the list's position. Read and Identity
 * number lists in the same table, row and cell order, so a key found from a list element matches
 * the key Read gave it when each cell holds one list. Context then hides cells whose source
 * conditions are rejected for the current license and permissions.
 */
using System.Text;
using System.Security.Cryptography;
using System.Xml.Linq;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Navigation;

internal static class SourceDashboard
{
    internal const string Prefix = "__dashboard_";

    internal static XElement? Object(XElement item) => item.Elements("object").FirstOrDefault(element => (string?)element.Attribute("type") == "dashboard");

    /// <summary>
    /// Takes the first 24 uppercase hex digits of the SHA-256 of the UTF-8 owner name and appends
    /// the list index, so the third list gives a key ending in "_2"; a missing owner name is hashed
    /// as the empty string.
    /// </summary>
    internal static string Key(string owner, int index) => Prefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).Substring(0, 24) + "_" + index;

    internal static IReadOnlyList<XElement> Lists(XElement item)
    {
        var dashboard = Object(item);
        return dashboard?.Elements("table").Elements("tr").Elements("td").Elements("list").ToArray() ?? Array.Empty<XElement>();
    }

    /// <summary>
    /// Returns null unless the list sits directly in a td, its nearest object ancestor is a
    /// dashboard, and that object's parent is an item.
    /// </summary>
    internal static string? Identity(XElement list)
    {
        if (list.Name != "list" || list.Parent?.Name != "td") return null;
        var dashboard = list.Ancestors("object").FirstOrDefault();
        if ((string?)dashboard?.Attribute("type") != "dashboard" || dashboard.Parent?.Name != "item") return null;
        for (var index = 0; index < Lists(dashboard.Parent).Count; index++) if (ReferenceEquals(Lists(dashboard.Parent)[index], list)) return Key((string?)dashboard.Parent.Attribute("name") ?? "", index);
        return null;
    }

    internal static NavigationDashboard? Read(XElement item)
    {
        var dashboard = Object(item);
        if (dashboard is null) return null;
        var tables = dashboard.Elements("table").ToArray();
        var cells = tables.Elements("tr").Elements("td").ToArray();
        // Names of cell children other than list, including metric and caption widgets; used only
        // for the adapter diagnostic.
        var unknown = cells.SelectMany(cell => cell.Elements()).Where(element => element.Name != "list")
            .Select(element => element.Name.LocalName).Distinct().ToArray();
        var invalid = tables.Length != 1 || dashboard.Elements().Any(element => element.Name != "table")
            || tables.Elements().Any(element => element.Name != "tr")
            || tables.Elements("tr").Elements().Any(element => element.Name != "td");
        // The layout is illegal when there is not exactly one table, when rows hold anything but
        // td, when there are no cells or more than 128, or when any cell holds other than one
        // child.
        var illegal = invalid || cells.Length is 0 or > 128 || cells.Any(cell => cell.Elements().Count() != 1);
        var index = 0;
        var owner = (string?)item.Attribute("name") ?? "";
        var rows = tables.Elements("tr").Select(row => new NavigationDashboardRow(row.Elements("td").Select(cell =>
        {
            var list = cell.Element("list");
            var element = cell.Elements().FirstOrDefault();
            var metric = list is null && element is not null ? SourceDashboardMetric.Read(element) : null;
            var heading = cell.Element("caption");
            // Only cells with a list advance the index, matching the numbering in Identity.
            var key = list is null ? "" : Key(owner, index++);
            // Caption is taken from the cell, then the list caption or name, then the widget's
            // caption, then trimmed caption text, else empty.
            var caption = (string?)cell.Attribute("caption") ?? (string?)list?.Attribute("caption") ?? (string?)list?.Attribute("name") ?? (string?)element?.Attribute("caption") ?? heading?.Value.Trim() ?? "";
            // A visible="false" on the widget or any enclosing element hides the cell.
            return new NavigationDashboardCell(caption, key, !(list is not null ? cell : element ?? cell).AncestorsAndSelf().Any(element => (string?)element.Attribute("visible") == "false"))
            {
                Metric = metric,
                Kind = list is not null ? null : metric is not null && metric.FeedLimit > 0 ? "feed" : metric is not null ? "metric" : heading is not null ? "heading" : "unsupported",
                Error = list is null && metric is null && heading is null ? "Ten widżet źródłowy wymaga adaptera." : null,
                Conditions = (list is not null ? cell : element ?? cell).AncestorsAndSelf().Reverse().Attributes().Where(attribute => NavigationConditions.IsSourceCondition(attribute.Name.LocalName))
                    .Select(attribute => new NavigationCondition(NavigationConditions.SourceConditionName(attribute.Name.LocalName), attribute.Value)).ToArray(),
            };
        }).ToArray())).ToArray();
        // A legal layout with unknown widgets still gets no diagnostic if at least one cell read
        // as a metric; otherwise the layout message wins over the adapter message.
        var diagnostic = !illegal && (unknown.Length == 0 || rows.SelectMany(row => row.Cells).Any(cell => cell.Metric is not null)) ? null
            : !illegal ? "Dashboard zawiera widżety wymagające adaptera: " + string.Join(", ", unknown) + "."
            : "Dashboard wymaga jednej tabeli z wierszami i pojedynczym widżetem w każdej komórce.";
        return new(rows, diagnostic);
    }

    /// <summary>
    /// A cell stays visible only if it already was and Rejection returns null for its conditions.
    /// </summary>
    internal static NavigationDashboard? Context(NavigationDashboard? source, LicenseStatus license, NavigationPermissionContext permissions) =>
        source is null ? null : source with { Rows = source.Rows.Select(row => row with { Cells = row.Cells.Select(cell => cell with { Visible = cell.Visible && NavigationConditions.Rejection(cell.Conditions, license, permissions) is null }).ToArray() }).ToArray() };
}

public sealed record NavigationDashboardValue(string Caption, string Value);
public sealed record NavigationDashboardFeedEntry(string Text, string Detail, string Time, string Tone, string Icon);
