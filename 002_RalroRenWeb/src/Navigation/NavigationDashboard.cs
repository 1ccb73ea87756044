/*
 * Records that lay out a navigation dashboard as rows of cells, each cell holding its caption,
 * list, visibility, kind, error, values and feed entries.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Navigation;

public sealed record NavigationDashboardCell(string Caption, string List, bool Visible)
{
    /// <summary>
    /// The conditions and the metric are marked to be skipped by System.Text.Json, so serialized
    /// cells leave them out.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } =
        Array.Empty<NavigationCondition>();
    [JsonIgnore]
    internal SourceDashboardMetric? Metric { get; init; }
    public string Kind { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<NavigationDashboardValue> Values { get; init; }
    public IReadOnlyList<NavigationDashboardFeedEntry> Feed { get; init; }
}

public sealed record NavigationDashboardRow(
    IReadOnlyList<NavigationDashboardCell> Cells);

public sealed record NavigationDashboard(
    IReadOnlyList<NavigationDashboardRow> Rows,
    string? UnsupportedReason);
