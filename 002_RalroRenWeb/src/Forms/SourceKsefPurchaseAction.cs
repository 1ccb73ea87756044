using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Smallest Source-backed local action: purchase invoice adds a
// native menu command that triggers the PAS hook (no layout rewrite).
internal static class SourceKsefPurchaseAction
{
    private const string Button = "desktopKsefPurchase";
    private const string Hook   = "importujKSEFXMLpoNumerze";

    internal static void AddButton(XmlForm form, PascalExecutionContext context, LegacyFormLayout layout)
    {
        if (!Purchase(form)) return;
        // Desktop already has the hook as its own "Opcje" action — do not add
        // a duplicate native button/toolbar entry.
        if (layout.Actions.Any(action => !action.Hidden
            && (action.Handler?.TrimStart('%').Equals(Hook, StringComparison.OrdinalIgnoreCase) ?? false)))
            return;
        // The native button carries the Hook handler, so clicking it reaches Applies through the
        // Button match.
        PascalNativeButtons.Create(context, [Button, "Importuj z KSeF (po numerze)", Hook, 220, "popupOpcje"]);
    }

    internal static bool Applies(XmlForm form, FormLifecycleEvent action, FormEventRequest request,
        LegacyFormLayout layout)
    {
        if (!Purchase(form)) return false;
        // Only a lifecycle event bound to exactly one hook, this one, is handled; multi-hook
        // events fall through.
        if (action.Hooks is not [var hook] || !hook.Equals(Hook, StringComparison.OrdinalIgnoreCase)) return false;
        // Accept either the injected native button clicked as a whole (no ButtonItem), or the
        // layout's own mn11 object whose handler resolves to the same hook.
        if (request.Button is not null &&
            (request.Button == Button && request.ButtonItem is null ||
             SourceXmlButtons.ObjectSource(request.Button, request.ButtonItem, layout) is { Name: "mn11", Handler: { } h } &&
             h.TrimStart('%').Equals(hook, StringComparison.OrdinalIgnoreCase)))
            return true;
        return false;
    }

    /// <summary>
    /// Both module and key must match exactly; the sales invoice form never gets this action.
    /// </summary>
    private static bool Purchase(XmlForm form) =>
        form.Module == "04_faktury" && form.Key == "dk_faktury:idzakupowa";
}
