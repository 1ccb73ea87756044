/*
 * Recognises one consignment-reservation form and its barcode-mark actions by exact module, form
 * key, button and hook names. Target relies on Child and returns 1 for the mark item, 0 for the
 * clear item, and null otherwise.
 */
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

internal static class ConsignmentBarcodeMarks
{
    internal const string Table = "dk_rezer_poz_pr";
    internal const string Field = "kodkreskowy_ozn";
    private const string ClearHook = "odznacz_kod_kreskowy";

    /// <summary>
    /// The hook compare ignores case, but module, key, kind and name must match exactly.
    /// </summary>
    internal static bool Header(XmlForm? form, LegacyFormLayoutAction? button, string hook)
        => form is { Module: "12_rezerwacja_komis", Key: "dk_rezer_poz:default" } &&
            button is { Kind: "xml-button", Name: "fonfunction_btn2" } &&
            hook.Equals(ClearHook, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whitespace is stripped before the where clause is compared, so "dk_rezer_poz_pr.id_dokumentu
    /// = :id:" still matches. The link must have no ReadQuery, and the table must allow edit.
    /// </summary>
    internal static bool Child(LegacyFormShowTable source)
        => source.Name == Table && source.ParentLink is { ParentTable: "dk_rezer_poz", ParentField: "id",
            ChildTable: Table, ReadQuery: null } && LegacyChildActions.Allows(source, "edit") &&
            new string(source.QueryAttributes.GetValueOrDefault("where", "").Where(character => !char.IsWhiteSpace(character)).ToArray()) == "dk_rezer_poz_pr.id_dokumentu=:id:";

    // Legacy row-action switch: pick selects=1; its clear chooser branch resets the selected line value to zero.
    internal static int? Target(FormSessionScope scope, LegacyFormShowTable source, NavigationContextAction action)
        => scope is { Module: "12_rezerwacja_komis", FormKey: "dk_rezer_poz:default" } && Child(source) && action is
        { Kind: "pascal", Toolbar: false, ReadOnly: false } ? action.Key switch
        {
            "menu1/fonfunction_mn1" when action.Handler.ToLowerInvariant() == "oznacz_kod_kreskowy" => 1,
            "menu1/fonfunction_mn2" when action.Handler.ToLowerInvariant() == ClearHook => 0,
            _ => null,
        } : null;
}
