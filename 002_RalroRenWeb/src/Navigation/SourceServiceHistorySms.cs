/*
 * Swaps in a sibling list script when one service-history list's "wyslijSMS" hook cannot be found
 * through its own script's uses. The original prepared script comes back unchanged unless every
 * check below passes.
 */
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal static class SourceServiceHistorySms
{
    private const string Module = "10_serwisrekl", Hook = "wyslijSMS";

    /// <summary>
    /// The list must have exactly one list script, serwis_pr_list.pas, and its context menu must
    /// hold a visible, supported pascal action "menu1/mn1" whose handler is the hook. The hook and
    /// handler are compared case-insensitively.
    /// </summary>
    internal static bool Matches(NavigationItem? list, string hook) =>
        list is { Module: Module, Menu: "menu1", Name: "item5", Table: "dk_serwis", ListScripts.Count: 1 } &&
        hook.Equals(Hook, StringComparison.OrdinalIgnoreCase) &&
        list.ListScripts[0] is { Module: Module, File: "serwis_pr_list.pas" } &&
        list.ContextMenu.Any(action => action is { Key: "menu1/mn1", Kind: "pascal", Visible: true, Supported: true } &&
            action.Handler.Equals(Hook, StringComparison.OrdinalIgnoreCase));

    internal static PascalPreparedScript UseSibling(NavigationItem list, string hook,
        PascalPreparedScript source, ModuleStartupRuntime startup,
        PascalHostCapabilities? capabilities = null)
    {
        if (!Matches(list, hook) ||
            source.DescribeHookSearch(hook).Status != "missing-in-uses")
            return source;
        // Prepares serwis_list.pas from the same module, only for this hook.
        var sibling = startup.PrepareList(Module, "serwis_list.pas",
            capabilities ?? NavigationPascalHost.Capabilities, [Hook]);
        // The sibling is used only if it analyses as supported, declares the hook in unit
        // lista_serwis with one argument, and calls OpenForm with "dk_send_sms" as its first
        // literal argument.
        if (!sibling.Analysis.IsSupported ||
            sibling.HookSignatures.GetValueOrDefault(Hook) is not { UnitName: "lista_serwis", ArgumentCount: 1 } ||
            !sibling.InspectNativeCalls([Hook]).Any(call =>
                call.Name.Equals("OpenForm", StringComparison.OrdinalIgnoreCase) &&
                call.LiteralArguments.FirstOrDefault() == "dk_send_sms"))
            return source;
        return sibling;
    }
}
