namespace RalroRen.Web.Navigation;

/// <summary>The value submitted by one generic field endpoint.</summary>
/// <param name="Selected">Supported option values.</param>
/// <param name="From">Numeric lower bound.</param>
/// <param name="To">Numeric upper bound.</param>
/// <param name="Own">Whether an object-list caller accepted own data.</param>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationPanelValue(
    IReadOnlyList<string>? Selected = null,
    string? From = null,
    string? To = null,
    bool Own = false);
