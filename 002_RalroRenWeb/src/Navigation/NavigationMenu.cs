/*
 * A menu record with positioned items, plus optional init-only extras whose JSON output is trimmed
 * by attributes.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Navigation;

public sealed record NavigationMenu(
    string Module,
    string Name,
    string Caption,
    int Position,
    IReadOnlyList<NavigationItem> Items)
{
    /// <summary>
    /// Left out of JSON while false, the default bool.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ToolWindow { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CaptionUi { get; init; }

    [JsonIgnore]
    public IReadOnlyList<SourceStatistic> SourceStatistics { get; init; } = [];

    /// <summary>
    /// Serialized although SourceStatistics is not; zero for the default empty list.
    /// </summary>
    public int StatisticsCount => SourceStatistics.Count;

    /// <summary>
    /// Being internal, default System.Text.Json serialization skips it.
    /// </summary>
    internal string? SourceMenuId { get; init; }

    [JsonIgnore]
    public SourceBookmark? Bookmark { get; init; }

    public string? Icon { get; init; }
}
