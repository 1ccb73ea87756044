/*
 * Matches one rental-insurance product list and its duplicate-position menu action; every check on
 * module, table, parent link, script and action must hold.
 */
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceRentalPositionCopy
{
    internal static bool Matches(string module,LegacyFormShowTable source,NavigationContextAction? action,PascalPreparedScript script)
    {
        return module=="12_wypozyczalnia_ubezpiecz" && source.Name=="dk_wypozy_poj_pr"
            && source.ParentLink is
            {
                // The link must join parent id to child id with no read query, and the one-element
                // list pattern rejects any parent field besides id_dokumentu.
                ParentTable:"dk_wypozy_poj",
                ParentField:"id",
                ChildTable:"dk_wypozy_poj_pr",
                ChildField:"id",
                ReadQuery:null,
                Query:{ ParentFields:[("dk_wypozy_poj_pr","id_dokumentu")] }
            }
            && SourceChildMenuActions.Script(source)=="dk_wypozy_poj_produkty.pas"
            && action is not null&&action.Key=="menu1/mn1"&&action.Kind=="pascal"&&!action.Toolbar
            && action.Handler.Equals("DuplikujPozycje",StringComparison.OrdinalIgnoreCase)
            // The handler must be reported as absent from the script's uses clause.
            && script.DescribeHookSearch(action.Handler).Status=="missing-in-uses";
    }
}
