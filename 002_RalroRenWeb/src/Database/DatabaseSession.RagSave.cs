using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Rag;

namespace RalroRen.Web.Database;

// Moved from DatabaseSession.RagChat.cs: the document-index save of this version's RAG tables
// (DatabaseSession.RagUpgrade UpgradeRagAsync), which RagAccess RagSaveDocumentAsync runs.
public sealed partial class DatabaseSession:IAsyncDisposable
{
    public Task<bool> ClaimRagAsync(IConfiguration configuration,RagFile file,FormCatalog forms,IReadOnlyList<RagChunk> chunks,IReadOnlyList<float[]> vectors,string hash,RagSettings settings,string? error,RagScope scope,CancellationToken ct)
    {
        return MutateAsync(configuration,async(c,t,i,token)=>{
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
        },true,ct);
    }
}
