/*
 * Builds the list of attachment files for one record that the RAG feature indexes. Each file comes
 * with a content fingerprint. Attachment ids are gathered across every visible attachment scope of
 * the form. The stored rows are then re-read in batches to hash their columns, so the order is:
 * gather ids, then re-read and hash.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Rag;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession:IAsyncDisposable{
/// <summary>
/// Scopes come from the form's attachment actions that are supported and not hidden, or from one
/// scope with a null SourceIdentity if there are none. TryAdd keeps the first scope seen for an id
/// that is shared. LIMIT 2001 fetches one row more than the 2000 named in the error, so the check
/// can see when there are too many. The check runs after each scope on the running total. The
/// fingerprint hashes every selected column plus the config revision, so a change to the data, the
/// metadata or the configuration changes it. Rows deleted between the two queries are skipped. A
/// name without an extension takes the extension of the stored file name.
/// </summary>
internal async Task<IReadOnlyList<RagFile>>RagFilesAsync(DbConnection c,DbTransaction? tx,ConnectionInfo info,AttachmentTarget target,FormCatalog forms,string? onlySource=null,CancellationToken ct=default){var form=RagForm(forms,target);await AttachmentContext(c,tx,info,null,ct:ct);await AttachmentOwner(c,tx,info,form,target.RecordId,false,ct);var targets=new LegacyFormLayoutCatalog(forms).Get(target.Module,target.FormKey).Actions.Where(a=>a.Kind=="attachment"&&a.Supported&&!a.Hidden).ToArray();AttachmentTarget[]scopes=targets.Length==0?[target with{SourceIdentity=null}]:targets.Select(a=>target with{SourceIdentity=a.SourceIdentity}).ToArray();Dictionary<string,(AttachmentItem Item,AttachmentTarget Scope)>rows=new();foreach(var scope in scopes){var media=await MediaObjectAccess(c,tx,info,forms,scope,"attachment",false,ct);media=await BindAttachmentReadScope(c,tx,info,media,form,scope,ct);await using var qc=AttachmentQuery(c,tx,info,scope,form,onlySource,false,media,false,false,true);qc.CommandText+=" ORDER BY id LIMIT 2001";await using var r=await qc.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){var di=AttachmentRow(r);rows.TryAdd(di.Id,(di,scope));}if(rows.Count>AttachmentRebuildLimit)throw new ApiException(422,"rag_attachment_limit","Sprawa przekracza limit prototypu 2000 załączników.",null);}var total=new List<RagFile>();var cfgs=await AttachmentConfigs(c,tx,info,false,ct);var revision=AttachmentRevision(cfgs);foreach(var chunk in rows.Keys.Chunk(100)){await using var cmd=Command(c,tx,"SELECT id,rel_type,id_rel,idrec,adres,wielkosc,modyf_time,podkatalog,COALESCE(SHA2(dane,256),''),nazwa FROM "+Qualified(info.Database,GalvenoAttachmentTable)+" WHERE deleted_time IS NULL AND id IN ("+string.Join(',',chunk.Select((_,i)=>"@id"+i))+")");for(var i=0;i<chunk.Length;i++)BusinessDb.AddWithValue(cmd.Parameters,"@id"+i,chunk[i]);await using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){var id=Convert.ToString(r.GetValue(0),System.Globalization.CultureInfo.InvariantCulture)!;var values=Enumerable.Range(0,r.FieldCount).Select(i=>Convert.ToString(r.GetValue(i),System.Globalization.CultureInfo.InvariantCulture)??"").Append(revision).ToArray();var sha=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(values))).ToLowerInvariant();var row=rows[id];var name=row.Item1.Name.Length>0?row.Item1.Name:Path.GetFileName(row.Item1.FileName);if(!Path.HasExtension(name))name+=Path.GetExtension(row.Item1.FileName);total.Add(new(id,name,row.Item1.Size,sha,row.Item2));}}return total;}
}
