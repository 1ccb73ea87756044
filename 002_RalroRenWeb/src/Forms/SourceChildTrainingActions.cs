/*
 * Recognizes one exact training-participants child table and builds its context menu. Each action
 * gets a Supported flag and a reason text. Read-only actions depend only on canRead. Other actions
 * also need a supported handler, write permission and a license that is not read-only.
 */
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using System.Xml.Linq;
namespace RalroRen.Web.Forms;
public sealed record SourceChildSearchRule(string Field,string Operator,string Value,string Join="and");
public sealed record SourceChildColumnSearch(string Field,string Value);
public sealed record SourceChildSearchOptions(bool SplitWords=true,bool AllWords=true,bool InsideWords=true,IReadOnlyList<string>? Fields=null,IReadOnlyList<SourceChildSearchRule>? Advanced=null,IReadOnlyList<SourceChildColumnSearch>? ColumnFilters=null);
internal static class SourceChildTrainingActions {
 internal static bool Matches(string module,string parentTable,LegacyFormShowTable source) {
  // Whitespace is stripped so that only the characters are compared. For example,
  // "dk_u_szkolenia.id_szkolenia = :id: and ifnull(ucz_pro, 0) = 0" collapses to the compared
  // literal.
  var a=source.QueryAttributes;var root=source.Source; var where=new string(a.GetValueOrDefault("where","").Where(c=>!char.IsWhiteSpace(c)).ToArray());
  // Any extra query attribute key, a second script element, or a menu with visible="false" rejects
  // the source.
  return root is not null && module=="01_szkolenia" && parentTable=="dk_szkolenia" && source.Name=="dk_uczestnicy_szkolenia" &&
   source.Adapter=="source-query" && a.GetValueOrDefault("table")=="dk_u_szkolenia" && a.GetValueOrDefault("idname")=="uczestnicy" &&
   where.Equals("dk_u_szkolenia.id_szkolenia=:id:andifnull(ucz_pro,0)=0",StringComparison.OrdinalIgnoreCase) && a.GetValueOrDefault("leftjoin")=="dk_firmy#dk_firmy.id=dk_u_szkolenia.a_id" &&
   a.Keys.All(k=>k is "table" or "where" or "leftjoin" or "buttons" or "default" or "idname" or "name") &&
   root.Elements("script").Count()==1 && (string?)root.Element("script")?.Attribute("src")=="uczestnicy_list.pas" &&
   root.Elements("menu").All(menu=>(string?)menu.Attribute("visible")!="false");
 }
 /// <summary>
 /// The action must already be marked Supported and have no conditions.
 /// </summary>
 internal static bool Supports(NavigationContextAction action)=>action.Supported && action.Conditions.Count==0 && (action.Handler is "przypisz_trenera" or "wystaw_ocene" || RebuildFinance(action));
 /// <summary>
 /// Requires exact key, handler and pascal kind, with no toolbar placement, an empty confirmation
 /// and visibility.
 /// </summary>
 internal static bool RebuildFinance(NavigationContextAction action)=>action is not null && action.Key=="menu1/mn4" && action.Handler=="odbudujfinanse" && action.Kind=="pascal" && !action.Toolbar && action.Confirmation=="" && action.Visible;
 /// <summary>
 /// A source that does not match gets an empty menu. For writable actions, reasons are checked in
 /// order: an unsupported handler, then a read-only license, then missing write permission.
 /// </summary>
 internal static IReadOnlyList<NavigationContextAction> Menu(string module,string parent,LegacyFormShowTable source,LicenseStatus license,bool canWrite,bool canRead=false)
  => !Matches(module,parent,source)?Array.Empty<NavigationContextAction>():NavigationContextMenus.Read(source.Source!).Select(action=>SourceTrainingContact.Metadata(module,"dk_u_szkolenia",action)).Select(action=>action with{Supported=action.ReadOnly?canRead:Supports(action)&&canWrite&&!license.ReadOnly,UnsupportedReason=action.ReadOnly?canRead?null:"Brak aktywnej sesji formularza.":!Supports(action)?"Ta źródłowa opcja tabeli wymaga osobnego adaptera.":license.ReadOnly?"Okres próbny zakończony — tylko podgląd.":!canWrite?"Brak prawa zapisu w tej tabeli.":null}).ToArray();
}
