/*
 * Recognizes one specific campaign recipients child table. Matches returns true only when the
 * module, parent table, source table, parent link, where clause, script, and the menu action's
 * key, handler and flags all equal the listed values.
 */
using System.Collections.Frozen;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

internal static class SourceCampaignRecipients
{
    internal const string Table = "dk_klient_kampanii";
    internal static readonly FrozenSet<string> PickerTables = new[] { "dk_firmy", "dk_pracownicy", "dk_faktury" }.ToFrozenSet(StringComparer.Ordinal);
    internal static bool Matches(string module, string parent, LegacyFormShowTable source, NavigationContextAction? action) =>
        module == "06_call_center" && parent == "dk_kampanie" && source.Name == Table && source.ParentLink is { ChildTable: Table, ParentField: "id" } &&
        source.QueryAttributes.GetValueOrDefault("where") == "dk_klient_kampanii.id_kampanii=:id:" &&
        SourceChildMenuActions.Script(source) == "klienci_list.pas" && action is
        {
            // The pattern also requires an empty Confirmation and zero Conditions; a null action
            // never matches.
            Key: "menu1/mn1", Handler: "fdodaj_klientow2", Kind: "pascal", Visible: true, Supported: true,
            Toolbar: false, Confirmation: "", Conditions: { Count: 0 }
        };
}
