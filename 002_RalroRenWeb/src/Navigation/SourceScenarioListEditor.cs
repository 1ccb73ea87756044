/*
 * Recognises one call-center list and its scenario-editor context action, and decides when that
 * action's "edytor" hook must be handed off. Both Matches overloads compare fixed module, menu,
 * item, table, key and caption strings.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal static class SourceScenarioListEditor
{
    /// <summary>
    /// All listed fields must hold together, including caption "Rozlicz delegację", pascal kind, no
    /// toolbar placement, visible, supported and an empty confirmation. The handler name alone is
    /// compared case-insensitively.
    /// </summary>
    internal static bool Matches(string module, string menu, string item, string table,
        NavigationContextAction action) =>
        module == "06_call_center" && menu == "menu1" && item == "item4" &&
        table == "dk_scenariusze" && action.Key == "menu1/mn1" &&
        action.Caption == "Rozlicz delegację" &&
        action.Handler.Equals("edytor", StringComparison.OrdinalIgnoreCase) &&
        action is { Kind: "pascal", Toolbar: false, Visible: true,
            Supported: true, Confirmation: "" };

    /// <summary>
    /// The list must have exactly one list script, call_center_list.pas. The action must then be
    /// either the single-selection "Edytuj scenariusz" variant or pass the field-by-field overload.
    /// </summary>
    internal static bool Matches(NavigationItem? list, NavigationContextAction action)
        => list is { Module: "06_call_center", Menu: "menu1", Name: "item4", Table: "dk_scenariusze", ListScripts.Count: 1 } &&
           list.ListScripts[0] is { Module: "06_call_center", File: "call_center_list.pas" } &&
           ((action is { Key: "menu1/mn1", Caption: "Edytuj scenariusz", Kind: "pascal",
             SingleSelection: true, Confirmation: "" } && action.Handler.Equals("edytor", StringComparison.OrdinalIgnoreCase)) ||
            Matches(list.Module, list.Menu, list.Name, list.Table, action));

    /// <summary>Desktop only pairs the same-source wrapper; method presence alone is not authority.</summary>
    internal static bool NeedsHandoff(PascalPreparedScript source) =>
        source.DescribeHookSearch("edytor").Status == "missing-in-uses" ||
        (PascalMissingSource.OnlyMissing(source.Analysis.Diagnostics) &&
            source.Analysis.Diagnostics.All(error =>
                Path.GetFileName(error.SourcePath) == "call_center_list.pas"));
}
