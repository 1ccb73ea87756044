/*
 * Describes the export formats offered to a form session. Catalog helpers find a plugin's manifest
 * path, report the first missing plugin file, and filter which database tables can be exported.
 */
using System.Collections.Frozen;
using System.Globalization;
namespace RalroRen.Web.Forms;
/// <summary>
/// Conditions, Template and Directory are never written to JSON. ContactForm and SmsForm are
/// written only when they are set.
/// </summary>
public sealed record SourceExportDefinition(string Id,string Caption,IReadOnlyList<SourceExportTable> Tables,string Extension,string Filter,string XmlFile,string Script,string Fingerprint,string Problem){[System.Text.Json.Serialization.JsonIgnore] public IReadOnlyList<RalroRen.Web.Navigation.NavigationCondition> Conditions{get;init;}=Array.Empty<RalroRen.Web.Navigation.NavigationCondition>();
[System.Text.Json.Serialization.JsonIgnore] public string Template{get;init;}="";
[System.Text.Json.Serialization.JsonIgnore] public string Directory{get;init;}="";
[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public SourceContactExportForm? ContactForm{get;init;}
[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public SourceContactExportForm? SmsForm{get;init;}
/// <summary>
/// MultiSelect needs every table to allow it, so it is true when Tables is empty. Standard holds
/// for xlsx exports or for formats with no script.
/// </summary>
public bool MultiSelect=>Tables.All(t=>t.MultiSelect); public bool Standard=>Extension is "xlsx" || Script is null;}
public static partial class SourceExportCatalog{internal static string PluginManifest(string root,string program,string folder){string modern="plugins/"+folder+"/plugin.xml";string? native=int.TryParse(program,NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out int id)&&id>0?(id.ToString(System.Globalization.CultureInfo.InvariantCulture)+"/"+modern):null;
return native!=null&&RalroRen.Web.Modules.ModuleFiles.Exists(Path.Combine(root,native))?native:modern;}
/// <summary>
/// Returns the manifest path when the root is blank or the manifest is absent. Otherwise it returns
/// the sibling .pas path if that file is absent, and null when both files exist.
/// </summary>
internal static string? MissingPluginFile(string root,string manifest){if(string.IsNullOrWhiteSpace(root)||!RalroRen.Web.Modules.ModuleFiles.Exists(Path.Combine(root,manifest)))return manifest;
string implementation=Path.ChangeExtension(manifest,".pas");return RalroRen.Web.Modules.ModuleFiles.Exists(Path.Combine(root,implementation))?null:implementation;}
/// <summary>
/// All tests ignore case, and a view is hidden whether it shows in the kind or in the name.
/// </summary>
public static bool TableVisible(string name,string kind)=>!kind.Contains("VIEW",StringComparison.OrdinalIgnoreCase)&&!name.Contains("view_",StringComparison.OrdinalIgnoreCase)&&!name.StartsWith("index_",StringComparison.OrdinalIgnoreCase)&&!name.Equals("sqlite_sequence",StringComparison.OrdinalIgnoreCase);
}
public sealed record SourceExportChoice(string Name,string Caption);
public sealed record SourceExportOptions(FormSessionScope Scope,IReadOnlyList<SourceExportDefinition> Formats,IReadOnlyList<SourceExportChoice> Tables);
