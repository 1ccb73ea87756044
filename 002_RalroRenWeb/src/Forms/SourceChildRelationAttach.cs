/*
 * Recognises a child-tab context action as one of three fixed "link selected records" workflows.
 * Match first requires an id-based parent link with no read query and a non-toolbar pascal action.
 * It also requires edit permission on the tab and a non-blank menu script. It then compares the
 * module, parent, tab, link fields and action key and handler against the known tuples. A hit
 * returns the module to pick records from and the relation field, plus an alternate hook in the
 * insurance case.
 */
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// A four-character related-module token: open the matching parent record and
/// continue in that OpenZbiory module-owned child form. The child module and
/// field are closed data for each audited workflow.
/// </summary>
internal sealed record SourceChildRelationAttach(
    string ListModule,
    string Relation,
    string? AlternateHook = null)
{
    // Shown after the selected records were linked to the open record.
    internal string SuccessMessage => "Powiązano zaznaczone rekordy z bieżącym rekordem.";

    internal static SourceChildRelationAttach? Match(
        string module,
        string parent,
        LegacyFormShowTable source,
        NavigationContextAction? action)
    {
        LegacyParentLink? link = source.ParentLink;
        // Any failed precondition returns null before the tuple match is tried.
        if (link == null || link.ParentField != "id" || link.ReadQuery != null ||
            action == null || action.Kind != "pascal" || action.Toolbar ||
            !LegacyChildActions.Allows(source, "edit") ||
            string.IsNullOrWhiteSpace(
                SourceChildMenuActions.Script(source)))
            return null;
        // Every tuple element must match exactly; the first two cases also require the link to
        // have no query.
        return (module, parent, source.Name, link.ChildTable, link.ChildField,
            action.Key, action.Handler) switch
        {
            ("02_sprawy" or "02_sprawy_user" or "02_sprawy_apk_user",
                "dk_sprawy", "dk_windykacja", "dk_windykacja",
                "id_sprawy", "menu1/PowiazSprawa", "PowiazSprawa")
                when link.Query == null => new(
                    "02_windykacja",
                    "id_sprawy"),
            ("01_projekty" or "01_projekty_user" or
                "01_rejestr_pojazdow_user" or
                "01_rejestr_pojazdow_wyjazdy" or
                "01_rejestr_pojazdow_wyjazdy_user",
                "dk_projekty", "dk_kasa", "dk_kasa", "id_projekt",
                "menu1/PowiazProjektyDokKas",
                "PowiazProjektyDokKas")
                when link.Query == null => new(
                    "04_dokumenty_kasowe", "id_projekt"),
            ("03_ubezpieczenia", "dk_ubezpieczenia", "dk_rej_pojazdow",
                "dk_rej_pojazdow", "id" or "id_ubezpiecz",
                "menu1_2/mn1", "PowiazZPojazdem")
                when source.QueryAttributes.GetValueOrDefault("where") ==
                     "id_ubezpiecz=:id:" => new(
                "01_rejestr_pojazdow", "id_ubezpiecz",
                "PowiazUbezpieczeniePojazd"),
            _ => null
        };
    }
}
