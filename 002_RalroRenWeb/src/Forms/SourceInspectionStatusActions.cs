/*
 * Matches accepts only module 01_rejestr_urz_pomiarowych, table dk_rm_daty_przegladow linked by id
 * to a dk_rej_urzadzen_pomiar parent with a query, the list script, and a writable, non-toolbar
 * pascal action. Owns requires the row's idr to equal the parent id and its tabela to name that
 * parent table.
 */
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// Granica akcji kontekstowych statusu przeglądu.
internal static class SourceInspectionStatusActions
{
    internal const string Script = "dk_rm_daty_przegladow_list.pas";

    internal static bool Matches(string module, LegacyFormShowTable source,
        NavigationContextAction? action)
    {
        if (module != "01_rejestr_urz_pomiarowych"
            || source.Name != "dk_rm_daty_przegladow"
            || source.ParentLink is not { ParentTable: "dk_rej_urzadzen_pomiar", ParentField: "id"
                    , ChildTable: "dk_rm_daty_przegladow" } lk
            || lk.Query is null
            || SourceChildMenuActions.Script(source) != "dk_rm_daty_przegladow_list.pas"
            || action is not { Kind: "pascal", Toolbar: false, ReadOnly: false })
            return false;
        // The key is compared exactly and the handler ignoring case; swapped pairs do not match.
        return action.Key == "menu1/m1" && action.Handler.Equals("ustawZakonczo", StringComparison.OrdinalIgnoreCase)
               || action.Key == "menu1/m2" && action.Handler.Equals("ustawAktywna", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool Owns(string parentId, IReadOnlyDictionary<string, string> row)
        => row.GetValueOrDefault("idr") == parentId
           && row.GetValueOrDefault("tabela") == "dk_rej_urzadzen_pomiar";
}
