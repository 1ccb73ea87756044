/*
 * Turns a table's list-field attributes into a Definition and converts a stored list of users
 * between delimited text and SourceUserEntry records. Parse rejects malformed or oversized text
 * with a 422 ApiException, while Encode writes the form Parse reads back. Text vets names and
 * positions so encoded values stay parseable, and Revision hashes a source and value into hex.
 */
using RalroRen.Web.Database;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
namespace RalroRen.Web.Forms;
public sealed record FormUsersListState(string Field,string Value,string Version,IReadOnlyList<SourceUserEntry> Entries,IReadOnlyList<FormOption> Users,bool CanEdit);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormUsersListRequest(string SessionId,string SourceIdentity,Dictionary<string,string> Values,string Action="read",string Version="",string UserId="",string Position="");
public static class SourceUsersList{
 public static Definition?Read(System.Xml.Linq.XElement table,IReadOnlyDictionary<string,string>attributes){
  // A missing branch attribute becomes an empty string, meaning no branch column; a missing
  // category defaults to the table name and so passes.
  string owner=attributes.GetValueOrDefault("idu_field",""),field=attributes.GetValueOrDefault("idus_field",""),branch=attributes.GetValueOrDefault("ido_field","");
  // The category must match the table, the list field must be a plain text column and all target
  // columns must be physically present exactly once.
  if(!FormCatalog.ValidIdentifier(owner)||!FormCatalog.ValidIdentifier(field)||branch.Length>0&&!FormCatalog.ValidIdentifier(branch)||attributes.GetValueOrDefault("category",(string?)table.Attribute("name")??"")!=(string?)table.Attribute("name"))return null;
  var fields=FormCatalog.PhysicalFields(table).ToArray();
  if(fields.Count(node=>(string?)node.Attribute("name")==owner)!=1
   ||fields.Count(node=>(string?)node.Attribute("name")==field)!=1
   ||branch.Length>0&&fields.Count(node=>(string?)node.Attribute("name")==branch)!=1)return null;
  var element=fields.Single(node=>(string?)node.Attribute("name")==field);
  string type=(string?)element.Attribute("type")??"";
  // Only these text column types may hold the list, and a field with an sql attribute is refused.
  if(type is not ("varchar" or "text" or "longtext" or "mediumtext") || element.Attribute("sql")is not null)return null;
  return new Definition(owner,field,branch.Length==0?null:branch);
 }
 public static IReadOnlyList<SourceUserEntry>Parse(string value){
  // Stored entries use a separator protocol: [;]id;name[;position]| with unique positive ids.
  if(value.Length>32000)throw Bad();const int sourceLimit=100;var items=new List<SourceUserEntry>();
  foreach(var chunk in value.Split('|',StringSplitOptions.RemoveEmptyEntries)){
   // One leading ';' is dropped, so ';5;Anna;Clerk' and '5;Anna' both parse; a fourth part, bad id
   // or repeated id fails the value.
   string[] parts=(chunk.StartsWith(';')?chunk[1..]:chunk).Split(';');if(parts.Length is<2 or>3||!ValidId(parts[0])||items.Count>=sourceLimit||items.Any(entry=>entry.Id==parts[0]))throw Bad();
   items.Add(new(parts[0],parts[1],parts.Length==3?parts[2]:""));
}
return items;}
 /// <summary>
 /// An empty position still writes three parts, e.g. ';7;Jan;|', which Parse reads back with an
 /// empty position.
 /// </summary>
 public static string Encode(IReadOnlyList<SourceUserEntry>entries)=>string.Concat(entries.Select(entry=>$";{entry.Id};{entry.Name};{entry.Position}|"));
 /// <summary>
 /// Comparing the reprinted number rejects non-canonical ids: '007' parses to 7 but prints '7', so
 /// it fails, as do '0' and '+5'.
 /// </summary>
 public static bool ValidId(string value)=>long.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out long id)&&id>0&&id.ToString(CultureInfo.InvariantCulture)==value;
 /// <summary>
 /// The digest comes out as uppercase hex of SHA-256 over source, a newline, then value.
 /// </summary>
 public static string Revision(string source,string value)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source+"\n"+value)));
 public static void Text(string text,int limit){if(text==null||text.Length>limit||text.Any(character=>character==';'||character=='|'||char.IsControl(character)))throw new ApiException(422,"userslist_text","Nazwa lub stanowisko zawiera niedozwolony separator albo przekracza limit.");}
 static ApiException Bad()=>new(422,"userslist_format","Zapisana lista wykonawców ma nieprawidłowy format. Zachowano oryginalną wartość.");
 public sealed record Definition(string Owner,string Field,string?Branch);
}
