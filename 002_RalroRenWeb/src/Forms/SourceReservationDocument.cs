/*
 * Recognises the warehouse reservation list over view_tmp_rezerwacje filtered by product, and its
 * document-opening menu action. Rows packs each row's tabela, id_dokumentu and id_magazynu into
 * one colon-joined native id. Target later unpacks a selected row from Rows into the module and
 * parent form it points to.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

internal static class SourceReservationDocument
{
    internal const string View="view_tmp_rezerwacje";
    /// <summary>
    /// The where attribute is compared with all whitespace removed, so spacing differences still
    /// match.
    /// </summary>
    internal static bool List(string module,string parent,string name,IReadOnlyDictionary<string,string> query)=>
        module=="03_magazyn" && parent=="dk_magazyn" && name=="showtable22" &&
        query.GetValueOrDefault("table")==View && query.GetValueOrDefault("buttons")=="print" &&
        new string(query.GetValueOrDefault("where","").Where(character=>!char.IsWhiteSpace(character)).ToArray())==
        "view_tmp_rezerwacje.id_produktu=:id:";
    internal static bool List(string module,LegacyFormShowTable source)=>
        source.ParentLink is { ChildTable:View,Query:not null } && List(
            module,source.ParentLink.ParentTable,source.Name,source.QueryAttributes);
    internal static bool Action(string module,LegacyFormShowTable source,NavigationContextAction? action)=>
        List(module,source) && action is not null
        && action.Key=="menu1/mn1" && action.Kind=="pascal" && !action.Toolbar
        && action.Handler.Equals("otworzDokument",StringComparison.OrdinalIgnoreCase)
        && SourceChildMenuActions.Script(source)=="view_tmp_rezerwacje_list.pas";
    internal static IReadOnlyList<SourceListRow> Rows(string[] columns,IReadOnlyList<IReadOnlyList<object?>> rows)
    {
        // Any absent column rejects the whole result instead of producing partial ids.
        int[] positions=new[]{"id","tabela","id_dokumentu","id_magazynu"}.Select(name=>Array.IndexOf(columns,name)).ToArray();
        if(positions.Any(position=>position<0))
            throw new ApiException(422,"reservation_document_schema",
                "Widok rezerwacji wymaga pól id, tabela, id_dokumentu oraz id_magazynu.");
        // A row with id 7, tabela dk_zamowienia_pr, id_dokumentu 15 and id_magazynu 2 gets
        // physical id "7" and native id "dk_zamowienia_pr:15:2".
        return rows.Select(row=>new SourceListRow(Convert.ToString(row[positions[0]],CultureInfo.InvariantCulture)??"",
            Convert.ToString(row[positions[1]],CultureInfo.InvariantCulture)+":"+
            Convert.ToString(row[positions[2]],CultureInfo.InvariantCulture)+":"+
            Convert.ToString(row[positions[3]],CultureInfo.InvariantCulture)??"")).ToArray();
    }
    internal static (string Owner,string Module,string Parent,string Value,long Id) Target(
        SourceListRow? row,string id)
    {
        // The row must match the requested id and its native id must be 1 to 110 characters and
        // split into exactly three parts. The middle part must pass ValidPhysical, and the last
        // must parse with no sign or spaces; "dk_zamowienia_pr:15:2" gives Value "15" and Id 2.
        if(row?.PhysicalId!=id || row.NativeId?.Length is null or <1 or >110 ||
            row.NativeId.Split(':') is not[{ } owner,{ } value,{ } txt] ||
            !SourceListRow.ValidPhysical(value) || !long.TryParse(txt,NumberStyles.None,
            CultureInfo.InvariantCulture,out long documentId))
            throw new ApiException(400,"reservation_document_selection","Zaznacz jedną pozycję rezerwacji z dokumentem.");
        // Only these two source tables map to a module and parent form; any other table is
        // rejected.
        return owner switch{
            "dk_zamowienia_pr"=>(owner,"05_zamowienia","dk_zamowienia",value,documentId),
            "dk_zlecenia_wa_pr"=>(owner,"05_zlecenia_warsztatowe","dk_zlecenia_wa",value,documentId),
            _=>throw new ApiException(422,"reservation_document_type",
                "Ten typ rezerwacji nie wskazuje zamówienia ani zlecenia warsztatowego.")
        };
    }
}
