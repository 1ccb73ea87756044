using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public static class SourceContextActionAudit
{
    /// <summary>
    /// An empty diagnostic list counts as "source-error" rather than an unexecuted classification.
    /// </summary>
    private static string DiagnosticStatus(IReadOnlyList<PascalDiagnostic> diagnostics) =>
        diagnostics.Count == 0
            ? "source-error"
            : PascalAuditClassification.Unexecuted(diagnostics, "adapter-required");

    /// <summary>
    /// Checks every context-menu and cell action of the lists the desktop shows against the one
    /// Pascal source of its list, without running it: a handler that is a hook of that source
    /// reports its signature, diagnostics and host calls (every branch when inspect is set) and
    /// needs a list context to run; a handler that is no hook is kept as a direct host call, so a
    /// native entry of the program is recognised by its caller. XML updates need no script.
    /// </summary>
    public static IEnumerable<SourceContextActionCheck> Scan(NavigationCatalog catalog, Modules.ModuleStartupRuntime runtime,
        bool inspect, CancellationToken token)
    {
        foreach (var item in Items(catalog.Menus().SelectMany(menu => menu.Items)))
        {
            foreach (var action in item.ContextMenu.Concat(item.CellActions).Where(action => action.Handler.Length > 0 || action.Kind == "xml-update"))
            {
                token.ThrowIfCancellationRequested();
                yield return Check(item, action, runtime, inspect);
            }
        }
    }

    private static SourceContextActionCheck Check(NavigationItem item, NavigationContextAction action,
        Modules.ModuleStartupRuntime runtime, bool inspect)
    {
        SourceContextActionCheck Result(string handler, string source, string status, IReadOnlyList<PascalDiagnostic> diagnostics,
            IReadOnlyList<PascalHostRequirement> calls, PascalHookSignature? signature = null) =>
            new(item.Module, item.Menu, item.Name, action.Key, action.Caption, handler, source, status, diagnostics, calls)
            {
                Signature = signature, XmlSource = action.XmlSource, SourceLine = signature?.Line ?? 0
            };
        if (action.Kind == "xml-update") return Result("[XML UPDATE]", item.Module, "context-required", [], []);
        if (item.ListScripts.Count != 1)
            return Result(action.Handler, item.Module, "source-unavailable",
                [new PascalDiagnostic("list_hook_source_incomplete", "Lista nie wskazuje jednego skryptu Pascal dla akcji " + action.Handler + ".")], []);
        var reference = item.ListScripts[0];
        var source = reference.Module + "/" + reference.File;
        try
        {
            var script = runtime.PrepareList(reference.Module, reference.File, action.Handler);
            if (!script.HookSignatures.TryGetValue(action.Handler, out var signature))
                return Result(action.Handler, source, "context-required", [],
                    [new PascalHostRequirement(action.Handler, 0, Path.GetFileNameWithoutExtension(reference.File), action.Handler, 0, 0)]);
            var diagnostics = inspect ? script.InspectAllBranchHostRequirements(action.Handler) : script.ForHooks(action.Handler).Analysis.Diagnostics;
            var calls = inspect ? script.InspectAllBranchNativeCalls(action.Handler) : script.InspectNativeCalls(action.Handler);
            return Result(action.Handler, source, diagnostics.Count == 0 ? "context-required" : DiagnosticStatus(diagnostics),
                diagnostics, calls, signature);
        }
        catch (PascalRuntimeException failure)
        {
            return Result(action.Handler, source, DiagnosticStatus(failure.Diagnostics), failure.Diagnostics, []);
        }
    }

    internal static IEnumerable<NavigationItem> Items(IEnumerable<NavigationItem> items)
    {
        // An item excluded on the desktop drops its whole subtree. Kept items are yielded before
        // their children, depth first.
        foreach (var item in items) if (!item.Conditions.Any(NavigationConditions.ExcludesDesktop))
            {
                yield return item;
                foreach (var child in Items(item.Children)) yield return child;
            }
    }
}
