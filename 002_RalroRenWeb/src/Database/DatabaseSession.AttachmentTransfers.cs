/*
 * Handles adding, downloading and unlinking attachment rows for the database session, plus the
 * checks and storage settings those operations share. Uploads all end in
 * AddAttachmentInTransactionAsync, either inside a MutateAsync transaction or inside a caller's
 * open transaction. A download runs in a fixed order: it checks the scope and session identity,
 * then permissions and the owner record, then binds the read scope, loads the metadata row and
 * checks its size, and only then reads the bytes from the dane column or from media storage. The
 * helpers rely on the session fields _applicationSession, _schemaConfiguration and _programs.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using MySqlConnector;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// An unassigned upload has no target and no form, so it reaches the shared insert with a null
    /// owner and only the request's scope, name, category and description.
    /// </summary>
    public Task<AttachmentItem> AddUnassignedAttachmentAsync(IConfiguration configuration,FormCatalog catalog,AttachmentFtp ftp,UnassignedAttachmentUploadRequest request,string fileName,byte[] bytes,CancellationToken ct=default)=>UploadAttachmentAsync(configuration,catalog,ftp,new(request.Scope,null,request.Name,request.Category,request.Description),null,fileName,bytes,ct);
    /// <summary>
    /// Opens its own transaction through MutateAsync and passes the same connection, transaction
    /// and connection info to the shared insert.
    /// </summary>
    private Task<AttachmentItem> UploadAttachmentAsync(IConfiguration configuration,FormCatalog catalog,AttachmentFtp ftp,AttachmentUploadRequest request,XmlForm? form,string fileName,byte[] bytes,CancellationToken ct)=>MutateAsync(configuration,(c,transaction,info,token)=>AddAttachmentInTransactionAsync(c,transaction,info,catalog,ftp,request,form,fileName,bytes,token),true,ct);
    /// <summary>
    /// Runs inside the caller's transaction, so the insert commits or rolls back with the caller's
    /// work. The name is built from owner and number: owner "15" with number "A1" gives
    /// "15-A1.xml". Both the display name and the file name use it, and the row is stored
    /// non-public with an empty category and description.
    /// </summary>
    internal Task<AttachmentItem> AddKsefXmlAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,FormCatalog forms,AttachmentFtp ftp,AttachmentScope scope,XmlForm form,string ownerId,string number,byte[] bytes,CancellationToken ct){
        var name=ownerId+"-"+number+".xml";
        return AddAttachmentInTransactionAsync(c,tx,info,forms,ftp,new(scope,new(form.Module,form.Key,ownerId,null),name,"","") { Public=false },form,name,bytes,ct,sourceCollector:true,allowReadOnlyViewer:false);
    }
    /// <summary>
    /// Works like AddKsefXmlAsync, except the caller's file name is used unchanged as both the name
    /// and the file name.
    /// </summary>
    internal Task<AttachmentItem> AddCruWithdrawalJsonAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,FormCatalog forms,AttachmentFtp ftp,AttachmentScope scope,XmlForm form,string ownerId,string fileName,byte[] bytes,CancellationToken ct)=>AddAttachmentInTransactionAsync(c,tx,info,forms,ftp,new(scope,new(form.Module,form.Key,ownerId,null),fileName,"","") { Public=false },form,fileName,bytes,ct,sourceCollector:true,allowReadOnlyViewer:false);
    /// <summary>
    /// Inserts run one at a time in input order, so the results line up index by index with
    /// documents. The photo replay key is passed only when read-only viewers are not allowed. An
    /// exception stops the loop and leaves any earlier inserts to the caller's transaction.
    /// </summary>
    internal async Task<IReadOnlyList<AttachmentItem>> AddPhotoAttachmentsInTransactionAsync(DbConnection connection,DbTransaction? transaction,ConnectionInfo info,FormCatalog forms,AttachmentFtp ftp,AttachmentScope scope,AttachmentTarget target,XmlForm form,IReadOnlyList<GalleryUploadPart> documents,CancellationToken ct,bool allowReadOnlyViewer)
    {
        var results=new List<AttachmentItem>(documents.Count);
        foreach(var document in documents)results.Add(await AddAttachmentInTransactionAsync(connection,transaction,info,forms,ftp,new(scope,target,document.Title,"",document.Description),form,document.FileName,document.Bytes,ct,sourceCollector:true,allowReadOnlyViewer:allowReadOnlyViewer,photoReplayKey:allowReadOnlyViewer?null:document.PhotoReplayKey));
        return results;
    }
    /// <summary>
    /// Scope, id and target are checked before a query opens, so malformed input fails without
    /// touching the database. The in-transaction method repeats these checks because it can also be
    /// called directly.
    /// </summary>
    public Task<AttachmentDownload> DownloadAttachmentAsync(FormCatalog catalog,AttachmentFtp ftp,string id,AttachmentOperationRequest request,CancellationToken ct=default,bool originalFileName=false){
        AttachmentExpected(request.Scope);AttachmentId(id);var form=AttachmentForm(catalog,request.Target);
        return QueryAsync(async(c,tx,info,token)=>await DownloadAttachmentInTransactionAsync(catalog,ftp,id,request,c,tx,info,token,originalFileName),ct);
    }
    internal async Task<AttachmentDownload> DownloadAttachmentInTransactionAsync(FormCatalog catalog,AttachmentFtp ftp,string id,AttachmentOperationRequest request,DbConnection c,DbTransaction? tx,ConnectionInfo info,CancellationToken token,bool originalFileName=false)
    {
        AttachmentExpected(request.Scope);AttachmentId(id);
        // A target without a catalog is rejected with 422. Without a target, form stays null and
        // the owner record check is skipped.
        var form=request.Target==null?null:AttachmentForm(catalog??throw new ApiException(422,"attachment_target","Brakuje katalogu źródłowego formularza."),request.Target);
        var context=await AttachmentContext(c,tx,info,request.Scope,token,target:request.Target);
        LegacyMediaObject? media=request.Target==null?null:await MediaObjectAccess(c,tx,info,catalog!,request.Target!,"attachment",false,token);
        // Exporting a file from a native editor requires the attachment save permission.
        if(request.Target?.NativeEditor!=null&&!await CheckPascalPermissionAsync(c,tx,info,5,GalvenoAttachmentTable,id,token))throw new ApiException(403,"attachment_export_forbidden","Nie masz prawa zapisania pliku załącznika.");
        // Unlocked check: the owner must exist in its form table and must not be in the trash.
        if(form!=null)await AttachmentOwner(c,tx,info,form,request.Target!.RecordId,false,token);
        // Bind the read scope to the supplied source row before loading any attachment bytes.
        if(request.Target?.NativeEditor==null)media=await BindAttachmentReadScope(c,tx,info,media,form,request.Target,token);
        // The row must match the id and the bound target or media. If no row comes back, the
        // caller gets the same 404 whether the attachment is missing, deleted or belongs to
        // another record.
        using var query=AttachmentQuery(c,tx,info,request.Target!,form,id,false,media);
        AttachmentItem item;using(var reader=await query.ExecuteReaderAsync(token)){if(!await reader.ReadAsync(token))throw AttachmentMissing();item=AttachmentRow(reader);}
        // Unassigned attachments live under the notable type, so the table-allowance check applies
        // only to attachments with a real owner table.
        if(!IsUnassignedAttachment(item.Table,item.RecordId))await RequireTableAllowedAsync(item.Table,token,true);
        // Metadata size is checked before any bytes are loaded, so a negative or oversized size
        // never reaches storage.
        if(item.Size<0||item.Size>AttachmentMaximumBytes)throw new ApiException(413,"attachment_size","Załącznik przekracza limit 20 MB.");
        // Only storage modes 0 to 3 are accepted, and the settings are then validated without
        // requiring a password.
        var settings=AttachmentConfiguration(await AttachmentConfigs(c,tx,info,false,token),info);AttachmentSupportedStorage(settings);
        return await ReadAttachmentFileAsync(c,tx,info,ftp,item,settings,token,originalFileName);
    }
    private static async Task<AttachmentDownload> ReadAttachmentFileAsync(DbConnection c,DbTransaction? tx,ConnectionInfo info,AttachmentFtp ftp,AttachmentItem item,AttachmentSettings settings,CancellationToken token,bool originalFileName=false)
    {
        byte[] data;
        // Mode "1" keeps file bytes in the dane column. The OCTET_LENGTH filter makes an oversized
        // blob come back as no value, and that is reported as missing data instead of being
        // loaded.
        if(settings.Mode=="1")
        {
            using var query=Command(c,tx,"SELECT dane FROM "+Qualified(info.Database,GalvenoAttachmentTable)+" WHERE id=@id AND OCTET_LENGTH(dane)<=@max");
            BusinessDb.AddWithValue(query.Parameters,"@id",item.Id);BusinessDb.AddWithValue(query.Parameters,"@max",AttachmentMaximumBytes);
            if(await query.ExecuteScalarAsync(token) is not byte[] stored)throw new ApiException(422,"attachment_data_missing","Baza nie zawiera kompletnego pliku załącznika.");
            // Stored bytes must match the metadata size exactly, so a truncated or stale blob is
            // rejected.
            if(stored.Length!=item.Size)throw new ApiException(422,"attachment_size","Rozmiar danych załącznika nie zgadza się z metadanymi.");
            data=stored;
        }
        else
        {
            // Other modes read from media storage. Two folder forms are passed together with the
            // expected size: table "notable", record "0" and file "a.pdf" give "notable-0/a.pdf"
            // and "notable-0-0/a.pdf".
            data=await ReadMedia(settings,ftp,item.Table+"-"+item.RecordId+"/"+AttachmentPaths.File(item.FileName),item.Table+"-"+item.RecordId+"-0/"+AttachmentPaths.File(item.FileName),item.Size,token);
        }
        // By default the display name is used, falling back to the stored file name when it is
        // blank.
        var downloadName=originalFileName?item.FileName:item.Name;
        if(string.IsNullOrWhiteSpace(downloadName))downloadName=item.FileName;
        // The stored file's extension is added when the name has none. "Umowa 1/2" with file
        // "x.pdf" becomes "Umowa 1/2.pdf", and the next step turns it into "Umowa 1_2.pdf".
        if(!Path.HasExtension(downloadName))downloadName+=Path.GetExtension(item.FileName);
        downloadName=new string(downloadName.Select(ch=>Path.GetInvalidFileNameChars().Contains(ch)?'_':ch).ToArray()).Trim();
        // A name over 240 characters is cut to its first 220 characters plus the stored file's
        // extension.
        if(downloadName.Length>240)downloadName=downloadName[..220]+Path.GetExtension(item.FileName);
        return new(data,AttachmentPaths.File(downloadName));
    }
    /// <summary>
    /// Validates before opening the transaction, then runs the unlink inside MutateAsync.
    /// </summary>
    public Task<bool> UnlinkAttachmentAsync(IConfiguration configuration,FormCatalog catalog,string id,AttachmentOperationRequest request,CancellationToken ct=default){AttachmentExpected(request.Scope);AttachmentId(id);var form=AttachmentForm(catalog,request.Target);return MutateAsync(configuration,async(c,transaction,info,token)=>await UnlinkAttachmentInTransactionAsync(catalog,id,request,c,transaction,info,token),true,ct);}
    /// <summary>
    /// Native-editor targets are checked against the connection, while every other target needs the
    /// administration identity. Both then need the attachment table to be allowed. The scope is
    /// rebuilt from the connection time, the user and the login time, and any difference from the
    /// client's scope means a 409. The table must have all 17 listed columns and a primary key made
    /// only of id. observeSchema receives the column map for callers that need the column types.
    /// </summary>
    private async Task<AttachmentScope> AttachmentContext(DbConnection c, DbTransaction? tx, ConnectionInfo info, AttachmentScope expected, CancellationToken ct, Action<Dictionary<string,UtilityColumn>>? observeSchema = null, AttachmentTarget? target = null)
    {
        if(target?.NativeEditor!=null)ValidateNativeAttachment(target,info);else await RequireAdministrationIdentityAsync(c,tx,info,ct,true);await RequireTableAllowedAsync(GalvenoAttachmentTable,ct,true);
        var scope=new AttachmentScope(info.ConnectedAt,_applicationSession!.User.Id,_applicationSession.LoggedInAt);if(expected!=null&&expected!=scope)throw new ApiException(409,"attachment_scope","Połączenie lub użytkownik zmienił się. Otwórz załączniki ponownie.");
        var schema=await ReadUtilityColumnsAsync(c,tx,info.Database,GalvenoAttachmentTable,ct);
        if(!new[]{"id","rel_type","id_rel","idrec","nazwa","adres","wielkosc","kategoria","opis","dane","deleted_time","add_id_users","add_time","modyf_id_users","modyf_time","publiczny","podkatalog"}.All(schema.ContainsKey))throw new ApiException(422,"attachment_schema","Brakuje źródłowych pól dk_attachments. Zaloguj się ponownie, aby sprawdzić strukturę modułu 00_system.");
        var key=await ReadPrimaryKeyAsync(c,tx,info.Database,GalvenoAttachmentTable,ct);if(key.Count!=1||key[0]!="id")throw new ApiException(422,"attachment_schema","Załączniki wymagają klucza głównego id.");
        observeSchema?.Invoke(schema);
        return scope;
    }
    /// <summary>
    /// Validates the owner id and table, and when locked also calls AttachmentEngine and adds FOR
    /// UPDATE. The table must be a base table keyed only by id. Active rows are filtered on
    /// row_status when that column exists, otherwise on deleted_time, otherwise not at all. A
    /// missing row gives a 404 naming the table, id and form.
    /// </summary>
    private async Task AttachmentOwner(DbConnection c,DbTransaction? tx,ConnectionInfo info,XmlForm form,string id,bool locked,CancellationToken ct){AttachmentOwnerId(id);await RequireTableAllowedAsync(form.Table,ct,true);if(locked)await AttachmentEngine(c,tx,info,form.Table,ct);var tables=await ReadCatalogAsync(c,tx,info.Database,ct,[form.Table]);if(!tables.Any(t=>t.Name==form.Table&&t.Kind=="BASE TABLE"))throw new ApiException(422,"attachment_owner_table","Załącznik wymaga tabeli źródłowego rekordu.");var key=await ReadPrimaryKeyAsync(c,tx,info.Database,form.Table,ct);if(key.Count!=1||key[0]!="id")throw new ApiException(422,"attachment_owner_key","Rekord wymaga pojedynczego klucza id.");var schema=await ReadUtilityColumnsAsync(c,tx,info.Database,form.Table,ct);var active=schema.ContainsKey("row_status")?" AND IFNULL(row_status,0)>=0":schema.ContainsKey("deleted_time")?" AND deleted_time IS NULL":"";using var query=Command(c,tx,"SELECT id FROM "+Qualified(info.Database,form.Table)+" WHERE id=@id"+active+(locked?" FOR UPDATE":""));BusinessDb.AddWithValue(query.Parameters,"@id",id);if(await query.ExecuteScalarAsync(ct)==null)throw new ApiException(404,"attachment_owner_missing","Brak aktywnego rekordu dla galerii lub załączników. Tabela: "+form.Table+"; ID: "+id+"; formularz: "+form.Module+"/"+form.Key+". Rekord nie istnieje lub znajduje się w koszu. Odśwież listę i otwórz rekord ponownie.");}
    /// <summary>
    /// Without a target there is no form. The owner id is checked before the catalog lookup.
    /// </summary>
    private static XmlForm? AttachmentForm(FormCatalog catalog,AttachmentTarget? target){if(target==null)return null;AttachmentOwnerId(target.RecordId);return catalog.Get(target.Module,target.FormKey);}
    /// <summary>
    /// Zero or a negative id such as "-3" counts as an unsaved record (422). "+5" passes this check
    /// but then fails AttachmentId, which allows no sign, and gets a 400.
    /// </summary>
    private static void AttachmentOwnerId(string id){if(long.TryParse(id,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var parsed)&&parsed<=0)throw new ApiException(422,"attachment_owner_unsaved","Zapisz rekord, aby korzystać z załączników.");AttachmentId(id);}
    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign or whitespace: "007" passes as 7, while
    /// "12 " and "0" are rejected.
    /// </summary>
    private static void AttachmentId(string id){if(!long.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out var parsed)||parsed<=0)throw new ApiException(400,"attachment_id","Załączniki wymagają zapisanego rekordu z dodatnim ID.");}
    /// <summary>
    /// Rejects null, text over the maximum length, and any embedded NUL character.
    /// </summary>
    private static void AttachmentText(string value,int maximum){if(value==null||value.Length>maximum||value.Contains('\0'))throw new ApiException(400,"attachment_text","Nazwa, kategoria lub opis załącznika są za długie.");}
    private static ApiException AttachmentMissing()=>new(404,"attachment_missing","Załącznik nie istnieje, został usunięty lub nie należy do wybranego rekordu.");
    // An attachment without an owner record is kept under the notable type with record 0.
    private static bool IsUnassignedAttachment(string table,string recordId)=>table=="notable"&&recordId=="0";
    private static void AttachmentExpected(AttachmentScope scope){if(scope==null)throw new ApiException(400,"attachment_scope_required","Otwórz załączniki lub ustawienia przed wykonaniem operacji.");}
    /// <summary>
    /// Returns the current UTC DateTime for datetime, timestamp or date columns. For any other
    /// type, or a column missing from the schema, it returns Unix seconds.
    /// </summary>
    private static object AttachmentTime(Dictionary<string,UtilityColumn> schema,string field)=>schema.TryGetValue(field,out var info)&&(info.Type is "datetime" or "timestamp"or "date")?DateTime.UtcNow:DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static void AttachmentSupportedStorage(AttachmentSettings settings){if(settings.Mode is not ("0" or "1" or "2" or "3"))throw new ApiException(422,"attachment_storage","W Ustawienia → Załączniki wybierz katalog lokalny lub współdzielony albo FTP. Dyski chmurowe wymagają adaptera autoryzacji dostawcy.");settings.Validate(false);}
    /// <summary>
    /// A null new password keeps the previous one. In mode "2", a changed host, port or username
    /// requires a new password, so an old secret is never reused for another server.
    /// </summary>
    private static AttachmentSettings WithAttachmentPassword(AttachmentSettings previous,AttachmentSettings next){if(next.Password!=null)return next;if(next.Mode=="2"&&(previous.Host!=next.Host||previous.Port!=next.Port||previous.Username!=next.Username))throw new ApiException(400,"attachment_password_required","Po zmianie serwera lub loginu wpisz hasło do nowego połączenia.");return next with{Password=previous.Password};}
    private AttachmentSettings AttachmentConfiguration(Dictionary<string,string> values,ConnectionInfo info)
    {
        // Mode defaults to "0", where the local directory and a previous directory come from
        // LegacyAttachmentDirectory. The program id falls back to 63 when none is selected. Other
        // modes use zalaczniki_katalog and have no previous directory.
        var mode=values.GetValueOrDefault("zalaczniki","0");
        (string direct,string? previous) local=mode=="0"?LegacyAttachmentDirectory.ResolveForProduct(info,_schemaConfiguration,_programs?.SelectedId??63):(values.GetValueOrDefault("zalaczniki_katalog",""),(string?)null);
        // A missing or unparsable port becomes 21. The two remote directory parts are joined and
        // backslashes are turned into forward slashes. TLS is on only for "1", and verification is
        // on unless the value is "0".
        var hasPort=int.TryParse(values.GetValueOrDefault("zalaczniki_port"),out var port);
        return new()
        {
            Mode=mode,Host=values.GetValueOrDefault("zalaczniki_ftp",""),Port=hasPort?port:21,Username=values.GetValueOrDefault("zalaczniki_uzytkownik",""),
            Password=values.GetValueOrDefault("zalaczniki_haslo",""),RemoteDirectory=(values.GetValueOrDefault("zalaczniki_katalogzdalny","")+values.GetValueOrDefault("zalaczniki_katalogzdalny_zal","")).Replace('\\','/'),
            LocalDirectory=local.direct,PreviousLocalDirectory=local.previous,Tls=values.GetValueOrDefault("g5_zalaczniki_ftps")=="1",Verify=values.GetValueOrDefault("weryfikuj_zalaczniki","1")!="0"
        };
    }
    /// <summary>
    /// Reads the same attachment settings but forces FTP mode "2", whatever mode is configured.
    /// </summary>
    internal async Task<AttachmentSettings> ReadShopFileFtpAsync(DbConnection connection,DbTransaction? transaction,ConnectionInfo info,CancellationToken ct){var values=await AttachmentConfigs(connection,transaction,info,false,ct);return AttachmentConfiguration(values,info) with{Mode="2"};}
    /// <summary>
    /// Keys are sorted ordinally and written as key=value lines joined by newlines, then hashed
    /// with SHA-256 into uppercase hex. {b=2,a=1} hashes "a=1\nb=2", so input order does not
    /// matter, but any changed key or value changes the result.
    /// </summary>
    private static string AttachmentRevision(Dictionary<string,string> values)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',values.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key+"="+p.Value)))));
}
