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
