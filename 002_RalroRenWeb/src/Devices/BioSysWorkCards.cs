/*
 * Rebuilds the BioSys work-card rows for the employee days touched by newly appended punches, then
 * re-checks them. RefreshAsync reduces the punches to distinct card-and-day keys, reads each day's
 * start and finish from the work-card view in batches, and saves each day under a locked link row.
 * The link row records which card row holds that day and the times it was given. VerifyAsync takes
 * the cards RefreshAsync returned and confirms, on the same transaction, that links and card rows
 * still hold those exact values. Any ambiguity or concurrent change becomes a 409 ApiException.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using M=RalroRen.Web.Database.SqlTextValue;
namespace RalroRen.Web.Devices;
internal static class BioSysWorkCards{
/// <summary>
/// BatchSize caps the pairs per IN list; each pair adds two parameters, so a full batch binds 400.
/// </summary>
private const string Cards="dk_karta_pracy",Links="dk_g5_biosys_workcard";private const int BatchSize=200;
internal static async Task PrepareSchemaAsync(DbConnection connection,string database,CancellationToken ct){
await FormService.RequireTransactionalTable(connection,null,database,Cards,ct);
// Link rows start with only the key; card_id and the times stay NULL until SaveAsync writes a card
// for that day.
using var create=DatabaseSession.Command(connection,null,$"""
CREATE TABLE IF NOT EXISTS {Table(database,Links)} (
    employee BIGINT NOT NULL,
    work_day DATE NOT NULL,
    card_id BIGINT NULL,
    from_time DATETIME NULL,
    to_time DATETIME NULL,
    PRIMARY KEY(employee,work_day)
) ENGINE=InnoDB
""");await create.ExecuteNonQueryAsync(ct);
}
internal static async Task<IReadOnlyList<SavedCard>> RefreshAsync(DbConnection connection,DbTransaction transaction,string database,IEnumerable<BioSysPunch> appended,CancellationToken ct){
await FormService.RequireTransactionalTable(connection,transaction,database,Cards,ct);await FormService.RequireTransactionalTable(connection,transaction,database,Links,ct);
// Enrollment is formatted with the invariant culture so it compares with nr_karty as text; several
// punches on one day collapse to one key.
var days=appended.Select(row=>new Day(row.Enrollment.ToString(CultureInfo.InvariantCulture),row.LocalTime.Date)).Distinct().OrderBy(day=>day.Card,StringComparer.Ordinal).ThenBy(day=>day.Date);var saved=new List<SavedCard>();
// SaveAsync returns null when the stored card already has these times, so only inserted or widened
// cards reach the result.
foreach(var batch in days.Chunk(BatchSize)){var rows=await ProjectAsync(connection,transaction,database,batch,ct);foreach(var row in rows)if(await SaveAsync(connection,transaction,database,row,ct)is{} saved1)saved.Add(saved1);}
return saved;
}
/// <summary>
/// Re-reads each saved card's link and card row; both must still match the values SaveAsync wrote.
/// </summary>
internal static async Task VerifyAsync(DbConnection connection,DbTransaction transaction,string database,IReadOnlyList<SavedCard> saved,CancellationToken ct){
foreach(var batch in saved.Chunk(BatchSize)){
var pending=batch.ToDictionary(card=>(card.Employee,card.Date));
var predicate=new string[batch.Length];using var command=DatabaseSession.Command(connection,transaction,"");
for(var i=0;i<batch.Length;i++){predicate[i]=$"(@employee{i},@day{i})";BusinessDb.AddWithValue(command.Parameters,$"@employee{i}",batch[i].Employee);BusinessDb.AddWithValue(command.Parameters,$"@day{i}",batch[i].Date);}
// The join and filters drop rows whose card no longer belongs to the employee, was moved, deleted
// or settled; those stay in pending.
command.CommandText=$"""
SELECT l.employee,l.work_day,l.card_id,l.from_time,l.to_time,c.czas,c.czas_h
FROM {Table(database,Links)} l JOIN {Table(database,Cards)} c ON c.id=l.card_id
WHERE (l.employee,l.work_day) IN ({string.Join(',',predicate)})
    AND c.ida=l.employee AND c.tabela='dk_akta_osobowe'
    AND c.data_od=l.from_time AND c.data_do=l.to_time
    AND COALESCE(c.row_status,0)=0 AND c.status_rozliczenia IS NULL
""";
using var reader=await command.ExecuteReaderAsync(ct);
while(await reader.ReadAsync(ct)){
// Remove fails for a row that was never saved or comes back twice, so each expected key can match
// at most once.
if(!pending.Remove((reader.GetInt64(0),reader.GetDateTime(1)),out var card))throw Conflict();
// Hours are compared within 1e-7 to absorb floating-point storage; the display text must equal
// Duration exactly.
if(reader.GetInt64(2)!=card.Id||reader.GetDateTime(3)!=card.From||reader.GetDateTime(4)!=card.To
||reader.IsDBNull(5)||!(Math.Abs(reader.GetDouble(5)-(card.To-card.From).TotalHours)<0.0000001)||reader.IsDBNull(6)||M.Read(reader,6)!=Duration(card.From,card.To))
    throw Changed(card);
}
// Anything left in pending was filtered out by the query, so its data or link changed after
// saving.
if(pending.Count>0)throw Changed(pending.Values.First());
}
}
/// <summary>
/// Days with no view row are simply absent from the result and produce no card.
/// </summary>
private static async Task<IReadOnlyList<Projection>> ProjectAsync(DbConnection connection,DbTransaction transaction,string database,Day[] batch,CancellationToken ct){
var predicate=new string[batch.Length];using var command=DatabaseSession.Command(connection,transaction,"");
for(var i=0;i<batch.Length;i++){predicate[i]=$"(@card{i},@date{i})";BusinessDb.AddWithValue(command.Parameters,$"@card{i}",batch[i].Card);BusinessDb.AddWithValue(command.Parameters,$"@date{i}",batch[i].Date);}
// Each day may give at most one row, so LIMIT n+1 is the smallest limit that still returns a
// duplicate for a batch of n days.
command.CommandText=$"""
SELECT v.nr_karty,v.data,a.id,v.data_start,v.data_finish,a.imie,a.nazwisko
FROM {Table(database,"view_karta_pracy")} v
JOIN {Table(database,"dk_akta_os")} a ON a.id=v.id AND a.nr_karty_rcp=v.nr_karty
WHERE (v.nr_karty,v.data) IN ({string.Join(',',predicate)})
ORDER BY v.nr_karty,v.data,a.id LIMIT {batch.Length+1}
""";
var seen=new HashSet<Day>();var rows=new List<Projection>(batch.Length);using var reader=await command.ExecuteReaderAsync(ct);
while(await reader.ReadAsync(ct)){
var day=new Day(M.Read(reader,0),reader.GetDateTime(1));var from=reader.GetDateTime(3);var to=reader.GetDateTime(4);
// A second row for one day, for example two personnel records with the same card number, or times
// off that date or reversed, makes the day ambiguous.
if(!seen.Add(day)||from.Date!=day.Date||to.Date!=day.Date||from>to)throw Conflict();
rows.Add(new(reader.GetInt64(2),day.Date,from,to,reader.IsDBNull(5)?null:M.Read(reader,5),reader.IsDBNull(6)?null:M.Read(reader,6)));
}
return rows;
}
private static async Task<SavedCard?> SaveAsync(DbConnection connection,DbTransaction transaction,string database,Projection row,CancellationToken ct){
var links=Table(database,Links);var cards=Table(database,Cards);Link? link=null;
// The @old parameters are added only once link is set, so commands built before the link is read
// do not carry them.
DbCommand C(string text,long? cardId=null){var command=DatabaseSession.Command(connection,transaction,text);BusinessDb.AddWithValue(command.Parameters,"@employee",row.Employee);
BusinessDb.AddWithValue(command.Parameters,"@day",row.Date);BusinessDb.AddWithValue(command.Parameters,"@from",row.From);BusinessDb.AddWithValue(command.Parameters,"@to",row.To);
BusinessDb.AddWithValue(command.Parameters,"@hours",(row.To-row.From).TotalHours);BusinessDb.AddWithValue(command.Parameters,"@display",Duration(row.From,row.To));
BusinessDb.AddWithValue(command.Parameters,"@first",row.FirstName);BusinessDb.AddWithValue(command.Parameters,"@last",row.LastName);BusinessDb.AddWithValue(command.Parameters,"@id",cardId);
if(link is not null){BusinessDb.AddWithValue(command.Parameters,"@oldFrom",link.From);BusinessDb.AddWithValue(command.Parameters,"@oldTo",link.To);
BusinessDb.AddWithValue(command.Parameters,"@oldHours",(link.To-link.From).TotalHours);BusinessDb.AddWithValue(command.Parameters,"@oldDisplay",Duration(link.From,link.To));}
return command;}
async Task<int> X(string text,long? cardId=null){using var command=C(text,cardId);return await command.ExecuteNonQueryAsync(ct);}
// Ensures a link row exists so the FOR UPDATE below always has a row to lock, even for a day never
// saved before.
await X($"INSERT INTO {links}(employee,work_day) VALUES(@employee,@day) ON DUPLICATE KEY UPDATE employee=employee");
using(var command=C($"SELECT card_id,from_time,to_time FROM {links} WHERE employee=@employee AND work_day=@day FOR UPDATE"))
using(var reader=await command.ExecuteReaderAsync(ct)){if(!await reader.ReadAsync(ct))throw Conflict();if(!reader.IsDBNull(0))link=new(reader.GetInt64(0),reader.GetDateTime(1),reader.GetDateTime(2));}
long id;
// No card linked yet: any existing card for that employee on that date, unless its row_status is
// negative, means the day is already filled by other means.
if(link is null){
using(var command=C($"""
SELECT id FROM {cards}
WHERE ida=@employee AND tabela='dk_akta_osobowe' AND data_od>=@day AND data_od<DATE_ADD(@day,INTERVAL 1 DAY)
  AND COALESCE(row_status,0)>=0 LIMIT 1 FOR UPDATE
"""))if(await command.ExecuteScalarAsync(ct) is not null)throw Conflict();
using var insert=C($"""
INSERT INTO {cards}(ida,tabela,data_od,data_do,czas,czas_h,imie,nazwisko)
VALUES(@employee,'dk_akta_osobowe',@from,@to,@hours,@display,@first,@last)
""");if(await insert.ExecuteNonQueryAsync(ct)!=1||BusinessDb.InsertedId(insert)<=0)throw Conflict();
id=BusinessDb.InsertedId(insert);
}else{
// The stored range may only widen: a later start or earlier finish than the saved one is a
// conflict, and an identical range needs no write.
if(row.From>link.From||row.To<link.To)throw Conflict();if(row.From==link.From&&row.To==link.To)return null;id=link.Id;
// The update matches only when the card still has the previously saved times, hours and text and
// is neither deleted nor settled. Zero affected rows means someone changed it.
if(await X($"""
UPDATE {cards} SET data_od=@from,data_do=@to,czas=@hours,czas_h=@display
WHERE id=@id AND ida=@employee AND tabela='dk_akta_osobowe'
  AND data_od=@oldFrom AND data_do=@oldTo AND ABS(czas-@oldHours)<0.0000001 AND czas_h=@oldDisplay
  AND COALESCE(row_status,0)=0 AND status_rozliczenia IS NULL
""",id)!=1)throw Conflict();
}
// The link is written last, so it records only a card that was inserted or updated successfully.
if(await X($"""
UPDATE {links} SET card_id=@id,from_time=@from,to_time=@to
WHERE employee=@employee AND work_day=@day
""",id)!=1)throw Conflict();
return new(id,row.Employee,row.Date,row.From,row.To);
}
/// <summary>
/// Hours are whole total hours, and both hours and minutes are padded to two digits: 07:30 to 16:15
/// gives a span of 8h45m, shown as "08:45".
/// </summary>
private static string Duration(DateTime from,DateTime to){var span=to-from;return FormattableString.Invariant($"{(int)span.TotalHours:00}:{span.Minutes:00}");}
private static string Table(string database,string table)=>DatabaseSession.Identifier(database)+"."+DatabaseSession.Identifier(table);
/// <summary>
/// Both errors are 409s marked as validation errors. Changed names the card id and day in its
/// message.
/// </summary>
private static ApiException Conflict()=>new(409,"biosys_workcard_conflict","Nie można jednoznacznie przeliczyć karty pracy BioSys. Sprawdź przypisanie karty, istniejące wpisy i rozliczenie dnia.",null){IsValidation=true};
private static ApiException Changed(SavedCard card)=>new(409,"biosys_workcard_changed",$"Podczas zapisu zmieniły się dane lub powiązanie karty pracy BioSys ID {card.Id} z dnia {card.Date:yyyy-MM-dd}. Zmiany wycofano.",null){IsValidation=true};
private sealed record Day(string Card,DateTime Date);
private sealed record Projection(long Employee,DateTime Date,DateTime From,DateTime To,string FirstName,string LastName);
private sealed record Link(long Id,DateTime From,DateTime To);
internal readonly record struct SavedCard(long Id,long Employee,DateTime Date,DateTime From,DateTime To);
}
