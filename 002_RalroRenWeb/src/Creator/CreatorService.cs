/*
 * Coordinates the public module builder. This covers upload analysis, publishing an imported
 * module through a checksummed job, resuming or cleaning up jobs, listing visible modules and the
 * menu, and forwarding legacy module calls to DatabaseSession. A publish validates the stored
 * upload, writes the payload to dk_ext_jobs next to a 'preparing' module row, and then hands over
 * to ExecuteJob. ExecuteJob creates the data table and inserts rows, the first version,
 * permissions and the audit in one transaction. Live import progress is kept in an in-memory
 * dictionary keyed by job id and tagged with the scope, and it is cleared together with the
 * uploads when the session is invalidated. Definition and Permissions are shared with the record
 * methods as their access gate.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Creator;

// Public MySQL module builder. Legacy BDE/Firebird modules remain untouched; every public module uses the
// canonical dk_ext_* tables on the selected integration MySQL database. Publication validates the stored
// declaration, records revision 1 and imports the rows in a single transaction; imports remain visible
// as a "preparing" module until every reviewed row and audit entry has been written.
public sealed partial class CreatorService
{
    /// <summary>
    /// The full list is given to administrators and to a job's author when the module is published;
    /// Grant accepts only these names.
    /// </summary>
    public static readonly string[] Rights = ["create", "design", "import", "read", "add", "edit", "archive"];
    private readonly DatabaseSession database;
    private readonly IConfiguration configuration;
    private readonly CreatorUploads uploads;
    private readonly PascalRuntime? runtime;
    private readonly XmlSchemaPlanner? schema;
    /// <summary>
    /// Maps a job id to its scope and latest job state, and is updated row by row while ExecuteJob
    /// runs.
    /// </summary>
    private readonly ConcurrentDictionary<string,(string Scope,CreatorJob Job)> progress = new(StringComparer.Ordinal);
    public CreatorService(DatabaseSession database,IConfiguration configuration,CreatorUploads uploads,PascalRuntime? runtime=null,XmlSchemaPlanner? schema=null)
    {this.database=database;this.configuration=configuration;this.uploads=uploads;this.runtime=runtime;this.schema=schema;database.SessionInvalidated+=()=>{uploads.Clear();progress.Clear();};}
    /// <summary>
    /// An unknown job, an unknown scope and another scope's job all give the same 404.
    /// </summary>
    public CreatorJob Progress(string scope,string id)=>database.CreatorHasScope(scope)&&
        progress.TryGetValue(CreatorSchema.Id(id),out var job)&&job.Scope==scope?job.Job
        :throw new ApiException(404,"creator_progress","Brak aktywnego importu. Sprawdź zapisane zadania.");

    /// <summary>
    /// Administrators receive every right and everyone else only "read", together with the upload
    /// limits.
    /// </summary>
    public Task<CreatorContext> Context(CancellationToken ct)=>database.CreatorReadAsync(null,(c,tx,i,t)=>Task.FromResult(
        new CreatorContext(i.Scope,i.Administrator,i.Administrator?Rights:["read"],uploads.Limits)),ct);
    public async Task<CreatorUpload> Upload(string scope,byte[] bytes,string filename,char separator,CancellationToken ct)
    {await CanAnalyze(scope,ct);return uploads.Add(scope,bytes,filename,separator);}
    /// <summary>
    /// Runs the administrator check through a read session, throwing 403 for anyone else before any
    /// upload work starts.
    /// </summary>
    private async Task CanAnalyze(string scope,CancellationToken ct)=>await database.CreatorReadAsync(scope,(_,_,i,_)=>
        !i.Administrator?throw new ApiException(403,"creator_permission","Import wymaga uprawnienia administratora.")
        :Task.FromResult(true),ct);
    /// <summary>
    /// Proposals and validations always use the workbook stored for this scope and upload id.
    /// </summary>
    public async Task<CreatorProposal> Propose(string scope,string id,CreatorSelection selection,CancellationToken ct)
    {await CanAnalyze(scope,ct);return CreatorMapping.Propose(uploads.Get(scope,id).Workbook,selection,uploads.Limits);}
    public async Task<CreatorValidation> Validate(CreatorPlan plan,CancellationToken ct,int errorOffset=0)
    {await CanAnalyze(plan.Scope,ct);return CreatorMapping.Validate(uploads.Get(plan.Scope,plan.UploadId).Workbook,
        plan,uploads.Limits,errorOffset).Validation;}
    public async Task Cancel(string scope,string id,CancellationToken ct){await CanAnalyze(scope,ct);uploads.Remove(scope,id);}

    // Visibility is the union of administrative ownership and per-user permissions for a published module.
    public Task<CreatorDefinition[]> Modules(string scope,CancellationToken ct)=>database.CreatorReadAsync(scope,ReadModulesAsync,ct);
    /// <summary>
    /// Combines the public modules the caller can read with the legacy lists, read within the same
    /// catalog session.
    /// </summary>
    public Task<CreatorMenu> Menu(CancellationToken ct)=>database.CreatorCatalogReadAsync(async(c,tx,info,identity,token)=>
    {
        var custom=await ReadModulesAsync(c,tx,identity,token);
        var legacy=await database.ReadLegacyCreatorListsAsync(c,tx!,info,identity,token);
        // version is JSON of menu-relevant properties only, so it changes when any listed property
        // changes. It is null when no public module is visible.
        var version=custom.Length==0?null:CreatorJson.Write(custom.Select(d=>(object)new{
            d.Id,d.Version,d.Name,d.Description,d.Icon,d.MenuOrder,fields=d.Fields.Select(f=>(object)new{
                f.Id,f.Label,f.Type,f.Included,f.Archived,f.Order}).ToArray()}).ToArray());
        return new CreatorMenu(custom,legacy,version);
    },ct);
    private static async Task<CreatorDefinition[]> ReadModulesAsync(DbConnection c,DbTransaction? tx,
        CreatorIdentity i,CancellationToken t)
    {
        // If the creator tables do not exist yet, the result is an empty list rather than an
        // error.
        if(!await CreatorSchema.Exists(c,tx,i,t))return[];
        // Only published modules are returned. Non-administrators also need a permission row, and
        // the query returns at most 500 modules.
        await using var cmd=CreatorSchema.Cmd(c,tx,
            "SELECT definition FROM "+CreatorSchema.Table(i,"dk_ext_modules")+" m WHERE status='published'"+
            (i.Administrator?"":" AND EXISTS(SELECT 1 FROM "+CreatorSchema.Table(i,"dk_ext_permissions")+
            " p WHERE p.module_id=m.id AND p.user_id=@u)")+" LIMIT 500",("@u",i.UserId));
        var list=new List<CreatorDefinition>();await using(var reader=await cmd.ExecuteReaderAsync(t))
            while(await reader.ReadAsync(t))list.Add(CreatorJson.Read<CreatorDefinition>(SqlTextValue.Read(reader,0)));
        var result=new List<CreatorDefinition>();
        // Each module is checked again through Permissions and kept only when read is among the
        // rights returned.
        foreach(var d in list)
        {var right=await Permissions(c,tx,i,d.Id,t);if(right.Contains("read"))result.Add(d);}
        // Sorted by MenuOrder, with Name breaking ties.
        return result.OrderBy(d=>d.MenuOrder).ThenBy(d=>d.Name).ToArray();
    }
    private static async Task<string[]> Permissions(DbConnection c,DbTransaction? tx,CreatorIdentity i,string module,
        CancellationToken ct)
    {
        // Administrators receive all rights without any query.
        if(i.Administrator)return Rights;
        // Reads the caller's stored rights for this module; a missing row yields empty text and
        // therefore no rights.
        var raw=SqlTextValue.Value(await CreatorSchema.Scalar(c,tx,"SELECT rights FROM "+CreatorSchema.Table(i,"dk_ext_permissions")+
            " WHERE module_id=@m AND user_id=@u",ct,("@m",CreatorSchema.Id(module)),("@u",i.UserId)),
            "dk_ext_permissions.rights","database_text_encoding");
        return string.IsNullOrEmpty(raw)?[]:CreatorJson.Read<string[]>(raw).Where(r=>r=="read").ToArray();
    }
    private static async Task<CreatorDefinition> Definition(DbConnection c,DbTransaction? tx,CreatorIdentity i,
        string module,string right,CancellationToken ct)
    {
        // Missing creator tables and unpublished modules both give 404, so a 'preparing' module
        // cannot be opened.
        if(!await CreatorSchema.Exists(c,tx,i,ct))throw new ApiException(404,"creator_module_missing","Moduł nie istnieje.");
        var raw=SqlTextValue.Value(await CreatorSchema.Scalar(c,tx,"SELECT definition FROM "+CreatorSchema.Table(i,"dk_ext_modules")+
            " WHERE id=@m AND status='published'",ct,("@m",CreatorSchema.Id(module))),"dk_ext_modules.definition","database_text_encoding");
        if(string.IsNullOrEmpty(raw))throw new ApiException(404,"creator_module_missing","Moduł nie został opublikowany.");
        var rights=await Permissions(c,tx,i,module,ct);
        // The 403 message names the right that was missing.
        if(!rights.Contains(right))throw new ApiException(403,"creator_permission","Nie masz prawa: "+right+".");
        return CreatorJson.Read<CreatorDefinition>(raw);
    }
    public Task<CreatorDefinition> Get(string scope,string module,CancellationToken ct)=>
        database.CreatorReadAsync(scope,(c,tx,i,t)=>Definition(c,tx,i,module,"read",t),ct);
    public Task<IReadOnlyList<LegacyCreatorChoice>> LegacyChoices(string scope,CancellationToken ct)=>
        database.LegacyCreatorChoicesAsync(scope,ct);
    public Task<IReadOnlyList<LegacyCreatorList>> LegacyLists(string scope,CancellationToken ct)=>
        database.LegacyCreatorListsAsync(scope,ct);
    public Task<IReadOnlyList<LegacyCreatorList>> LegacyDesigns(string scope,CancellationToken ct)=>
        database.LegacyCreatorDesignsAsync(scope,ct);
    public Task<LegacyCreatorPages> LegacyPages(string scope,string id,CancellationToken ct)=>
        database.LegacyCreatorPagesAsync(scope,id,ct);
    public Task<LegacyCreatorPages> AddLegacyPage(string id,LegacyCreatorPageRequest request,CancellationToken ct)=>
        database.AddLegacyCreatorPageAsync(configuration,id,request,ct);
    public Task<SchemaPlan> LegacyStructure(string scope,string id,CancellationToken ct)=>
        database.PlanLegacyCreatorStructureAsync(LegacySchema(),scope,id,ct);
    public Task<LegacyCreatorStructureResult> ApplyLegacyStructure(string id,LegacyCreatorStructureRequest request,
        CancellationToken ct)=>database.ApplyLegacyCreatorStructureAsync(configuration,LegacySchema(),id,request,ct);
    /// <summary>
    /// Throws when no XmlSchemaPlanner was injected, before any database call.
    /// </summary>
    private XmlSchemaPlanner LegacySchema()=>schema
        ??throw new InvalidOperationException("Brak kompilatora struktury Kreatora.");
    public Task<LegacyCreatorRows> LegacyRows(string scope,string id,
        Licensing.LicenseStatus license,int limit,int offset,string? sort,bool descending,CancellationToken ct)=>
        database.LegacyCreatorRowsAsync(scope,id,license,limit,offset,sort,descending,ct);
    /// <summary>
    /// Requires both an injected runtime and the nt_dk_creator.pas script under LegacyModulesPath;
    /// otherwise it gives 422.
    /// </summary>
    public Task<LegacyCreatorArchive> LegacyArchive(string scope,string id,CancellationToken ct)
    {var path=Path.Combine(configuration["LegacyModulesPath"]??"","99_creator","nt_dk_creator.pas");return
        runtime==null||!ModuleFiles.Exists(path)?throw new ApiException(422,"creator_legacy_source",
        "Nie znaleziono oryginalnego skryptu Kreatora nt_dk_creator.pas."):database.LegacyCreatorArchiveAsync(scope,id,
        runtime,path,ct);}

    // Publication is deliberately idempotent. The approved module declaration and exact validated row set are
    // checksummed and stored in an administrator-owned job before data is inserted. Retrying the same job after an
    // interruption resumes without another source upload; a different declaration for the same id is rejected.
    public async Task<CreatorJob> Publish(string jobId,CreatorPlan plan,CancellationToken ct)
    {
        // The job id is checked by CreatorSchema.Id before anything is stored, and the result is
        // discarded.
        CreatorSchema.Id(jobId);
        await CanAnalyze(plan.Scope,ct);
        // Validation reruns on the server against the stored workbook, so the row set comes from
        // the upload and not from the request.
        var result=CreatorMapping.Validate(uploads.Get(plan.Scope,plan.UploadId).Workbook,plan,uploads.Limits);
        // Invalid rows block the import unless the plan opts in to importing only the valid rows.
        // Zero remaining rows is always refused.
        if(result.Validation.Invalid>0&&!plan.ValidRowsOnly)
            throw new ApiException(422,"creator_invalid_rows","Błędy blokują import. Popraw dane albo świadomie wybierz import tylko poprawnych wierszy.");
        if(result.Rows.Length==0)throw new ApiException(422,"creator_empty","Brak poprawnych rekordów do zaimportowania.");
        // The definition starts at version 1 and holds only included fields. Its JSON status is
        // 'published', while the module row starts out as 'preparing'.
        var definition=new CreatorDefinition(jobId,plan.Name.Trim(),plan.Description,plan.Icon,
            plan.MenuOrder,1,plan.Fields.Where(f=>f.Included).ToArray(),"published");
        var payload=new CreatorPayload(definition,result.Rows,result.Validation);
        var raw=CreatorJson.Write(payload);
        // The digest is the uppercase hex SHA-256 of the payload JSON, so identical JSON text
        // gives an identical digest and a retry can be recognised.
        var digest=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        // Polling can show the accepted job before the payload write returns.
        progress[jobId]=(plan.Scope,new(jobId,"prepared",jobId,0,result.Rows.Length));
        return await database.CreatorWriteAsync(configuration,plan.Scope,async(c,i,t)=>
        {   // Read under the write transaction: max_allowed_packet may be changed in Settings, so a stale
            // startup connection must not shadow the effective limit.
            var maximum=Convert.ToInt64(await CreatorSchema.Scalar(c,null,"SELECT @@max_allowed_packet",t));
            // Keeps 4096 bytes of headroom. With a 16 MiB limit the payload may be at most
            // 16,773,120 bytes.
            if(Encoding.UTF8.GetByteCount(raw)>maximum-4096)throw new ApiException(413,"creator_job_size","Zatwierdzony zakres przekracza limit pakietu MariaDB. Wybierz "+
                "mniejszy zakres lub poproś administratora o konfigurację limitu.");
            // CreatorSchema.Prepare runs before the first query on dk_ext_jobs.
            await CreatorSchema.Prepare(c,i,t);
            var existing=Convert.ToString(await CreatorSchema.Scalar(c,null,
                "SELECT digest FROM "+CreatorSchema.Table(i,"dk_ext_jobs")+" WHERE id=@id",t,("@id",jobId)));
            // A known id with a different digest is refused. The same digest skips the inserts and
            // goes straight to ExecuteJob, which resumes the job.
            if(!string.IsNullOrEmpty(existing)&&existing!=digest)throw new ApiException(409,"creator_job_changed",
                "To zadanie ma już inną zatwierdzoną definicję. Wczytaj plik jako nowy import.");
            if(string.IsNullOrEmpty(existing))
            {
                // The job, the preparing module row and the error rows commit together, so a job
                // row never exists without its module row.
                await using var tx=await c.BeginTransactionAsync(t);
                await CreatorSchema.Exec(c,tx,"INSERT INTO "+CreatorSchema.Table(i,"dk_ext_jobs")+
                    " (id,user_id,module_id,state,payload,digest,total) VALUES(@id,@u,@id,'prepared',@p,@d,@n)",
                    t,("@id",jobId),("@u",i.UserId),("@p",raw),("@d",digest),("@n",result.Rows.Length));
                await CreatorSchema.Exec(c,tx,"INSERT INTO "+CreatorSchema.Table(i,"dk_ext_modules")+
                    " (id,owner_id,status,version,definition) VALUES(@id,@u,'preparing',1,@d)",
                    t,("@id",jobId),("@u",i.UserId),("@d",CreatorJson.Write(definition)));
                // Each validation problem is stored with its row, column and reason under the job
                // id.
                foreach(var problem in result.Validation.Errors)
                    await CreatorSchema.Exec(c,tx,"INSERT INTO "+CreatorSchema.Table(i,"dk_ext_import_errors")+" VALUES(@id,@r,@c,@p)",
                        t,("@id",jobId),("@r",problem.Row),("@c",problem.Column),("@p",problem.Reason));
                await tx.CommitAsync(t);
            }
            // ExecuteJob continues on the same connection after the preparation commit.
            return await ExecuteJob(c,i,jobId,t);
        },ct);
    }
    public Task<CreatorJob[]> Jobs(string scope,CancellationToken ct)=>database.CreatorReadAsync(scope,async(c,tx,i,t)=>
    {
        // Non-administrators and schemas without creator tables get an empty list. Otherwise the
        // result is the caller's own 50 newest jobs.
        if(!i.Administrator||!await CreatorSchema.Exists(c,tx,i,t))return[];
        await using var cmd=CreatorSchema.Cmd(c,tx,"SELECT id,state,module_id,imported,total,error_code FROM "+
            CreatorSchema.Table(i,"dk_ext_jobs")+" WHERE user_id=@u ORDER BY created_at DESC LIMIT 50",("@u",i.UserId));
        await using var reader=await cmd.ExecuteReaderAsync(t);var list=new List<CreatorJob>();
        while(await reader.ReadAsync(t))list.Add(new(SqlTextValue.Read(reader,0),
            SqlTextValue.Read(reader,1),SqlTextValue.Read(reader,2),
            reader.GetInt32(3),reader.GetInt32(4),reader.IsDBNull(5)?null:SqlTextValue.Read(reader,5)));
        return list.ToArray();
    },ct);
    // Only the author of a job may resume it. The payload is never trusted from the browser; it was
    // declaration-validated and checksummed before publication began. A data table that already holds rows blocks
    // the import, so a second attempt cannot duplicate committed rows.
    public Task<CreatorJob> Resume(string scope,string id,CancellationToken ct)=>database.CreatorWriteAsync(configuration,scope,
        (c,i,t)=>ExecuteJob(c,i,CreatorSchema.Id(id),t),ct);
    /// <summary>
    /// Reads the job and branches on its state. A published job only reports its total; anything
    /// else runs the import transaction, and any failure marks the job failed.
    /// </summary>
    private async Task<CreatorJob> ExecuteJob(DbConnection c,CreatorIdentity i,string jobId,CancellationToken ct)
    {
        string state,raw,user;
        await using(var read=CreatorSchema.Cmd(c,null,"SELECT state,payload,user_id FROM "+CreatorSchema.Table(i,"dk_ext_jobs")+" WHERE id=@id",("@id",jobId)))
        {await using var reader=await read.ExecuteReaderAsync(ct);
            if(!await reader.ReadAsync(ct))throw new ApiException(404,"creator_job_missing","Nie znaleziono zadania.");
            state=SqlTextValue.Read(reader,0);raw=SqlTextValue.Read(reader,1);user=SqlTextValue.Read(reader,2);
        }
        // Only the user who created the job can run or resume it.
        if(user!=i.UserId)throw new ApiException(403,"creator_permission","Wznowienie jest dostępne autorowi importu.");
        if(state=="cancelled")throw new ApiException(409,"creator_job_cancelled","Zadanie zostało anulowane.");
        var payload=CreatorJson.Read<CreatorPayload>(raw);
        var definition=payload.Definition;
        var data=CreatorSchema.Data(i,definition.Id);
        // Repeated calls after success return the stored total and touch no data.
        if(state=="published")
        {   // A job that was already committed reports its stored total.
            var total=Convert.ToInt32(await CreatorSchema.Scalar(c,null,
                "SELECT total FROM "+CreatorSchema.Table(i,"dk_ext_jobs")+" WHERE id=@id",ct,("@id",jobId)));
            return new CreatorJob(jobId,state,definition.Id,total,total);
        }
        try
        {
            // The stored definition is checked again against the current limits before any DDL
            // runs.
            CreatorMapping.Definition(definition,uploads.Limits);
            // The state is set to importing and the previous error cleared outside the
            // transaction, so they stay visible even if the import later fails.
            await CreatorSchema.Exec(c,null,"UPDATE "+CreatorSchema.Table(i,"dk_ext_jobs")+" SET state='importing',error_code=NULL WHERE id=@id",
                ct,("@id",jobId));
            // CREATE TABLE commits implicitly, so the table remains after a failure, and the IF
            // NOT EXISTS lets a retry reach the empty-table check.
            await CreatorSchema.Exec(c,null,"CREATE TABLE IF NOT EXISTS "+data+" (id BIGINT AUTO_INCREMENT PRIMARY KEY,row_version BIGINT NOT NULL "+
                "DEFAULT 1,created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),modified_at DATETIME(6) NOT "+
                "NULL DEFAULT CURRENT_TIMESTAMP(6),archived TINYINT NOT NULL DEFAULT 0,"+
                string.Join(",",definition.Fields.Select(f=>CreatorSchema.Column(f.Id)+" "+CreatorSchema.SqlType(f)+" NULL"))
                +") ENGINE=InnoDB",ct);
            // Each column is verified individually, which also covers a table left behind by an
            // earlier attempt.
            foreach(var field in definition.Fields)await CreatorSchema.VerifyColumn(c,i,definition.Id,field,ct);
            await using var tx=await c.BeginTransactionAsync(ct);
            // The count is read inside the import transaction, just before any row is inserted.
            var count=await CreatorSchema.Scalar(c,tx,"SELECT COUNT(*) FROM "+data,ct);
            int written;

            // Empty tables are normal only before their first successful commit. A legacy/manual table with data cannot
            // be proven equivalent merely by running again, so the import is blocked and rolled back.
            if(Convert.ToInt64(count)!=0)throw new ApiException(409,"creator_job_data",
                "Nieopublikowana tabela zawiera dane. Automatyczny import został zablokowany.");
            written=0;
            foreach(var row in payload.Rows)
            {
                // Progress is updated after every row, so polling can show, for example, 37 of 120
                // before the commit.
                await CreatorService.Insert(c,tx,i,definition,row,ct);
                progress[jobId]=(i.Scope,new(jobId,"importing",definition.Id,++written,payload.Rows.Length));
            }
            // Version 1 goes into the history that History lists.
            await CreatorSchema.Exec(c,tx,"INSERT INTO "+CreatorSchema.Table(i,"dk_ext_versions")+
                " (module_id,version,definition,user_id) VALUES(@m,1,@d,@u)",
                ct,("@m",definition.Id),("@d",CreatorJson.Write(definition)),("@u",i.UserId));
            // The author receives every right on the new module.
            await CreatorSchema.Exec(c,tx,"INSERT INTO "+CreatorSchema.Table(i,"dk_ext_permissions")+" VALUES(@m,@u,@r)",
                ct,("@m",definition.Id),("@u",i.UserId),("@r",CreatorJson.Write(Rights)));
            await CreatorSchema.Exec(c,tx,"UPDATE "+CreatorSchema.Table(i,"dk_ext_modules")+" SET status='published' WHERE id=@m",
                ct,("@m",definition.Id));
            // After the import, the stored payload keeps the definition but drops the rows and the
            // validation preview, which shrinks the job row.
            await CreatorSchema.Exec(c,tx,"UPDATE "+CreatorSchema.Table(i,"dk_ext_jobs")+" SET state='published',imported=total,payload=@p WHERE id=@m",
                ct,("@m",definition.Id),("@p",CreatorJson.Write(payload with{Rows=[],Validation=payload.Validation with{Preview=[]}})));
            await CreatorSchema.Audit(c,tx,i,definition.Id,"import",ct,null,1);
            await tx.CommitAsync(ct);
            // Progress is set to published only after the commit succeeds.
            var done=new CreatorJob(jobId,"published",definition.Id,payload.Rows.Length,payload.Rows.Length);
            progress[jobId]=(i.Scope,done);
            return done;
        }catch(Exception error)
        {
            // The failed progress entry reports 0 imported rows, because the transaction did not
            // commit.
            progress[jobId]=(i.Scope,new(jobId,"failed",definition.Id,0,payload.Rows.Length,"import_failed"));
            // A best-effort update that swallows its own errors and uses CancellationToken.None so
            // it still runs after the caller cancels. state<>'published' keeps a committed job
            // from being marked failed.
            try{await CreatorSchema.Exec(c,null,"UPDATE "+CreatorSchema.Table(i,"dk_ext_jobs")+" SET state='failed',error_code='import_failed' WHERE id=@id AND state<>'published'",
                CancellationToken.None,("@id",jobId));}catch{}
            // Only server error 1644 is turned into a 422; every other exception is rethrown
            // unchanged.
            if(error is MySqlConnector.MySqlException my&&my.Number==1644)throw new ApiException(422,
                "creator_import_failed","Import nie został zatwierdzony. Sprawdź zadanie i wznów je po usunięciu przyczyny.",error);
            throw;
        }
    }
    // Removes an unpublished job of the current user together with its preparing module and data table.
    public Task<bool> Cleanup(string scope,string id,CancellationToken ct)=>database.CreatorWriteAsync(configuration,scope,async(c,i,t)=>
    {
        CreatorSchema.Id(id);
        if(!await CreatorSchema.Exists(c,null,i,t))return false;
        // The owner is found only for an unpublished job whose module id equals its own id;
        // otherwise the owner is null and the request is refused.
        var owner=Convert.ToString(await CreatorSchema.Scalar(c,null,"SELECT user_id FROM "+CreatorSchema.Table(i,"dk_ext_jobs")+
            " WHERE id=@m AND state<>'published' AND module_id=@m",t,("@m",id)));
        if(owner!=i.UserId)throw new ApiException(409,"creator_cleanup","Można posprzątać wyłącznie własne nieopublikowane zadanie.");
        var status=await CreatorSchema.Scalar(c,null,"SELECT status FROM "+CreatorSchema.Table(i,"dk_ext_modules")+" WHERE id=@m",t,("@m",id));
        // The module must still be preparing, so the data of a published module is never dropped
        // here.
        if(Convert.ToString(status)!="preparing")throw new ApiException(409,"creator_cleanup","Moduł został opublikowany; jego dane są chronione.");
        // Cancelling the job and clearing its payload makes any later ExecuteJob call refuse it.
        // These steps run without a transaction, in this order.
        await CreatorSchema.Exec(c,null,"UPDATE "+CreatorSchema.Table(i,"dk_ext_jobs")+" SET state='cancelled',payload='' WHERE id=@m",t,("@m",id));
        await CreatorSchema.Exec(c,null,"DROP TABLE IF EXISTS "+CreatorSchema.Data(i,id),t);
        // The delete also rechecks 'preparing', so a module that became published in the meantime
        // keeps its row.
        await CreatorSchema.Exec(c,null,"DELETE FROM "+CreatorSchema.Table(i,"dk_ext_modules")+" WHERE id=@m AND status='preparing'",t,("@m",id));
        return true;
    },ct);
    /// <summary>
    /// Inserts one record into the module's data table and returns the new id as invariant text.
    /// Save uses it for single records, and ExecuteJob uses it for each payload row inside its
    /// transaction.
    /// </summary>
    private static async Task<string> Insert(DbConnection c,DbTransaction? tx,CreatorIdentity i,CreatorDefinition d,
        Dictionary<string,string?> values,CancellationToken ct)
    {
        var fields=d.Fields.Where(f=>f.Included&&!f.Archived).ToArray();
        // Columns and @v0..@vN parameters follow the order of the visible fields.
        await using var cmd=CreatorSchema.Cmd(c,tx,"INSERT INTO "+CreatorSchema.Data(i,d.Id)+" ("+
            string.Join(',',fields.Select(f=>CreatorSchema.Column(f.Id)))+") VALUES ("+
            string.Join(',',fields.Select((_,n)=>"@v"+n))+")");
        for(var n=0;n<fields.Length;n++)
            BusinessDb.AddWithValue(cmd.Parameters,"@v"+n,(object?)values.GetValueOrDefault(fields[n].Id)??DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
        return BusinessDb.InsertedId(cmd).ToString(CultureInfo.InvariantCulture);
    }
}
