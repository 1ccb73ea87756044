/*
 * Builds attachment exports and maintenance data from the current SQL session: an in-memory ZIP
 * archive, a mail draft with Base64 files, the KSeF XML selection and its integrity metadata,
 * compatibility listing pages, per-attachment version hashes, and a soft-delete of one attachment
 * link. The archive and mail paths share one order of steps. First the item list is validated
 * against count and size limits. Next the attachment configuration is loaded and its storage is
 * checked. Only then is each file read through ReadAttachmentFileAsync. For KSeF exports,
 * ReadKsefArchiveFilesAsync supplies per-invoice metadata, SelectKsefArchiveFiles picks one file
 * per invoice, and WriteAttachmentArchiveAsync checks each XML against its stored digest.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Mail;

namespace RalroRen.Web.Database;

/// <summary>Operacje zbiorcze na załącznikach korzystające z bieżącej sesji SQL.</summary>
public sealed partial class DatabaseSession
{
    /// <summary>
    /// Limits are enforced before any file is read, using the stored Size values: the item count
    /// must not exceed maximumFiles, each size must lie in 0..AttachmentMaximumBytes, and the
    /// running total must stay within maximumBytes. For example, with maximumBytes 100, sizes 60
    /// and 50 fail on the second item. Passing a names map turns on KSeF mode.
    /// </summary>
    private async Task<AttachmentDownload> WriteAttachmentArchiveAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,AttachmentFtp ftp,CancellationToken token,List<AttachmentItem> files,IReadOnlyDictionary<string,KsefArchiveFiles>? names,int maximumFiles,long maximumBytes){var ksef=names!=null;if(files.Count>maximumFiles)throw new ApiException(413,"attachment_archive_limit","Wybierz mniej rekordów. Limit archiwum to 200 plików i 40 MB danych.");long archiveBytes=0;foreach(var item in files){if(item.Size<0||item.Size>AttachmentMaximumBytes)throw new ApiException(413,"attachment_size","Załącznik przekracza limit 20 MB.");archiveBytes+=item.Size;if(archiveBytes>maximumBytes)throw new ApiException(413,"attachment_archive_limit","Wybierz mniej rekordów. Limit archiwum to 200 plików i 40 MB danych.");AttachmentId(item.Id);AttachmentId(item.RecordId);}
// Storage settings are resolved and checked once for the whole batch, so an unsupported storage
// fails before the archive is started.
var settings=AttachmentConfiguration(await AttachmentConfigs(c,tx,info,false,token),info);AttachmentSupportedStorage(settings);
// The archive is built in memory with leaveOpen true, because ZipArchive writes its central
// directory only on dispose and the MemoryStream must stay readable afterwards. When the record's
// metadata matches the item and has a non-empty digest, the SHA-256 of the bytes in Base64url must
// equal it exactly. An empty digest skips the check.
using var output=new MemoryStream();using(var archive=new ZipArchive(output,ZipArchiveMode.Create,true)){foreach(var item in files){var file=await ReadAttachmentFileAsync(c,tx,info,ftp,item,settings,token,ksef);if(ksef&&names!.TryGetValue(item.RecordId,out var metadata)&&metadata.MatchesNumber(item)&&metadata.Digest.Length>0&&!string.Equals(WebEncoders.Base64UrlEncode(System.Security.Cryptography.SHA256.HashData(file.Bytes)),metadata.Digest,StringComparison.Ordinal))throw new ApiException(422,"attachment_ksef_integrity","Zapisany XML KSeF dla faktury ID "+item.RecordId+" ma inny skrót niż metadane. Pobierz go ponownie.");
// Entries are grouped under a RecordId folder and prefixed with the attachment Id, so equal file
// names cannot collide. Trailing dots and spaces are trimmed: RecordId "15", Id "7" and name "FA
// 1.xml. " give "15/7-FA 1.xml". Matched KSeF items use NumberName instead of the stored file
// name.
var entryName=ksef&&names!.TryGetValue(item.RecordId,out metadata)&&metadata.MatchesNumber(item)?metadata.NumberName:file.FileName;var entry=archive.CreateEntry(item.RecordId+"/"+item.Id+"-"+entryName.TrimEnd('.',' '),CompressionLevel.Fastest);await using var content=entry.Open();await content.WriteAsync(file.Bytes.AsMemory(),token);}}
return new(output.ToArray(),ksef?"zalaczniki-ksef.zip":"zalaczniki.zip");}

internal async Task<RecordAttachmentMailDraft> ReadAttachmentMailAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,string table,IReadOnlyList<string> ids,AttachmentFtp? ftp,CancellationToken token)
{
// The pre-check uses the stored sizes: at most GlobalSearchPerTable items, each within
// 0..15,000,000 bytes, and a sum of at most 15,000,000.
var (items,_)=await ReadAttachmentArchiveItemsAsync(c,tx,info,table,ids,GlobalSearchPerTable,false,token,false);if(items.Count>GlobalSearchPerTable||items.Any(item=>item.Size<0||item.Size>15000000L)||items.Sum(item=>item.Size)>15000000L)throw MailLimit();
var settings=AttachmentConfiguration(await AttachmentConfigs(c,tx,info,false,token),info);AttachmentSupportedStorage(settings);
// The byte limit is checked again against the lengths actually read, since the stored Size may
// differ from the file content. Ids are validated per item before each read.
var files=new List<Mail.MailFile>(items.Count);long bytes=0;foreach(var item in items){AttachmentId(item.Id);AttachmentId(item.RecordId);var file=await ReadAttachmentFileAsync(c,tx,info,ftp,item,settings,token,false);bytes+=file.Bytes.Length;if(bytes>15000000L)throw MailLimit();files.Add(new(file.FileName,Convert.ToBase64String(file.Bytes)));}
// Each draft gets a unique identifier made of "attachments-" and a 32-character GUID without
// hyphens.
return new("attachments-"+Guid.NewGuid().ToString("N"),"","Załączniki",files);}

private static ApiException MailLimit()=>new(413,"attachment_mail_limit","Wybierz do 20 załączników, łącznie do 15 MB.");

/// <summary>
/// Returns exactly one file per invoice key in names, or throws. Too many candidates overall counts
/// as ambiguous.
/// </summary>
private static List<AttachmentItem> SelectKsefArchiveFiles(IReadOnlyList<AttachmentItem> files,IReadOnlyDictionary<string,KsefArchiveFiles> names,int candidateLimit)
{
if(files.Count>candidateLimit)throw AmbiguousKsefAttachment();var byRecord=files.ToLookup(file=>file.RecordId,StringComparer.Ordinal);var selected=new List<AttachmentItem>(names.Count);
// A file whose number matches is preferred, and a file named exactly ReferenceName is the
// fallback. No candidate raises the missing-XML error for that invoice; two or more raise the
// ambiguity error.
foreach(var (id,match) in names){var candidates=byRecord[id].Where(match.MatchesNumber).ToArray();if(candidates.Length==0)candidates=[.. byRecord[id].Where(file=>file.FileName==match.ReferenceName)];if(candidates.Length==0)throw MissingKsefAttachment(id);if(candidates.Length!=1)throw AmbiguousKsefAttachment();selected.Add(candidates[0]);}
return selected;}

/// <summary>Odczytuje metadane zapisanych XML-i KSeF dla wybranych faktur.</summary>
private async Task<Dictionary<string,KsefArchiveFiles>> ReadKsefArchiveFilesAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,IReadOnlyList<string> ids,CancellationToken ct)
{
// The metadata table must expose id, invoice_id and status, plus at least one of the KSeF number
// and reference-number columns. Absent optional columns are read as NULL through KsefTextColumn.
await RequireTableAllowedAsync("dk_faktury_ksef",ct,true);var columns=await ReadUtilityColumnsAsync(c,tx,info.Database,"dk_faktury_ksef",ct);if(!new[]{"id","invoice_id","status"}.All(columns.ContainsKey)||(!columns.ContainsKey("invoice_ksef_number")&&!columns.ContainsKey("invoice_reference_number")))throw new ApiException(422,"attachment_ksef_schema","Brakuje lokalnych metadanych KSeF dla faktur.");
var table=Qualified(info.Database,"dk_faktury_ksef");var positions=ids.Select((_,i)=>"@invoice"+i.ToString()).ToArray();var query=Command(c,tx,$"SELECT k.invoice_id,{KsefTextColumn(columns,"invoice_ksef_number")},{KsefTextColumn(columns,"invoice_reference_number")},{KsefTextColumn(columns,"xml_sha256_digest")},k.status FROM {table} AS k INNER JOIN (SELECT MAX(id) AS id FROM {table} WHERE invoice_id IN ({string.Join(',',positions)}) GROUP BY invoice_id) AS latest ON latest.id=k.id WHERE k.status IN (30,38)");
try{for(var i=0;i<ids.Count;i++)RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(query.Parameters,positions[i],ids[i]);var result=new Dictionary<string,KsefArchiveFiles>(StringComparer.Ordinal);await using var reader=await query.ExecuteReaderAsync(ct);
// Rows with neither number nor reference are skipped. NumberName is set only for status 38 with a
// number and a non-empty digest, and it drops the first id.Length+1 characters of the number. For
// example, id "15" and number "15_ABC" give "ABC".
while(await reader.ReadAsync(ct)){var id=AttachmentTextValue(reader,0);var number=SqlTextValue.Requested(reader,1);var reference=SqlTextValue.Requested(reader,2);var digest=AttachmentTextValue(reader,3);if(number!=null||reference!=null)result.Add(id,new(number,reference,digest,number!=null&&digest.Length>0&&SqlTextValue.Value(reader.GetValue(4),"wartość tekstowa SQL","database_text_encoding")=="38"?number[(id.Length+1)..]:null));}
// Every requested invoice must end up in the result. The first one without an entry is reported,
// and the command is disposed even when reading fails.
var missing=ids.FirstOrDefault(id=>!result.ContainsKey(id));if(missing!=null)throw MissingKsefAttachment(missing);return result;}finally{if(query!=null) await query.DisposeAsync();}}

/// <summary>A column of the KSeF metadata row (alias k), or NULL where this database lacks it.</summary>
private static string KsefTextColumn(Dictionary<string,UtilityColumn> columns,string name)=>columns.ContainsKey(name)?"k."+QuoteIdentifier(name):"NULL";
private static ApiException MissingKsefAttachment(string id)=>new(422,"attachment_ksef_missing","Brakuje zapisanego XML KSeF dla faktury ID "+id+".");

/// <summary>Komunikat nie zawiera nazwy pliku ani danych rekordu.</summary>
private static ApiException AmbiguousKsefAttachment()=>new(422,"attachment_ksef_ambiguous","Znaleziono kilka kopii tego samego XML KSeF. Sprawdź załączniki wybranych faktur.");

/// <summary>
/// A revision is produced only for mode "2" with a RemoteDirectory that does not start with '/', or
/// for mode "0" with a PreviousLocalDirectory set; every other case gives null. The revision hashes
/// the JSON of the incoming revision together with both local directories, so a change to either
/// directory changes the result.
/// </summary>
private static string? CompatibilityRevision(string revision,AttachmentSettings settings)=>(settings.Mode=="2"&&!settings.RemoteDirectory.StartsWith('/')||settings.Mode=="0"&&settings.PreviousLocalDirectory!=null)?Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{revision,source=settings.LocalDirectory,previous=settings.PreviousLocalDirectory})))):null;

internal Task<AttachmentCompatibilityPage> CopyAttachmentCompatibilityAsync(IConfiguration configuration,AttachmentCompatibilityRequest request,AttachmentFtp ftp,bool copy,CancellationToken ct)
{
// AfterId is parsed with NumberStyles.None, so only plain digits are accepted; a sign, whitespace
// or separators are rejected with 400.
AttachmentExpected(request.Scope);if(!long.TryParse(request.AfterId,NumberStyles.None,CultureInfo.InvariantCulture,out var after))throw new ApiException(400,"attachment_compatibility_page","Nieprawidłowy numer strony wykazu plików.");
// One page of the listing (DatabaseSession.AttachmentRebuildScopes CompatibilityPageLoader): a preview reads it, a copy
// imports its files in the write transaction.
var loader=new CompatibilityPageLoader{session=this,request=request,copy=copy,after=after,ftp=ftp};
return copy?MutateAsync(configuration,loader.LoadAsync,true,ct):QueryAsync(loader.LoadAsync,ct);
}

/// <summary>
/// Returns null for an invalid table, an irregular or over-240-character name, or a non-numeric
/// owner or extra. A zero owner is allowed only for a non-gallery "notable". For table "orders",
/// owner "12", extra "5" and name "a.pdf", the result is ("orders-12/a.pdf", "orders-12-0/a.pdf",
/// 5). The gallery form gives "gallery/orders-12-5/a.pdf" twice, with -1.
/// </summary>
private static AttachmentCompatibilityFile? CompatibilityFile(bool gallery,string table,string owner,string name,string extra)=>!FormCatalog.ValidIdentifier(table)||!SourceAttachmentFileNames.Regular(name)||name.Length>240||!long.TryParse(owner,NumberStyles.None,CultureInfo.InvariantCulture,out var parent)||(parent==0&&(gallery||table!="notable"))||!long.TryParse(extra,NumberStyles.None,CultureInfo.InvariantCulture,out var row)?null:gallery?new($"gallery/{table}-{parent.ToString(CultureInfo.InvariantCulture)}-{row.ToString(CultureInfo.InvariantCulture)}/{name}",$"gallery/{table}-{parent.ToString(CultureInfo.InvariantCulture)}-{row.ToString(CultureInfo.InvariantCulture)}/{name}",-1):new($"{table}-{parent.ToString(CultureInfo.InvariantCulture)}/{name}",$"{table}-{parent.ToString(CultureInfo.InvariantCulture)}-0/{name}",row);

internal async Task<IReadOnlyDictionary<string,string>> AttachmentDeleteVersionsAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,IReadOnlyList<string> ids,CancellationToken ct)
{
await AttachmentContext(c,tx,info,null,ct);var result=await AttachmentDeleteVersionsCore(c,tx,info,ids,ct);return result;}

private async Task<IReadOnlyDictionary<string,string>> AttachmentDeleteVersionsCore(DbConnection c,DbTransaction tx,ConnectionInfo info,IReadOnlyList<string> ids,CancellationToken ct)
{
// At most 50 ids per call. An empty list returns an empty map without querying.
if(ids.Count>50)throw new ApiException(422,"attachment_versions_limit","Lista załączników przekracza limit strony.");var result=new Dictionary<string,string>(StringComparer.Ordinal);if(ids.Count==0)return result;foreach(var id in ids)AttachmentId(id);
var columns=new[]{"id","rel_type","id_rel","idrec","adres","nazwa","wielkosc","podkatalog","modyf_time","deleted_time"};var version="UPPER(SHA2(CONCAT("+string.Join(",",columns.Select(name=>$"IFNULL(CONCAT('v',HEX({Identifier(name)})),'n'),'|'"))+"),256))";
// Deleted rows are excluded, so ids that are absent from the result are either deleted or unknown.
// The owner record is idrec when it is positive, and id_rel otherwise.
await using var command=Command(c,tx,"SELECT id,rel_type,"+version+",CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END FROM "+Qualified(info.Database,"dk_attachments")+" WHERE deleted_time IS NULL AND id IN ("+string.Join(',',ids.Select((_,i)=>"@i"+i.ToString()))+")");
for(var i=0;i<ids.Count;i++)RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(command.Parameters,"@i"+i.ToString(),ids[i]);var owners=new HashSet<string>(StringComparer.OrdinalIgnoreCase);await using(var reader=await command.ExecuteReaderAsync(ct)){
while(await reader.ReadAsync(ct)){result.Add(Convert.ToString(reader.GetValue(0),CultureInfo.InvariantCulture)!,SqlTextValue.Read(reader,2));var table=SqlTextValue.Read(reader,1);if(!IsUnassignedAttachment(table,Convert.ToString(reader.GetValue(3),CultureInfo.InvariantCulture)??""))owners.Add(table);}}
// Each distinct owner table is checked once, after the reader is disposed. Unassigned attachments
// add no table check.
foreach(var table in owners)await RequireTableAllowedAsync(table,ct,true);return result;}

internal async Task<bool> UnlinkAttachmentInTransactionAsync(FormCatalog catalog,string id,AttachmentOperationRequest request,DbConnection c,DbTransaction tx,ConnectionInfo info,CancellationToken ct,Func<Task>? before=null)
{
// ExpectedRevision may be null, but when given it must be exactly 64 uppercase hex characters.
// Context, engine, media access and owner checks all run before the row is read.
AttachmentExpected(request.Scope);AttachmentId(id);var form=AttachmentForm(catalog,request.Target);var expected=request.ExpectedRevision;if(expected!=null&&!System.Text.RegularExpressions.Regex.IsMatch(expected,"\\A[A-F0-9]{64}\\z",System.Text.RegularExpressions.RegexOptions.CultureInvariant|System.Text.RegularExpressions.RegexOptions.NonBacktracking))throw new ApiException(400,"attachment_revision","Odśwież listę załączników przed zmianą.");await AttachmentContext(c,tx,info,request.Scope,ct);await AttachmentEngine(c,tx,info,GalvenoAttachmentTable,ct);var media=await MediaObjectAccess(c,tx,info,catalog,request.Target,"attachment",true,ct);if(form!=null)await AttachmentOwner(c,tx,info,form,request.Target.RecordId,true,ct);
// The revision is checked again after the before callback, so a change made during it is still
// detected before the update runs.
AttachmentItem item;await using(var query=AttachmentQuery(c,tx,info,request.Target,form,id,true,media,null,false,true)){await using var reader=await query.ExecuteReaderAsync(ct);if(!await reader.ReadAsync(ct))throw AttachmentMissing();item=AttachmentRow(reader);}var unassigned=IsUnassignedAttachment(item.Table,item.RecordId);if(!unassigned)await RequireTableAllowedAsync(item.Table,ct,true);var revision=new RevisionCheckContext{request=request,Session=this,c=c,tx=tx,info=info,id=id,ct=ct};await revision.CheckRevisionAsync();if(before!=null){await before();await revision.CheckRevisionAsync();}
// The row is only marked deleted, not removed. The deleted_time IS NULL condition makes a second
// unlink affect no rows.
await using var update=Command(c,tx,"UPDATE "+Qualified(info.Database,GalvenoAttachmentTable)+" SET deleted_time=UTC_TIMESTAMP(),modyf_id_users=@uid,modyf_time=@time WHERE id=@id AND deleted_time IS NULL");
RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(update.Parameters,"@id",id);RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(update.Parameters,"@uid",request.Scope.UserId);var columns=await ReadUtilityColumnsAsync(c,tx,info.Database,GalvenoAttachmentTable,ct);RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(update.Parameters,"@time",AttachmentTime(columns,"modyf_time"));
// Anything other than exactly one updated row is reported as missing. The change is logged against
// the owner record, or against the attachment itself when it is unassigned.
if(await update.ExecuteNonQueryAsync(ct)!=1)throw AttachmentMissing();await RecordMediaChange(c,tx,info,unassigned?GalvenoAttachmentTable:item.Table,unassigned?id:item.RecordId,GalvenoAttachmentTable,id,"Usunięto powiązanie załącznika "+item.Name,false,true,ct);return true;}

/// <summary>
/// Metadata is available only for a saved owner form target. The read runs through QueryAsync and
/// returns just the Snapshot part of the context.
/// </summary>
public Task<AttachmentMetadataSnapshot> ReadAttachmentMetadataAsync(FormCatalog catalog,string id,AttachmentMetadataRequest request,CancellationToken ct=default){AttachmentId(id);if(AttachmentForm(catalog,request.Target)==null)throw new ApiException(400,"attachment_target","Wybierz zapisany rekord właściciela.");return QueryAsync(async(c,tx,info,token)=>(await AttachmentMetadataContext(catalog,id,request.Scope,request.Target,c,tx,info,false,token)).Snapshot,ct);}
}
