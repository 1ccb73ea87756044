/*
 * Pairs a navigation item with a row preview and an optional string summary.
 */
namespace RalroRen.Web.Navigation;

public sealed record NavigationPreview(
    NavigationItem Item,
    RalroRen.Web.Database.RowPreview Data)
{
    public IReadOnlyDictionary<string, string>? Summary { get; init; }
}
