/*
 * Keeps per-session invoice line-item drafts in memory, all behind one lock, with sliding expiry
 * measured by an injectable clock. A new document first gets a negative relation id from
 * AllocateRelationId, which Initialize or InitializeSource then binds to a session, while
 * InitializeSaved opens an existing document under its positive record id. Put, Remove and the
 * Replace and Append methods then edit rows, using SHA-256 digests of the row values as versions
 * for optimistic concurrency. Snapshot hands out deep copies, and Clear or expiry frees the
 * session and its relation id.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Globalization;
using RalroRen.Web.Database;
namespace RalroRen.Web.Forms;
/// <summary>
/// The parameterless constructor uses UTC now and a 30-minute idle lifetime.
/// </summary>
public sealed class InvoiceDraftRows(Func<DateTimeOffset> clock, TimeSpan ttl){public InvoiceDraftRows():this(()=>DateTimeOffset.UtcNow,TimeSpan.FromMinutes(30)){}
internal static readonly string[] DiscountColumns={"rabat","s_cena_netto","s_cena_brutto","s_cena_netto_pr","s_cena_brutto_pr"};
/// <summary>
/// A zero or negative ttl makes construction throw. Sessions are keyed by their exact,
/// case-sensitive id.
/// </summary>
private readonly object _gate=new(); private readonly TimeSpan _ttl=ttl>TimeSpan.Zero?ttl:throw new ArgumentOutOfRangeException(nameof(ttl)); private readonly Func<DateTimeOffset> _clock=clock; private readonly Dictionary<string,Entry> _entries=new(StringComparer.Ordinal);
/// <summary>
/// The relation-id reservations are capped at 128 by AllocateRelationId. In Entry, LastRow is the
/// highest row id handed out and ChangeOrder is a counter that grows with each stamped edit.
/// </summary>
private readonly HashSet<long> _allocated=[]; private sealed class Entry(FormSessionScope scope,long relationId,DateTimeOffset at){internal long LastRow;internal long ChangeOrder;internal bool AllowAdd;internal bool AllowRemove;
/// <summary>
/// Removed keeps copies of persisted rows deleted in this session, so they can be reported through
/// Snapshot.
/// </summary>
internal DateTimeOffset LastUsed=at;internal FormSessionScope Scope=scope;internal long RelationId=relationId;internal Dictionary<long,InvoiceDraftRow> Rows=[];internal Dictionary<long,InvoiceDraftRow> Removed=[];}
/// <summary>
/// Holds reservation times, so Purge can free ids that are still reserved after the ttl.
/// </summary>
private readonly Dictionary<long,DateTimeOffset> _reservedAt=[];
/// <summary>Rezerwuje ujemny identyfikator relacji dla nowego szkicu dokumentu.</summary>
public long AllocateRelationId(){lock(_gate){Purge();if(_allocated.Count>=128)throw new ApiException(429,"invoice_draft_limit","Zamknij wcześniejsze formularze przed utworzeniem następnego dokumentu.");long id;do id=-RandomNumberGenerator.GetInt32(1_000_001,int.MaxValue);while(!_allocated.Add(id));_reservedAt[id]=_clock.Invoke();return id;}}
public void ClearAll(){lock(_gate) {_entries.Clear();_allocated.Clear();_reservedAt.Clear();}}
/// <summary>
/// Purge runs first, so an expired session is dropped rather than revived. A scope mismatch is
/// silently ignored.
/// </summary>
public void KeepAlive(string sessionId,FormSessionScope scope){lock(_gate){Purge();if(_entries.TryGetValue(sessionId,out var entry)&&entry.Scope==scope)entry.LastUsed=_clock.Invoke();}}
/// <summary>
/// Only new records (RecordId "0") with a reserved negative id are accepted. Repeating the call
/// with the same session, scope and id is a no-op, and an id already bound to another session is
/// rejected.
/// </summary>
public void Initialize(string sessionId,FormSessionScope scope,long relationId){lock(_gate){ValidateScope(sessionId,scope);if(scope.RecordId!="0"||!_allocated.Contains(relationId)||relationId>=0)throw Missing();
if(_entries.TryGetValue(sessionId,out var existing)){if(existing.Scope!=scope||existing.RelationId!=relationId)throw Missing();return;}if(_entries.Values.Any(entry=>entry.RelationId==relationId))throw Missing();_entries.Add(sessionId,new(scope,relationId,_clock.Invoke()));}}
/// <summary>
/// An id that is still bound to a session stays allocated.
/// </summary>
public void ReleaseRelationId(long relationId){lock(_gate){if(!_entries.Values.Any(entry=>entry.RelationId==relationId))_allocated.Remove(relationId);}}
internal void InitializeSource(string sessionId,FormSessionScope scope,long relationId,IReadOnlyList<Dictionary<string,string>> rows){lock(_gate) {
// Accepted only for a new sales-form document, in a session not yet in use, with 1 to 200 rows.
ValidateScope(sessionId,scope);if(scope.RecordId!="0"||scope.FormKey!="dk_faktury:idsprzedazowa"||!_allocated.Contains(relationId)||relationId>=0||_entries.ContainsKey(sessionId)||_entries.Values.Any(entry=>entry.RelationId==relationId)||rows.Count is<1 or>200)throw Missing();
// The key and value lengths are summed across all rows and checked after each row. A failure
// leaves nothing stored, because the entry is added only at the end.
var draft=new Entry(scope,relationId,_clock.Invoke());var total=0L; foreach(var row in rows){total+=row.Sum(p=>(long)p.Key.Length+(p.Value?.Length??0));if(row.Count is<1 or>512||total>1_000_000)throw new ApiException(422,"invoice_draft_limit","Pozycje przekraczają limit pamięci szkicu faktury.");
// The incoming id is dropped and each row is tied to the draft's relation id. Row ids run 1 to n
// in input order.
var values=new Dictionary<string,string>(row,StringComparer.OrdinalIgnoreCase);values.Remove("id");values["id_dokumentu"]=relationId.ToString(CultureInfo.InvariantCulture);
var id=++draft.LastRow;draft.Rows.Add(id,new(id,Digest(values),values,[]){Changed=true,ChangeOrder=++draft.ChangeOrder});}
_entries.Add(sessionId,draft);}}
/// <summary>Zastępuje bieżący szkic pozycjami zgodnego typu pobranymi z poprzedniego dokumentu, zachowując identyfikatory trwałych wierszy.</summary>
internal void ReplaceSourceRows(string sessionId,FormSessionScope scope,long relationId,IReadOnlyList<Dictionary<string,string>> nativeRows,IReadOnlyDictionary<long,long> originalIds){lock(_gate){var previous=Get(sessionId,scope);if(scope.RecordId!="0"||previous.RelationId!=relationId||relationId>=-1_000_000||originalIds.Keys.Any(id=>id<=0)||originalIds.Values.Any(id=>!previous.Rows.ContainsKey(id))||originalIds.Values.Distinct().Count()!=originalIds.Count)throw Missing();
if(nativeRows.Count>200)throw new ApiException(422,"invoice_draft_limit","Wybierz maksymalnie 200 pozycji faktury.");
// The checks before this require a relation id below -1,000,000, the range AllocateRelationId
// draws from, and a one-to-one mapping from positive native ids onto rows that already exist.
// Carrying over LastRow and ChangeOrder keeps new row ids and orders increasing.
var draft=new Entry(scope,relationId,_clock.Invoke()){LastRow=previous.LastRow,AllowAdd=previous.AllowAdd,AllowRemove=previous.AllowRemove,ChangeOrder=previous.ChangeOrder};var total=0L;var seen=new HashSet<long>();
foreach(var native in nativeRows){total+=native.Sum(p=>(long)p.Key.Length+(p.Value?.Length??0));if(native.Count is<1 or>512||total>1_000_000)throw new ApiException(422,"invoice_draft_limit","Pozycje przekraczają limit pamięci szkicu faktury.");
// NumberStyles.None rejects signs and spaces, and the seen set rejects duplicate native ids.
if(native.GetValueOrDefault("id_dokumentu")!=relationId.ToString(CultureInfo.InvariantCulture)||!long.TryParse(native.GetValueOrDefault("id"),NumberStyles.None,CultureInfo.InvariantCulture,out var nativeId)||nativeId<=0||!seen.Add(nativeId))throw Missing();
// A mapped row reuses its earlier draft id and hooks, and the decrement undoes the id taken above.
// For example, with LastRow at 5, a mapped row leaves LastRow at 5 and the next unmapped row gets
// 6.
var values=new Dictionary<string,string>(native,StringComparer.OrdinalIgnoreCase);values.Remove("id");InvoiceDraftRow? previousRow=null;var id=++draft.LastRow;if(originalIds.TryGetValue(nativeId,out var originalId)){if(!previous.Rows.TryGetValue(originalId,out previousRow))throw Missing();id=originalId;draft.LastRow--;}
// Content that is unchanged, judged by an equal digest, keeps its earlier change order.
var version=Digest(values);var order=previousRow?.Version==version?previousRow.ChangeOrder:++draft.ChangeOrder;draft.Rows.Add(id,new(id,version,values,previousRow?.Hooks??[]){Changed=true,ChangeOrder=order});}
// Earlier rows without a mapping, and the Removed list, do not carry over into the new entry.
_entries[sessionId]=draft;}}
internal void ReplaceSavedDiscountRows(string sessionId,FormSessionScope scope,IReadOnlyList<Dictionary<string,string>> rows,IReadOnlyDictionary<long,long> ids){lock(_gate){
// Only for saved documents, and it must cover every current row exactly once.
var entry=Get(sessionId,scope);if(entry.RelationId<=0||rows.Count!=entry.Rows.Count||ids.Count!=rows.Count)throw Missing();
var updates=new Dictionary<long,InvoiceDraftRow>();var order=entry.ChangeOrder;
foreach(var native in rows){
if(native.GetValueOrDefault("id_dokumentu")!=scope.RecordId||!long.TryParse(native.GetValueOrDefault("id"),NumberStyles.None,CultureInfo.InvariantCulture,out var nativeId)||!ids.TryGetValue(nativeId,out var key)||!entry.Rows.TryGetValue(key,out var row))throw Missing();
// Only the DiscountColumns present in the native row overwrite the draft's values. All other
// fields keep the draft's own values.
var values=new Dictionary<string,string>(row.Values,StringComparer.OrdinalIgnoreCase);foreach(var column in DiscountColumns)if(native.TryGetValue(column,out var value))values[column]=value;
// Updates are collected before any is applied, so a failing row, or a duplicate key that makes Add
// throw, leaves the entry untouched.
var version=Digest(values);updates.Add(key,version==row.Version?row:row with{Values=values,Version=version,Changed=true,ChangeOrder=order=checked(order+1)});}
foreach(var update in updates)entry.Rows[update.Key]=update.Value;
entry.ChangeOrder=order;}}
/// <summary>
/// The record id must be a positive integer, and at most 200 stored rows are accepted.
/// </summary>
public void InitializeSaved(string sessionId,FormSessionScope scope,IReadOnlyList<Dictionary<string,string>> storedRows,bool allowAdd=false,bool allowRemove=false){lock(_gate){ValidateScope(sessionId,scope);if(!long.TryParse(scope.RecordId,NumberStyles.None,CultureInfo.InvariantCulture,out var relationId)||relationId<=0||storedRows.Count>200)throw Missing();
// The 128-session cap applies only when opening a new session.
if(_entries.TryGetValue(sessionId,out var existing)&&existing.Scope!=scope)throw Missing();if(_entries.Count>=128&&!_entries.ContainsKey(sessionId))throw new ApiException(429,"invoice_draft_limit","Zamknij wcześniejsze formularze przed otwarciem następnego dokumentu.");
var draft=new Entry(scope,relationId,_clock.Invoke()){AllowAdd=allowAdd,AllowRemove=allowRemove};
// Each stored row needs a positive id and must belong to this record.
foreach(var row in storedRows){if(!long.TryParse(row.GetValueOrDefault("id"),NumberStyles.None,CultureInfo.InvariantCulture,out var id)||id<=0||row.GetValueOrDefault("id_dokumentu")!=scope.RecordId)throw Missing();
// Version hashes the values without the id, while StoredVersion hashes the full stored row and
// marks the row as persisted. LastRow becomes the largest id, so for stored ids 9 and 14 the next
// added row gets 15.
var values=new Dictionary<string,string>(row,StringComparer.OrdinalIgnoreCase);values.Remove("id");draft.Rows.Add(id,new(id,Digest(values),values,[]){StoredVersion=Digest(row)});draft.LastRow=Math.Max(draft.LastRow,id);}
// Reopening the same session replaces any earlier edits and removals.
_entries[sessionId]=draft;}}
/// <summary>
/// Rows and removed rows come out ordered by id, as copies that callers can change freely.
/// </summary>
public InvoiceDraftSnapshot Snapshot(string sessionId,FormSessionScope scope){lock(_gate){var entry=Get(sessionId,scope);return new(entry.RelationId,entry.Rows.Values.OrderBy(row=>row.Id).Select(Copy).ToArray()){AllowSavedAdd=entry.AllowAdd,AllowSavedRemove=entry.AllowRemove,RemovedRows=entry.Removed.Values.OrderBy(row=>row.Id).Select(Copy).ToArray()};}}
/// <summary>
/// An empty selection returns without any checks. Otherwise it needs a saved document that allows
/// adds. The limits are checked and all new rows are built before any is added, so a failure leaves
/// the draft unchanged.
/// </summary>
internal void AppendCorrectionSelection(string sessionId,FormSessionScope scope,IReadOnlyList<Dictionary<string,string>> selected){if(selected.Count==0)return;lock(_gate){var entry=Get(sessionId,scope);if(entry.RelationId<=0||!entry.AllowAdd)throw Missing();if(entry.Rows.Count+selected.Count>200||selected.Sum(row=>row.Sum(value=>(long)value.Key.Length+(value.Value?.Length??0)))>1_000_000)throw new ApiException(422,"invoice_draft_limit","Wybrane pozycje przekraczają limit szkicu korekty.");var next=new List<InvoiceDraftRow>(selected.Count);var lastRow=entry.LastRow;var changeOrder=entry.ChangeOrder;foreach(var row in selected){var values=new Dictionary<string,string>(row,StringComparer.OrdinalIgnoreCase);values.Remove("id");next.Add(new(++lastRow,Digest(values),values,[]){Changed=true,ChangeOrder=++changeOrder});}foreach(var row in next)entry.Rows.Add(row.Id,row);entry.LastRow=lastRow;entry.ChangeOrder=changeOrder;}}
/// <summary>
/// Only the value lengths count toward the size limit here.
/// </summary>
public InvoiceDraftRow Put(string sessionId,FormSessionScope scope,Dictionary<string,string> values,IReadOnlyList<HookRun> hooks,long rowId=0,string? version=null){if(values.Count is 0 or>512||values.Sum(p=>(long)(p.Value?.Length??0))>1_000_000)throw new ApiException(422,"invoice_draft_limit","Pozycja przekracza obsługiwany rozmiar.");
// A rowId of 0 adds a row under the next id. Any other rowId must exist and match the caller's
// version, otherwise the caller gets 409.
lock(_gate){var entry=Get(sessionId,scope);if(entry.RelationId>0&&rowId==0&&!entry.AllowAdd)throw new ApiException(422,"invoice_saved_add_unsupported","Dodanie pozycji zapisanej korekty wymaga osobnej obsługi powiązania z podstawą.");if(rowId==0){if(entry.Rows.Count>=200)throw new ApiException(422,"invoice_draft_limit","Dokument może zawierać najwyżej 200 pozycji w otwartym formularzu.");rowId=++entry.LastRow;}else if(!entry.Rows.TryGetValue(rowId,out var existing)||version is null||version!=existing.Version)throw new ApiException(409,"invoice_draft_changed","Pozycja zmieniła się od otwarcia. Otwórz ją ponownie.");
// For saved documents, incoming values are merged over the stored row. For new drafts they replace
// the row whole.
var stored=entry.RelationId>0?entry.Rows.GetValueOrDefault(rowId):null;var next=stored is null?new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase):new Dictionary<string,string>(stored.Values,StringComparer.OrdinalIgnoreCase);foreach(var value in values)next[value.Key]=value.Value;
// A row added to a saved document starts with both correction links set to 0.
if(entry.RelationId>0&&stored is null)foreach(var column in new[]{"id_korekty_pr","id_korekty_prf"})next[column]="0";
// An existing saved row keeps these stored columns, whatever the caller sent.
if(stored is not null)foreach(var column in new[]{"id_korekty_pr","id_korekty_prf","add_id_users","add_time","id_oddzial"})if(stored.Values.TryGetValue(column,out var value))next[column]=value;
// Keeping StoredVersion leaves an edited row still marked as persisted.
next["id_dokumentu"]=entry.RelationId.ToString(CultureInfo.InvariantCulture);next.Remove("id");var row=new InvoiceDraftRow(rowId,Digest(next),next,hooks.ToArray()){StoredVersion=stored?.StoredVersion,Changed=stored is not null||rowId>0,ChangeOrder=++entry.ChangeOrder};entry.Rows[rowId]=row;return Copy(row);}}
/// <summary>
/// A stale version gives 409. Only persisted rows are kept in Removed, and new ones simply
/// disappear.
/// </summary>
public void Remove(string sessionId,FormSessionScope scope,long rowId,string version){lock(_gate){var entry=Get(sessionId,scope);if(!entry.Rows.TryGetValue(rowId,out var row)||row.Version!=version)throw new ApiException(409,"invoice_draft_changed","Pozycja zmieniła się od otwarcia. Odśwież listę pozycji.");RequireRemovable(row,entry.AllowRemove);if (row.StoredVersion is not null)entry.Removed.Add(rowId,Copy(row));entry.Rows.Remove(rowId);}}
/// <summary>
/// Rows never persisted can always be removed.
/// </summary>
internal static void RequireRemovable(InvoiceDraftRow row,bool allowSavedRemove){if(row.StoredVersion is not null&&!allowSavedRemove)throw new ApiException(422,"invoice_saved_remove_unsupported","Zapisanej pozycji korekty nie można usunąć. Zmień jej ilość w edycji pozycji."){IsValidation=true};}
/// <summary>
/// An unknown session is a no-op. A positive saved-document id is never in the reservations, so
/// removing it changes nothing.
/// </summary>
public void Clear(string sessionId,FormSessionScope scope){lock(_gate){if(_entries.TryGetValue(sessionId,out var entry)){if(entry.Scope!=scope)throw Missing();_entries.Remove(sessionId);_allocated.Remove(entry.RelationId);}}}
/// <summary>
/// Callers already hold _gate. Each successful lookup moves the expiry window forward.
/// </summary>
private Entry Get(string id,FormSessionScope scope){ValidateScope(id,scope);Purge();if(!_entries.TryGetValue(id,out var entry))throw Missing();if(entry.Scope!=scope)throw Missing();entry.LastUsed=_clock.Invoke();return entry;}
/// <summary>
/// The session id must be 32 to 128 characters long. The purchase form is only accepted for an
/// already saved record.
/// </summary>
private static void ValidateScope(string id,FormSessionScope scope){if(id.Length is<32 or>128||scope.Module!="04_faktury"||!long.TryParse(scope.RecordId,NumberStyles.None,CultureInfo.InvariantCulture,out var recordId)||recordId<0||scope.FormKey is not ("dk_faktury:idsprzedazowa"or"dk_faktury:idzakupowa")||(scope.FormKey=="dk_faktury:idzakupowa"&&recordId<=0))throw Missing();}
/// <summary>
/// Sessions idle for the ttl or longer are dropped, and their relation ids are freed.
/// </summary>
private void Purge(){foreach(var key in _entries.Where(pair=>_clock.Invoke()-pair.Value.LastUsed>=_ttl).Select(pair=>pair.Key).ToArray()){_allocated.Remove(_entries[key].RelationId);_entries.Remove(key);}
// A reservation times out after the ttl, but its id stays allocated while a session uses it. For
// example, an id reserved at minute 0 and bound at minute 5 stays allocated after minute 30 while
// that session remains active.
foreach(var reserved in _reservedAt.Where(pair=>_clock.Invoke()-pair.Value>=_ttl).ToArray()){_reservedAt.Remove(reserved.Key);if(!_entries.Values.Any(entry=>entry.RelationId==reserved.Key))_allocated.Remove(reserved.Key);}}
/// <summary>
/// Copies the values dictionary and the hooks array, so callers never share them with the store.
/// </summary>
private static InvoiceDraftRow Copy(InvoiceDraftRow row)=>row with{Values=new Dictionary<string,string>(row.Values,StringComparer.OrdinalIgnoreCase),Hooks=row.Hooks.ToArray()};
/// <summary>
/// Sorting the keys ordinally makes the digest independent of insertion order, but key casing still
/// changes it. The result is 64 uppercase hex characters.
/// </summary>
public static string Digest(IReadOnlyDictionary<string,string> values)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(values.OrderBy(pair=>pair.Key,StringComparer.Ordinal).ToArray())));
/// <summary>
/// Every scope or ownership failure gives this same 409 error, without saying which check failed.
/// </summary>
private static ApiException Missing()=>new(409,"invoice_draft_scope","Pozycje należą do innej lub nieaktywnej sesji faktury.");}
