/*
 * Adds missing tables, columns and indexes to a chosen SQLite file so that it matches the XML
 * schema of the selected modules, in three calls that must come in order. SelectAsync records the
 * file and the current service session, PlanAsync builds a fingerprinted plan, and ApplyAsync
 * re-checks everything before running the plan on a temporary copy and swapping that copy in. The
 * copy swap keeps the original as a backup. The target, the issued plan and the session value are
 * shared fields, and every public step holds the single-entry gate while it reads or changes them.
 */
using System.Data.Common;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Tools;

public sealed class ServiceSqliteRecovery
{
    DeveloperAccess access;
    XmlSchemaPlanner planner;
    FormCatalog catalog;
    ProgramSelection programs;
    LicenseService licenses;
    Microsoft.Extensions.Configuration.IConfiguration configuration;
    SqlLiveTrace trace;
    /// <summary>
    /// Lets only one Select, Plan or Apply call run at a time, so _target, _issued and _grant
    /// always come from the same call.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The file from the latest SelectAsync. Each new selection replaces it and gives it a fresh
    /// random id that later requests must quote.
    /// </summary>
    ServiceRecoveryTarget? _target;
    /// <summary>
    /// The latest plan from PlanAsync. It is cleared by a new selection and after a successful
    /// apply, so a plan can be applied at most once.
    /// </summary>
    ServiceRecoveryPlan? _issued;
    /// <summary>
    /// The session value that was current when the file was selected. CheckGrant compares against
    /// it, so a new service login invalidates the selection and its plans.
    /// </summary>
    long _grant;
    public ServiceSqliteRecovery(DeveloperAccess access, XmlSchemaPlanner planner, FormCatalog catalog, ProgramSelection programs, LicenseService licenses, Microsoft.Extensions.Configuration.IConfiguration configuration, SqlLiveTrace trace)
    { this.access = access; this.planner = planner; this.catalog = catalog; this.programs = programs; this.licenses = licenses; this.configuration = configuration; this.trace = trace; }
    /// <summary>
    /// Refuses with 403 whenever the LanRemoteSession setting is true. Otherwise it returns the
    /// service session value, which callers compare over time.
    /// </summary>
    public long RequireAccess()
    { if (configuration.GetValue<bool>("LanRemoteSession")) throw new ApiException(403, "service_local_only", "Serwis plików jest dostępny wyłącznie na komputerze aplikacji.", null); return access.RequireServiceSession(); }
    /// <summary>
    /// Called between steps of planning and applying, so a change of service login stops work
    /// partway through with 409.
    /// </summary>
    void CheckGrant(){ if(RequireAccess()!=_grant) throw new ApiException(409,"service_session_changed","Logowanie serwisowe zmieniło się. Wybierz plik ponownie.",null){IsValidation=true};}
    /// <summary>
    /// Double-quotes a SQLite identifier and doubles any embedded quote, for example a"b becomes
    /// "a""b".
    /// </summary>
    static string Quote(string name)=>"\""+name.Replace("\"","\"\"")+"\"";
    static ApiException Invalid(string message)=>new(409,"service_target_changed",message,null){IsValidation=true};
    static DbConnectionRequest Settings(string path)=>new("localhost",0,path,"SQLite","","None"){Protocol="SQLite"};
    /// <summary>
    /// Hashes the whole file with SHA-256 as hex. The hash lets later steps detect any byte change.
    /// Other processes may still read or delete the file while it is being hashed.
    /// </summary>
    static async Task<string> Hash(string path,CancellationToken ct)
    { await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete); return Convert.ToHexString(await SHA256.HashDataAsync(file,ct)); }
    /// <summary>
    /// Opening the file and listing its tables makes an unreadable file fail before any state
    /// changes. The grant is captured before waiting on the gate and checked again after the I/O.
    /// </summary>
    public async Task<ServiceRecoveryTarget> SelectAsync(string path,CancellationToken ct)
    {
        var grant=RequireAccess(); await _gate.WaitAsync(ct);
        try { await using var source=await RelationalReadSource.OpenAsync(Settings(path),ct); var tables=await source.TablesAsync(ct);
            // A login change during the open rejects the selection without recording it. A
            // successful selection discards any earlier plan.
            if(RequireAccess()!=grant) throw Invalid("Logowanie serwisowe wygasło podczas wybierania pliku."); _grant=grant; _issued=null;
            // The stored path is the one returned by ValidateSqlitePath. The table count and byte
            // size are returned to the caller for display.
            return _target=new ServiceRecoveryTarget(Guid.NewGuid().ToString("N"),RelationalReadSource.ValidateSqlitePath(path),tables.Count,new FileInfo(path).Length); }
        finally{_gate.Release();}
    }
    public async Task<ServiceRecoveryPlan> PlanAsync(ServiceRecoveryRequest request,CancellationToken ct)
    {
        RequireAccess(); await _gate.WaitAsync(ct);
        try { CheckTarget(request.TargetId);
            await using var source=await RelationalReadSource.OpenAsync(Settings(_target!.Path),ct); await using var connection=ReadOnly(_target.Path);
            // The snapshot is read through an immutable read-only connection. The plan's
            // fingerprint is tied to the current file hash, and the result replaces any previously
            // issued plan.
            await connection.OpenAsync(ct); var plan=await Build(connection, await Hash(_target.Path,ct), ct); return _issued=plan; }
        finally{_gate.Release();}
    }
    public async Task<object> ApplyAsync(ServiceRecoveryApply request,CancellationToken ct)
    {
        RequireAccess();
        // Confirmation is checked before taking the gate, so an unconfirmed request never waits on
        // another operation.
        if(!request.Confirmed) throw new ApiException(400,"service_confirmation","Potwierdź wykonanie wyświetlonego planu w wybranym pliku SQLite.",null){IsValidation=true};
        await _gate.WaitAsync(ct); string? pending=null;
        try {
            CheckTarget(request.TargetId); var issued = _issued;
            // The plan must be the latest issued one, match by fingerprint and still be within the
            // five minutes that Build grants it.
            if(issued is null || issued.Fingerprint!=request.Fingerprint || issued.ExpiresAt<=DateTimeOffset.UtcNow) throw Invalid("Plan wygasł. Przygotuj podgląd zmian ponownie.");
            var path = _target!.Path;
            await using(var locking=await RelationalReadSource.OpenAsync(Settings(path),ct)) {}
            // Holds a read handle for the rest of the call and does not share write access. While
            // it stays open, other processes cannot open the original for writing.
            await using var sourceLock = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);
            // A non-empty -wal or -journal file means some state is not in the main file, so
            // copying that file alone could lose data.
            if(new[]{"-wal","-journal"}.Any(s=>File.Exists(path+s) && new FileInfo(path+s).Length>0)) throw Invalid("Baza ma aktywny dziennik. Zamknij program, który jej używa.");
            var before=await Hash(path,ct);
            // Rebuilds the plan from the file as it is now. The fingerprint covers the file hash,
            // module source hashes, changes, product and session, so any difference in these
            // rejects the request.
            ServiceRecoveryPlan current; await using(var read=ReadOnly(path)){ await read.OpenAsync(ct); current=await Build(read,before,ct);}
            if(current.Fingerprint!=issued.Fingerprint) throw Invalid("Plik, wybrany program lub źródłowe XML zmieniły się. Przygotuj plan ponownie.");
            if(current.Changes.Count==0) throw Invalid("Plan nie zawiera zmian do wykonania.");
            // The working copy sits in the same folder under a random name and never overwrites an
            // existing file. File.Replace later swaps files within one directory.
            var folder = Path.GetDirectoryName(path)!; pending=Path.Combine(folder,".g5-service-"+Guid.NewGuid().ToString("N")+".tmp"); File.Copy(path,pending,false);
            // Pooling is off so that disposing the connection releases the copy's handle before
            // the copy is replaced or deleted.
            await using(var read=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=pending,Mode=SqliteOpenMode.ReadWrite,Pooling=false,DefaultTimeout=10}.ToString()))
            { await read.OpenAsync(ct); await using var transaction=read.BeginTransaction();
                // All changes run in one transaction. If a statement fails, the transaction is
                // disposed without commit and the exception leaves the method.
                foreach(var change in current.Changes){ CheckGrant(); ct.ThrowIfCancellationRequested();
                await using var command=read.CreateCommand(); command.Transaction=transaction; command.CommandText=change.Sql;
                var started=System.Diagnostics.Stopwatch.StartNew(); var traceId=trace.BeginServiceCommand(path+" · kopia robocza",change.Sql);
                // Each statement is traced against the working copy. A SQLite error code is
                // recorded and the exception rethrown, and the outer handler turns it into 422.
                try{await command.ExecuteNonQueryAsync(ct); trace.CompleteServiceCommand(traceId,started.Elapsed.TotalMilliseconds,null);}catch(SqliteException ex){trace.CompleteServiceCommand(traceId,started.Elapsed.TotalMilliseconds,ex.SqliteErrorCode.ToString());throw;} }
                // After commit, integrity_check returns the single row "ok" only when the copy is
                // sound. Any other result rejects the copy, and the finally block deletes it.
                CheckGrant(); await transaction.CommitAsync(ct); await using var verify=read.CreateCommand(); verify.CommandText="PRAGMA integrity_check";
                if((string?)await verify.ExecuteScalarAsync(ct)!="ok") throw Invalid("Kontrola odtworzonej struktury nie powiodła się; oryginał pozostaje bez zmian.");
            }
            // The original's hash is compared with the one taken before copying. A change during
            // the operation aborts before anything is replaced.
            CheckGrant(); ct.ThrowIfCancellationRequested(); var beforeReplace=before; if(beforeReplace != await Hash(path,ct)) throw Invalid("Plik źródłowy zmienił się podczas operacji. Oryginał nie został zastąpiony.");
            // The backup name is the original path plus ".serwis-", a UTC yyyyMMdd-HHmmss stamp, a
            // random 32-hex id and ".bak", so repeated runs never collide.
            var backup = path+".serwis-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".bak"; CheckGrant();
            // Moves the copy over the original and keeps the original under the backup name.
            // Clearing pending stops the finally block from deleting the applied file.
            File.Replace(pending,path,backup); pending=null; _issued=null;
            var applyTrace=trace.BeginServiceCommand(path,"-- SQLite: zatwierdzono strukturę po zachowaniu kopii oryginalnego pliku"); trace.CompleteServiceCommand(applyTrace,0,null);
            return new {ok=true,path,backup,changesApplied=current.Changes.Count,issues=current.Issues,message="Uzupełniono obsługiwane braki struktury. Oryginalny plik zachowano jako kopię. Nie logowano użytkownika bazy."};
        }
        catch(SqliteException ex){throw new ApiException(422,"service_sqlite_failed","SQLite odrzucił plan. Oryginalny plik nie został zastąpiony.",ex);}
        catch(IOException ex){throw new ApiException(409,"service_file_busy","Nie można zastąpić pliku. Zamknij inne programy korzystające z bazy i sprawdź uprawnienia do folderu. Oryginał pozostaje bez zmian.",ex){IsValidation=true};}
        finally{if(pending is not null) foreach(var s in new[]{"","-journal","-wal","-shm"}) try{File.Delete(pending+s);}catch(IOException){}catch(UnauthorizedAccessException){} _gate.Release();}
    }
    /// <summary>
    /// Checks the session first, then requires the id from the latest selection.
    /// </summary>
    void CheckTarget(string id){ CheckGrant(); if(_target is null || _target.TargetId!=id) throw Invalid("Wybierz plik bazy w oknie serwisowym."); }
    static SqliteConnection ReadOnly(string path)=>new(new SqliteConnectionStringBuilder{DataSource=new Uri(path).AbsoluteUri+"?immutable=1",Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());
    async Task<ServiceRecoveryPlan> Build(SqliteConnection connection,string fileHash,CancellationToken ct)
    {
        CheckGrant(); programs.RequireSelected(); var license=await licenses.StatusAsync(ct); var known=catalog.Modules().Select(m=>m.Name).ToHashSet(StringComparer.Ordinal);
        // With program selection enabled, the modules come from the licensed program. Otherwise
        // they come from configuration, and "00_system" is used when that setting is absent.
        var selected=programs.Enabled?programs.SchemaModules(license):configuration.GetSection("SchemaSynchronizationModules").Get<string[]>()??["00_system"];
        // Adds 00_system when it is known and allowed, removes duplicates, drops unknown names and
        // sorts ordinally so the fingerprint is stable. For example, selected b,a,b with known
        // a,b,00_system gives 00_system,a,b.
        var modules=selected.Concat(known.Contains("00_system")&&(!programs.Enabled||programs.AllowsModule("00_system",license))?new[]{"00_system"}:[]).Distinct(StringComparer.Ordinal).Where(known.Contains).Order(StringComparer.Ordinal).ToArray();
        // Index names are tracked across all tables and without regard to case, because SQLite
        // index names are global within a schema.
        var existing=await Snapshot(connection,ct); var changes=new List<SchemaChange>(); var issues=new List<SchemaIssue>(); var checksum=new List<string>(); var indexNames=existing.Tables.SelectMany(t=>t.Indexes).Select(i=>i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach(var module in modules)
        {
            CheckGrant(); ct.ThrowIfCancellationRequested();
            // Views are removed, and tables are kept only if the license and the program allow
            // them. The module name and its source hash go into the fingerprint.
            var source=planner.Load(module); source=source with{Views=[],Tables=ModuleSchemaSynchronization.LicensedTables(source.Tables,license).Where(t=>!programs.Enabled||programs.AllowsTable(t.Name,license)).ToArray()}; checksum.Add(module+":"+source.SourceHash);
            var plan=XmlSchemaPlanner.BuildPlan(source,existing,_target!.Path,false,true,false);
            issues.AddRange(plan.Issues.Where(i=>i.Code!="legacy_sql_not_executed"));
            // Without a projected snapshot, the next steps compare against the unchanged existing
            // one.
            var projected=plan.ProjectedSnapshot ?? existing;
            foreach(var table in projected.Tables.Where(t=>t.Kind is "BASE TABLE" or "table"))
            {
                // Tables that this module's source does not define are skipped, even though the
                // projected snapshot may contain them from earlier modules.
                var before=existing.Tables.FirstOrDefault(t=>t.Name.Equals(table.Name,StringComparison.OrdinalIgnoreCase)); var source2=source.Tables.FirstOrDefault(t=>t.Name.Equals(table.Name,StringComparison.OrdinalIgnoreCase)); if(source2 is null) continue;
                // A new table gets all projected columns. PRIMARY KEY goes on the column whose
                // name matches the source's primary key.
                if(before is null) changes.Add(new("create_table",table.Name,null,"CREATE TABLE "+Quote(table.Name)+" ("+string.Join(',',table.Columns.Select(c=>Column(c,c.Name.Equals(source2.PrimaryKey,StringComparison.OrdinalIgnoreCase),true)))+")"));
                else foreach(var col in table.Columns.Where(c=>!before.Columns.Any(p=>p.Name.Equals(c.Name,StringComparison.OrdinalIgnoreCase))))
                    changes.Add(new("add_column",table.Name,col.Name,"ALTER TABLE "+Quote(table.Name)+" ADD COLUMN "+Column(col,false,false)));
                // For a new table, every index is added. For an existing table, only indexes it
                // lacks are added.
                foreach(var index in table.Indexes.Where(i=>before is null || !before.Indexes.Any(p=>p.Name.Equals(i.Name,StringComparison.OrdinalIgnoreCase))))
                {
                    // A name already used anywhere in the file or earlier in this plan becomes a
                    // warning, and that index is skipped.
                    if(!indexNames.Add(index.Name)){issues.Add(new("warning","sqlite_index_conflict",table.Name,null,"Istnieje globalna nazwa indeksu "+index.Name+"; pominięto.")); continue;}
                    changes.Add(new("add_index",table.Name,null,"CREATE "+(index.Unique?"UNIQUE ":"")+"INDEX "+Quote(index.Name)+" ON "+Quote(table.Name)+" ("+string.Join(',',index.Columns.Select(Quote))+")"));
                }
            }
            // The next module plans against this module's result, so its additions are not planned
            // twice.
            existing=projected;
        }
        if(changes.Count>20000) throw new ApiException(422,"service_plan_limit","Plan przekracza limit 20000 zmian.",null);
        issues.Add(new("info","sqlite_recovery_scope",null,null,"Uzupełnianie brakujących tabel, kolumn i indeksów. Istniejące typy, rekordy, użytkownicy i hasła pozostają bez zmian. Widoki, triggery i skrypty migracji nie są przebudowywane."));
        // The fingerprint is SHA-256 over JSON of the file hash, module checksums, changes,
        // product and session. Changing any of these changes it.
        var fingerprint=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{Target=fileHash,checksum,changes,product=license.Product,grant=_grant}))));
        return new ServiceRecoveryPlan(_target!.TargetId,_target.Path,fingerprint,license.Product,changes,issues.Distinct().ToArray(),DateTimeOffset.UtcNow.AddMinutes(5));
    }
    static string Column(SchemaExistingColumn column,bool primary,bool create)
    {
        // The source type is mapped from MySQL to SQLite through MigrationTypes.
        var type=new MigrationTypes.Column(new MigrationColumn(column.Name,column.ColumnType,primary?1:0,true,false,true),"MySQL","SQLite",new List<string>()).SqlType;
        // For TEXT columns, an unquoted default other than NULL is quoted with apostrophes
        // doubled, so abc becomes 'abc' and it's becomes 'it''s'. Defaults of other types are used
        // as written.
        var pk=primary?" PRIMARY KEY":""; var def=column.Default; if(type=="TEXT" && def is not null && !def.StartsWith('\'') && def!="NULL") def="'"+def.Replace("'","''")+"'"; var d=def is null?"":" DEFAULT "+def;
        return Quote(column.Name)+" "+type+pk+d;
    }
    static async Task<SchemaSnapshot> Snapshot(SqliteConnection connection,CancellationToken ct)
    {
        var names=new List<(string Name,string Type)>(); await using(var catalog=connection.CreateCommand())
        { catalog.CommandText="SELECT name,type FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' ORDER BY name LIMIT 10001"; await using var reader=await catalog.ExecuteReaderAsync(ct); while(await reader.ReadAsync(ct)) names.Add((reader.GetString(0),reader.GetString(1)));}
        if(names.Count>10000) throw new ApiException(422,"service_catalog_limit","Baza przekracza limit 10000 obiektów.",null);
        var tables=new List<SchemaExistingTable>();
        foreach(var(name,kind) in names)
        {
            var columns=new List<SchemaExistingColumn>(); await using(var cmd=connection.CreateCommand())
            { cmd.CommandText="PRAGMA table_info("+Quote(name)+")"; await using var reader=await cmd.ExecuteReaderAsync(ct); while(await reader.ReadAsync(ct)) columns.Add(new(reader.GetString(1),reader.GetString(2),reader.GetString(2),reader.GetInt64(3)==0,reader.IsDBNull(4)?null:reader.GetString(4),reader.GetInt64(5)>0?"primary":""));}
            var entries=new List<(string Name,bool Unique)>(); await using(var cmd=connection.CreateCommand())
            { cmd.CommandText="PRAGMA index_list("+Quote(name)+")"; await using var reader=await cmd.ExecuteReaderAsync(ct); while(await reader.ReadAsync(ct)) entries.Add((reader.GetString(1),reader.GetInt64(2)!=0));}
            var indexes=new List<SchemaExistingIndex>();
            foreach(var index in entries)
            { var fields=new List<string>(); await using var cmd=connection.CreateCommand(); cmd.CommandText="PRAGMA index_info("+Quote(index.Name)+")"; await using var reader=await cmd.ExecuteReaderAsync(ct); while(await reader.ReadAsync(ct)) if(!reader.IsDBNull(2)) fields.Add(reader.GetString(2)); indexes.Add(new(index.Name,fields,index.Unique));}
            tables.Add(new(name,kind,columns,indexes));
        }
        return new(tables,16384,false,true);
    }
}
