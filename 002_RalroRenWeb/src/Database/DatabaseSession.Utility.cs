/*
 * Runs the workspace features on the session's database connection: paging and sending internal
 * messages and marking them read, inserting rows under licence limits with audit capture, checking
 * calendar ranges and task access, listing mailboxes, loading IMAP credentials and finding message
 * recipients. Each entry point first resolves the caller with WorkspaceIdentity for the given
 * scope and fetches the needed table columns with WorkspaceSchema. It then builds SQL whose
 * optional clauses depend on which columns that schema reports. Reads go through QueryAsync and
 * writes through MutateAsync. Sending chains WorkspaceAudit and WorkspaceInsert, so a new message
 * takes the same licence and audit path as other inserts.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;
using MimeKit;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Primitives;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
 /// <summary>
 /// Returns one page of at most 50 messages, sent or received by the caller or, with a peer,
 /// exchanged with that one user in both directions. It also returns the caller's unread count and
 /// whether more rows follow.
 /// </summary>
 public Task<WorkspaceInbox> WorkspaceMessagesAsync(string scope,bool sent,int offset,CancellationToken ct,long? peer=null)
 {
  // The offset is only range-checked here, not rounded to the page size of 50.
  if(offset<0||offset>MaximumLoginChoices)throw new ApiException(400,"workspace_page","Niepoprawna strona wiadomości.");
  // A null peer compares as false here, so only an explicit negative id is rejected.
  if(peer<0)throw new ApiException(400,"workspace_recipient","Niepoprawny rozmówca.");
  return QueryAsync(async(c,tx,info,token)=>{
   var (identity,_)=await WorkspaceIdentity(c,tx,info,scope,token);
   var messageSchema=await WorkspaceSchema(c,tx,info,"dk_messages",["id","typ","id_n","id_o","st_n","st_o","tytul","tresc","dt_n"],token);
   await WorkspaceSchema(c,tx,info,"dk_users",["id","imie","nazwisko","login"],token);
   // The unread count ignores the sent, peer and offset arguments: it always counts received
   // messages (typ 0) still at status 0 for the caller.
   await using var count=Command(c,tx,$"SELECT COUNT(*) FROM {Qualified(info.Database,"dk_messages")} WHERE typ=0 AND id_o=@uid AND st_o=0");
   BusinessDb.AddWithValue(count.Parameters,"@uid",identity.User.Id);
   var unread=Convert.ToInt64(await count.ExecuteScalarAsync(token),CultureInfo.InvariantCulture);
   // WorkspaceSendAsync stores the sender in id_n and the recipient in id_o. For sent mail the
   // caller is matched on id_n and the other person is id_o; for the inbox it is the reverse.
   var identity_column=sent?"id_n":"id_o";
   var status_column=sent?"st_n":"st_o";
   var user_column=sent?"id_o":"id_n";
   // Rows whose side's status is 5 or more are left out. In peer mode each direction checks the
   // status of the caller's own side, so a conversation can be hidden for one party only.
   var visibility=peer.HasValue?"((m.id_n=@uid AND m.id_o=@peer AND m.st_n<5) OR (m.id_o=@uid AND m.id_n=@peer AND m.st_o<5))":$"m.{identity_column}=@uid AND m.{status_column}<5";
   // In peer mode the joined user is whichever of sender or recipient is not the caller.
   var person=peer.HasValue?"CASE WHEN m.id_n=@uid THEN m.id_o ELSE m.id_n END":"m."+user_column;
   // Linked-record columns are selected only when all three exist; otherwise three NULLs keep the
   // column positions 10 to 12 the same.
   var linked=new[]{"pwtabela","pwidname","pwid"}.All(messageSchema.ContainsKey);
   // Fetching 51 rows for a 50-row page lets the code detect a further page without a second count
   // query.
   await using var command=Command(c,tx,$"SELECT m.id,m.id_n,m.id_o,m.tytul,m.tresc,m.dt_n,m.st_o,u.imie,u.nazwisko,u.login,{(linked?"m.pwtabela,m.pwidname,m.pwid":"NULL,NULL,NULL")} FROM {Qualified(info.Database,"dk_messages")} m LEFT JOIN {Qualified(info.Database,"dk_users")} u ON u.id={person} WHERE m.typ=0 AND {visibility} ORDER BY m.id DESC LIMIT 51 OFFSET @offset");
   BusinessDb.AddWithValue(command.Parameters,"@uid",identity.User.Id);BusinessDb.AddWithValue(command.Parameters,"@offset",offset);if(peer.HasValue)BusinessDb.AddWithValue(command.Parameters,"@peer",peer.Value);
   await using var reader=await command.ExecuteReaderAsync(token);
   var rows=new List<WorkspaceMessage>();
   // Unread means st_o reads "0". Outgoing is the sent flag in folder mode; in peer mode it is
   // found by comparing the sender id text with the caller's id. A linked record is attached only
   // when the table identifier and the id both pass validation, so partial or malformed links
   // become null.
   while(await reader.ReadAsync(token))rows.Add(new(reader.GetInt64(0),Convert.ToInt64(reader.GetValue(1)),Convert.ToInt64(reader.GetValue(2)),PersonName(reader,7,8,9),LoginText(reader.GetValue(3)),LoginText(reader.GetValue(4)),LoginText(reader.GetValue(5)),LoginText(reader.GetValue(6))=="0",peer.HasValue?LoginText(reader.GetValue(1))==identity.User.Id:sent)
    {Record=FormCatalog.ValidIdentifier(LoginText(reader.GetValue(10)))&&SourceGroups.ValidId(LoginText(reader.GetValue(12)))?new(LoginText(reader.GetValue(10)),LoginText(reader.GetValue(11)),LoginText(reader.GetValue(12))):null});
   // For example, 51 rows read give 50 messages and a true more-flag; 50 or fewer give all of them
   // and false.
   return new WorkspaceInbox(rows.Take(50).ToArray(),unread,rows.Count>50);
  },ct);
 }

 /// <summary>
 /// The title may be empty but not null, and it is limited to 220 characters. The text must have a
 /// non-blank character and stay within MaximumTextLength.
 /// </summary>
 public Task<long> WorkspaceSendAsync(Microsoft.Extensions.Configuration.IConfiguration configuration,MessageSendRequest request,CancellationToken ct)
  {if(request.Recipient<=0||string.IsNullOrWhiteSpace(request.Text)||request.Text.Length>MaximumTextLength||request.Title is null||request.Title.Length>220)throw new ApiException(400,"workspace_message","Podaj odbiorcę, treść do 16384 znaków i tytuł do 220 znaków.");
   return MutateAsync(configuration,async(c,tx,info,token)=>{
    var (identity,_)=await WorkspaceIdentity(c,tx,info,request.Scope,token);
    var schema=await WorkspaceSchema(c,tx,info,"dk_messages",["id","id_n","id_o","typ","st_n","st_o","tytul","tresc","dt_n","dt_p","dt_o"],token,true);
    await WorkspaceSchema(c,tx,info,"dk_users",["id","status","visdel"],token);
    // The recipient must have a status from 0 to 9 and must not be marked deleted. FOR UPDATE
    // locks that user row for the rest of the transaction while the message is inserted.
    await using var recipient=Command(c,tx,$"SELECT id FROM {Qualified(info.Database,"dk_users")} WHERE id=@id AND status>=0 AND status<10 AND COALESCE(visdel,0)=0 FOR UPDATE");
    BusinessDb.AddWithValue(recipient.Parameters,"@id",request.Recipient);
    if(await recipient.ExecuteScalarAsync(token)is null)throw new ApiException(404,"workspace_recipient","Odbiorca jest niedostępny.");
    // Both status fields start at 0, so the message is unread for the recipient. Title and text
    // are trimmed only after validation, so a title of spaces is stored as empty.
    var values=new Dictionary<string,object?>{["id_n"]=identity.User.Id,["id_o"]=request.Recipient,["typ"]=0,["st_n"]=0,["st_o"]=0,["tytul"]=request.Title.Trim(),["tresc"]=request.Text.Trim(),["dt_n"]=DateTime.Now,["dt_p"]=DateTime.Now,["dt_o"]=DateTime.Now,["priorytet"]=5,["notify"]=1};
    WorkspaceAudit(values,schema,identity.User.Id);
    // Keys missing from the table's schema, such as priorytet or notify on older tables, are
    // dropped before the insert.
    return await WorkspaceInsert(c,tx,info,"dk_messages",values.Where(pair=>schema.ContainsKey(pair.Key)).ToDictionary(pair=>pair.Key,pair=>pair.Value),token);
   },true,ct);}
 public Task<bool> WorkspaceMessageReadAsync(Microsoft.Extensions.Configuration.IConfiguration configuration,string scope,long id,CancellationToken ct)
  =>MutateAsync(configuration,async(c,tx,info,token)=>{
   // Only an unread received message owned by the caller changes. The method returns true even
   // when no row matched, so repeated calls are harmless.
   var(identity,_)=await WorkspaceIdentity(c,tx,info,scope,token);await WorkspaceSchema(c,tx,info,"dk_messages",["id","typ","id_o","st_o","dt_o"],token,true);await using var command=Command(c,tx,$"UPDATE {Qualified(info.Database,"dk_messages")} SET st_o=1,dt_o=NOW() WHERE id=@id AND typ=0 AND id_o=@uid AND st_o=0");BusinessDb.AddWithValue(command.Parameters,"@id",id);BusinessDb.AddWithValue(command.Parameters,"@uid",identity.User.Id);await command.ExecuteNonQueryAsync(token);return true;
  },true,ct);

 /// <summary>
 /// Inserts one row and returns its generated id. When licensing and schema configuration are
 /// present, it first enforces the table's licence limits.
 /// </summary>
 internal async Task<long> WorkspaceInsert(DbConnection c,DbTransaction? tx,ConnectionInfo info,string table,Dictionary<string,object?> values,CancellationToken ct)
 {
  var deleteRule=false;
  if(_licenses is not null&&_schemaConfiguration is not null)
  {
   var license=await _licenses.StatusAsync(ct);
   var restrictions=_programs?.Restrictions??LegacyRestrictions.ForConfiguration(_schemaConfiguration,license.Product);
   await LegacyTableLimits.RequireInsertAsync(c,tx,info.Database,table,restrictions,license,ct,true);
   // The audit capture is told whether any limit rule for this table has a non-empty interval.
   deleteRule=restrictions.Limits(table,license).Any(rule=>rule.Interval.Length>0);
  }
  // The audit state is captured before the insert so it can be recorded against the new id
  // afterwards.
  var audit=await LegacyRecordAudit.CaptureAsync(c,tx,info.Database,deleteRule,ct);
  // Placeholders are numbered by position: columns id_n, id_o and typ become VALUES (@v0,@v1,@v2).
  // The parameter loop below walks values.Values in the same dictionary order.
  await using var command=Command(c,tx,$"INSERT INTO {Qualified(info.Database,table)} ({string.Join(',',values.Keys.Select(Identifier))}) VALUES ({string.Join(',',values.Keys.Select((_,i)=>"@v"+i))})");
  // A null value is sent as DBNull, because a null parameter value is not treated as SQL NULL.
  var i=0;foreach(var value in values.Values)BusinessDb.AddWithValue(command.Parameters,"@v"+i++,value??DBNull.Value);
  await command.ExecuteNonQueryAsync(ct);var id=BusinessDb.InsertedId(command);
  // The audit record is written only when an application session with a user exists; otherwise the
  // insert is not logged here.
  if(_applicationSession is{} appSession)await LegacyRecordAudit.RecordAsync(c,tx,info.Database,audit,appSession.User,appSession.Branch?.Id,table,id.ToString(CultureInfo.InvariantCulture),"default",true,true,ct);
  return id;
 }
	/// <summary>
	/// Fills only the audit columns the table has: creator and modifier get the user, both times
	/// get the current local time, and row_status is set to 0. Any values already under those keys
	/// are overwritten.
	/// </summary>
	private static void WorkspaceAudit(Dictionary<string,object?> values,IReadOnlyDictionary<string,UtilityColumn> schema,string user)
 {foreach(var column in new[]{"add_id_users","modyf_id_users"})if(schema.ContainsKey(column))values[column]=user;foreach(var column in new[]{"add_time","modyf_time"})if(schema.ContainsKey(column))values[column]=DateTime.Now;if(schema.ContainsKey("row_status"))values["row_status"]=0;}
	
 public Task<CalendarMonth> WorkspaceCalendarAsync(string scope,string month,string? day,bool mine,CancellationToken ct,bool wholeMonth=false,int offset=0,string? search=null,int? status=null,string? period=null)
 {
 // Calendar paging moves in steps of 200, so an offset of 200 is accepted but 150 is not.
 if(offset<0||offset%200!=0||search?.Length>100)throw new ApiException(400,"calendar_filter","Niepoprawna strona lub filtr kalendarza.");
 // The month is expected as yyyy-MM; appending "-01" makes its first day, and years outside 1970
 // to 2099 are rejected.
 if(!DateTime.TryParseExact(month+"-01","yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var first)||first.Year<1970||first.Year>2099)throw new ApiException(400,"calendar_month","Wybierz poprawny miesiąc.");
 var selected=first;
 // Without a day, selected stays on the first of the month. When no period is given, it defaults
 // to day, or to month when wholeMonth is set.
 if(day is not null&&(!DateTime.TryParseExact(day,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out selected)||selected<first||selected>=first.AddMonths(1)))throw new ApiException(400,"calendar_day","Wybierz dzień tego miesiąca.");period??=wholeMonth?"month":"day";if(period is not("day"or"week"or"fortnight"or"month"or"year"))throw new ApiException(400,"calendar_period","Niepoprawny widok kalendarza.");
 // Week and fortnight start on the Monday on or before the selected day: Sunday gives (0+6)%7=6
 // days back and Monday gives 0. The start can therefore fall in the previous month.
 var rangeStart=period switch{"year"=>new DateTime(first.Year,1,1),"month"=>first,"week"or"fortnight"=>selected.AddDays(-((((int)selected.DayOfWeek+6)%7))),_=>selected};
 var rangeEnd=period switch{"year"=>rangeStart.AddYears(1),"month"=>first.AddMonths(1),"week"=>rangeStart.AddDays(7),"fortnight"=>rangeStart.AddDays(14),_=>selected.AddDays(1)};
 // The day view queries a single day but still returns the grid for the whole month; the other
 // periods use the same span for both.
 var gridStart=period=="day"?first:rangeStart;var gridEnd=period=="day"?first.AddMonths(1):rangeEnd;
 return QueryAsync((c,tx,info,token)=>WorkspaceCalendarQueryAsync(c,tx,info,scope,mine,offset,search,status,rangeStart,rangeEnd,gridStart,gridEnd,token),ct);
 }
 /// <summary>
 /// Executors are matched in a semicolon-delimited list, as the caller builds the pattern "%;id;%".
 /// The issuer is included when its column exists, and tasks with no keeper are included when
 /// requested.
 /// </summary>
 private static string CalendarTaskOwner(IReadOnlyDictionary<string,UtilityColumn> schema,bool includeUnassigned)=>" AND (id_opiekun=@uid OR wykonawcy LIKE @executor"+(schema.ContainsKey("id_zlecajacy")?" OR id_zlecajacy=@uid":"")+(includeUnassigned?" OR COALESCE(id_opiekun,0)=0":"")+")";
 private static string CalendarTaskLive(IReadOnlyDictionary<string,UtilityColumn> schema)=>schema.ContainsKey("row_status")?" AND COALESCE(row_status,0)=0":"";
 /// <summary>
 /// Role 0 may reach any live task; other roles only tasks they keep or execute, or have issued. A
 /// missing or foreign task gives 404.
 /// </summary>
 internal Task RequireWorkspaceCalendarTaskAsync(string scope,long id,CancellationToken ct)
  =>QueryAsync(async(c,tx,info,token)=>{var (identity,role)=await WorkspaceIdentity(c,tx,info,scope,token);var schema=await WorkspaceSchema(c,tx,info,GooglePlanner,new[]{"id","id_opiekun","wykonawcy"},token);var owner=role==0?"":CalendarTaskOwner(schema,false);await using var command=Command(c,tx,$"SELECT id FROM {Qualified(info.Database,GooglePlanner)} WHERE id=@id{CalendarTaskLive(schema)}{owner}");BusinessDb.AddWithValue(command.Parameters,"@id",id);BusinessDb.AddWithValue(command.Parameters,"@uid",identity.User.Id);BusinessDb.AddWithValue(command.Parameters,"@executor","%;"+identity.User.Id+";%");if(await command.ExecuteScalarAsync(token)is null)throw new ApiException(404,"calendar_task_missing","Zadanie nie jest dostępne w bieżącym kalendarzu.");return true;},ct);
 /// <summary>
 /// Lists active type-1 mailboxes that are shared (owner 0) or owned by the caller. A private
 /// mailbox is hidden from everyone but its owner when the column exists.
 /// </summary>
 public Task<IReadOnlyList<WorkspaceMailbox>> WorkspaceMailboxesAsync(string scope,CancellationToken ct)
  =>QueryAsync(async(c,tx,info,token)=>{var (identity,role)=await WorkspaceIdentity(c,tx,info,scope,token);var schema=await WorkspaceSchema(c,tx,info,"dk_mailbox",["id","typ","aktywne","id_opiekun","nazwa","email"],token);var visibility=schema.ContainsKey("prywatne")?" AND (COALESCE(prywatne,0)=0 OR id_opiekun=@uid)":"";await using var command=Command(c,tx,$"SELECT id,nazwa,email FROM {Qualified(info.Database,"dk_mailbox")} WHERE typ=1 AND aktywne=1 AND (id_opiekun=0 OR id_opiekun=@uid){visibility} ORDER BY nazwa,id");BusinessDb.AddWithValue(command.Parameters,"@uid",identity.User.Id);BusinessDb.AddWithValue(command.Parameters,"@role",role);var rows=new List<WorkspaceMailbox>();await using var reader=await command.ExecuteReaderAsync(token);while(await reader.ReadAsync(token))rows.Add(new(reader.GetInt64(0),LoginText(reader.GetValue(1)),LoginText(reader.GetValue(2))));return(IReadOnlyList<WorkspaceMailbox>)rows;},ct);
 /// <summary>
 /// Checks mailbox access the same way as the listing. Writes need write permission and role 0. The
 /// callback operation runs inside the same query scope after the reader is closed.
 /// </summary>
 internal Task<T> WithWorkspaceImapAsync<T>(Microsoft.Extensions.Configuration.IConfiguration configuration,string scope,long mailbox,bool write,Func<WorkspaceMailCredentials,CancellationToken,Task<T>> operation,CancellationToken ct)
  =>QueryAsync(async(c,tx,info,token)=>{var(identity,role)=await WorkspaceIdentity(c,tx,info,scope,token);if(write){RequireWritePermission(configuration,info,true);if(role!=0)throw new ApiException(403,"mail_readonly","To konto ma pocztę tylko do odczytu.");}var schema=await WorkspaceSchema(c,tx,info,"dk_mailbox",["id","typ","aktywne","id_opiekun","imap","imap_port","imap_ssl","login"],token);var visibility=schema.ContainsKey("prywatne")?" AND (COALESCE(prywatne,0)=0 OR id_opiekun=@uid)":"";var passwords=new[]{"haslo","pass"}.Where(schema.ContainsKey).ToArray();if(passwords.Length==0)throw new ApiException(422,"imap_password_field","Skrzynka nie ma istniejącego pola hasła.");WorkspaceMailCredentials credentials;await using(var command=Command(c,tx,$"SELECT imap,imap_port,imap_ssl,login,{string.Join(',',passwords.Select(Identifier))} FROM {Qualified(info.Database,"dk_mailbox")} WHERE id=@id AND typ=1 AND aktywne=1 AND (id_opiekun=0 OR id_opiekun=@uid){visibility}")){BusinessDb.AddWithValue(command.Parameters,"@uid",identity.User.Id);BusinessDb.AddWithValue(command.Parameters,"@role",role);BusinessDb.AddWithValue(command.Parameters,"@id",mailbox);await using var reader=await command.ExecuteReaderAsync(token);if(!await reader.ReadAsync(token))throw new ApiException(404,"imap_account","Skrzynka jest niedostępna dla bieżącego użytkownika.");var plain=passwords.Contains("haslo")?LoginText(reader["haslo"]):"";if(plain.Length==0&&passwords.Contains("pass")&&LoginText(reader["pass"]).Length>0){try{var encrypted=Convert.FromBase64String(LoginText(reader["pass"]));var decrypted=ModuleCipher.Decrypt(encrypted,ModuleAssetKind.Xml,50_000_000);try{Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);plain=Encoding.GetEncoding(1250).GetString(decrypted);}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted);System.Security.Cryptography.CryptographicOperations.ZeroMemory(encrypted);}}catch(Exception ex)when(ex is FormatException or System.Security.Cryptography.CryptographicException){throw new ApiException(422,"imap_password","Nie można odczytać hasła tej skrzynki.");}}credentials=new WorkspaceMailCredentials(LoginText(reader.GetValue(0)),Convert.ToInt32(reader.GetValue(1)),Convert.ToInt32(reader.GetValue(2)),LoginText(reader.GetValue(3)),plain);}if(credentials.Host.Length is>255 or 0||credentials.Login.Length==0||credentials.Password.Length==0||credentials.Port is<1 or>65535||credentials.Ssl is<0 or>2)throw new ApiException(422,"imap_configuration","Uzupełnij serwer IMAP, port, login i hasło w istniejącej skrzynce pocztowej.");return await operation(credentials,token);},ct);
 public Task<WorkspaceComposeTargets> WorkspaceMessageComposeAsync(string scope,string recipient,string? search,CancellationToken ct)
 {
 // NumberStyles.None accepts digits only, so signs and spaces fail. An id of 0 means no
 // preselected recipient.
 if(!long.TryParse(recipient,NumberStyles.None,CultureInfo.InvariantCulture,out var id)||id<0)throw new ApiException(400,"message_recipient","Nieprawidłowy odbiorca wiadomości.");
 search=(search??"").Trim();
 if(search.Length>100||search.Any(char.IsControl))throw new ApiException(400,"workspace_search","Wpisz szukaną nazwę do 100 znaków.");
 return QueryAsync((c,tx,info,token)=>WorkspaceComposeQueryAsync(c,tx,info,scope,recipient,id,search,token),ct);
 }
 /// <summary>
 /// Recipients are active users (status 0 to 9, not marked deleted). With a recipient id the
 /// result names that user only; otherwise up to 100 users whose login or name contains the
 /// search text, ordered by login.
 /// </summary>
 private async Task<WorkspaceComposeTargets> WorkspaceComposeQueryAsync(DbConnection c,DbTransaction? tx,ConnectionInfo info,string scope,string recipient,long id,string search,CancellationToken ct)
 {
  // Called only for its checks on the caller; its result is not needed here.
  await WorkspaceIdentity(c,tx,info,scope,ct);
  var schema=await WorkspaceSchema(c,tx,info,"dk_users",["id","login","status"],ct);
  // A missing optional name column becomes an empty string literal, so the SELECT keeps four
  // columns.
  string Text(string column)=>schema.ContainsKey(column)?"COALESCE("+Identifier(column)+",'')":"''";
  var deleted=schema.ContainsKey("visdel")?" AND COALESCE(visdel,0)=0":"";
  // An explicit recipient id overrides the search text; an empty search applies no name filter.
  var filter=id>0?" AND id=@id":search.Length==0?"":" AND (LOCATE(@search,login)>0 OR LOCATE(@search,CONCAT("+Text("imie")+",' ',"+Text("nazwisko")+"))>0)";
  // LIMIT 101 gives one extra row so the result can report more than 100 matches.
  await using var command=Command(c,tx,$"SELECT id,login,{Text("imie")},{Text("nazwisko")} FROM {Qualified(info.Database,"dk_users")} WHERE status>=0 AND status<10{deleted}{filter} ORDER BY login,id LIMIT 101");
  BusinessDb.AddWithValue(command.Parameters,"@id",id);BusinessDb.AddWithValue(command.Parameters,"@search",search);
  var people=new List<WorkspaceComposePerson>();
  // A display name is "first last (login)", or just the login when both name parts are empty.
  await using(var reader=await command.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct)){var name=(LoginText(reader.GetValue(2))+" "+LoginText(reader.GetValue(3))).Trim();var login=LoginText(reader.GetValue(1));people.Add(new(reader.GetInt64(0).ToString(CultureInfo.InvariantCulture),name.Length==0?login:name+" ("+login+")"));}
  // When the requested recipient does not match an active user, the selected name is empty.
  var selected=id>0?people.FirstOrDefault()?.Name??"":"";
  return new WorkspaceComposeTargets(selected,people.Take(100).ToArray(),people.Count>100);
 }
}
