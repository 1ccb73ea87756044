/*
 * Carries planned schema changes, issues and view names, and can trim the changes to view
 * creations when existing views are kept.
 */
namespace RalroRen.Web.Schema;

public sealed record ModuleViewPlan(
    IReadOnlyList<SchemaChange> Changes,
    IReadOnlyList<SchemaIssue> Issues,
    IReadOnlyList<string> ViewNames,
    bool Complete)
{
    internal string TargetSelect { get; init; }
    internal string EffectiveShape { get; init; }

    internal ModuleViewPlan ForInstalledViews(bool replaceExisting)
    {
        // When not replacing, the with-copy keeps only "create_view" changes and carries over
        // every other property, including TargetSelect and EffectiveShape.
        return replaceExisting
            ? this
            : this with { Changes = Changes.Where(change => change.Kind == "create_view").ToArray() };
    }
}
