using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Rag;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession:IAsyncDisposable
{
    public async Task ClaimRagAsync(RagFile file,FormCatalog forms,IReadOnlyList<RagChunk> chunks,IReadOnlyList<float[]> vectors,string hash,RagSettings settings,string? error,string scope,CancellationToken ct)
    {
        await SqlAsync(async(c,t,i,token)=>{
            await RequireAdministrationIdentityAsync(c,t,i,token);
            RagExpected(i,scope);RagRequireWrite(i);await AttachmentOwner(c,t,i,RagForm(forms,file.Target),file.Target.RecordId,true,token);
            // Locking the attachment row with FOR UPDATE serialises concurrent indexing runs for
            // the same file, so two workers cannot interleave deletes and inserts of its vectors.
            await using(var find=Command(c,t,$"SELECT id FROM {Qualified(i.Database,GalvenoAttachmentTable)} WHERE id=@id FOR UPDATE")){BusinessDb.AddWithValue(find.Parameters,"@id",file.Id);await find.ExecuteScalarAsync(token);}
            Dictionary<string,string> configs=await AttachmentConfigs(c,t,i,true,token);
            IReadOnlyList<RagFile> current=await RagFiles(c,t,i,forms,file.Target,token,file.Id);
            // The file must still exist under the same revision after the lock is taken; otherwise
            // the chunks were built from stale content and the call fails with 409 before anything
            // is deleted.
            if(!current.Any(f=>f.Id==file.Id&&f.Revision==file.Revision))throw new ApiException(409,"rag_file_changed","Plik lub powiązanie zmieniło się podczas indeksowania.");
            // When this run failed but a matching ready index for the same hash already exists,
            // the earlier good vectors are kept rather than overwritten by an error record.
            if(error is not null&&hash.Length>0&&await RagIsCurrent(c,t,i,file,settings,hash,token,true))return true;
            string table=Qualified(i.Database,RagSettingsStore.VectorTable(settings));
            // All earlier vectors of this source are removed regardless of revision, so a file
            // never has chunks from two revisions in the store.
            await using(var del=Command(c,t,$"DELETE FROM {table} WHERE module_key=@module AND owner_id=@owner AND source_id=@source")){RagParameters(del,settings,file.Target);BusinessDb.AddWithValue(del.Parameters,"@source",file.Id);await del.ExecuteNonQueryAsync(token);}
            // This runs after the delete, so a rejected batch rolls back together with it inside
            // the transaction. Each chunk needs exactly one vector, and at most 5000 chunks are
            // accepted.
            if(chunks.Count!=vectors.Count||chunks.Count>5000)throw new ApiException(422,"rag_vector_batch","Niepełna partia fragmentów i wektorów.");
            // Wektory są zapisywane partiami; błąd w ostatniej partii cofa całą rewizję łącznie z rekordem stanu.
            for(int offset=0;offset<chunks.Count;offset+=16){int count=Math.Min(16,chunks.Count-offset);await using var ins=Command(c,t,$"INSERT INTO {table}(module_key,owner_table,owner_id,source_table,source_id,source_revision,ordinal,page,name,content,embedding) VALUES "+string.Join(',',Enumerable.Range(0,count).Select(i=>"(@module,@ownerTable,@owner,@sourceTable,@source,@revision,@ordinal"+i+",@page"+i+",@name,@content"+i+",VEC_FromText(@vector"+i+"))")));RagParameters(ins,settings,file.Target);RagLineage(ins);BusinessDb.AddWithValue(ins.Parameters,"@source",file.Id);BusinessDb.AddWithValue(ins.Parameters,"@revision",file.Revision);BusinessDb.AddWithValue(ins.Parameters,"@name",file.Name);for(int k=0;k<count;k++){int at=offset+k;BusinessDb.AddWithValue(ins.Parameters,"@ordinal"+k,chunks[at].Ordinal);BusinessDb.AddWithValue(ins.Parameters,"@page"+k,chunks[at].Page??(object)DBNull.Value);BusinessDb.AddWithValue(ins.Parameters,"@content"+k,chunks[at].Content);BusinessDb.AddWithValue(ins.Parameters,"@vector"+k,JsonSerializer.Serialize(vectors[at]));}await ins.ExecuteNonQueryAsync(token);}
            // The state record is upserted per document key, so re-indexing replaces the earlier
            // state instead of adding a row. An error run still writes the chunk count it
            // received, which may be zero.
            await using var mark=Command(c,t,$"INSERT INTO {Qualified(i.Database,"g5_rag_documents")}(profile,module_key,owner_table,owner_id,source_table,source_id,source_revision,content_hash,name,state,chunks,error,updated_at) VALUES(@profile,@module,@ownerTable,@owner,@sourceTable,@source,@revision,@hash,@name,@state,@chunks,@error,UTC_TIMESTAMP(6)) ON DUPLICATE KEY UPDATE owner_table=VALUES(owner_table),source_table=VALUES(source_table),source_revision=VALUES(source_revision),content_hash=VALUES(content_hash),name=VALUES(name),state=VALUES(state),chunks=VALUES(chunks),error=VALUES(error),updated_at=VALUES(updated_at)");
            RagParameters(mark,settings,file.Target);RagLineage(mark);BusinessDb.AddWithValue(mark.Parameters,"@source",file.Id);BusinessDb.AddWithValue(mark.Parameters,"@revision",file.Revision);BusinessDb.AddWithValue(mark.Parameters,"@hash",hash);
            // A null error marks the document ready; any error text marks it as error and is
            // stored verbatim.
            BusinessDb.AddWithValue(mark.Parameters,"@name",file.Name);BusinessDb.AddWithValue(mark.Parameters,"@state",error is null?"ready":"error");BusinessDb.AddWithValue(mark.Parameters,"@chunks",chunks.Count);BusinessDb.AddWithValue(mark.Parameters,"@error",error??(object)DBNull.Value);await mark.ExecuteNonQueryAsync(token);return true;
        },ct);
    }

    /// <summary>
    /// Candidate documents are limited to ready rows with an embedding, filtered by user visibility
    /// and form, newest first, at most 80. Rows whose module cannot be detected or whose owner is
    /// not visible to the request target are skipped.
    /// </summary>
    public async Task<RagConversationView> RagChatAsync(RagRequest request,FormCatalog forms,string? id,CancellationToken ct)=>await SqlAsync(async(c,tx,info,token)=>{var settings=RagExpected(info,scope);var conversation=await RagConversation(c,tx,info,settings.Profile,id,true,token);var messages=new List<RagChatMessage>();await using(var command=Command(c,tx,RagSql(info,"g5_rag_documents","m.profile=@profile AND m.state='ready' AND v.embedding IS NOT NULL AND "+RagVisibility(info,"o.id","request")+AnalysisFormSql(info,"m.owner_id",forms,request.FormKey)+" AND "+RagClosedFilter(),"")+" ORDER BY m.updated_at DESC LIMIT 80")){RagParameters(command,settings);foreach(var p in RagUserParameters(info))BusinessDb.AddWithValue(command.Parameters,p.Key,p.Value);var references=await RagFiles(c,tx,info,forms,request.Target,token);var files=new List<RagFile>();await using var r=await command.ExecuteReaderAsync(token);while(await r.ReadAsync(token)){var key=(RagModules)RagNumber(r,"module_key");if(!RagCanDetect(key))continue;RagOwner owner=new((RagModules)RagNumber(r,"owner_table"),RagNumber(r,"owner_id"));var table=RagString(r,"source_table");RagOwner source=new(table.Length==0?RagModules.None:(RagModules)RagNumber(r,"source_table"),RagNumber(r,"source_id"));var form=RagForm(forms,owner);IReadOnlyList<string> counterparties=[];if(form is not null){CaseSql(form);counterparties=await CounterpartyIds(c,tx,info,form,owner.RecordId,token);if(!RagVisibleOwner(request.Target,owner,form,counterparties))continue;}
                // The file id combines source id and revision, for example source 42 at revision 3
                // gives "42:3".
                var file=new RagFile(RagString(r,"source_id")+":"+RagNumber(r,"source_revision"),RagModuleValue(source),source.RecordId,RagModuleValue(owner),owner.RecordId,(int)RagNumber(r,"source_revision"),RagString(r,"content_hash"),"",RagString(r,"name"),table,selected:true);
                // Documents with a source table are kept only when they match a reference of the
                // requested target or selection; documents without one bypass this check.
                if(table.Length>0&&!references.Any(f=>f.MatchesTarget(file,request.Target,request.Selected)))continue;
                files.Add(file with{Counterparties=counterparties});
            }
            var prior=await RagRecentMessages(c,tx,info,conversation.Id,token);
            // The question is rewritten using recent messages so that follow-ups stand alone
            // before embedding; the rewritten form is used for retrieval and answering, while the
            // user's original text is what the response shows.
            var question=(await RagRewriteQuery(request.Query,prior,token)).Trim();
            var context=await RagContext(RagEmbedQuestion(question),files,settings,token);
            // Citations in the answer are grounded against those actually found in the retrieved
            // context before being saved.
            RagPayload payload=JsonSerializer.Deserialize<RagPayload>(JsonSerializer.Serialize(await RagAnswer(request with{Query=question,History=[],Target=request.Target with{},Selected=[..request.Selected]},context.Text,token)))!;payload=payload with{Citations=[.._referenceExplorerService.GroundCitations(payload.Citations,context.Citations)]};
            // The user and assistant messages are inserted in one command so both land in the same
            // transaction; latency is recorded as zero.
            await using var cmd=Command(c,tx,"INSERT INTO "+Qualified(info.Database,"g5_rag_messages")+"(profile,conversation_id,role,created_id,citations,model,latency_ms)VALUES(@profile,@conversation,'user',@created,CAST('[]' AS JSON),@model,0);INSERT INTO "+Qualified(info.Database,"g5_rag_messages")+"(profile,conversation_id,role,created_id,content,citations,model,latency_ms)VALUES(@profile,@conversation,'assistant',@created,@content,CAST(@citations AS JSON),@model,@latency)");
            RagParameters(cmd,settings);BusinessDb.AddWithValue(cmd.Parameters,"@conversation",conversation.Id);BusinessDb.AddWithValue(cmd.Parameters,"@created",Username(info));BusinessDb.AddWithValue(cmd.Parameters,"@content",payload.Answer);BusinessDb.AddWithValue(cmd.Parameters,"@citations",JsonSerializer.Serialize(payload.Citations));BusinessDb.AddWithValue(cmd.Parameters,"@model",_rag.Model);BusinessDb.AddWithValue(cmd.Parameters,"@latency",0L);await cmd.ExecuteNonQueryAsync(token);
            // Touching updated_at moves this conversation to the top of recency ordering.
            await using var touch=Command(c,tx,"UPDATE "+Qualified(info.Database,"g5_rag_conversations")+" SET updated_at=UTC_TIMESTAMP(6) WHERE profile=@profile AND id=@conversation");RagParameters(touch,settings);BusinessDb.AddWithValue(touch.Parameters,"@conversation",conversation.Id);await touch.ExecuteNonQueryAsync(token);
            messages.Add(new(conversation.Id,"user",request.Query,[],_rag.Model,0L,DateTimeOffset.UtcNow.ToString("O")));
            messages.Add(new(conversation.Id,"assistant",payload.Answer,payload.Citations,_rag.Model,0L,DateTimeOffset.UtcNow.ToString("O")));
            return new RagConversationView(conversation.Id,conversation.Owner,conversation.Title,conversation.Updated,messages,false);}
        },ct);
}
