/*
 * Builds the script-engine contract and runtime adapter that let Pascal event code run against one
 * invoice-style form. BuildCapabilities merges function, object, global and type-alias tables from
 * several helper classes into one PascalHostCapabilities; later assignments win, so the merge
 * order decides which signature a name ends up with. The Attach entry points all funnel into
 * AttachCore, which checks the license, constructs the host and its PascalDatabaseHost, copies
 * configuration onto it and registers it as context.Host. At run time, GetGlobal answers the
 * globals declared in the capabilities, and TryInvokeAsync routes asynchronous calls to form
 * actions, printing or the database host.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using System.Xml.Linq;
namespace RalroRen.Web.Forms;
/// <summary>Bounded adapter for one delivered invoice editor.</summary>
public sealed partial class InvoiceFormPascalHost : IPascalHost,IPascalAsyncHost{
/// <summary>
/// Every table uses case-insensitive keys, so a script calling getupdate resolves to GetUpdate.
/// Each loop overwrites earlier entries: a name defined in both Functions and
/// PascalDatabaseHost.NativeFunctions keeps the database signature unless PascalSystemMath,
/// PascalSystemRandom or SourcePrintHost define it again.
/// </summary>
private static PascalHostCapabilities BuildCapabilities(bool cartFocus=false,bool massSmsFocus=false){
var functions=new Dictionary<string,PascalHostFunctionSignature>(Functions,StringComparer.OrdinalIgnoreCase);
foreach(var item in PascalDatabaseHost.NativeFunctions)functions[item.Key]=item.Value;
// Set after the database natives are copied, so this signature replaces any database version of
// ImportujKursy, then can itself be replaced by the math, random or print tables below.
functions["ImportujKursy"]=new PascalHostFunctionSignature("string",0,0,true){NativeFirst=false};
foreach(var item in PascalSystemMath.Functions)functions[item.Key]=item.Value;
foreach(var item in PascalSystemRandom.Functions)functions[item.Key]=item.Value;
foreach(var item in SourcePrintHost.Functions)functions[item.Key]=item.Value;
// Only names already present are rewritten with NativeFirst cleared; absent names are skipped
// rather than added.
foreach(var name in new[]{"GetUpdate","SetUpdate","GetUpdateVal","SetUpdateVal"})if(functions.TryGetValue(name,out var function))functions[name]=function with{NativeFirst=false};
var objects=new Dictionary<string,PascalHostObjectSignature>(PascalDatabaseHost.ObjectSignatures,StringComparer.OrdinalIgnoreCase);
// The cart variant exposes ActiveTableVTS and the tree and node types it returns; without this
// flag those names stay undeclared.
if(cartFocus){
functions["ActiveTableVTS"]=Function("TVirtualStringTree",0,0);
objects["TVirtualStringTree"]=SourceFormTableFocus.Contract;
objects["PVirtualNode"]=SourceListSelectionTree.OpaqueContract;
}
if(massSmsFocus)AddMassSmsTreeContract(functions,objects);
// The plain indexer read requires FieldColor2 to be defined by one of the tables merged above,
// otherwise KeyNotFoundException is thrown while building capabilities.
functions["FieldColor2"]=functions["FieldColor2"] with{NativeFirst=false};
foreach(var item in PascalStringList.ObjectContracts)objects[item.Key]=item.Value;
foreach(var item in PascalXmlObjects.Contracts)objects[item.Key]=item.Value;
foreach(var item in PascalXmlObjects.Functions)functions[item.Key]=item.Value;
// Both dialog types share the same contract, so GetOpenDialog and GetSaveDialog return objects
// with identical members.
foreach(var type in new[]{"TOpenDialog","TSaveDialog"})objects[type]=SourceFileDialog.Contract;
functions["GetOpenDialog"]=Function("TOpenDialog",0,0);functions["GetSaveDialog"]=Function("TSaveDialog",0,0);
functions["LoadString"]=Function("string",1,1);functions["FileExists"]=Function("boolean",1,1);
foreach(var contract in PascalColumnCombo.Contracts)objects[contract.Key]=contract.Value;
foreach(var contract in SourceDynamicControls.CollectionContracts)objects[contract.Key]=contract.Value;
foreach(var contract in SourceFormImages.Contracts)objects[contract.Key]=contract.Value;
functions["GetBarcodeType"]=Function("integer",0,0);functions["TAsBarcode.Create"]=Function("TAsBarcode",1,1);
// One member table serves every control type, since the aliases below map many control class names
// onto TFormControl. Properties the script can assign, like Caption, differ from entries like
// Handle or PageCount only in the fifth argument.
var members=new Dictionary<string,PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase);
foreach(var name in new[]{"Caption","Text","Value","Hint"})members[name]=new("string",0,0,true,true,false);
members["Color"]=new("integer",0,0,true,true,false);members["BorderColor"]=new("integer",0,0,true,true,false);members["Appearance"]=new("TFormAppearance",0,0,true,false,false);members["Font"]=new("TFormFont",0,0,true,false,false);
members["Name"]=new("string",0,0,true,true,false);members["Handle"]=new("integer",0,0,true,false,false);members["ItemIndex"]=new("integer",0,0,true,true,false);members["ComboItems"]=new("TColumnComboItems",0,0,true,false,false);
members["Parent"]=new("TFormControl",0,0,true,true,false);members["Free"]=new("void",0,0,true,false,true);
members["ComponentCount"]=new("integer",0,0,true,false,false);members["Components"]=new("TSourceFormComponents",0,0,true,false,false);members["ShowHint"]=new("boolean",0,0,true,true,false);
// Declared with an empty member map and TFormControl as its second argument.
objects["TSourceFormComponents"]=new(new Dictionary<string,PascalHostMemberSignature>(),"TFormControl",false);
functions["TAdvOfficeCheckBox.Create"]=Function("TFormControl",1,1);
functions["TColumnComboBox.Create"]=Function("TFormControl",1,1);
functions["TAdvEdit.Create"]=Function("TFormControl",1,1);
functions["TComboItem.Create"]=Function("TColumnComboItem",1,1);
functions["TComboColumnItem.Create"]=Function("TComboColumnItem",1,1);
members["Columns"]=new("TSourceComboColumns",0,0,true,false,false);members["LabelCaption"]=new("string",0,0,true,true,false);members["LabelPosition"]=new("integer",0,0,true,true,false);
members["LabelTransparent"]=new("boolean",0,0,true,true,false);members["BeginUpdate"]=new("void",0,0,true,false,true);members["EndUpdate"]=new("void",0,0,true,false,true);
members["ActivePage"]=new("TFormControl",0,0,true,true,false);members["ActivePageIndex"]=new("integer",0,0,true,true,false);members["PageCount"]=new("integer",0,0,true,false,false);members["PageIndex"]=new("integer",0,0,true,false,false);
members["TabPosition"]=new("integer",0,0,true,true,false);members["Position"]=new("double",0,0,true,true,false);members["TabSettings"]=new("TFormTabSettings",0,0,true,false,false);
members["FindComponent"]=new("TFormControl",1,1,true,false,true);members["Close"]=new("void",0,0,true,false,true);
foreach(var name in new[]{"Tag","Left","Top","Width","Height","SelStart"})members[name]=new("integer",0,0,true,true,false);
foreach(var name in new[]{"Visible","Enabled","ReadOnly","EditorEnabled","TabVisible","Checked","DroppedDown","AutoComplete"})members[name]=new("boolean",0,0,true,true,false);
members["ActiveControl"]=new("TFormControl",0,0,true,true,false);
foreach(var name in new[]{"Refresh","UpdateHeight","SetFocus"})members[name]=new("void",0,0,true,false,true);
objects["TFormControl"]=new(members,null,false);
objects["TFormTabSettings"]=new(new Dictionary<string,PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase){["Height"]=new("integer",0,0,true,true,false)},null,false);
objects["TFormAppearance"]=new(new Dictionary<string,PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase){["Color"]=new("integer",0,0,true,true,false),["ColorTo"]=new("integer",0,0,true,true,false),["ColorMirror"]=new("integer",0,0,true,true,false),["ColorMirrorTo"]=new("integer",0,0,true,true,false)},null,false);
objects["TFormFont"]=new(new Dictionary<string,PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase){["Color"]=new("integer",0,0,true,true,false)},null,false);
// Every name declared here must also be answered by GetGlobal, which throws for names it does not
// recognise.
var globals=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["BinDB"]="TDatabase",["ActiveRecordForm"]="TFormControl",["ActiveRecordFormTableName"]="string",["ActiveHomeTableName"]="string"};
// Each color name and message-box constant is typed as integer so scripts can pass them where
// numbers are expected.
foreach(var name in Colors.Keys)globals[name]="integer";
foreach(var name in SourceMessageBox.Constants.Keys)globals[name]="integer";
globals["ofAllowMultiSelect"]="integer";
// Runs after all function entries are in place, so it sees the final merged table.
SourceHostContracts.Bind(functions);
// The aliases let declarations such as TEdit, TLabel or TComboItem resolve to the few contracts
// defined above, and InstructionLimit caps a script run at one million instructions.
return new PascalHostCapabilities{Functions=functions,Objects=objects,Globals=globals,
ValueTypeAliases=new Dictionary<string,string>(PascalNativeTypes.ValueAliases,StringComparer.OrdinalIgnoreCase){["date"]="variant",["Text"]="string",["Table"]="TTable",["TColor"]="integer",["TAdvEdit"]="TFormControl",["TColumnComboBox"]="TFormControl",["TDateTimePicker"]="TFormControl",["TAdvGlowButton"]="TFormControl",["TDate"]="TDateTime",["TTime"]="TDateTime",["TStrings"]="TStringList",["TComponent"]="TFormControl",["TForm"]="TFormControl",["TControl"]="TFormControl",["TWinControl"]="TFormControl",["TEdit"]="TFormControl",["TLabel"]="TFormControl",["THTMLLabel"]="TFormControl",["TfTabelka"]="TFormControl",["TAdvOfficePagger"]="TFormControl",["TAdvOfficePager"]="TFormControl",["TAdvOfficePage"]="TFormControl",["TAdvSmoothProgressBar"]="TFormControl",["TAdvScrollBox"]="TFormControl",["TAdvSmoothLabel"]="TFormControl",["TAdvOfficeCheckBox"]="TFormControl",["TComboItem"]="TColumnComboItem"},
DeferUnsupportedHostCalls=true,DeferSourceCallValidation=true,UseOleVariantOperators=true,UseTypedExceptionHandlers=true,UseNativeNilConversions=true,UseNativeLocalParameterShadowing=true,UseNativeVariantParameters=true,UseNativeObjectAssignments=true,UseNativeGlobalLookup=true,UseNativeRoutineLookup=true,UseNativeLiteralSourceReferences=true,UseNativeDesktopBranches=true,
InstructionLimit=1_000_000};}
/// <summary>
/// Keys are case-insensitive and values may be null.
/// </summary>
private readonly Dictionary<string,object?>_controls=new(StringComparer.OrdinalIgnoreCase);
public SourceRuntimeBuffers Buffers{get;set;}=new();
/// <summary>
/// Private so that construction goes through AttachCore, which adds the license values,
/// configuration and context.Host registration a bare instance would lack.
/// </summary>
private InvoiceFormPascalHost(PascalExecutionContext context,DbConnection c,DbTransaction? tx,ConnectionInfo info,XmlForm form,XDocument source,bool allowWrite,CancellationToken ct,PascalExecutionContext? parent,SetupDatabaseAuthorization? setupAuthorization=null,bool sourceRecord=false,bool virtualResult=false){
// For record forms the source check runs before the scope check, so its failure is reported first.
if(sourceRecord)SourceRecordForms.RequireSource(form,source,virtualResult);
// Accepted if any one holds: the form is supported directly, a setup authorization exists and the
// setup catalog supports the form, or this is a source record and the record catalog supports it;
// otherwise it fails with 422.
if(!Supports(form)&&(setupAuthorization==null||!SourceSetupForms.Supports(form))&&(!sourceRecord||!SourceRecordForms.Supports(form)))throw new ApiException(422,"invoice_host_scope","Formularz nie ma adaptera faktury ani zamkniętej konfiguracji.");
_context=context;_parent=parent;_form=form;_layout=LegacyFormLayoutCatalog.Parse(source,form.Module,form.Table,form.Variant);
SourceControlEnabled.Bind(context,_layout);
// The database host receives the same connection, transaction, write permission and cancellation
// token, and is tied to the form's module.
_database=new PascalDatabaseHost(c,tx,info,context,allowWrite,ct,setupAuthorization);_database.SourceModule=form.Module;_database.AttachThreadCollector(form.Module);
_database.UserCartScope=SourceOperationalForms.UserCart(form);
// TryAdd keeps an existing value. A RecordId of "42" stores "42", while "0", "-5", non-numeric
// text or null store "-1".
context.HostValues.TryAdd("native:clickId",long.TryParse(context.RecordId,out var clickId)&&clickId>0?clickId.ToString(CultureInfo.InvariantCulture):"-1");
}
internal RalroRen.Web.Database.SourceThreadCollector ThreadCollector=>_database.ThreadCollector;
internal Func<string,string>? InvokeSourcePlugin{get;set;}
/// <summary>
/// Plain form attach: no setup authorization and not a source record.
/// </summary>
public static IPascalHost Attach(PascalExecutionContext context,DbConnection c,DbTransaction? tx,ConnectionInfo info,XmlForm form,XDocument source,bool allowWrite,CancellationToken ct,PascalExecutionContext? parent=null,LicenseStatus? license=null,IConfiguration? configuration=null){return AttachCore(context,c,tx,info,form,source,allowWrite,ct,parent,license,configuration,null);}
/// <summary>
/// Same as Attach but marks the form as a source record, which enables RequireSource and the record
/// catalog scope check.
/// </summary>
public static IPascalHost AttachSource(PascalExecutionContext context,DbConnection c,DbTransaction? tx,ConnectionInfo info,XmlForm form,XDocument source,bool allowWrite,CancellationToken ct,PascalExecutionContext? parent=null,LicenseStatus? license=null,IConfiguration? configuration=null){return AttachCore(context,c,tx,info,form,source,allowWrite,ct,parent,license,configuration,null,true);}
/// <summary>
/// Result forms are always read-only, have no parent context and need a non-null license.
/// </summary>
internal static IPascalHost AttachVirtualResult(PascalExecutionContext context,DbConnection c,DbTransaction? tx,ConnectionInfo info,XmlForm form,XDocument source,CancellationToken ct,LicenseStatus license,IConfiguration? configuration){return AttachCore(context,c,tx,info,form,source,false,ct,null,license,configuration,null,true,true);}
/// <summary>
/// Returns the concrete type so the caller can reach members outside IPascalHost; only this path
/// passes a setup authorization.
/// </summary>
internal static InvoiceFormPascalHost AttachSetup(PascalExecutionContext context,DbConnection c,DbTransaction? tx,ConnectionInfo info,XmlForm form,XDocument source,bool allowWrite,CancellationToken ct,LicenseStatus? license,IConfiguration? configuration,SetupDatabaseAuthorization? authorization)
=>AttachCore(context,c,tx,info,form,source,allowWrite,ct,null,license,configuration,authorization);
private static InvoiceFormPascalHost AttachCore(PascalExecutionContext context,DbConnection c,DbTransaction? tx,ConnectionInfo info,XmlForm form,XDocument source,bool allowWrite,CancellationToken ct,PascalExecutionContext? parent,LicenseStatus? license,IConfiguration? configuration,SetupDatabaseAuthorization? setupAuthorization,bool sourceRecord=false,bool virtualResult=false){
// A null license skips both the usage check and the programId and serialType host values.
if(license is not null){
if(!license.CanUse)throw new ApiException(403,"license_required","Licencja nie zezwala na pracę.");
context.HostValues["native:programId"]=license.Product.ToString(CultureInfo.InvariantCulture);
context.HostValues["native:serialType"]=license.EffectiveEdition.ToString(CultureInfo.InvariantCulture);
}
// The host values above are written before construction, so they are already in the context when
// the constructor runs.
var host=new InvoiceFormPascalHost(context,c,tx,info,form,source,allowWrite,ct,parent,setupAuthorization,sourceRecord,virtualResult);
host._configuration=configuration;host._database.ProgramInfo=PascalProgramInfo.FromConfiguration(configuration,license);
// context.Host is assigned last, after the configuration, program info and module availability are
// bound to the database host.
host._database.ThumbnailConfiguration=configuration;host._license=license;host._database.BindModuleAvailability(configuration,license);InvoiceFieldBlink.Reset(context);context.Host=host;return host;
}
/// <summary>
/// Checks run in order: fixed names first, then message-box constants, then color names; anything
/// else throws Unsupported. ofAllowMultiSelect is returned as decimal 6, ActiveRecordForm is the
/// control registered as "$form", and ActiveHomeTableName falls back to the current table when
/// there is no parent context.
/// </summary>
public object? GetGlobal(string name){if(name.Equals("ofAllowMultiSelect",StringComparison.OrdinalIgnoreCase))return 6m;if(name.Equals("BinDB",StringComparison.OrdinalIgnoreCase))return _database;if(name.Equals("ActiveRecordForm",StringComparison.OrdinalIgnoreCase))return Control("$form");if(name.Equals("ActiveRecordFormTableName",StringComparison.OrdinalIgnoreCase))return _context.TableName;if(name.Equals("ActiveHomeTableName",StringComparison.OrdinalIgnoreCase))return _parent?.TableName??_context.TableName;if(SourceMessageBox.Constants.TryGetValue(name,out var value))return value;if(!Colors.ContainsKey(name))throw Unsupported(name);return PascalNativeColors.GetColorConstant(name);}
/// <summary>
/// The two KSeF names throw with 422 instead of returning false when their delegate is unset or the
/// argument count is wrong: zero arguments for GetKSeFByKsefNumber, exactly three for UpdateXml.
/// ParentSave is claimed only while SaveParent is set; otherwise it falls through to Printing and
/// then the database host, whose result decides the return value. InvokeParentSaveAsync awaits the
/// string task so it can be returned as ValueTask&lt;object?&gt;.
/// </summary>
public bool TryInvokeAsync(string name,IReadOnlyList<object?>arguments,out ValueTask<object?>result){if(name.Equals("GetKSeFByKsefNumber",StringComparison.OrdinalIgnoreCase)){if(arguments.Count!=0||ImportKsefPurchase==null)throw new ApiException(422,"source_ksef_context","Import po numerze KSeF wymaga aktywnego przycisku na formularzu faktury zakupu.");result=ImportKsefPurchase();return true;}if(name.Equals("UpdateXml",StringComparison.OrdinalIgnoreCase)){if(arguments.Count!=3||RefreshKsefXml==null)throw new ApiException(422,"source_ksef_context","Pobranie XML KSeF wymaga akcji zapisanej faktury.");result=RefreshKsefXml(arguments);return true;}if(name.Equals("ParentSave",StringComparison.OrdinalIgnoreCase)&&SaveParent is not null){result=InvokeParentSaveAsync(SaveParent);return true;}if(Printing?.TryInvokeAsync(name,arguments,out result)is true)return true;return _database.TryInvokeAsync(name,arguments,out result);}private static async ValueTask<object?>InvokeParentSaveAsync(Func<ValueTask<string>> save){return await save();}}
