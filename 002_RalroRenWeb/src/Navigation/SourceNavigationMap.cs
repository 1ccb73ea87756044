using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>Navigation map: source address, query and its conditions.</summary>
public sealed record SourceNavigationMap(string Address, string Query,
    IReadOnlyList<NavigationCondition> Conditions);

/// <summary>Planned SELECT of a navigation map with its address and fields.</summary>
public sealed record SourceNavigationMapPlan(string Sql, string Address, IReadOnlyList<string> Fields);
