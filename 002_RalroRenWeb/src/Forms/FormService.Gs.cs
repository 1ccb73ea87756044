/*
 * Handles the import endpoints: uploaded GS files, list imports of single rows and Excel
 * workbooks, a list picker for host calls, and mail-contact helpers. Preview and apply of GS files
 * both go through ReadGsFilesAsync, which checks the license, validates the multipart form, parses
 * and hashes each file, then hands the uploads to the database for review or apply.
 * ListImportAsync is the shared gate for workbook and row imports; it also supplies the field list
 * that row values are checked against.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http.Features;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
namespace RalroRen.Web.Forms;
public sealed partial class FormService {
 /// <summary>
 /// When no "modified" values are sent, every file gets a null timestamp, so only local previews
 /// come back and the database review is skipped.
 /// </summary>
 internal async Task<GsImportReview> PreviewGsAsync(HttpRequest request, CancellationToken ct) {
  var read = await ReadGsFilesAsync(request, false, ct);
  if (read.Files.Any(file => !file.Modified.HasValue))
    return new([..read.Files.Select(file => GsPreview(file.File))], null, null);
  var review = await db.ReviewGsImportAsync(read.Files, read.Program, ct);
  return review;
 }
 internal async Task<object> ApplyGsAsync(HttpRequest request, CancellationToken ct) {
  var read = await ReadGsFilesAsync(request, true, ct);
  // Review is non-null here because applying requires exactly one review value.
  var result = await db.ApplyGsImportAsync(_configuration, read.Files, read.Review!, read.Program, ct);
  return result;
 }
 /// <summary>
 /// Each preview carries at most the first three parsed rows.
 /// </summary>
 internal static GsFilePreview GsPreview(LegacyGsFile file, int existing = 0, string status = "preview")=>new(file.Name,file.Table,file.Rows.Count,[..file.Rows.Take(3)],existing,status);
 async Task<(IReadOnlyList<GsImportUpload> Files,string? Review,string? Program)> ReadGsFilesAsync(HttpRequest request, bool applying, CancellationToken ct) {
  var license = await RequireLicense(ct);await RequireImportAccessAsync(license,ct);
  if (!request.HasFormContentType) throw new ApiException(400,"gs_files","Wybierz pliki GS do sprawdzenia.");
  var limit=request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
  // 10,551,296 is 10 MiB plus 65,536 bytes, which leaves room for multipart overhead above the 10
  // MiB file total checked below. The limit is set only while the feature is still writable.
  if(limit is { IsReadOnly:false }) limit.MaxRequestBodySize=10_551_296;
  var form = await request.ReadFormAsync(ct);
  var modified=form["modified"];
  bool invalidCount = form.Files.Count is <1 or >16;
  // Needs 1–16 non-empty parts named "files" and only the listed keys, with "review" allowed only
  // when applying. When modified values are sent, or always when applying, their count must equal
  // the file count. For example, applying 3 files with 2 modified values fails.
  if (invalidCount || form.Files.Any(file => file.Name!="files" || file.Length<1) || form.Keys.Any(key => key is not ("modified" or "plugin" or "mode" or "year" or "month") && (!applying || key!="review")) || (modified.Count!=0 || applying) && modified.Count!=form.Files.Count)
   throw new ApiException(400,"gs_files","Wybierz od 1 do 16 plików GS.");
  var review = form["review"];
  // The hash must be exactly 64 uppercase hex characters, the same form Convert.ToHexString gives
  // for a SHA-256 digest.
  if (applying && (review.Count!=1 || review[0] is not { Length:64 } hash || !hash.All(char.IsAsciiHexDigitUpper))) throw new ApiException(400,"gs_review","Najpierw sprawdź i zatwierdź wybrane pliki GS.");
  long total = form.Files.Sum(file => file.Length);
  if (total>10*1024*1024) throw new ApiException(413,"gs_files_size","Wybrane pliki GS przekraczają 10 MB.");
  // Names are compared case-insensitively, so "a.gs" and "A.GS" count as duplicates.
  var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  var files = new List<GsImportUpload>();int records=0;
  for(int index=0;index<form.Files.Count;index++){var file=form.Files[index];
   if(!names.Add(file.FileName)) throw new ApiException(400,"gs_file_duplicate","Każdy plik GS musi mieć inną nazwę.");
   DateTime? timestamp=null;
   if(modified.Count>0){
    // Values are milliseconds since the Unix epoch. The upper bound is one day below the largest
    // second FromUnixTimeSeconds accepts, and integer division drops the milliseconds, so
    // 1700000000999 becomes second 1700000000.
    if(!long.TryParse(modified[index],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var value)||value<0||value>253402214399999) throw new ApiException(400,"gs_modified","Podaj poprawną datę modyfikacji pliku GS.");
    timestamp=DateTimeOffset.FromUnixTimeSeconds(value/1000).LocalDateTime;
   }
   await using var stream=file.OpenReadStream();
   // The buffer is sized from the declared length, and ReadExactlyAsync throws if the stream ends
   // earlier.
   var bytes=new byte[(int)file.Length];
   await stream.ReadExactlyAsync(bytes,ct);
   var legacy=LegacyGsFile.Read(file.FileName,bytes,ct);
   records+=legacy.Rows.Count;
   // The count is cumulative across files, so 20,000 rows followed by 6,000 fails on the second
   // file.
   if(records>25_000) throw new ApiException(413,"gs_records","Jedna operacja GS może obejmować do 25 000 rekordów.");
   // Each upload stores the uppercase hex SHA-256 of its raw bytes.
   files.Add(new(legacy,Convert.ToHexString(SHA256.HashData(bytes)),timestamp));
  }
  string? program=null;
  // A program field must hold one non-blank value.
  string Required(string name)=>form[name] is { Count:1 } value && !string.IsNullOrWhiteSpace(value[0]) ? value[0]! : throw new ApiException(400,"gs_program","Podaj wtyczkę, tryb, rok i miesiąc importu GS.");
  // If any one of the four program keys is present, all four become required.
  if(form.ContainsKey("plugin") || form.ContainsKey("mode") || form.ContainsKey("year") || form.ContainsKey("month")) program=await SourceGsImport.CheckAsync(_pascal,catalog,files,Required("plugin"),Required("mode"),Required("year"),Required("month"),ct);
  return (files,review.Count==1?review[0]:null,program);
 }
 /// <summary>
 /// Resolves the navigation item to its add-capable form. It returns writable, persisted, non-id
 /// fields that the list defaults do not reserve, and hidden fields only when allFields is set.
 /// </summary>
 public async Task<ListImportDefinition> ListImportAsync(string module, string menu, string item, CancellationToken ct, bool allFields=false) {
  var license = await RequireLicense(ct); await RequireImportAccessAsync(license, ct);
  if (navigation?.Get(module,menu,item) is not {} source) throw new ApiException(422,"import_list","Brak źródłowej listy.");
  if (source is not { Supported:true, Table:{} table, Actions:var actions, VariantSelector:null } || !actions.Contains("add")) throw new ApiException(422,"import_form","Import wymaga listy z prawem dodawania i jednoznacznym formularzem.");
  if (license is not null) programSelection?.RequireBookmark(source.Bookmark,license);
  var origin=catalog.ResolveNavigationForm(module,table,EffectiveFormKey(table+":"+source.Variant,license),form=>ProgramAllows(form.Module,form.Table,license)) ?? throw new ApiException(422,"import_form","Brak źródłowego formularza importu.");
  RequireProgramAccess(origin,license);
  var reserved=source.ImportSupport?.ListDefaults(origin);
  return new(origin.Module,origin.Key,[..origin.Fields.Where(field=>(field.Visible || allFields) && !field.ReadOnly && field.Persist && field.Name!="id" && reserved?.ContainsKey(field.Name)!=true)]);
 }
 public async Task<IReadOnlyList<SourceImportDefinition>> ImportCatalogAsync(CancellationToken ct) {
  var license = await RequireLicense(ct); await RequireImportAccessAsync(license, ct);
  return SourceImportCatalog.Read(_configuration);
 }
 public async Task<ImportWorkbook> ImportWorkbookAsync(string module,string menu,string item,IFormFile file,int sheet,CancellationToken ct) {
  // Called only for its license, access and form checks; the definition is discarded.
  await ListImportAsync(module,menu,item,ct);
  return await ReadImportWorkbookAsync(file,sheet,ct);
 }
 static async Task<ImportWorkbook> ReadImportWorkbookAsync(IFormFile file,int sheet,CancellationToken ct) {
  if(file.Length>2*1024*1024 || file.Length==0 || Path.GetExtension(file.FileName).ToLowerInvariant() is not (".xls" or ".xlsx" or ".xlsb")) throw new ApiException(400,"import_workbook","Wybierz plik Excel XLS lub XLSX, maksymalnie 2 MB.");
  await using var source=file.OpenReadStream();
  using var buffer=new MemoryStream();
  var chunk=new byte[81_920];
  int read;
  while((read=await source.ReadAsync(chunk,ct))>0){
   // The declared length was checked above, but the streamed byte count is enforced again while
   // copying.
   if(buffer.Length+read>2*1024*1024) throw new ApiException(413,"import_workbook","Plik Excel przekracza 2 MB.");
   await buffer.WriteAsync(chunk.AsMemory(0,read),ct);
  }
  return ListImportWorkbook.Read(buffer.ToArray(),sheet,ct);
 }
 public Task<FormRecord> ListImportRowAsync(string module, string menu, string item, ListImportRowRequest request, CancellationToken ct)=>_openingDialogs.Begin(job=>ListImportRowCoreAsync(module,menu,item,request,job.Cancellation,job),db.SourceContinuationCancellation,ct);
 async Task<FormRecord> ListImportRowCoreAsync(string module,string menu,string item,ListImportRowRequest request,CancellationToken ct,SourceOpeningDialogs.Job job) {
  // Lets the dialog job re-check license and import access later with its own token.
  job.Revalidate=async token=>{var current=await RequireLicense(token);await RequireImportAccessAsync(current,token);};
  var definition=await ListImportAsync(module,menu,item,ct,request.AllFields);
  // Accepts 1–200 values, each non-null, at most 65,535 characters, and keyed by a field of the
  // definition. Hidden fields are therefore only mappable when AllFields is set.
  if (request.Values is not { Count:>=1 and <=200 } || request.Values.Any(p => p.Value is null || p.Value.Length>65535 || definition.Fields.All(f => f.Name!=p.Key))) throw new ApiException(400,"import_fields","Mapuj tylko dostępne pola źródłowego formularza.");
  return await LoadCoreAsync(definition.Module,definition.FormKey,"0",new(menu,item,module),request.Values,ct,job:job);
 }
 /// <summary>
 /// Blocks on async checks with GetAwaiter().GetResult(). It rejects projected or multi-tab targets
 /// before checking access.
 /// </summary>
 internal string ChooseListRow(XmlForm origin,Pascal.PascalHostCallSite site,IReadOnlyList<object?> arguments,System.Data.Common.DbConnection c,System.Data.Common.DbTransaction? tx,ConnectionInfo info,Licensing.LicenseStatus? license,Func<Navigation.NavigationInput,string?> answer,CancellationToken ct) { var source=NativeSourceSelection.Read(origin,arguments,site); var target=SelectionTarget(source,license,0,false); if(target.Projected||target.Tabs.Count>1) throw SelectionUnsupported("To okno wymaga wyboru złożonych wierszy."); RequireSelectionAccess(c,tx,info,target,ct).GetAwaiter().GetResult();db.RequireTableReadAccess(target.Table);
  // The caption is the first visible, shown list field whose last dotted segment is an existing
  // non-id column, so "firma.nazwa" gives "nazwa". It falls back to "id" when there is no such
  // field.
  var columns=new HashSet<string>(Columns(c,tx,info.Database,target.Table,ct).GetAwaiter().GetResult().Select(c=>c.Name),StringComparer.OrdinalIgnoreCase); var caption=target.List.Elements("field").Where(field=>(string?)field.Attribute("visible")!="false" && (string?)field.Attribute("show")!="false").Select(field=>((string?)field.Attribute("name")??"").Split('.').Last()).FirstOrDefault(name=>name!="id" && columns.Contains(name)) ??"id";
  // LIMIT 201 fetches one row past the 200 cap so that overflow can be detected. An empty filter
  // becomes 1=1.
  var filter=Navigation.NavigationPredicate.Compile((string?)target.Query.Attribute("where")??"",target.Table,[..columns]);var options=new List<Navigation.NavigationInputOption>();using(var cmd=DatabaseSession.Command(c,tx,$"SELECT `id`,{DatabaseSession.Identifier(caption)} FROM {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(target.Table)} AS {DatabaseSession.Identifier(target.Table)} WHERE {(filter.Sql.Length==0?"1=1":filter.Sql)} ORDER BY `id` LIMIT 201")){
   foreach(var p in filter.Parameters)RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(cmd.Parameters,p.Name,p.Value??DBNull.Value);
   // Rows whose id fails ValidPhysical are skipped, and a null caption shows the id instead.
   using var r=cmd.ExecuteReader();while(r.Read()){var value=Convert.ToString(r.GetValue(0),System.Globalization.CultureInfo.InvariantCulture)??"";if(Navigation.SourceListRow.ValidPhysical(value))options.Add(new(value,r.IsDBNull(1)?value:Web.Database.SqlTextValue.Value(r.GetValue(1),"nazwa pozycji wyboru","database_text_encoding")));}
  }
  // Only rows that passed ValidPhysical are counted toward the 200 cap.
  if(options.Count>200)throw new ApiException(422,"list_picker_limit","Lista wyboru zawiera ponad 200 pozycji. Zawęź jej zakres."){IsValidation=true};
  // The permission filter runs after the cap check, so hidden rows still count toward it.
  options=options.Where(row=>Database.PascalPermissionScope.Check(6,target.Table,row.Value)).ToList();
  // A null answer yields an empty string. An answer outside the offered options gives 409, and a
  // chosen row is re-verified before it is returned.
  var selected=answer(new(source.Caption,"Wybierz pozycję.","",options));if(selected is null)return"";if(options.All(row=>row.Value!=selected))throw new ApiException(409,"list_picker_changed","Wybrana pozycja nie jest dostępna.");RequireSelectionRow(c,tx,info,target,selected,ct).GetAwaiter().GetResult();return selected;
 }
 XmlForm MailContactForm()=>catalog.Get("02_dane_kontaktowe","dk_firmy:idfirma");
 static string MailContactEmail(string? value){var email=value?.Trim()??"";if(email.Length is < 3 or > 254 || email.Any(char.IsControl) || !email.Contains('@') || !MimeKit.MailboxAddress.TryParse(email,out var parsed) || parsed.Address!=email) throw new ApiException(400,"mail_contact_email","Wybierz pojedynczy, poprawny adres e-mail korespondenta.");return email.ToLowerInvariant();}
 /// <summary>
 /// Hashes the serialized XML, so formatting differences change the fingerprint.
 /// </summary>
 static string MenuFingerprint(XDocument source) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.ToString())));
}
