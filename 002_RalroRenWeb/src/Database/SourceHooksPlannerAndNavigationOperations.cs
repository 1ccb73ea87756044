/*
 * Result records for a planner hook's allow decision with messages, and for navigation relation
 * searches.
 */
namespace RalroRen.Web.Database;

internal sealed record SourceResourcePlannerHookResult(
    bool Allowed,
    IReadOnlyList<RalroRen.Web.Pascal.PascalMessage> Messages
);

/// <summary>
/// Choices defaults to null and HasMore to false when callers omit them.
/// </summary>
public sealed record NavigationSearchRelationsResult(
    IReadOnlyList<RalroRen.Web.Navigation.NavigationSearchRelation> Fields,
    IReadOnlyList<RalroRen.Web.Navigation.NavigationFieldOption>? Choices = null,
    bool HasMore = false
);
