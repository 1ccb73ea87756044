using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>Navigation map: source address, query and its conditions.</summary>
public sealed record SourceNavigationMap(string Address, string Query,
    IReadOnlyList<NavigationCondition> Conditions);

/// <summary>Planned SELECT of a navigation map with its address and fields.</summary>
public sealed record SourceNavigationMapPlan(string Sql, string Address, IReadOnlyList<string> Fields);

/// <summary>
/// The map buttons a source list or table declares: each &lt;map&gt; names the SELECT whose rows
/// give the addresses (query) and the column or template that spells one address (address).
/// </summary>
public static class SourceNavigationMaps
{
    public static IReadOnlyList<SourceNavigationMap> Read(XElement source) =>
        [.. source.Elements("map").Select(map => new SourceNavigationMap(
                ((string?)map.Attribute("address") ?? "").Trim(), ((string?)map.Attribute("query") ?? map.Value).Trim(),
                [.. map.Attributes().Where(attribute => NavigationConditions.IsSourceCondition(attribute.Name.LocalName))
                    .Select(attribute => new NavigationCondition(NavigationConditions.SourceConditionName(attribute.Name.LocalName), attribute.Value))]))
            .Where(map => map.Address.Length > 0 && map.Query.Length > 0)];

    /// <summary>
    /// One address opens a map search, several a route through them in the given order, each
    /// address escaped as one path segment.
    /// </summary>
    public static string Url(IReadOnlyList<string> addresses)
    {
        if (addresses.Count == 0)
            throw new ApiException(422, "list_map_addresses", "Zaznaczone rekordy nie zawierają adresów.");
        return addresses.Count == 1
            ? "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(addresses[0])
            : "https://www.google.com/maps/dir/" + string.Join('/', addresses.Select(Uri.EscapeDataString));
    }
}
