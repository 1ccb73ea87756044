/*
 * Decides whether a child-tab context action is a known "remove link" workflow. It first applies
 * the same link, action and edit-permission preconditions as attaching, and also requires the link
 * to have no query. It then matches the session's module and form key, the tab, the link fields
 * and the action against fixed tuples.
 */
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Selects the OpenZbiory "remove relationship" token on a retained
/// workflow-specific child tab.
/// </summary>
internal static class SourceChildRelationRemoval
{
    internal static bool Matches(
        FormSessionScope scope,
        LegacyFormShowTable source,
        NavigationContextAction? action)
    {
        LegacyParentLink? link = source.ParentLink;
        if (link == null || link.ParentField != "id" ||
            link.Query != null || link.ReadQuery != null ||
            action == null || action.Kind != "pascal" || action.Toolbar ||
            !LegacyChildActions.Allows(source, "edit"))
            return false;
        // Matching includes the form key, so the same module and tab under a different form key
        // returns false.
        return (scope.Module, scope.FormKey, source.Name, link.ChildTable,
            link.ChildField, action.Key, action.Handler) switch
        {
            ("02_sprawy" or "02_sprawy_user", "dk_sprawy:default",
                "dk_windykacja", "dk_windykacja", "id_sprawy",
                "menu1/UsunPowiazanieSprawa", "UsunPowiazanieSprawa")
                => true,
            // The APK module uses its own form key for the same remove-link token.
            ("02_sprawy_apk_user", "dk_sprawy:apk", "dk_windykacja",
                "dk_windykacja", "id_sprawy",
                "menu1/UsunPowiazanieSprawa", "UsunPowiazanieSprawa")
                => true,
            ("01_projekty" or "01_projekty_user" or
                "01_rejestr_pojazdow_user" or
                "01_rejestr_pojazdow_wyjazdy" or
                "01_rejestr_pojazdow_wyjazdy_user", "dk_projekty:default",
                "dk_kasa", "dk_kasa", "id_projekt",
                "menu1/UsunProjektyDokKas",
                "UsunProjektyDokKas")
                => true,
            _ => false
        };
    }
}
