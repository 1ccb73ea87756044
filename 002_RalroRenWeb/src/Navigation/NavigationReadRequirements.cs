/*
 * Gathers every condition a navigation item depends on by flattening the condition lists of its
 * nested parts into one deduplicated array. ActionConditions extends that set with context menu
 * and action conditions.
 */
using RalroRen.Web.Navigation;
using RalroRen.Web.Forms;
using RalroRen.Web.Programs;
using MySqlConnector;
using RalroRen.Web.Database;

namespace RalroRen.Web.Navigation;

static class NavigationReadRequirements
{
    /// <summary>
    /// Distinct runs last, so a condition repeated across the item, its context menu and the action
    /// appears once.
    /// </summary>
    internal static IReadOnlyList<NavigationCondition> ActionConditions(
        NavigationItem item,
        NavigationContextAction action)
        => Conditions(item)
            .Concat(item.ContextMenu.SelectMany(static entry => entry.Conditions))
            .Concat(action.Conditions)
            .Distinct()
            .ToArray();

    internal static IReadOnlyList<NavigationCondition> Conditions(NavigationItem item)
        => item.Conditions
            .Concat(item.Fields.SelectMany(static field =>
                field.Conditions
                    .Concat(field.Options.SelectMany(static option => option.Conditions))
                    .Concat(field.Lookup?.Sources.SelectMany(static source => source.Conditions)
                        ?? [])))
            .Concat(item.Panels.SelectMany(panel => panel.Conditions))
            .Concat(item.Panels.Any(static panel => panel.Supported && panel.RelationQuery is not null)
                ? [new NavigationCondition("ifgetvariable", "relation_subquery")]
                : [])
            .Concat(item.SourceButtons.SelectMany(static button => button.Conditions))
            .Concat(item.SourceMaps.SelectMany(static map => map.Conditions))
            .Concat(item.Rules.SelectMany(static rule => rule.Conditions))
            .Concat(item.PrintTemplates.SelectMany(static template => template.Conditions))
            .Distinct()
            .ToArray();
}
