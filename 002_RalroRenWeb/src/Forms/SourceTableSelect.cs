/*
 * Builds the "select" and "add" button actions for a legacy form's tables, then maps a clicked
 * button back to its source table and checks that it may run. Actions turns each show-table into
 * layout actions whose names come from a hash of the table's source identity, and records the
 * source, target and action kind in reserved "$table-" attributes. Action and Source later find a
 * button by kind and name. RequireAvailable then throws when the table is hidden or disabled, or
 * when a saved invoice correction cannot stage the chosen products.
 */
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;
public static class SourceTableSelect
{
 internal const string Kind="xml-table-button";
 public static string Name(string identity)=>ButtonName(identity,"select");
 public static string AddName(string identity)=>ButtonName(identity,"add");
 /// <summary>
 /// The name is "__table_", the action, "_", then the first 16 hex characters of the SHA-256 of the
 /// UTF-8 identity, so the same identity always gives the same name and select and add differ only
 /// in the action segment.
 /// </summary>
 static string ButtonName(string identity,string action)
  =>"__table_"+action+"_"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..16];
 internal static IEnumerable<LegacyFormLayoutAction> Actions(IEnumerable<LegacyFormShowTable> tables)
 {
  foreach(var table in tables)
  {
   var target=table.Target??"";
   LegacyFormLayoutAction Action(string action,string caption,string code,bool supported)=>new(table.SourceIdentity+"/"+action,Kind,
    ButtonName(table.SourceIdentity,action),caption,table.Order,code,table.SectionIdentity,table.SectionName,
    table.PageIdentity,table.PageName,table.Hidden,supported,
    new Dictionary<string,string>(table.QueryAttributes)
    {["$table-source"]=table.SourceIdentity,["$table-target"]=target,["$table-action"]=action},
    table.Conditions){Source=table.Source};
   if(LegacyChildActions.Allows(table,"select"))
   {
    var select=(table.QueryAttributes.GetValueOrDefault("onselect")??"").Trim();
    // Because && binds tighter than ||, select is supported when there is no onselect and the
    // target is a valid identifier, or when onselect parses as a table select that matches this
    // table.
    var supported=select.Length==0
     &&FormCatalog.ValidIdentifier(target)||SourceWdbTableSelect.Read(select)?.Matches(table)==true;
    // With no onselect and target "towary", the code is "ftbltowary_Select"; otherwise the raw
    // onselect text is kept, even when it is unsupported.
    yield return Action("select","Wybierz",select.Length==0&&supported?"ftbl"+target+"_Select":select,supported);
   }
   if(LegacyChildActions.AllowsPickerAdd(table))
    yield return Action("add","Dodaj",table.QueryAttributes["onadd"].Trim(),true);
  }
 }
 internal static LegacyFormLayoutAction? Action(LegacyFormLayout layout,string name)
  =>layout.Actions.SingleOrDefault(action=>action.Kind==Kind&&action.Name==name);
 internal static LegacyFormShowTable? Source(LegacyFormLayout layout,string name)
  =>Action(layout,name)is not {} action?null
   :layout.ShowTables.SingleOrDefault(table=>table.SourceIdentity==action.Attributes.GetValueOrDefault("$table-source"))
   ?? throw new ApiException(409,"child_source_changed",$"Źródłowa tabela przycisku „{action.Caption}” zmieniła się. Otwórz formularz ponownie.");
 /// <summary>
 /// An onselect spec that matches the table wins when select is allowed; otherwise an onadd spec is
 /// used under picker-add; if neither applies, the result is null.
 /// </summary>
 internal static SourceWdbTableSelect? Browse(LegacyFormShowTable table)
  =>LegacyChildActions.Allows(table,"select")
   &&SourceWdbTableSelect.Read(table.QueryAttributes.GetValueOrDefault("onselect"))is {} read
   &&read.Matches(table)?read
   :LegacyChildActions.AllowsPickerAdd(table)
    &&SourceWdbTableSelect.Read(table.QueryAttributes.GetValueOrDefault("onadd"))is {} add
    &&add.Matches(table)?add:null;
 internal static object[] Arguments(PascalExecutionContext context,int count)
 {
  // Each argument is the same source id, so count 2 gives [id, id] and count 0 gives an empty
  // array.
  if(count is<0 or>4)throw new ApiException(422,"form_button_unsupported","Callback Wybierz obsługuje do czterech parametrów tekstowych.");
  var source=SourceNavigationFormIdentity.SourceId(context.RecordId,context);
  return[..Enumerable.Repeat<object>(source,count)];
 }
 /// <summary>
 /// Applies only to a "produkty" target that is a purchase-correction table, or to sales invoice
 /// lines under "idsprzedazowa", with no custom onselect and with an allowed document type and
 /// currency.
 /// </summary>
 internal static bool StagesCorrection(LegacyFormShowTable? source,PascalExecutionContext context)
  =>source is {Target:"produkty"}
   &&(InvoiceChildService.IsPurchaseCorrection(context)
    ?InvoiceChildService.PurchaseCorrectionTable(source)
    :context.FormIdName=="idsprzedazowa"&&source is{Adapter:"invoice-lines",
     ParentLink:{ParentTable:"dk_faktury",ChildTable:"dk_faktury_pr",ChildField:"id_dokumentu"}}
     &&source.QueryAttributes.GetValueOrDefault("idname")=="sprzedaz")
   &&string.IsNullOrWhiteSpace(source.QueryAttributes.GetValueOrDefault("onselect"))
   &&InvoiceChildService.SupportsSavedCorrection(context)
   &&InvoiceDocumentPolicy.SupportsCorrectionSelection(context.Values.GetValueOrDefault("id_dl"),
    InvoiceChildService.IsPurchaseCorrection(context))
   &&InvoiceDocumentPolicy.IsCurrencyCode(context.Values.GetValueOrDefault("waluta_kod"));
 internal static void RequireAvailable(LegacyFormLayout layout,string name,PascalExecutionContext context)
 {
  if(Source(layout,name)is not {} source)return;
  // Adding lines to a stored invoice (RecordId not "0") needs a saved document, and a correction
  // must be able to link its new products to their basis.
  if(source.ParentLink?.ChildTable=="dk_faktury_pr"&&context.TableName=="dk_faktury"&&context.RecordId!="0")
  {
   InvoiceChildService.RequireSavedDocument(context);
   if(InvoiceChildService.SupportsSavedCorrection(context)&&!StagesCorrection(source,context))
    throw new ApiException(422,"invoice_saved_add_unsupported","Wybór nowych produktów korekty wymaga obsługi powiązania z jej podstawą.");
  }
  // The button's own $table-action decides whether the add or the select permission is checked.
  var enabled=(Action(layout,name)is{Attributes:{} actionAttributes}
   &&actionAttributes.GetValueOrDefault("$table-action")=="add")
   ?LegacyChildActions.AllowsPickerAdd(source):LegacyChildActions.Allows(source,"select");
  if(source.Hidden||!enabled||!SourceControlEnabled.Allowed(context,source.SourceIdentity)
   ||context.HostValues.GetValueOrDefault("table:"+source.SourceIdentity+":Enabled") is "false" or "0"
   ||context.HostValues.GetValueOrDefault("table:"+source.SourceIdentity+":Visible") is "false" or "0")
   throw new ApiException(403,"child_select_disabled","Źródłowy formularz lub skrypt nie pozwala wykonać akcji tej tabeli.");
 }
}
