/*
 * Serves one currency's NBP exchange-rate history as a read-only grid for a legacy form, and
 * separately recognises and adapts one legacy production query. TryLink accepts only one exact
 * form shape and links it to the NBP source. PreviewAsync authorizes the caller, reads a page
 * through ReadAsync, authorizes again and shapes the rows into a snapshot. ReadAsync walks the
 * date range backwards in cached chunks, and FetchAsync downloads and validates each chunk. All
 * calls on one instance share its memory cache and HttpClient, and Dispose releases both.
 */
using System.Text.Json;
using RalroRen.Web.Database;
using Microsoft.Extensions.Caching.Memory;
namespace RalroRen.Web.Forms;
public sealed partial class NbpCurrencyHistory(HttpClient http, TimeProvider? clock = null):IDisposable{
 private readonly HttpClient _http=http;
 private readonly TimeProvider _clock=clock??TimeProvider.System;
 private readonly string _api="https://api.nbp.pl/api/";
 /// <summary>
 /// Each entry is stored with Size 1, so the cache holds at most 256 chunks, and each chunk expires
 /// five minutes after it is fetched.
 /// </summary>
 private readonly MemoryCache _cache=new(new MemoryCacheOptions{SizeLimit=256});
 private const string CurrencyTable="bbindb#dk_waluty_ntpr";
 private const string CurrencyCondition="dk_waluty_ntpr.kod like '$:nazwa:%'";
 private const string CurrencyJoin="dk_waluty_nt#dk_waluty_ntpr.idw=dk_waluty_nt.id";
 private static readonly string[] CurrencyColumns=["kod","kurs","dk_waluty_nt.datapub","dk_waluty_nt.nazwa"];
 private const string NbpSource=":nbp:";
 private const string PlnCode="PLN";
 private const int CacheSpanDays=92;
 private const int MaximumLiveFetches=12;
 private const long ResponseLimit=262144;
 /// <summary>
 /// The date comes from the injected clock, so a test can fix it.
 /// </summary>
 internal DateOnly Today=>DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
 public static LegacyParentLink? TryLink(string parent,IReadOnlyDictionary<string,string> attributes,IReadOnlyList<LegacyFormShowTableColumn> columns){
  // Any extra attribute key other than name, a different column order, or any column carrying an
  // sql attribute makes the form fall back to its normal handling (null).
  if(parent!="dk_waluty"||attributes.GetValueOrDefault("table")!=CurrencyTable||attributes.GetValueOrDefault("where")!=CurrencyCondition||attributes.GetValueOrDefault("leftjoin")!=CurrencyJoin||attributes.GetValueOrDefault("buttons")!="print"||attributes.Keys.Any(key=>key is not "table" and not "where" and not "leftjoin" and not "buttons" and not "name")||!columns.Select(column=>column.Name).SequenceEqual(CurrencyColumns)||columns.Any(column=>column.Attributes.ContainsKey("sql")))return null;
  return new LegacyParentLink(parent,"id",CurrencyTable,"",NbpSource,null);
 }
 public async Task<NbpHistoryPage> ReadAsync(NbpHistoryRange range,int limit,int offset,CancellationToken ct=default){
  Dictionary<string,string>values=new([new KeyValuePair<string,string>("nazwa",range.Code),new("nbp_od",range.Start.ToString("yyyy-MM-dd")),new("nbp_do",range.End.ToString("yyyy-MM-dd"))]);
  NbpHistoryRange actual=NbpHistoryRange.From(values,Today);
  // The range must already equal what NbpHistoryRange.From builds from its own code and dates as
  // of Today. This keeps validation in one place, and a stale or hand-made range is rejected with
  // 400.
  if(actual!=range||limit is<1 or >5000||offset is<0 or >5000)throw new ApiException(400,"nbp_page","Niepoprawny zakres historii NBP.");
  // PLN and an empty code return an empty page without any HTTP call.
  if(range.Code is ""or PlnCode)return new NbpHistoryPage([],false);
  using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(20));
  try{
   List<NbpHistoryRate>rows=[];DateOnly end=range.End;int misses=0;
   // Chunks are anchored to range.End and move backwards. For a 200-day range, they cover 93, 93
   // and 14 days, inclusive.
   while(end>=range.Start){
    DateOnly start=end.AddDays(-CacheSpanDays);if(start<range.Start)start=range.Start;
    string key=range.Code+"/"+start.ToString("yyyy-MM-dd")+"/"+end.ToString("yyyy-MM-dd");
    if(!_cache.TryGetValue(key,out NbpHistoryRate[]? cached)){
     // Only cache misses count, so one read can fetch at most 12 uncached chunks, about 1116 days.
     // The 13th miss fails with 422 even if earlier chunks were cached.
     if(++misses>MaximumLiveFetches)throw new ApiException(422,"nbp_range_limit","Ten odczyt obejmuje zbyt długi okres. Wybierz krótszy zakres dat historii NBP.");
     // Table a is tried first, and b only when a returns 404. If both return 404, an empty array
     // is cached, so the code is not retried for five minutes.
     cached=await FetchAsync("a",range.Code,start,end,timeout.Token)??await FetchAsync("b",range.Code,start,end,timeout.Token)??[];
     _cache.Set(key,cached,new MemoryCacheEntryOptions{Size=1,AbsoluteExpirationRelativeToNow=TimeSpan.FromMinutes(5)});
    }
    // Reading stops once there is at least one row past the page. With offset 0 and limit 50, a
    // first chunk of 64 rates ends the loop and sets HasMore.
    rows.AddRange(cached!.OrderByDescending(rate=>rate.Date));if(rows.Count>offset+limit)break;end=start.AddDays(-1);
   }
   return new NbpHistoryPage(rows.Skip(offset).Take(limit).ToArray(),rows.Count>offset+limit);
  }catch(OperationCanceledException)when(!ct.IsCancellationRequested){throw new ApiException(503,"nbp_unavailable","NBP nie odpowiedział w wyznaczonym czasie. Spróbuj ponownie.");}
  catch(HttpRequestException error){throw new ApiException(503,"nbp_unavailable","Nie udało się pobrać historii z NBP. Sprawdź połączenie i spróbuj ponownie.",error);}
  catch(JsonException error){throw new ApiException(502,"nbp_response","NBP zwrócił nieprawidłowe dane historii kursów.",error);}
 }
 private async Task<NbpHistoryRate[]?> FetchAsync(string table,string code,DateOnly start,DateOnly end,CancellationToken ct){
  // The URL uses the lowercased code, but the response must echo the code exactly as passed.
  string address=_api+"exchangerates/rates/"+table+"/"+code.ToLowerInvariant()+"/"+start.ToString("yyyy-MM-dd")+"/"+end.ToString("yyyy-MM-dd")+"/?format=json";
  using HttpRequestMessage request=new(HttpMethod.Get,address);request.Headers.Accept.ParseAdd("application/json");
  using HttpResponseMessage response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
  // Returning null for 404 lets the caller fall back to the other table. Any other non-200 status
  // raises HttpRequestException, which ReadAsync maps to 503.
  if(response.StatusCode==System.Net.HttpStatusCode.NotFound)return null;
  if(response.StatusCode!=System.Net.HttpStatusCode.OK)throw new HttpRequestException("NBP HTTP "+(int)response.StatusCode,null,response.StatusCode);
  // The declared length is checked before reading. The loop below still caps the body at 256 KiB
  // when the length is missing or understated.
  if(response.Content.Headers.ContentLength>ResponseLimit)throw BadResponse();
  await using Stream stream=await response.Content.ReadAsStreamAsync(ct);using MemoryStream buffer=new();byte[] part=new byte[8192];int count;
  while((count=await stream.ReadAsync(part,ct))>0){if(buffer.Length+count>ResponseLimit)throw BadResponse();buffer.Write(part,0,count);}
  using JsonDocument document=JsonDocument.Parse(buffer.ToArray(),new JsonDocumentOptions{MaxDepth=12});JsonElement root=document.RootElement;
  // At most 93 rates are allowed, matching the largest chunk of 93 inclusive days that ReadAsync
  // requests.
  if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("code",out JsonElement returnedCode)||returnedCode.ValueKind!=JsonValueKind.String||returnedCode.GetString()!=code||!root.TryGetProperty("table",out JsonElement returnedTable)||returnedTable.ValueKind!=JsonValueKind.String||!string.Equals(returnedTable.GetString(),table,StringComparison.OrdinalIgnoreCase)||!root.TryGetProperty("rates",out JsonElement rates)||rates.ValueKind!=JsonValueKind.Array||rates.GetArrayLength()>93)throw BadResponse();
  List<NbpHistoryRate> result=[];HashSet<DateOnly>dates=[];
  foreach(JsonElement item in rates.EnumerateArray()){
   // Each rate must be positive and at most 1,000,000, dated inside the requested chunk, unique by
   // date, and carry a number of 1–80 characters without control characters. One bad item rejects
   // the whole chunk with 502.
   if(item.ValueKind!=JsonValueKind.Object||!item.TryGetProperty("mid",out JsonElement mid)||mid.ValueKind!=JsonValueKind.Number||!mid.TryGetDecimal(out decimal rate)||rate<=0||rate>1000000||!item.TryGetProperty("effectiveDate",out JsonElement date)||date.ValueKind!=JsonValueKind.String||!DateOnly.TryParseExact(date.GetString(),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out DateOnly effective)||effective<start||effective>end||!dates.Add(effective)||!item.TryGetProperty("no",out JsonElement no)||no.ValueKind!=JsonValueKind.String||(no.GetString() is not {}number||number.Length is <1 or >80||number.Any(char.IsControl)))throw BadResponse();
   result.Add(new NbpHistoryRate(code,rate,effective,no.GetString()!));
  }
  return result.ToArray();
 }
 /// <summary>
 /// The method returns the exception rather than throwing it, so each caller writes throw and the
 /// compiler sees the branch end.
 /// </summary>
 private static ApiException BadResponse()=>new(502,"nbp_response","NBP zwrócił nieprawidłowe dane historii kursów.");
	internal async Task<LegacyChildSnapshot> PreviewAsync(DatabaseSession database,FormSessions.Lease lease,LegacyFormShowTable source,Licensing.LicenseService licenses,Programs.ProgramSelection? programs,int limit,int offset,CancellationToken ct,bool printing=false,Func<System.Data.Common.DbConnection,System.Data.Common.DbTransaction,ConnectionInfo,CancellationToken,Task>? authorizeParent=null){
  // Only conditions whose attribute starts with "if" (ordinal) take part in authorization.
  var conditions=source.Conditions.Where(condition=>condition.Attribute.StartsWith("if",StringComparison.Ordinal)).Select(condition=>new Navigation.NavigationCondition(condition.Attribute,condition.Value)).ToArray();
  // The program check runs only when a program selection is enabled.
  async Task<NbpHistoryAuthorization>authorize(){var status=await licenses.StatusAsync(ct);if(!status.CanUse)throw new ApiException(403,"license_required","Licencja nie zezwala na pracę.");if(programs?.Enabled==true&&(!programs.AllowsModule(lease.Scope.Module,status,false)||!programs.AllowsTable("dk_waluty",status)))throw new ApiException(403,"form_program_forbidden","Wybrany program nie udostępnia tego formularza.");return await database.AuthorizeNbpHistoryAsync(lease.Scope,lease.Version,lease.Context.Values,source,conditions,status,Today,printing,ct,authorizeParent);}
  NbpHistoryAuthorization before=await authorize();
  NbpHistoryPage page=await ReadAsync(before.Range,limit,offset,ct);
  // Authorization runs again after the slow fetch. Print rights are taken from this later result,
  // and a change of range between the two checks fails with 409 instead of returning rows for the
  // old range.
  NbpHistoryAuthorization after=await authorize();
  if(printing&&!after.CanPrint)throw new ApiException(403,"application_print_forbidden","Bieżące konto nie ma prawa drukowania list.");
  if(before.Range!=after.Range)throw new ApiException(409,"nbp_context_changed","Waluta lub okres zmieniły się podczas odczytu. Odśwież historię.");
  string[]logicalColumns=["kod","kurs","dk_waluty_nt.datapub","dk_waluty_nt.nazwa"];
  LegacyChildPhysicalColumn[]physicalColumns=source.Columns.Select(column=>new LegacyChildPhysicalColumn(column.Name,column.Type,column.Caption,Columns.SourceColumnPolicy.DefaultVisible(column.Attributes))).ToArray();
  // Rates are formatted with at most four decimals in invariant culture, so 4.05678 becomes
  // "4.0568" and 4.1 stays "4.1".
  var rows=page.Rows.Select(rate=>(IReadOnlyList<object?>)new object?[]{rate.Code,rate.Rate.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture),rate.Date.ToString("yyyy-MM-dd"),rate.Number}).ToArray();
  string[] warnings=before.Range.Code==PlnCode?["NBP nie publikuje kursu PLN do PLN."]:[];
  return new LegacyChildSnapshot(physicalColumns,new RowPreview("nbp-history",logicalColumns,rows,limit,offset,page.HasMore),new Dictionary<string,IReadOnlyDictionary<string,string>>(),warnings){CanWrite=false,CanPrint=after.CanPrint};
 }
	/// <summary>
	/// The HttpClient has the same 20-second limit as ReadAsync's own timeout.
	/// </summary>
	public NbpCurrencyHistory():this(new HttpClient{Timeout=TimeSpan.FromSeconds(20)}){}
	/// <summary>
	/// The NbpApiEndpoint setting, when present, replaces the default API base. It is assigned
	/// after the chained constructors, so it wins.
	/// </summary>
	public NbpCurrencyHistory(IConfiguration configuration):this(){_api=configuration["NbpApiEndpoint"]??_api;}
	/// <summary>
	/// Dispose also disposes the HttpClient, including one passed to the primary constructor.
	/// </summary>
	public static NbpCurrencyHistory Shared{get;}=new();public void Dispose(){_cache.Dispose();_http.Dispose();}
}
static class OrderProductionLabelQuery{
 internal const string SelectedIdKey="native:selection:production:id";
 /// <summary>
 /// All conditions must hold. The selected id must parse as a positive integer with no sign or
 /// whitespace, and the SQL must be exactly "SELECT symbol FROM dk_produkcja WHERE id = &lt;that
 /// id&gt;", allowing any whitespace and any letter case.
 /// </summary>
 internal static bool Matches(Pascal.PascalExecutionContext context,string sql)=>context.TableName=="dk_zamowienia"&&context.FormIdName=="default"&&context.ActiveHostCallSite is Pascal.PascalHostCallSite site&&site.UnitName.Equals("dk_zamowienia",StringComparison.OrdinalIgnoreCase)&&site.Routine.Equals("fPowiazProdukcja",StringComparison.OrdinalIgnoreCase)&&long.TryParse(context.HostValues.GetValueOrDefault(SelectedIdKey),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out long id)&&id>0&&System.Text.RegularExpressions.Regex.IsMatch(sql,"^\\s*SELECT\\s+symbol\\s+FROM\\s+dk_produkcja\\s+WHERE\\s+id\\s*=\\s*"+id.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\\s*$",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant);
 /// <summary>
 /// The SQL is rewritten only when the columns lack symbol but have nrdok. For example, "select
 /// symbol from dk_produkcja where id=7" becomes "select nrdok from dk_produkcja where id=7", and
 /// the \b leaves a column such as symbolx untouched.
 /// </summary>
 internal static string Adapt(string sql,IReadOnlyDictionary<string,string> columns)=>!columns.ContainsKey("symbol")&&columns.ContainsKey("nrdok")?System.Text.RegularExpressions.Regex.Replace(sql,"^(\\s*SELECT\\s+)symbol\\b","$1nrdok",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant):sql;
}
