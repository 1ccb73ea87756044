/*
 * Loads stored Google contact links for one account partition, joined to matching local person
 * records, and creates a new local MariaDB/MySQL test database. Links reads link rows keyed by
 * contact key, optionally locking them inside the caller's transaction, and normalizes the joined
 * person fields. CreateLocalDatabaseAsync checks confirmation, protocol, host and name before
 * creating the database. It then confirms the selection and records the new target in
 * _createdLocalTargets.
 */
using System.Text;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Devices;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Mail;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession:IAsyncDisposable
{
static async Task<Dictionary<string,GoogleLink>> Links(DbConnection c,DbTransaction? tx,ConnectionInfo info,string? key,bool write,string partition,FormSessionScope scope,CancellationToken ct)
    {
        var projection=string.Join(",",GoogleContactProjection.Fields.Select(field=>"p."+Identifier(field)));
        // LIMIT 5001 fetches one row past the allowed 5000 so the loop can detect overflow. The
        // left join leaves p.id NULL when the person is missing, in another branch, has a nonzero
        // row_status or is not osobafirma=1. A missing BranchId filters on branch "0", and FOR
        // UPDATE is added only when write is true.
        await using var q=Command(c,tx,$"SELECT s.contact_key,s.record_id,s.resource_name,s.local_hash,s.local_fields,s.remote_hash,s.prior_etag,s.removed,p.id,{projection}\nFROM {Qualified(info.Database,GoogleContactsStore)} s\nLEFT JOIN {Qualified(info.Database,GoogleContactsTable)} p\n  ON p.id=s.record_id AND p.id_oddzial=@branch AND COALESCE(p.row_status,0)=0 AND p.osobafirma=1\nWHERE s.account_key=@account AND s.contact_key<>'' {(key is null?"":"AND s.contact_key=@key")}\nLIMIT 5001 "+(write?"FOR UPDATE":""));BusinessDb.AddWithValue(q.Parameters,"@account",partition);BusinessDb.AddWithValue(q.Parameters,"@branch",scope.BranchId??"0");
        if(key is not null)BusinessDb.AddWithValue(q.Parameters,"@key",key);
        await using var r=await q.ExecuteReaderAsync(ct);var rows=new Dictionary<string,GoogleLink>(StringComparer.Ordinal);
        while(await r.ReadAsync(ct))
        {
            // The check runs before each row is added, so exactly 5000 rows pass and only the
            // 5001st throws.
            if(rows.Count==5000)throw new ApiException(422,"google_contacts_links_limit","Limit powiązań tej kartoteki wynosi 5000.");
            string[]? current=null;
            if(!r.IsDBNull(8))
            {
                // Columns 0–8 are the store fields and p.id, so projection field i sits at ordinal
                // 9+i; a NULL field becomes an empty string and the birth date its text.
                current=GoogleContactProjection.Fields.Select((_,offset)=>NotificationDate(r.GetValue(9+offset))).ToArray();
                // Opis zawsze jako zwykły tekst z ujednoliconymi końcami linii.
                current[^2]=MailHtml.Plain(current[^2]).Replace("\r\n","\n",StringComparison.Ordinal);
                // Zerowa data lub znacznik braku daty urodzenia nie wraca jako data.
                current[^1]=current[^1].Length>=10 && current[^1][..10] is not ("0000-00-00" or
                    "1900-12-30") ? current[^1][..10] : "";
            }
            // Current stays null when no local person matched, which lets callers tell an
            // unmatched link from a matched one with empty fields.
            rows.Add(r.GetString(0),new(r.GetInt64(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.IsDBNull(6)?null:r.GetString(6),r.GetBoolean(7),current));
        }
        return rows;
    }

public async Task<CreatedLocalDatabase> CreateLocalDatabaseAsync(LocalDatabaseCreateRequest request,CancellationToken ct)
    {
        if(request is null||!request.TestConfirmation)
            throw new ApiException(400,"test_confirmation_required","Potwierdź utworzenie nowej lokalnej bazy testowej.");
        var info=SqlConnectionPassword.Require(Validate(request.Connection));
        if(RelationalReadSource.IsExternal(info.Protocol))throw new ApiException(422,"database_create_protocol","Ten silnik jest dostępny do odczytu i migracji. Tworzenie bazy obsługuje MariaDB/MySQL.");
        // The database name is lowercased before the pattern check and creation, so a request for
        // G5_Test creates g5_test.
        info=info with{Database=info.Database.ToLowerInvariant()};
        var host=info.Host.ToLowerInvariant();if(host is not("localhost" or "127.0.0.1" or "::1"))
            throw new ApiException(403,"local_database_required","Nową bazę testową można utworzyć wyłącznie na lokalnym serwerze.");
        // \A and \z anchor the whole name, so it must be g5_ plus 1 to 60 ASCII letters, digits or
        // underscores, with no trailing newline.
        if(!Regex.IsMatch(info.Database,@"\Ag5_[A-Za-z0-9_]{1,60}\z",RegexOptions.CultureInvariant|RegexOptions.ExplicitCapture))
            throw new ApiException(400,"test_database_name","Nazwa nowej bazy testowej musi zaczynać się od g5_ i zawierać tylko litery ASCII, cyfry lub podkreślenia.");
        try
        {
            await using var c=ServerConnection(info,false);await c.OpenAsync(ct);
            await using(var configure=Command(c,null,"SET SESSION default_storage_engine=InnoDB"))await configure.ExecuteNonQueryAsync(ct);
            await using(var command=Command(c,null,"CREATE DATABASE "+Identifier(info.Database)+" CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci"))
                await command.ExecuteNonQueryAsync(ct);
            // Switching to the new database and reading DATABASE() back confirms the server
            // selected it; a null or empty answer becomes a 502.
            await c.ChangeDatabaseAsync(info.Database,ct);
            await using var q=Command(c,null,"SELECT DATABASE()");
            var selected=Convert.ToString(await q.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(selected))throw new ApiException(502,"database_not_selected","Serwer nie potwierdził wybrania nowej bazy testowej.");
            // The key holds the lowercased host, port, confirmed name and user; TryAdd leaves an
            // existing entry unchanged.
            _createdLocalTargets.TryAdd(new(info.Host.ToLowerInvariant(),info.Port,selected,info.Username),0);
            return new(selected,true);
        }catch(MySqlException ex) when(ex.Number==1007)
        {throw new DatabaseAlreadyExists("Baza o tej nazwie już istnieje. Wybierz inną nazwę.");}
        catch(Exception ex) when(IsProviderFailure(ex)){throw TranslateFailure(ex,true);}
    }
}
