/*
 * Stores and queries retrieval data for one database connection. It covers vector search over
 * indexed attachment chunks, a table size report, indexing job state with per-file progress, and
 * chat conversations per record. Reads go through AdministrationQueryAsync and writes through
 * MutateAsync, and every callback first checks the connection against the scope with RagExpected.
 * A job keeps its payload in g5_rag_jobs and its per-file entries in g5_rag_job_files;
 * RagLoadRunAsync merges the two and RagSaveRunAsync splits them again under a worker lease.
 * Worker ids from RagNewWorker let RagSaveRunAsync tell when a lease holder on the same machine
 * has died.
 */
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Rag;
using Microsoft.Extensions.Configuration;
using System.Data.Common;
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Returns up to eight closest chunks for the query vector among the current revisions of the
    /// target's files, together with those files. When a conversation is passed, it must still be
    /// at the same version and every source it cited must still exist at the same revision,
    /// otherwise 409, so an answer isn't built on context that changed in the meantime.
    /// </summary>
    internal Task<RagSearchContext> RagSearchContextAsync(
        FormCatalog forms,
        RagScope scope,
        AttachmentTarget target,
        RagSettings settings,
        float[] vector,
        CancellationToken ct,
        RagConversationContext? conversation = null)
    {
        return AdministrationQueryAsync(scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            var files = await RagFiles(c, tx, info, forms, target, token);
            if (conversation is not null)
            {
                var chat = await ChatOwner(c, tx, info, new RagRequest(scope, target), conversation.Id, false, token);
                if (chat.Version != conversation.Version)throw new ApiException(409,"rag_chat_changed","Rozmowa zmieniła się w innym oknie. Odśwież historię.");
                // Example: a SourceVersions entry with key 17 and value 3 passes only if files
                // holds an entry with Id 17 and Revision 3; a file reindexed to revision 4 or
                // removed fails the check.
                if (conversation.SourceVersions.Any(pair=>!files.Any(f=>f.Id==pair.Key&&f.Revision==pair.Value)))throw new ApiException(409,"rag_context_changed","Źródła historii zmieniły się podczas odpowiedzi. Zadaj pytanie ponownie.");
            }
            // With no files the vector table isn't touched, so a record without attachments
            // returns an empty result instead of the 422 below.
            if (files.Count == 0) return new RagSearchContext(Array.Empty<RagHit>(), files);
            if (!await RagTableExists(c, tx, info, RagSettingsStore.VectorTable(settings), token)) throw new ApiException(422, "rag_not_indexed", "Przygotuj strukturę i zaindeksuj załączniki tej sprawy.");
            // The join keeps only chunks whose document row for this profile is 'ready' at the
            // same revision, and the OR list pins each file to its current revision, so chunks of
            // older revisions are never returned. Two files give "(v.source_id=@id0 AND
            // v.source_revision=@rev0) OR (v.source_id=@id1 AND v.source_revision=@rev1)". Equal
            // distances are ordered by source and ordinal.
            await using var query = Command(c, tx, "SELECT v.source_id,v.name,v.page,v.ordinal,v.content,VEC_DISTANCE_COSINE(v.embedding,VEC_FromText(@vector)) distance FROM " + Qualified(info.Database, RagSettingsStore.VectorTable(settings)) + " v JOIN " + Qualified(info.Database, "g5_rag_documents") + " d ON d.profile=@profile AND d.module_key=v.module_key AND d.owner_id=v.owner_id AND d.source_id=v.source_id AND d.source_revision=v.source_revision AND d.state='ready' AND d.owner_table=v.owner_table AND d.source_table=v.source_table WHERE v.module_key=@module AND v.owner_table=@ownerTable AND v.source_table=@sourceTable AND v.owner_id=@owner AND (" + string.Join(" OR ", files.Select((_,i)=>"(v.source_id=@id"+i+" AND v.source_revision=@rev"+i+")")) + ") ORDER BY (distance+0),v.source_id,v.ordinal LIMIT 8");
            RagParameters(query, settings, target);
            RagLineage(query);
            BusinessDb.AddWithValue(query.Parameters, "@vector", JsonSerializer.Serialize(vector));
            // Bound with the same index i as the placeholders built into the SQL, so @id i and
            // @rev i belong to files[i].
            for(var i=0;i<files.Count;i++){BusinessDb.AddWithValue(query.Parameters,"@id"+i,files[i].Id);BusinessDb.AddWithValue(query.Parameters,"@rev"+i,files[i].Revision);}
            var rows=new List<RagHit>();
            // Rows with a NULL distance are dropped; source_id is read as a 64-bit integer and
            // turned into an invariant-culture string, and a NULL page stays null.
            await using var reader=await query.ExecuteReaderAsync(token);
            while(await reader.ReadAsync(token))if(!reader.IsDBNull(5))rows.Add(new RagHit(reader.GetInt64(0).ToString(System.Globalization.CultureInfo.InvariantCulture),SqlTextValue.Read(reader,1),reader.IsDBNull(2)?null:reader.GetInt32(2),reader.GetInt32(3),SqlTextValue.Read(reader,4),reader.GetDouble(5)));
            return new RagSearchContext(rows,files);
        },ct);
    }

    /// <summary>
    /// Lists every g5_rag_ and g5_ai_ table in the connection's schema with data, index and row
    /// figures, missing figures counted as 0, plus a total of data and index bytes over all listed
    /// tables.
    /// </summary>
    public Task<RagStorage> RagStorageAsync(RagScope scope, CancellationToken ct)
    {
        return AdministrationQueryAsync(scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            var tables = new List<RagStorageTable>();
            await using var query = Command(c, tx, "SELECT TABLE_NAME,COALESCE(DATA_LENGTH,0),COALESCE(INDEX_LENGTH,0),COALESCE(TABLE_ROWS,0) FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND (LEFT(TABLE_NAME,7)='g5_rag_' OR LEFT(TABLE_NAME,6)='g5_ai_') ORDER BY TABLE_NAME");
            BusinessDb.AddWithValue(query.Parameters, "@db", info.Database);
            await using var reader = await query.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) tables.Add(new RagStorageTable(SqlTextValue.Read(reader, 0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3)));
            return new RagStorage(tables, tables.Sum(t => t.DataBytes + t.IndexBytes));
        }, ct);
    }

    /// <summary>
    /// Loads the most recently updated job for this user and profile, or null when the jobs table
    /// or a row is missing. Unless includeProcessed is false or g5_rag_job_files is missing, that
    /// table's entries are merged over the payload's Processed map, a row winning over a payload
    /// entry with the same key.
    /// </summary>
    public Task<RagStoredRun?> RagLoadRunAsync(RagScope scope, string profile, CancellationToken ct, bool includeProcessed = true) =>
        AdministrationQueryAsync(scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, scope);
            const int processedLimit = 100000;
            if (!await RagTableExists(c, tx, info, "g5_rag_jobs", token)) return null;
            await using var query = Command(c,tx,"SELECT payload FROM "+Qualified(info.Database,"g5_rag_jobs")+" WHERE user_id=@user AND profile=@profile ORDER BY updated_at DESC LIMIT 1");
            BusinessDb.AddWithValue(query.Parameters,"@user",scope.UserId);BusinessDb.AddWithValue(query.Parameters,"@profile",profile);
            var value = await query.ExecuteScalarAsync(token);
            if (value is null or DBNull) return null;
            var payload = SqlTextValue.Value(value, "zapis zadania indeksacji RAG", "database_text_encoding");
            var run = JsonSerializer.Deserialize<RagStoredRun>(payload);
            if (run is null || !includeProcessed || !await RagTableExists(c, tx, info, "g5_rag_job_files", token)) return run;
            var processed = new Dictionary<string,string>(run.Processed);
            await using var files = Command(c,tx,"SELECT source_key,entry_value FROM "+Qualified(info.Database,"g5_rag_job_files")+" WHERE job_id=@id");
            BusinessDb.AddWithValue(files.Parameters,"@id",run.Id);
            await using var reader=await files.ExecuteReaderAsync(token);
            while(await reader.ReadAsync(token)){
                // The limit counts distinct keys: once 100000 are held, a row for a new key throws
                // 422, while rows overwriting an existing key still pass.
                if(processed.Count>=processedLimit&&!processed.ContainsKey(SqlTextValue.Read(reader,0)))throw new ApiException(422,"rag_job_limit","Zadanie przekracza limit "+processedLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)+" plików.");
                processed[SqlTextValue.Read(reader,0)]=SqlTextValue.Read(reader,1);
            }
            return run with { Processed = processed };
        }, ct);

    /// <summary>
    /// Upserts a job under a lease held by worker and writes its per-file entries in the same
    /// transaction.
    /// </summary>
    public Task<bool> RagSaveRunAsync(IConfiguration configuration, RagScope scope, RagStoredRun run, string worker, bool claim, CancellationToken ct, IReadOnlyDictionary<string, string>? changes = null, bool clearErrors = false, DateTimeOffset? expectedJobUpdatedAt = null)
    {
        const int processedBatchSize = 32;
        return MutateAsync(configuration, async (c, transaction, info, token) =>
        {
            await RequireAdministrationIdentityAsync(c, transaction, info, token);
            RagExpected(info, scope);
            RagRequireWrite(info);
            var migrate=false;
            var newJob=true;
            // FOR UPDATE locks the job row until the transaction ends, so two windows saving the
            // same job run the lease checks one after the other.
            await using(var query=Command(c, transaction, "SELECT worker,lease_until,payload FROM "+Qualified(info.Database,"g5_rag_jobs")+" WHERE id=@id AND user_id=@user FOR UPDATE")) {
                BusinessDb.AddWithValue(query.Parameters,"@id",run.Id);BusinessDb.AddWithValue(query.Parameters,"@user",scope.UserId);
                await using var reader=await query.ExecuteReaderAsync(token);
                if(await reader.ReadAsync(token)){newJob=false;var saved=SqlTextValue.Read(reader,0);
                    var leaseUntil=reader.GetDateTime(1);
                    // Another worker's lease blocks the save while it lasts, unless RagWorkerGone
                    // shows that worker's process has ended on this machine.
                    if(saved!=worker&&leaseUntil>DateTime.UtcNow&&!RagWorkerGone(saved))throw new ApiException(409,"rag_job_leased","Zadanie indeksuje już inne okno programu.");
                    // Without claim, only the recorded worker may save, even after its lease has
                    // run out; taking a job over needs claim.
                    if(!claim&&saved!=worker)throw new ApiException(409,"rag_job_leased","Zadanie przejęło inne okno programu.");
                    if(claim){
                        using var oldRun=JsonDocument.Parse(SqlTextValue.Read(reader,2));
                        if(expectedJobUpdatedAt.HasValue&&oldRun.RootElement.GetProperty("Job").GetProperty("UpdatedAt").GetDateTimeOffset()!=expectedJobUpdatedAt.GetValueOrDefault())throw new ApiException(409,"rag_job_changed","Postęp zadania zmienił się podczas wznawiania. Odśwież stan i ponów operację.");
                        // A claimed job whose stored payload still carries a non-empty Processed
                        // map gets its full map written to g5_rag_job_files below.
                        migrate=oldRun.RootElement.TryGetProperty("Processed",out var oldProcessed)&&oldProcessed.EnumerateObject().Any();
                    }
                }
            }
            // A caller that expected an existing job, by passing expectedJobUpdatedAt, but found
            // no row gets 409 instead of recreating it.
            if(newJob&&expectedJobUpdatedAt.HasValue)
                throw new ApiException(409,"rag_job_changed","Zapisane zadanie zostało usunięte. Rozpocznij nowe indeksowanie.");

            await using var write=Command(c,transaction,"INSERT INTO "+Qualified(info.Database,"g5_rag_jobs")+"(id,user_id,profile,payload,worker,lease_until,updated_at) VALUES(@id,@user,@profile,@payload,@worker,@lease,UTC_TIMESTAMP(6)) ON DUPLICATE KEY UPDATE payload=VALUES(payload),worker=VALUES(worker),lease_until=VALUES(lease_until),updated_at=VALUES(updated_at)");
            BusinessDb.AddWithValue(write.Parameters,"@id",run.Id);BusinessDb.AddWithValue(write.Parameters,"@user",scope.UserId);BusinessDb.AddWithValue(write.Parameters,"@profile",run.Profile);
            // The payload is stored with an empty Processed map; the entries go to
            // g5_rag_job_files instead.
            BusinessDb.AddWithValue(write.Parameters,"@payload",JsonSerializer.Serialize(run with { Processed = new Dictionary<string,string>() }));
            // A running job holds the lease for four minutes; any other state sets lease_until to
            // now, so the lease check above no longer blocks other workers.
            BusinessDb.AddWithValue(write.Parameters,"@worker",worker);BusinessDb.AddWithValue(write.Parameters,"@lease",run.Job.State == "running" ? DateTime.UtcNow.AddMinutes(4) : DateTime.UtcNow);
            await write.ExecuteNonQueryAsync(token);
            if(clearErrors) {
                // Drops entries whose value begins with "error|", so those files have no entry
                // after the save unless the writes below set them again.
                await using var query=Command(c,transaction,"DELETE FROM "+Qualified(info.Database,"g5_rag_job_files")+" WHERE job_id=@id AND LEFT(entry_value,6)='error|'");
                BusinessDb.AddWithValue(query.Parameters,"@id",run.Id);await query.ExecuteNonQueryAsync(token);
            }
            // New or migrated jobs write the whole map; otherwise the changes passed in, or,
            // without changes, nothing on claim and the whole map on a plain save. Example: a
            // claim with null changes on an existing job whose stored Processed is empty writes no
            // entries.
            IReadOnlyDictionary<string,string> entries=migrate||newJob?run.Processed:changes??(claim?new Dictionary<string,string>():run.Processed);
            // Each upsert carries at most 32 key/value placeholder pairs plus @id; 70 entries go
            // out as batches of 32, 32 and 6.
            foreach(var pairs in entries.Chunk(processedBatchSize)){
                await using var query=Command(c,transaction,"INSERT INTO "+Qualified(info.Database,"g5_rag_job_files")+"(job_id,source_key,entry_value) VALUES "+string.Join(',',pairs.Select((_,i)=>"(@id,@k"+i+",@v"+i+")"))+" ON DUPLICATE KEY UPDATE entry_value=VALUES(entry_value)");
                BusinessDb.AddWithValue(query.Parameters,"@id",run.Id);for(var i=0;i<pairs.Length;i++){BusinessDb.AddWithValue(query.Parameters,"@k"+i,pairs[i].Key);BusinessDb.AddWithValue(query.Parameters,"@v"+i,pairs[i].Value);}
                await query.ExecuteNonQueryAsync(token);
            }
            return true;
        }, true, ct);
    }

    /// <summary>
    /// True only for a worker id minted on this machine whose process has exited, whose pid now
    /// belongs to a process with a different start time, or whose pid can't be found
    /// (ArgumentException). Malformed ids and ids from other machines give false, leaving the
    /// decision to the lease time.
    /// </summary>
    private static bool RagWorkerGone(string worker)
    {
        var parts=worker.Split(':');
        if(parts.Length!=4||parts[0]!=RagWorkerMachine||!int.TryParse(parts[1],out var pid)||!long.TryParse(parts[2],out var ticks))return false;
        try{using var process=System.Diagnostics.Process.GetProcessById(pid);return process.HasExited||process.StartTime.ToUniversalTime().Ticks!=ticks;}
        catch(ArgumentException){return true;}
    }

    /// <summary>
    /// The first 16 hex characters of the SHA-256 of the machine name, so ids from different
    /// machines can be told apart without storing the name.
    /// </summary>
    internal static string RagWorkerMachine=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName)))[..16];
    /// <summary>
    /// Format machine:pid:startTicks:guid, the four parts RagWorkerGone splits on ':'; the start
    /// ticks tell a reused pid apart and the guid makes each call unique.
    /// </summary>
    public static string RagNewWorker()=>RagWorkerMachine+":"+Environment.ProcessId+":"+System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks+":"+Guid.NewGuid().ToString("N");

    /// <summary>
    /// Lists up to 100 conversations of this user on the target record, newest first, or an empty
    /// list when the table is absent. RagFiles runs on the target first, so anything it throws
    /// stops the listing; its result isn't kept.
    /// </summary>
    public Task<IReadOnlyList<RagConversation>> RagConversationsAsync(FormCatalog forms, RagRequest request, CancellationToken ct)
    {
        return AdministrationQueryAsync(request.Scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, request.Scope);
            await RagFiles(c, tx, info, forms, request.Target, token);
            if (!await RagTableExists(c, tx, info, "g5_ai_conversations", token)) return Array.Empty<RagConversation>();
            await using var query = Command(c, tx, "SELECT id,title,version,updated_at FROM " + Qualified(info.Database, "g5_ai_conversations") + " WHERE user_id=@user AND module_key=@module AND owner_id=@owner ORDER BY updated_at DESC LIMIT 100");
            ChatParameters(query, request.Scope, request.Target);
            var list = new List<RagConversation>();
            await using var reader = await query.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) list.Add(new(SqlTextValue.Read(reader, 0), SqlTextValue.Read(reader, 1), reader.GetInt64(2), reader.GetDateTime(3)));
            return (IReadOnlyList<RagConversation>)list;
        }, ct);
    }

    private static void ChatParameters(DbCommand query, RagScope scope, AttachmentTarget target)
    {
        BusinessDb.AddWithValue(query.Parameters, "@user", scope.UserId);
        BusinessDb.AddWithValue(query.Parameters, "@module", target.Module);
        BusinessDb.AddWithValue(query.Parameters, "@owner", target.RecordId);
    }

    /// <summary>
    /// Creates a conversation with a new 32-character hex id and the trimmed title, or "Nowa
    /// rozmowa" when blank, returning it with version 0.
    /// </summary>
    public Task<RagConversation> RagNewConversationAsync(IConfiguration configuration, FormCatalog forms, RagConversationRequest request, CancellationToken ct)
    {
        return MutateAsync(configuration, async (c, transaction, info, token) =>
        {
            await RequireAdministrationIdentityAsync(c, transaction, info, token);
            RagExpected(info, request.Scope);
            RagRequireWrite(info);
            await RagFiles(c, transaction, info, forms, request.Target, token);
            var title = string.IsNullOrWhiteSpace(request.Title) ? "Nowa rozmowa" : request.Title.Trim();
            // The limit applies after trimming: a 241-character title gives 400.
            if (title.Length > 240) throw new ApiException(400, "rag_chat_title", "Tytuł rozmowy może mieć do 240 znaków.");
            var result = new RagConversation(Guid.NewGuid().ToString("N"), title, 0, DateTime.UtcNow);
            await using var query = Command(c, transaction, "INSERT INTO " + Qualified(info.Database, "g5_ai_conversations") + "(id,user_id,module_key,owner_id,title,updated_at) VALUES(@id,@user,@module,@owner,@title,UTC_TIMESTAMP(6))");
            ChatParameters(query, request.Scope, request.Target);
            BusinessDb.AddWithValue(query.Parameters, "@id", result.Id); BusinessDb.AddWithValue(query.Parameters, "@title", title);
            await query.ExecuteNonQueryAsync(token);
            return result;
        }, true, ct);
    }
}
