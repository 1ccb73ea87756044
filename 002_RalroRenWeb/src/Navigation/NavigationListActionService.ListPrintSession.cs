/*
 * Prints a navigation list after checking that its source, program, licence and column permissions
 * still match what was prepared. PrintAsync runs the access checks, selects the print template and
 * data form, and records the denied columns and a permission identity in session fields.
 * PrintMaterializedAsync repeats those checks, builds Pascal hosts over the selected rows, runs
 * any declared list print hooks, and renders a preview unless a hook cancels. The helper members
 * decide which columns may be printed and how each cell is printed. MaterializeScope holds the
 * pending state used to detect changed sources.
 */
using System.Data.Common;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using ConnectionInfo = RalroRen.Web.Database.ConnectionInfo;

namespace RalroRen.Web.Navigation;
public sealed partial class NavigationListActionService
{
private sealed partial class ListPrintSession
{
/// <summary>
/// The checks run in a fixed order: form scope, print right, licence status, bookmark, program
/// access, then table access. A 409 follows if the licence is unusable, the module is refused, or
/// the current print definition no longer equals the stored identity.
/// </summary>
internal async Task PrintAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
{await aiiw.ocs.RequireFormScopeAsync(c, tx, info, module, menu + "/" + item, "List", scope, token);await aiiw.ocs.RequireApplicationPrintAsync(c, tx, info, token);var license = await aiiw.ocu.StatusAsync(token, false);aiiw.ocw?.RequireBookmark(list.Bookmark, license);SourceFormProgramAccess.Require(aiiw.oct, aiiw.ocw, license, module, [list.Table]);await aiiw.ocs.RequireTableAllowedAsync(list.Table, token, true);if(!license.CanUse||aiiw.ocw?.AllowsModule(module,license,true)==false||PrintDefinition(aiiw.ocr.GetCurrent(module,menu,item))!=identity)throw new ApiException(409,"list_print_source_changed",
"Źródło listy, program lub licencja zmieniły się. Otwórz listę ponownie.");
// The permission context is built only for the conditions this list declares, so later rejections
// are judged against it.
var permissions=await aiiw.ocs.GetNavigationPermissionContextAsync(c,tx,info,token,NavigationReadRequirements.Conditions(list),list.Table,null);
var rejection=NavigationConditions.Rejection(list.Conditions,license,permissions);
// A list with no "print" button is not blocked here; only an invisible one is. When no
// variant-specific form key exists, the key is built from table and variant, so table "orders"
// with variant "main" gives "orders:main".
var resolved=NavigationConditions.ResolveFields(list,license,permissions);if(rejection!=null||resolved.Buttons.TryGetValue("print",out var printButton)&&!printButton.Visible)throw new ApiException(403,"list_print_disabled",rejection??"Źródłowy przycisk wyłącza drukowanie.");template=NavigationPrintTemplates.Select(resolved.PrintTemplates,request.TemplateId);var formKey=list.FormKey??list.Table+":"+list.Variant;
// The module filter lets every form through when no program-access object is present, because of
// the "?? true" fallback.
printForm=aiiw.ocy.ResolveNavigationForm(module,list.Table,formKey,f=>aiiw.ocw?.AllowsModule(f.Module,license,false)??true)??throw new ApiException(422,"list_print_form","Brak źródłowego kontekstu danych dla wydruku listy.");
SourceFormProgramAccess.Require(aiiw.oct,aiiw.ocw,license,printForm.Module,[printForm.Table]);
// A column is denied if its own conditions reject it for the list's table, or if it displays as a
// password or an md5 value. The key is the data column, then the physical column, then the name,
// compared without case.
denied=list.Fields.Where(f=>NavigationConditions.Rejection(f.Conditions,license,permissions with{CurrentTable=list.Table})!=null||f.DisplayFormat is "password" or "md5").Select(f=>f.DataColumn??f.PhysicalColumn??f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
// Sorting the denied names makes the identity independent of set order, so equal permissions
// always give the same JSON.
var currentPermissionIdentity=JsonSerializer.Serialize(new{resolved.Fields,denied=denied.Order().ToArray()});
// The first call stores the identity. Any later call, through either print entry point, fails with
// 403 if column permissions changed in between.
if(permissionIdentity!=null&&currentPermissionIdentity!=permissionIdentity)throw new ApiException(403,"list_print_permissions_changed","Uprawnienia do kolumn zmieniły się podczas przygotowania wydruku.");
permissionIdentity=currentPermissionIdentity;
callbackPermissions=permissions;}
/// <summary>
/// Returns true only when every check in PrintAsync passed; failures surface as exceptions.
/// </summary>
internal async Task<bool> CheckedPrintAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token){await PrintAsync(c,tx,info,token);return true;}
internal async Task<bool>PrintMaterializedAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,CancellationToken token){await PrintAsync(c,tx,info,token);
var license=await aiiw.ocu.StatusAsync(token,false);
// The identity starts from the list's native projection and may be replaced by the row check's
// callback, which also reports whether keys are text.
SourceListIdentity? callbackIdentity=list.SourceProjection?.NativeIdentity;bool textKey=false;
// When nativeRows is not true, the row check is skipped and nativeNumeric stays false.
bool nativeNumeric=nativeRows==true&&await aiiw.ocs.RequireSourceListRowsAsync(c,tx,info,list,actualRows,request.Panels,license,token,false,(key,text)=>{callbackIdentity=key;textKey=text;},ownerColumn!="id",ownerColumn);
context=new PascalExecutionContext(new(),"0",list.Table,"List"){LoginIdentity=new(scope.UserId,scope.BranchId),EntryFailureObserver=ErrorPascalInvocations.Attach};
var host=new PascalDatabaseHost(c,tx,info,context,false,token);
// Each print request made from a script checks the application print right again, synchronously.
print=new(aiiw.ocy,printForm,host,context,aiiw.oct){RequirePrint=()=>aiiw.ocs.RequireApplicationPrintAsync(c,tx,info,token).GetAwaiter().GetResult()};
// Physical ids are deduplicated, and the raw rows are handed over only for native row lists.
var pascalHost=new NavigationPascalHost(context,c,tx,info,actualRows.Select(row=>row.PhysicalId).Distinct().ToArray(),false,token,null,null,aiiw.oct,license,null,null,null,nativeRows==true?actualRows:null,5000){Printing=print,Buffers=aiiw.ocs.SourceBuffers.Fork()};
context.Host=pascalHost;pascalHost.BindSelectionProjection(list,ownerColumn);
// callbackWhere is filled lazily by the first hook that needs a WHERE path, and that value is
// reused by later hooks.
pascalHost.BindSelectionCells((key,ordinal)=>cells[key].Read(key,ordinal));string? callbackWhere=null;
// Extra XML print events are not run; a list that declares any onprint attribute or event action
// is refused rather than printed without them.
var current=aiiw.ocr.CurrentElement(module,menu,item);if(current.Attributes().Concat(current.Elements("query").Attributes()).Any(attr=>attr.Name.LocalName.StartsWith("onprint",StringComparison.OrdinalIgnoreCase))||current.Elements("event").Concat(current.Elements("events").Elements("event")).Any(e=>((string?)e.Attribute("action")??"").StartsWith("onprint",StringComparison.OrdinalIgnoreCase)))
throw new ApiException(422,"list_print_xml_event","Ta lista deklaruje dodatkowe zdarzenia XML wydruku; nie pominięto ich przy drukowaniu.");
if(list.ListScripts.Count>0){
var prepared=aiiw.PrepareScript(list,"fonprintbefore",await aiiw.ocu.StatusAsync(token,false),null);
// Hooks run in the order before, print, list print, and only those the script actually declares.
foreach(var hook in new[]{"fonprintbefore","fonprint","fonlistprint"})if(prepared.DeclaredRoutines.Any(r=>r.Name.Equals(hook,StringComparison.OrdinalIgnoreCase))){
var hookScript=prepared.ForHooks(new[]{hook});if(!hookScript.Analysis.IsSupported)throw new Pascal.PascalRuntimeException(hookScript.Analysis.Diagnostics);
// A hook may take at most 5, 4 or 2 arguments respectively and must not use by-reference
// parameters. Shorter signatures receive a leading slice of the arguments.
var signature=hookScript.HookSignatures[hook];var expected=hook=="fonprintbefore"?5:hook=="fonprint"?4:2;if(signature.ArgumentCount>expected||signature.Parameters.Any(p=>p.ByReference))
throw new ApiException(422,"list_print_hook_arguments","Nieobsługiwana sygnatura zdarzenia listy: "+hook);
// The WHERE path is built only for hooks taking more than one argument, and the native selection
// CSV only for hooks taking more than three with a selection wanted.
string wherePath=signature.ArgumentCount>1?callbackWhere??=SourceListPrintRows.Where(list.Table,nativeRows==true?callbackIdentity:null,actualRows,nativeNumeric,union=>SourceUnionPrintScope.WhereAsync(union,list.Table,actualRows,nativeNumeric,c,tx,scope.UserId,callbackPermissions,token,textKey).GetAwaiter().GetResult(),textKey,ownerColumn):"";string nativeIdentity=signature.ArgumentCount>3?wanted!=null?pascalHost.NativeSelectionCsv():"":"";
var hookArguments=hook=="fonprintbefore"?new[]{template.File,wherePath,"",nativeIdentity,list.Table}:hook=="fonprint"?new[]{template.File,wherePath,"",nativeIdentity}:new[]{template.File,wherePath};
if(hookScript.DatabaseVariableKeys.Count>0||hookScript.RequiresDynamicDatabaseVariables)pascalHost.PopulateSourceVariables();
// A result starting with "false", in any case, cancels printing and skips the remaining hooks.
var result=hookScript.Execute(hook,context,hookArguments.Take(signature.ArgumentCount).Cast<object>().ToArray());if(result.Result.StartsWith("false",StringComparison.OrdinalIgnoreCase)){cancelled=true;break;}
}}if(!cancelled&&!print.HasPreview){
// The host's quantity precision is consulted only when some totalled field is a quantity;
// otherwise 2 decimals are used.
int quantityPrecision=fields.Any(field=>SourceListPrintTotals.Eligible(field)&&SourceListPrintTotals.Quantity(field))?SourceListPrintTotals.QuantityPrecision(host):2;
var rendered=SelectedListPrint.RenderSource(list.Caption,new(fields.Select(f=>f.Caption).ToArray(),snapshotRows),fields.Select((field,index)=>(field,index)).Where(value=>value.field.HtmlCode).Select(value=>value.index).ToHashSet(),fields,quantityPrecision);
// The "#SYSTEM#" template prints through a per-user layout keyed by navigation, module, menu and
// item instead of a template file.
if(template.File.Equals("#SYSTEM#",StringComparison.OrdinalIgnoreCase)){printLayout=PrintListLayout.ForList(info,scope.UserId,fields.Select(PrintColumnName),["navigation",module,menu,item]);
var snapshot=print.StyleSystemPrint(rendered);print.Invoke("PrintPreview",snapshot.Rendered.Html,list.Caption);
}
else print.ListTemplatePreview(template.File,template.Caption,values,rendered.Html);
}if(!cancelled)print.PreparePreview();return true;}
/// <summary>
/// Uses the same data, physical, name fallback as the denied set, so a denied or binary column is
/// never printable even when visible.
/// </summary>
bool IsPrintableColumn(RowPreview data, NavigationField field) => field.Visible && !denied.Contains(field.DataColumn ?? field.PhysicalColumn ?? field.Name) && !data.BinaryColumns.Contains(field.DataColumn ?? field.PhysicalColumn ?? field.Name) && data.Columns.Contains(field.DataColumn ?? field.PhysicalColumn ?? field.Name, StringComparer.OrdinalIgnoreCase);
static bool IsOwnerColumn(string name, string pageOwnerColumn) => name.Equals(pageOwnerColumn, StringComparison.OrdinalIgnoreCase);
static bool IsMissing(Dictionary<string, NavigationField> byName, string name) => !byName.ContainsKey(name);
/// <summary>
/// A known list field wins. Otherwise a layout column is accepted only if it is not denied, not
/// password-like, not binary and present in the data. Anything else fails with 403.
/// </summary>
NavigationField ResolveColumn(Dictionary<string, NavigationField> byName, RowPreview data, NavigationListActionResult page, string name) {
 if(byName.TryGetValue(name,out var resolved))return resolved;if(layoutFields?.TryGetValue(name,out var layout)==true&&!denied.Contains(name)&&!name.Contains("password",StringComparison.OrdinalIgnoreCase)&&!data.BinaryColumns.Contains(name,StringComparer.OrdinalIgnoreCase)&&data.Columns.Contains(name,StringComparer.OrdinalIgnoreCase)){
 var source=page.Item.Fields.FirstOrDefault(candidate=>candidate.NativePresent&&PrintColumnName(candidate).Equals(name,StringComparison.OrdinalIgnoreCase));
 // A native page field with the same print name is reused and forced visible; otherwise a
 // text-typed field is synthesised from the layout entry.
 return source==null?new(layout.Name,layout.Caption,layout.Type??"text",true,false,layout.Name){Options=layout.Options}:source with{Visible=true};}
 throw new ApiException(403,"list_print_column","Kolumna wydruku nie jest dostępna w bieżącej liście: "+name);}
static string PrintedValue(RowPreview data, int row, NavigationField field) {
 string name = field.DataColumn ?? field.PhysicalColumn ?? field.Name;
 // Matches the first column whose name equals the field's key ignoring case; FindIndex returns -1
 // when none does.
 int index = data.Columns.ToList().FindIndex(column => column.Equals(name, StringComparison.OrdinalIgnoreCase));
 // Per-cell display text, when present for this row and column, is passed through as an override;
 // otherwise null is passed.
 return SourceListDisplay.PrintedValue(field, data.Rows[row][index], data, data.Rows[row], data.CellText.FirstOrDefault(cell => cell.Row == row && cell.Column.Equals(name, StringComparison.OrdinalIgnoreCase))?.Text);}
}
private sealed partial class MaterializeScope
{
public Func<NavigationItem> readCurrent = null!;
public Pending pending = null!;
public NavigationListActionService service = null!;
public string module = null!;
/// <summary>
/// An absent key yields the default from GetValueOrDefault, so it counts as changed for any
/// non-null value.
/// </summary>
internal bool SourceChanged(KeyValuePair<string, string> pair) => pending.Sources.GetValueOrDefault(pair.Key) != pair.Value;
}
}
