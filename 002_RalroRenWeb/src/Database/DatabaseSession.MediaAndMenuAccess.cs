/*
 * Resolves and enforces access for attachment media and menu visibility, and opens a target
 * database with optional SQL Server creation. MediaObjectAccess turns an attachment target into a
 * LegacyMediaObject, or null, after form, permission and condition checks. MediaContractor
 * resolves the contractor ID, and the upload, read and delete helpers route bytes to FTP or a
 * local directory by the settings mode. RequireMenuActor decides the administrator flag that
 * ReadMenuAccessState uses to combine profile baseline rows with menu rows from dk_permopt, all on
 * the caller's connection and transaction.
 */
using System.Collections.Concurrent;
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using System.Data;
using System.Text.Json;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Schema;
using Microsoft.Data.Sqlite;
using System.Data.Odbc;
using System.Data.Common;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using System.Numerics;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Takes one of three paths: a native editor grant, a target with no source identity (null, but
    /// galleries are rejected), or a layout action matched by source identity and kind.
    /// </summary>
    private async Task<LegacyMediaObject?> MediaObjectAccess(DbConnection c,DbTransaction tx,ConnectionInfo info,FormCatalog forms,AttachmentTarget? target,string kind,bool write,CancellationToken ct)
    {
        SourceAttachmentEditorGrant? native=target?.NativeEditor;
        if(native is not null)
        {
            ValidateNativeAttachment(target!,info);
            var owner=forms.Get(target!.Module,target.FormKey);
            // The grant stays usable only for plain attachments whose owner form still maps to the
            // editor's owner table; otherwise it is reported as expired.
            if(kind!="attachment"||target.SourceIdentity is not null||owner.Table!=native.Editor.OwnerTable)throw new ApiException(409,"attachment_editor_expired","Zmienił się formularz właściciela załącznika.");
            await RequireTableAllowedAsync(native.Editor.Table,ct,true);
            // Access passes if either the owner record or the attachment row itself passes the
            // permission check, so only failing both gives a 403.
            if(!await CheckPascalPermissionAsync(c,tx,info,6,owner.Table,target.RecordId,ct)&&!await CheckPascalPermissionAsync(c,tx,info,6,GalvenoAttachmentTable,native.Editor.AttachmentId,ct))throw new ApiException(403,"attachment_editor_forbidden","Nie masz prawa odczytu załączników tego rekordu.");
            return new LegacyMediaObject(native.Editor.Table,"0",false,false,null,0,[]){ContractorToken=native.Editor.ContractorToken};
        }
        if(target?.SourceIdentity is null)
        {
            if(kind=="gallery") throw new ApiException(400,"gallery_object","Wybierz galerię w źródłowym formularzu.");
            return null;
        }
        var layout=new LegacyFormLayoutCatalog(forms).Get(target.Module,target.FormKey);
        // SingleOrDefault throws if two actions share the same source identity and kind, so the
        // match must be unique.
        var action=layout.Actions.SingleOrDefault(a=>a.SourceIdentity==target.SourceIdentity&&a.Kind==kind);
        // Every condition attribute must be known to NavigationConditions; a single unknown one
        // rejects the whole action.
        if(action is null||!action.Supported||action.Hidden||action.Conditions.Any(h=>!NavigationConditions.Known(new(h.Attribute,h.Value))))throw new ApiException(422,"media_object","Obiekt nie należy do formularza albo wymaga nieobsługiwanych parametrów.");
        if(action.Conditions.Count>0)
        {
            // Conditional actions cannot be checked without the licence service, so they are
            // refused rather than allowed.
            if(_licenses is null)throw new ApiException(422,"media_conditions","Nie można zweryfikować warunków galerii.");
            var requirements=action.Conditions.Select(j=>new NavigationCondition(j.Attribute,j.Value)).ToArray();
            // Child tables and permissions are read only for the layout's table and these
            // requirements; Rejection combines them with the licence status, and a non-null
            // message becomes the 403 text.
            var tables=await ReadChildCatalogAsync(c,tx,info.Database,requirements,[layout.Table],ct);
            var permissions=await ReadNavigationPermissionContextAsync(c,tx,info.Database,tables,_applicationSession!.User.Id,ct,requirements);
            var rejection=NavigationConditions.Rejection(requirements,await _licenses.StatusAsync(ct),permissions);
            if(rejection is not null)throw new ApiException(403,"media_conditions",rejection);
        }
        // The photo field parsed from the action attributes is always cleared on this path.
        var result=LegacyMediaObject.Parse(kind,layout.Table,action.Attributes)with{PhotoField=null};
        // Read-only objects can still be read; only write requests are refused.
        if(write&&result.ReadOnly)throw new ApiException(403,"media_read_only","Obiekt XML działa w trybie podglądu.");
        return result;
    }
    private static string RemoteMedia(AttachmentSettings settings,string relative)=>AttachmentPaths.RemoteFile(AttachmentPaths.RemoteRoot(settings.RemoteDirectory),relative);
    /// <summary>
    /// Returns the contractor ID as a canonical decimal string: an empty expression or empty field
    /// value gives "0", a numeric literal is returned directly, and anything else is read as a
    /// field reference on the owner record.
    /// </summary>
    private async Task<string> MediaContractor(DbConnection c,DbTransaction tx,ConnectionInfo info,string table,string owner,string? expression,CancellationToken ct)
    {
        if(String.IsNullOrEmpty(expression))return "0";
        // NumberStyles.None rejects signs, spaces and separators, and reformatting normalizes the
        // text, so "007" comes back as "7".
        if(Int64.TryParse(expression,NumberStyles.None,CultureInfo.InvariantCulture,out var constant))return constant.ToString(CultureInfo.InvariantCulture);
        // The field name is the text between the first two characters and the last one of the
        // expression.
        string field=expression[2..^1];
        var columns=await ReadUtilityColumnsAsync(c,tx,info.Database,table,ct);
        // The name must be a valid identifier and an existing column before it is spliced into
        // SQL, since identifiers cannot be passed as parameters.
        if(!FormCatalog.ValidIdentifier(field)||!columns.ContainsKey(field))throw new ApiException(422,"attachment_contractor","id_kon w XML wskazuje brakujące pole rekordu.");
        await using var ownerCommand=Command(c,tx,$"SELECT {QuoteIdentifier(field)} FROM {Qualified(info.Database,table)} WHERE id=@id");
        ownerCommand.Parameters.AddWithValue("@id",owner);
        var value=Convert.ToString(await ownerCommand.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture);
        // A NULL or empty column yields "0", the same as having no expression.
        if(String.IsNullOrEmpty(value))return "0";
        if(!Int64.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out constant))throw new ApiException(422,"attachment_contractor","Pole id_kon nie zawiera poprawnego ID kontrahenta.");
        return constant.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Mode "2" uploads to FTP under the remote root, modes "0" and "3" write under the local
    /// directory, and any other mode is refused.
    /// </summary>
    private static Task UploadMedia(AttachmentSettings settings,AttachmentFtp ftp,string relative,byte[] bytes,CancellationToken ct)
        =>settings.Mode=="2"?ftp.UploadAsync(settings,RemoteMedia(settings,relative),bytes,ct):settings.Mode is "0" or "3"?AttachmentLocal.Upload(settings.LocalDirectory,relative,bytes,ct):throw new ApiException(422,"gallery_storage","Stary format galerii wymaga katalogu albo FTP. dk_gallery nie ma pola na plik w bazie.");
    /// <summary>
    /// Reads use the same mode dispatch with the fallback path, expected length and
    /// AttachmentMaximumBytes cap; the local read also receives the previous local directory.
    /// </summary>
    private static Task<byte[]> ReadMedia(AttachmentSettings settings,AttachmentFtp ftp,string relative,string fallback,long expected,CancellationToken ct)
        =>settings.Mode=="2"?ftp.DownloadMediaAsync(settings,relative,fallback,expected,AttachmentMaximumBytes,ct)
            :settings.Mode is "0" or "3"?AttachmentLocal.Download(settings.LocalDirectory,relative,fallback,expected,AttachmentMaximumBytes,ct,settings.PreviousLocalDirectory)
            :throw new ApiException(422,"gallery_storage","Stary format galerii wymaga katalogu albo FTP. dk_gallery nie ma pola na plik w bazie.");
    /// <summary>
    /// Unlike upload and read, every mode other than "2" goes to local deletion instead of
    /// throwing.
    /// </summary>
    private static Task DeleteMediaUploaded(AttachmentSettings settings,AttachmentFtp ftp,string relative,CancellationToken ct)
    {
        if(settings.Mode=="2")return ftp.DeleteUploadedAsync(settings,RemoteMedia(settings,relative),ct);
        AttachmentLocal.DeleteUploaded(settings.LocalDirectory,relative);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Selects profile-wide rows ('menuaccess', keyed by profile) and the user's own rows
    /// ('menuaccessself', keyed by user id) where nw_i is 1; the fixed ORDER BY keeps results
    /// stable and LIMIT bounds the read.
    /// </summary>
    private static string MenuAccessSelect(string db)
        =>"SELECT nm_o,nw_o,id_u FROM "+Qualified(db,"dk_permopt")+" WHERE nw_i=1 AND ((id_u=@profile AND nm_o='menuaccess') OR (id_u=@user AND nm_o='menuaccessself')) ORDER BY nm_o,nw_o,id_u LIMIT 10001";
    private async Task<List<(string Context,string Module,string Profile)>> MenuAccessRows(DbConnection c,DbTransaction tx,string db,string user,string profile,CancellationToken ct)
    {
        var columns=await ReadUtilityColumnsAsync(c,tx,db,"dk_permopt",ct);
        // A dk_permopt table with no readable columns yields no rows, so ReadMenuAccessState then
        // applies only the baseline.
        if(columns.Count==0)return[];
        if(!HasAccessColumns(columns))throw AccessProfileInvalid();
        await using var command=Command(c,tx,MenuAccessSelect(db));
        command.Parameters.AddWithValue("@profile",profile);command.Parameters.AddWithValue("@user",user);
        var result=new List<(string,string,string)>();
        await using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))
        {
            // Once MaximumLoginChoices rows are stored, one more row fails the whole read instead
            // of truncating it.
            if(result.Count>=MaximumLoginChoices)throw AccessProfileInvalid();
            result.Add((LoginText(reader.GetValue(0)),LoginText(reader.GetValue(1)),LoginText(reader.GetValue(2))));
        }
        return result;
    }
    /// <summary>
    /// Returns true when the business identity role is 0, which callers use as the administrator
    /// flag; other roles may act only on their own account and only while their configuration is
    /// not locked.
    /// </summary>
    private async Task<bool> RequireMenuActor(DbConnection c,DbTransaction tx,ConnectionInfo info,string? target,CancellationToken ct,bool lockForCommit=false)
    {
        var actor=_applicationSession?.User??throw new ApiException(401,"tools_login_required","Zaloguj się, aby zarządzać widokiem menu.");
        var role=await RequireBusinessReadIdentityAsync(c,tx,info.Database,actor.Id,ct,lockForCommit);
        // A null target means the actor's own account, so it passes for every role.
        if(role!=0&&target is not null&&target!=actor.Id)throw new ApiException(403,"menu_access_user","Możesz zmieniać widok menu wyłącznie własnego konta.");
        // The lock column is read only when dk_users has it, so schemas without it skip the lock
        // check.
        if(role!=0&&(await ReadUtilityColumnsAsync(c,tx,info.Database,"dk_users",ct)).ContainsKey("opc_zablokuj_konf"))
        {
            await using var locked=Command(c,tx,$"SELECT opc_zablokuj_konf FROM {Qualified(info.Database,"dk_users")} WHERE id=@user");
            locked.Parameters.AddWithValue("@user",actor.Id);
            // Only the text "1" counts as locked; NULL or any other value lets the change proceed.
            if(LoginText(await locked.ExecuteScalarAsync(ct))=="1")throw new ApiException(403,"menu_access_configuration_locked","Administrator zablokował zmianę konfiguracji tego konta.");
        }
        return role==0;
    }
    public Task<MenuAccessState> MenuAccessSettingsAsync(string? user,CancellationToken ct)
        =>ReadAsync(async(c,tx,info,token)=>{var administrator=await RequireMenuActor(c,tx,info,user,token);return await ReadMenuAccessState(c,tx,info,user??_applicationSession!.User.Id,administrator,token);},ct);
    private async Task<MenuAccessState> ReadMenuAccessState(DbConnection c,DbTransaction tx,ConnectionInfo info,string user,bool administrator,CancellationToken ct)
    {
        // The user must be a positive integer ID: "0", "-5" or "abc" all fail, as does a missing
        // module catalog.
        if(_moduleAccessCatalog is null||!Int64.TryParse(user,NumberStyles.None,CultureInfo.InvariantCulture,out var selected)||selected<=0)throw AccessProfileInvalid();
        var people=new List<ModuleAccessPerson>();
        // Administrators list all users and others only their own row; @user is bound even when
        // the administrator query does not use it.
        await using var command=Command(c,tx,$"SELECT id,login FROM {Qualified(info.Database,"dk_users")}{(administrator?"":" WHERE id=@user")} ORDER BY login,id LIMIT 2001");
        command.Parameters.AddWithValue("@user",_applicationSession!.User.Id);
        await using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))
        {
            if(people.Count>=AttachmentRebuildLimit)throw AccessProfileInvalid();
            people.Add(new(LoginText(reader.GetValue(0)),LoginText(reader.GetValue(1))));
        }
        // The reader is closed before the next queries run on the same connection and transaction.
        await reader.DisposeAsync();
        // The requested user must be in the visible list, so a non-administrator asking for
        // another account fails here.
        if(!people.Any(p=>p.Id==user))throw AccessProfileInvalid();
        var profile=await ModuleConfigurationUser(c,tx,info.Database,user,ct);
        var baselineRows=await ModuleAccessRows(c,tx,info.Database,profile,ct);
        var rows=await MenuAccessRows(c,tx,info.Database,user,profile,ct);
        var state=_moduleAccessCatalog.Resolve(HiddenModuleNames(baselineRows));
        // Locks come only from profile-wide menuaccess rows and administrators get none; the
        // user's own menuaccessself rows hide entries without locking them.
        var locked=_moduleAccessCatalog.ResolveMenuAccess(state,administrator?[]:rows.Where(r=>r.Context=="menuaccess").Select(r=>r.Module));
        var effective=_moduleAccessCatalog.ResolveMenuAccess(state,rows.Select(r=>r.Module));
        // An entry is hidden or locked when its module or key is hidden, or when it has an item
        // and any main table is blocked; && binds tighter than ||, so the table test needs an
        // item.
        var entries=_moduleAccessCatalog.MenuEntries(true).Select(e=>e with{Hidden=effective.HiddenModules.Contains(e.Module)||effective.HiddenMenuEntries.Contains(e.Key)||e.Item is not null&&e.MainTables.Any(effective.BlockedTables.Contains),Locked=locked.HiddenModules.Contains(e.Module)||locked.HiddenMenuEntries.Contains(e.Key)||e.Item is not null&&e.MainTables.Any(locked.BlockedTables.Contains)}).ToArray();
        // The revision input covers baseline rows, each menu row tagged context:profile with its
        // module, and the serialized entry structure, so a change in any of them changes it.
        var revision=ModuleAccessRevision(baselineRows.Concat(rows.Select(r=>(r.Context+":"+r.Profile,r.Module))).Append(("source",JsonSerializer.Serialize(entries.Select(e=>new{e.Key,e.ParentKey,e.MainTables})))));
        // The returned selection keeps only distinct row modules that match an existing entry key.
        var physical=entries.Select(e=>e.Key).ToHashSet(StringComparer.Ordinal);
        return new(AdministrationConnectionId(info),user,profile,revision,administrator,people,entries,rows.Select(r=>r.Module).Distinct(StringComparer.Ordinal).Where(physical.Contains).ToArray());
    }
    /// <summary>
    /// Requires role 0 for the current user, then refreshes module access and clears the checked
    /// caches so the table checks below use fresh data.
    /// </summary>
    internal async Task RequireMenuSchemaAccessAsync(DbConnection c,DbTransaction tx,ConnectionInfo info,string table,CancellationToken ct)
    {
        var identity=_applicationSession??throw new ApiException(401,"application_login_required","Zaloguj się do aplikacji.");
        if(await RequireCurrentApplicationUserAsync(c,tx,info.Database,identity.User.Id,ct)!=0)throw new ApiException(403,"menu_schema_access","Migracja wymaga bieżącego prawa administratora.");
        await RefreshModuleAccess(c,tx,info.Database,identity.User.Id,ct);
        _moduleTablesChecked.Clear();_moduleNamesChecked.Clear();
        if(!await CheckPascalPermissionAsync(c,tx,info,2,table,"0",ct))throw new ApiException(403,"menu_schema_access","Brak prawa zmiany docelowej tabeli.");
        await RequireTableAllowedAsync(table,ct,true);
    }
    /// <summary>
    /// The second tuple element is non-null only when a new SQL Server database was created here.
    /// </summary>
    private async Task<(RelationalReadSource Source,FirstRunDatabase.Prepared?,string Database)> OpenTargetAsync(DbConnectionRequest settings,CancellationToken ct)
    {
        try
        {
            var source=await RelationalReadSource.OpenAsync(settings,ct);
            // A successful open while creation was requested means the database already exists, so
            // the source is disposed and a 409 is raised.
            if(settings.Protocol=="MSSQL"&&settings.CreateMissingDatabase){await source.DisposeAsync();throw new ApiException(409,"database_exists","Ta baza już istnieje. Połącz się ponownie, aby sprawdzić jej strukturę.");}
            return (source,null,settings.Database);
        }
        catch(ApiException exception) when(OperatingSystem.IsWindows()&&settings.Protocol=="MSSQL"&&exception.Code=="database_unavailable"&&_moduleSchemaSynchronization is not null)
        {
            // Recovery runs only on Windows for MSSQL when the database is unavailable and schema
            // synchronization is set; it connects to master instead.
            var serverSettings=settings with{Database="master"};
            await using var server=new OdbcConnection(RelationalReadSource.MssqlConnectionString(serverSettings,false,true));
            await server.OpenAsync(ct);await SqlServerEndpoint.VerifyAsync(server,settings,ct);
            var sql=new ApplicationSql(server,null,"master",CommandTimeoutSeconds);
            // The probe gives 1 only when the database is missing, the login can view any database
            // and can create one; otherwise the original error is rethrown unchanged.
            await using var probe=sql.Command("SELECT CASE WHEN DB_ID(?) IS NULL AND HAS_PERMS_BY_NAME(NULL,NULL,'VIEW ANY DATABASE')=1\n    AND (HAS_PERMS_BY_NAME(NULL,NULL,'CREATE ANY DATABASE')=1 OR HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','CREATE DATABASE')=1)\n    THEN 1 ELSE 0 END",("database",settings.Database));
            if(Convert.ToInt32(await probe.ExecuteScalarAsync(ct))!=1)throw;
            if(!settings.CreateMissingDatabase)throw new ApiException(409,"database_not_found","Na wskazanej instancji SQL Server nie ma bazy o tej nazwie.");
            // The name is lowercased before authorization, creation and the final open, so "Sales"
            // becomes "sales".
            settings=settings with{Database=settings.Database.ToLowerInvariant()};
            await AuthorizeDatabaseInitializationAsync(settings,ct);
            // The schema preparation is taken before CREATE DATABASE and returned with the new
            // source.
            var prepared=_moduleSchemaSynchronization.PrepareNewDatabase();
            try
            {
                await using var create=sql.Command("CREATE DATABASE "+sql.Quote(settings.Database));
                await create.ExecuteNonQueryAsync(ct);
            }
            catch(OdbcException creationException) when(creationException.Errors.Cast<OdbcError>().Any(e=>e.NativeError==1801))
            {
                // Native error 1801 during creation is reported as a 409 so the caller reconnects.
                throw new ApiException(409,"database_exists","Baza o tej nazwie powstała w międzyczasie. Połącz się ponownie.",creationException);
            }
            var source=await RelationalReadSource.OpenAsync(settings,ct);
            return (source,prepared,settings.Database);
        }
    }
}
