/*
 * Answers a chat question within one SQL session. It loads up to 80 ready, embedded documents for
 * the settings profile that pass the visibility, form and closed filters, and keeps the files the
 * caller may see and has targeted. It then rewrites the question from recent messages, builds
 * context from its embedding and asks for an answer. It stores the question and the reply,
 * refreshes the conversation's updated_at, and returns a view holding just these two new messages.
 */
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Rag;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession:IAsyncDisposable
{
    /// <summary>
    /// Candidate rows are loaded fully into a DataTable first, so the reader is closed before
    /// CounterpartyIds runs further commands on the same connection. Rows whose module can't be
    /// detected are skipped. When the owner maps to a form, its counterparties are fetched and the
    /// row is dropped if the owner isn't visible to the target. An empty source_table gives a
    /// source module of None.
    /// </summary>
    public async Task<RagConversationView> RagChatAsync(RagRequest request,FormCatalog forms,string? id,CancellationToken ct)=>await SqlAsync(async(c,tx,info,token)=>{var settings=RagExpected(info,scope);var conversation=await RagConversation(c,tx,info,settings.Profile,id,true,token);var messages=new List<RagChatMessage>();await using(var command=Command(c,tx,RagSql(info,"g5_rag_documents","m.profile=@profile AND m.state='ready' AND v.embedding IS NOT NULL AND "+RagVisibility(info,"o.id","request")+AnalysisFormSql(info,"m.owner_id",forms,request.FormKey)+" AND "+RagClosedFilter(),"")+" ORDER BY m.updated_at DESC LIMIT 80")){RagParameters(command,settings);foreach(var p in RagUserParameters(info))BusinessDb.AddWithValue(command.Parameters,p.Key,p.Value);var references=await RagFiles(c,tx,info,forms,request.Target,token);var files=new List<RagFile>();var candidates=new System.Data.DataTable();await using(var open=await command.ExecuteReaderAsync(token))candidates.Load(open);await using var r=candidates.CreateDataReader();while(await r.ReadAsync(token)){var key=(RagModules)RagNumber(r,"module_key");if(!RagCanDetect(key))continue;RagOwner owner=new((RagModules)RagNumber(r,"owner_table"),RagNumber(r,"owner_id"));var table=RagString(r,"source_table");RagOwner source=new(table.Length==0?RagModules.None:(RagModules)RagNumber(r,"source_table"),RagNumber(r,"source_id"));var form=RagForm(forms,owner);IReadOnlyList<string> counterparties=[];if(form is not null){CaseSql(form);counterparties=await CounterpartyIds(c,tx,info,form,owner.RecordId,token);if(!RagVisibleOwner(request.Target,owner,form,counterparties))continue;}
                var file=new RagFile(RagString(r,"source_id")+":"+RagNumber(r,"source_revision"),RagModuleValue(source),source.RecordId,RagModuleValue(owner),owner.RecordId,(int)RagNumber(r,"source_revision"),RagString(r,"content_hash"),"",RagString(r,"name"),table,selected:true);
                // A row with a source table is kept only if some referenced file matches it for
                // the request's target and selection; rows without one pass through.
                if(table.Length>0&&!references.Any(f=>f.MatchesTarget(file,request.Target,request.Selected)))continue;
                files.Add(file with{Counterparties=counterparties});
            }
            var prior=await RagRecentMessages(c,tx,info,conversation.Id,token);
            // The trimmed, rewritten question drives the embedding and the answer, but the stored
            // user message keeps the original request.Query.
            var question=(await RagRewriteQuery(request.Query,prior,token)).Trim();
            var context=await RagContext(RagEmbedQuestion(question),files,settings,token);
            // The answer request carries the rewritten query, an empty history and copies of the
            // target and selection. Its result becomes a RagPayload through a JSON round trip, and
            // its citations are then grounded against the context's citations.
            RagPayload payload=JsonSerializer.Deserialize<RagPayload>(JsonSerializer.Serialize(await RagAnswer(request with{Query=question,History=[],Target=request.Target with{},Selected=[..request.Selected]},context.Text,token)))!;payload=payload with{Citations=[.._referenceExplorerService.GroundCitations(payload.Citations,context.Citations)]};
            // Both rows share the profile, conversation, creator and model; the user row gets an
            // empty JSON citation array and the assistant row the serialized grounded citations.
            await using var cmd=Command(c,tx,"INSERT INTO "+Qualified(info.Database,"g5_rag_messages")+"(profile,conversation_id,role,created_id,content,citations,model,latency_ms)VALUES(@profile,@conversation,'user',@created,@question,CAST('[]' AS JSON),@model,0);INSERT INTO "+Qualified(info.Database,"g5_rag_messages")+"(profile,conversation_id,role,created_id,content,citations,model,latency_ms)VALUES(@profile,@conversation,'assistant',@created,@content,CAST(@citations AS JSON),@model,@latency)");
            RagParameters(cmd,settings);BusinessDb.AddWithValue(cmd.Parameters,"@conversation",conversation.Id);BusinessDb.AddWithValue(cmd.Parameters,"@created",Username(info));BusinessDb.AddWithValue(cmd.Parameters,"@question",request.Query);BusinessDb.AddWithValue(cmd.Parameters,"@content",payload.Answer);BusinessDb.AddWithValue(cmd.Parameters,"@citations",JsonSerializer.Serialize(payload.Citations));BusinessDb.AddWithValue(cmd.Parameters,"@model",_rag.Model);BusinessDb.AddWithValue(cmd.Parameters,"@latency",0L);await cmd.ExecuteNonQueryAsync(token);
            await using var touch=Command(c,tx,"UPDATE "+Qualified(info.Database,"g5_rag_conversations")+" SET updated_at=UTC_TIMESTAMP(6) WHERE profile=@profile AND id=@conversation");RagParameters(touch,settings);BusinessDb.AddWithValue(touch.Parameters,"@conversation",conversation.Id);await touch.ExecuteNonQueryAsync(token);
            messages.Add(new(conversation.Id,"user",request.Query,[],_rag.Model,0L,DateTimeOffset.UtcNow.ToString("O")));
            messages.Add(new(conversation.Id,"assistant",payload.Answer,payload.Citations,_rag.Model,0L,DateTimeOffset.UtcNow.ToString("O")));
            return new RagConversationView(conversation.Id,conversation.Owner,conversation.Title,conversation.Updated,messages,false);}
        },ct);
}
