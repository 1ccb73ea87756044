/*
 * Defines the JSON body for a list action. The positional values cover paging, sorting, panel
 * values and initialization, and the init-only properties add optional flags and keys.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Unknown JSON properties make deserialization throw rather than being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationListActionRequest(
    string Action,
    int Limit = 50,
    int Offset = 0,
    string? SortColumn = null,
    bool Descending = false,
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null,
    bool Initialize = false)
{
    /// <summary>
    /// These init-only properties are not constructor parameters. JSON binds them by name, and any
    /// that are absent stay false or null.
    /// </summary>
    public bool IncludeLayout { get; init; }
    public string? ColumnLayoutRevision { get; init; }
    public bool IncludeSearchRelations { get; init; }
    public bool IncludeCounterRows { get; init; }
    public string? ColumnKey { get; init; }
    public string? ThreadWindow { get; init; }
    public string? WindowInstance { get; init; }
    public string? ThreadScope { get; init; }
    public IReadOnlyDictionary<string, string>? RetainCellPages { get; init; }
}
