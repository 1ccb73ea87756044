/*
 * Runs an optional LAN gateway that lets phones on the same network join the desktop app, each
 * phone getting its own session host. SetEnabledAsync and RefreshAddressesAsync start a Kestrel
 * server on the addresses reported by the network service, mint a random access token and rotate
 * the pairing PIN. HandleAsync serves an entry page, hands joins to JoinAsync and proxies a joined
 * phone's requests to the host made for it by the session factory. One semaphore guards the
 * gateway, token, address lists and session table, and is shared by the public methods, request
 * handling and the one-minute cleanup loop started by StartAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Sharing;

public sealed partial class LanSharingService:IHostedService,IAsyncDisposable
{
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _environment;
    private readonly ILanNetworkInterfaces _network;
    private readonly LanSessionFactory _sessions_factory;
    private readonly ErrorJournal _errors;
    private readonly TimeProvider? _clock;
    /// <summary>
    /// Single-entry lock taken by every public method, by the session lookup in HandleAsync, by
    /// JoinAsync and by the cleanup loop, so the gateway, _access and _sessions never change under
    /// a reader.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);
    private readonly LanPairingPin _pairing;
    private readonly LanSharingLogin _login;
    /// <summary>
    /// Live phone sessions keyed by the id stored in the gateway cookie; compared ordinally, so ids
    /// must match exactly.
    /// </summary>
    private readonly Dictionary<string,LanClientSession> _sessions=new(StringComparer.Ordinal);
    /// <summary>
    /// Forwarding client: redirects, cookies and proxies are off so the phone sees the session
    /// host's answers unchanged, and the timeout is infinite, so a forwarded call ends only through
    /// the linked cancellation token in HandleAsync.
    /// </summary>
    private readonly HttpClient _http=new(new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,UseProxy=false}){Timeout=Timeout.InfiniteTimeSpan};
    /// <summary>
    /// Cancelled by StopAsync to end the cleanup loop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime=new();
    private Task? _cleanup;
    /// <summary>
    /// Set once by DisposeAsync so a second dispose returns at once.
    /// </summary>
    private int _disposed;
    private WebApplication? _gateway;
    private IReadOnlyList<IPAddress> _addresses=[];
    private IReadOnlyList<LanNetworkInfo> _networks=[];
    /// <summary>
    /// Non-null while sharing is switched on; 64 hex characters that the QR link carries and a join
    /// may present instead of the PIN.
    /// </summary>
    private string? _access;
    /// <summary>
    /// Gateway port, also part of the cookie name, so gateways on different ports keep separate
    /// cookies.
    /// </summary>
    private int _port;
    /// <summary>
    /// Entry page for phones without a live session; HandleAsync fills {{loginHidden}} and {{idle}}
    /// before sending it.
    /// </summary>
    private const string EntryHtml="<!doctype html><html lang=\"pl\"><head><meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,interactive-widget=resizes-content\">\n<title>Dołącz do aplikacji</title><link rel=\"stylesheet\" href=\"/share-entry.css\"></head><body><main>\n<h1>Dołącz do aplikacji</h1><p>Wpisz 6-cyfrowy PIN widoczny na komputerze w oknie „Udostępnij”. Telefon i komputer muszą być w tej samej sieci.</p>\n<form id=\"join\" method=\"post\" action=\"/share/join\"><label for=\"pin\">PIN z komputera</label><input id=\"pin\" type=\"text\" inputmode=\"numeric\" autocomplete=\"one-time-code\" pattern=\"[0-9]{6}\" minlength=\"6\" maxlength=\"6\" required>\n<button>Dołącz</button></form>\n<details id=\"login-option\" {{loginHidden}}><summary>Alternatywnie: login i hasło</summary>\n<p>Wpisz dane udostępniania ustawione na komputerze w oknie „Udostępnij”.</p>\n<form id=\"login-join\" method=\"post\" action=\"/share/join\"><label for=\"share-username\">Login udostępniania</label>\n<input id=\"share-username\" name=\"username\" type=\"text\" autocomplete=\"username\" autocapitalize=\"none\" autocorrect=\"off\" spellcheck=\"false\" maxlength=\"64\" required>\n<label for=\"share-password\">Hasło udostępniania</label><input id=\"share-password\" name=\"password\" type=\"password\" autocomplete=\"current-password\" minlength=\"8\" maxlength=\"128\" required>\n<button>Dołącz loginem i hasłem</button></form></details>\n<p id=\"status\" role=\"status\" aria-live=\"polite\"></p>\n<p>Po sparowaniu zaloguj się na swoje konto. Sesja trwa {{idle}} minut od ostatniej aktywności.</p></main><script src=\"/share-entry.js\"></script></body></html>";
    private const string EntryCss=":root{font-family:system-ui,sans-serif;color:#172538;background:#f3f6fa;-webkit-text-size-adjust:100%;text-size-adjust:100%}\n*{box-sizing:border-box}body{margin:0;padding:24px 16px}main{max-width:440px;margin:6vh auto;padding:24px;background:white;border:1px solid #d5deea;border-radius:16px}\nh1{font-size:26px;margin:0 0 16px}p{line-height:1.6;overflow-wrap:anywhere}form{display:grid;gap:12px}label{font-weight:600}\ninput,button{width:100%;min-width:0;min-height:48px;font:inherit;font-size:18px;border-radius:8px;padding:12px;touch-action:manipulation}\ninput{border:1px solid #899bb1}#pin{letter-spacing:.25em;text-align:center;font-size:28px}button{background:#1567c2;color:white;border:0;font-weight:600;cursor:pointer}\ndetails{margin-top:24px;border-top:1px solid #d1d9e3;padding-top:16px}summary{cursor:pointer;font-weight:600;line-height:1.5}details[hidden]{display:none}\nbutton:disabled{opacity:.65}input:focus-visible,button:focus-visible{outline:3px solid #74b8ff;outline-offset:3px}#status{font-weight:600}\n@media(max-width:400px){main{margin:0 auto;padding:20px}}";
    /// <summary>
    /// Entry script: reads an access value from the URL fragment and strips the fragment from
    /// history, keeps the PIN field to six digits, posts each join as JSON to /share/join, clears
    /// the password after every attempt and on page hide, and on success replaces the page with
    /// "/". A fragment access value is posted automatically.
    /// </summary>
    private const string EntryScript="'use strict';\nconst input=document.getElementById('pin'),status=document.getElementById('status'),buttons=[...document.querySelectorAll('form button')],password=document.getElementById('share-password');\nlet pending=false;\nconst access=new URLSearchParams(location.hash.slice(1)).get('access');\nhistory.replaceState(null,'',location.pathname);\ninput.addEventListener('input',()=>{input.value=input.value.replace(/[^0-9]/g,'').slice(0,6);});\nasync function join(payload){\n  if(pending)return;pending=true;for(const button of buttons)button.disabled=true;status.textContent='Uruchamianie własnej sesji…';\n  try{\n    const r=await fetch('/share/join',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(payload)});\n    const d=await r.json();if(!r.ok)throw new Error(d.error||'Nie udało się dołączyć.');location.replace('/');\n  }catch(e){status.textContent=e.message;}\n  finally{pending=false;password.value='';for(const button of buttons)button.disabled=false;}\n}\ndocument.getElementById('join').addEventListener('submit',e=>{e.preventDefault();void join({pin:input.value});});\ndocument.getElementById('login-join').addEventListener('submit',e=>{e.preventDefault();void join({username:document.getElementById('share-username').value,password:password.value});});\ndocument.getElementById('login-option').addEventListener('toggle',e=>{if(!e.currentTarget.open)password.value='';});\nwindow.addEventListener('pagehide',()=>{password.value='';});\nif(access)void join({access});";
    /// <summary>
    /// The same optional clock drives both session expiry (through Now) and the pairing PIN, so
    /// tests can move time for both at once.
    /// </summary>
    public LanSharingService(IConfiguration configuration,IWebHostEnvironment environment,ILanNetworkInterfaces network,LanSessionFactory factory,ErrorJournal errors,TimeProvider? clock=null)
    {_configuration=configuration;_environment=environment;_network=network;_sessions_factory=factory;_errors=errors;_clock=clock;_pairing=new LanPairingPin(_clock);_login=new LanSharingLogin(_configuration);}
    private DateTimeOffset Now=>(_clock??TimeProvider.System).GetUtcNow();
    /// <summary>
    /// Session limit from configuration, default 4, kept within 1 to 16.
    /// </summary>
    private int Maximum=>Math.Clamp(_configuration.GetValue("LanShareMaximumSessions",4),1,16);
    private string Cookie=>"G5LanSession"+_port;
    /// <summary>
    /// Idle timeout from configuration, default 120 minutes, kept within 1 to 240; a value of 500
    /// becomes 240.
    /// </summary>
    private TimeSpan Idle=>TimeSpan.FromMinutes(Math.Clamp(_configuration.GetValue("LanShareIdleMinutes",120),1,240));
    /// <summary>
    /// Only the cleanup loop starts here; the gateway starts only when SetEnabledAsync(true) is
    /// called.
    /// </summary>
    public Task StartAsync(CancellationToken ct){_cleanup=CleanupAsync();return Task.CompletedTask;}
    /// <summary>
    /// Cancels the cleanup loop first, then switches sharing off with no token so teardown runs to
    /// the end, then waits for the loop to finish.
    /// </summary>
    public async Task StopAsync(CancellationToken ct){await _lifetime.CancelAsync();await SetEnabledAsync(false,CancellationToken.None);if(_cleanup!=null)await _cleanup;}
    /// <summary>
    /// Reloads the login settings under the lock so the reported login state matches the current
    /// configuration.
    /// </summary>
    public async Task<LanSharingStatus> StatusAsync(CancellationToken ct=default){await _gate.WaitAsync(ct);try{_login.Reload();return Status();}finally{_gate.Release();}}
    private LanSharingStatus Status()=>new(OperatingSystem.IsLinux(),_access!=null,_gateway==null?null:_port,_gateway==null?[]:_addresses.Select(ip=>$"http://{ip}:{_port}/#access={_access}").ToArray(),_sessions.Count,Maximum,_gateway==null?[]:_networks){PairingPin=_gateway==null?null:_pairing.Code,PairingPinExpiresAt=_gateway==null?null:_pairing.ExpiresAt,SessionIdleMinutes=(int)Idle.TotalMinutes,LoginEnabled=_login.Enabled,LoginUsername=_login.Username,LoginWarning=_login.Warning,NetworkWarning=_access!=null&&_gateway==null?"Brak aktywnego adresu udostępniania. Sprawdź połączenie z siecią i ponownie otwórz to okno.":null};
    public async Task<LanSharingStatus> RefreshAsync(CancellationToken ct=default){await _gate.WaitAsync(ct);try{_login.Reload();await RefreshAddressesAsync(_access!=null,ct);return Status();}finally{_gate.Release();}}
    public async Task<LanSharingStatus> ConfigureLoginAsync(LanSharingLoginRequest request,CancellationToken ct=default){await _gate.WaitAsync(ct);try{await _login.ConfigureAsync(request,ct);return Status();}finally{_gate.Release();}}
    /// <summary>
    /// A new PIN makes sense only while the gateway accepts joins, so without one the call fails
    /// with 409.
    /// </summary>
    public async Task<LanSharingStatus> RefreshPinAsync(CancellationToken ct)
    {await _gate.WaitAsync(ct);try{if(_gateway==null)throw new ApiException(409,"sharing_disabled","Najpierw włącz udostępnianie aplikacji.");_pairing.Rotate();return Status();}finally{_gate.Release();}}
    public async Task<LanSharingStatus> SetEnabledAsync(bool enabled,CancellationToken ct)
    {
    await _gate.WaitAsync(ct);
    try
    {
    if(!enabled)
    {_access=null;_pairing.Disable();foreach(var session in _sessions.Values)await session.Shutdown.CancelAsync();var gateway=_gateway;_gateway=null;
    // The gateway gets 15 seconds to stop; it is disposed in finally even if stopping times out or
    // throws.
    if(gateway!=null){using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));try{await gateway.StopAsync(timeout.Token);}finally{await gateway.DisposeAsync();}}
    // Sessions are disposed only after the gateway is down, so no new request reaches them;
    // CloseSession logs and swallows each failure.
    foreach(var session in _sessions.Values)await CloseSession(session);
    _sessions.Clear();_addresses=[];_networks=[];}
    else await RefreshAddressesAsync(true,ct);
    return Status();
    }finally{_gate.Release();}
    }
    private async Task RefreshAddressesAsync(bool enabled,CancellationToken ct)
    {
    // Interfaces are queried even when sharing is off, but nothing changes in that case, so
    // RefreshAsync with sharing off only reloads login settings.
    var addresses=_network.Addresses().Distinct().ToArray();var networks=_network.DescribeAddresses(addresses);if(!enabled)return;
    // When the address set is unchanged the running gateway, port, token and PIN are kept and only
    // the lists are replaced, so existing QR links and cookies stay valid.
    if(_gateway!=null&&_addresses.ToHashSet().SetEquals(addresses)){_addresses=addresses;_networks=networks;return;}
    // State is cleared before the old gateway stops, so a failure below leaves no stale gateway or
    // addresses reported.
    var oldGateway=_gateway;_gateway=null;_addresses=[];_networks=[];
    if(oldGateway!=null){using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));try{await oldGateway.StopAsync(timeout.Token);}finally{await oldGateway.DisposeAsync();}}
    // With no address, turning sharing on fails with 422; if sharing was already on it stays on
    // with a fresh token and PIN but no gateway, which Status reports as a network warning.
    if(addresses.Length==0){if(_access==null)throw new ApiException(422,"sharing_network","Połącz komputer z prywatną siecią Wi-Fi lub Ethernet, aby udostępnić aplikację.");_access=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));_pairing.Rotate();return;}
    // LanSharePort wins; otherwise the app port plus one, so the default 38765 gives 38766.
    _port=_configuration.GetValue("LanSharePort",_configuration.GetValue("port",38765)+1);
    if(_port is<1024 or>65535)throw new ApiException(422,"sharing_port","Port udostępniania musi być w zakresie 1024–65535.");
    var builder=WebApplication.CreateBuilder(new WebApplicationOptions{Args=[],ContentRootPath=_environment.ContentRootPath});builder.Logging.ClearProviders();
    // Binds only to the listed addresses, not to all interfaces. The large body limit is for
    // forwarded uploads; JoinAsync lowers it to 2048 bytes per join request.
    builder.WebHost.ConfigureKestrel(server=>{foreach(var ip in addresses)server.Listen(ip,_port);server.Limits.MaxRequestBodySize=100_000_000;});
    // Run registers HandleAsync as the terminal handler, so every request on the gateway goes
    // through it.
    var gateway=builder.Build();gateway.Run(HandleAsync);
    // A start failure, such as a port in use, disposes the half-built gateway and becomes a 409
    // carrying the original exception.
    try{await gateway.StartAsync(ct);}
    catch(Exception error){await gateway.DisposeAsync();throw new ApiException(409,"sharing_start","Nie można uruchomić udostępniania na wybranym porcie. Sprawdź, czy port jest wolny.",error);}
    // Each new gateway gets a new 32-byte token (64 hex characters, the length JoinAsync checks)
    // and a new PIN, so links from before an address change stop working.
    _access=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));_pairing.Rotate();_addresses=addresses;_networks=networks;_gateway=gateway;
    }
    /// <summary>
    /// Every request to the gateway: the entry page and its files, the join, and then a joined
    /// phone's requests, passed on to its own session host as far as AllowsRemote lets them.
    /// Without a live session cookie an /api request gets 401 and any other path the entry page.
    /// </summary>
    private async Task HandleAsync(HttpContext context)
    {
    var path=context.Request.Path;var method=context.Request.Method;
    // The join endpoint is reachable without a session; any method other than POST gets 405.
    if(path=="/share/join"){if(HttpMethods.IsPost(method))await JoinAsync(context);else await Failure(context,405,"sharing_join","Niepoprawne żądanie dołączenia.");return;}
    if(path=="/share-entry.css"&&HttpMethods.IsGet(method)){context.Response.ContentType="text/css; charset=utf-8";await context.Response.WriteAsync(EntryCss,context.RequestAborted);return;}
    if(path=="/share-entry.js"&&HttpMethods.IsGet(method)){context.Response.ContentType="text/javascript; charset=utf-8";await context.Response.WriteAsync(EntryScript,context.RequestAborted);return;}
    LanClientSession? session=null;
    await _gate.WaitAsync(context.RequestAborted);
    try
    {
    // A session counts only if its cookie id is known and it has not expired. ActiveRequests is
    // raised under the lock so Expired and the cleanup loop leave it alone until the finally block
    // below lowers it and stamps LastUsed again.
    if(context.Request.Cookies.TryGetValue(Cookie,out var id)&&_sessions.TryGetValue(id,out var found)&&!Expired(found))
    {session=found;Interlocked.Increment(ref session.ActiveRequests);session.LastUsed=Now;}
    }
    finally{_gate.Release();}
    if(session==null)
    {
    // API calls without a session get JSON 401 so the app's scripts can react; any other path gets
    // the entry page, marked no-store so a stale copy is not shown.
    if(path.StartsWithSegments("/api")){await Failure(context,401,"sharing_session","Sesja telefonu wygasła. Dołącz ponownie kodem QR lub PIN-em.");return;}
    context.Response.ContentType="text/html; charset=utf-8";context.Response.Headers.CacheControl="no-store";
    // The login form is hidden unless login is enabled, and the idle minutes are written with
    // invariant digits.
    await context.Response.WriteAsync(EntryHtml.Replace("{{loginHidden}}",_login.Enabled?"":"hidden",StringComparison.Ordinal)
        .Replace("{{idle}}",((int)Idle.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture),StringComparison.Ordinal),context.RequestAborted);
    return;
    }
    try
    {
    // Permission is checked before the login check, so a path blocked for phones returns 403 even
    // when no one is signed in.
    if(!AllowsRemote(path,method)){await Failure(context,403,"sharing_forbidden","Ta funkcja jest dostępna tylko na komputerze, który udostępnia aplikację.");return;}
    // Login is checked against the phone's own DatabaseSession, so signing in on the desktop does
    // not sign in a phone.
    if(RequiresLogin(path)&&session.Services.GetRequiredService<DatabaseSession>().AdministrationUser==null){await Failure(context,401,"sharing_login","Zaloguj się na swoje konto.");return;}
    // Ends the forwarded call when the phone disconnects or when the session is shut down by
    // disabling sharing.
    using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted,session.Shutdown.Token);
    // Path and query are appended to the session host's base address; for example /api/tables?x=1
    // goes to that host's /api/tables?x=1.
    using var forward=new HttpRequestMessage(new HttpMethod(method),new Uri(session.Address,path.ToUriComponent()+context.Request.QueryString.ToUriComponent()));
    // A body is attached only when the request declares a length or a transfer encoding; the
    // phone's request stream is passed on without buffering.
    if(context.Request.ContentLength>0||context.Request.Headers.TransferEncoding.Count>0)forward.Content=new StreamContent(context.Request.Body);
    foreach(var (name,values) in context.Request.Headers)
    {
    // The gateway's own cookie and the hop-by-hop headers stay here; the session host sees the
    // phone's other headers as they came.
    if(name is "Host" or "Connection" or "Keep-Alive" or "Transfer-Encoding" or "Upgrade" or "Proxy-Connection")continue;
    // Only the gateway cookie is removed; other cookies are rebuilt into one header, and if none
    // are left the header is dropped.
    if(name=="Cookie"){var others=context.Request.Cookies.Where(c=>c.Key!=Cookie).Select(c=>c.Key+"="+c.Value).ToArray();if(others.Length>0)forward.Headers.TryAddWithoutValidation("Cookie",string.Join("; ",others));continue;}
    // Headers the request collection rejects, such as Content-Type, are tried on the content; with
    // no body they are dropped.
    if(!forward.Headers.TryAddWithoutValidation(name,(IEnumerable<string?>)values))forward.Content?.Headers.TryAddWithoutValidation(name,(IEnumerable<string?>)values);
    }
    // Returns once headers arrive so the body below is streamed to the phone rather than buffered.
    using var response=await _http.SendAsync(forward,HttpCompletionOption.ResponseHeadersRead,cancellation.Token);
    context.Response.StatusCode=(int)response.StatusCode;
    // Response and content headers are copied except the hop-by-hop ones Kestrel sets itself.
    foreach(var (name,values) in response.Headers.Concat(response.Content.Headers))
    if(name is not ("Transfer-Encoding" or "Connection" or "Keep-Alive"))context.Response.Headers[name]=values.ToArray();
    await using var body=await response.Content.ReadAsStreamAsync(cancellation.Token);
    await body.CopyToAsync(context.Response.Body,cancellation.Token);
    }
    catch(HttpRequestException error)
    {
    _errors.RecordException(error,"web","sharing/forward",code:"sharing_forward");
    // Once the body has begun the status cannot change, so the 502 is written only before that;
    // either way the error is logged.
    if(!context.Response.HasStarted)await Failure(context,502,"sharing_forward","Sesja telefonu nie odpowiada. Dołącz ponownie.");
    }
    finally{Interlocked.Decrement(ref session.ActiveRequests);session.LastUsed=Now;}
    }
    private async Task JoinAsync(HttpContext context)
    {
    // Lowers the body limit for this request only, where the server still allows changing it.
    if(context.Features.Get<IHttpMaxRequestBodySizeFeature>() is {IsReadOnly:false}limit)limit.MaxRequestBodySize=2048;
    // A declared length over 2048 is refused at once; a chunked body over the limit fails while
    // reading and maps to 413 below.
    if(context.Request.ContentLength>2048){await Failure(context,413,"sharing_join","Niepoprawne żądanie dołączenia.");return;}
    if(!context.Request.HasJsonContentType()){await Failure(context,415,"sharing_join","Wymagane są dane JSON.");return;}
    LanJoinRequest? request;
    // A body of JSON null yields a null request, which no branch below accepts, so it ends in 403.
    try{request=await context.Request.ReadFromJsonAsync<LanJoinRequest>(context.RequestAborted);}
    catch(Microsoft.AspNetCore.Http.BadHttpRequestException error){await Failure(context,error.StatusCode==413?413:400,"sharing_join","Niepoprawne dane lub zbyt duże żądanie dołączenia.");return;}
    catch(JsonException){await Failure(context,400,"sharing_join","Niepoprawne dane dołączenia.");return;}
    await _gate.WaitAsync(context.RequestAborted);
    try
    {
    var authenticated=false;
    // Each branch needs exactly one kind of credential; a request mixing access, PIN or login
    // fields matches none and gets 403.
    if(_access!=null&&request!=null&&request.Access!=null&&request.Pin==null&&request.Username==null&&request.Password==null)
    {
    var supplied=Encoding.UTF8.GetBytes(request.Access);
    var actual=Encoding.UTF8.GetBytes(_access);
    // The length check comes first because FixedTimeEquals returns false for byte arrays of
    // different lengths; comparing in fixed time does not reveal how many leading characters
    // matched.
    authenticated=request.Access.Length==64&&CryptographicOperations.FixedTimeEquals(supplied,actual);
    }
    else if(_access!=null&&request!=null&&request.Access==null&&request.Pin!=null&&request.Username==null&&request.Password==null)
    {
    // PIN attempts are counted per remote IP; when throttled the reply is 429 with Retry-After in
    // seconds.
    var accepted=_pairing.Verify(request.Pin,context.Connection.RemoteIpAddress!.ToString());
    if(accepted==LanPinResult.Throttled){context.Response.Headers.RetryAfter=_pairing.RetryAfterSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);await Failure(context,429,"sharing_pin_limit","Zbyt wiele prób PIN. Odczekaj kilka minut lub zeskanuj kod QR.");return;}
    authenticated=accepted==LanPinResult.Accepted;
    }
    else if(_access!=null&&request!=null&&request.Access==null&&request.Pin==null&&request.Username!=null&&request.Password!=null)
    {
    // Login checks go through the pairing throttle too, so failed PIN and login attempts share its
    // counting.
    var accepted=_pairing.VerifyProof(()=>_login.Verify(request.Username,request.Password),context.Connection.RemoteIpAddress!.ToString());
    if(accepted==LanPinResult.Throttled){context.Response.Headers.RetryAfter=_pairing.RetryAfterSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);await Failure(context,429,"sharing_login_limit","Zbyt wiele prób logowania. Odczekaj kilka minut lub zeskanuj kod QR.");return;}
    authenticated=accepted==LanPinResult.Accepted;
    }
    if(!authenticated){await Failure(context,403,"sharing_access","Dane dołączenia są niepoprawne albo wygasły. Sprawdź PIN, kod QR lub login i hasło udostępniania.");return;}
    // A phone that already holds a live session reuses it and gets its cookie renewed instead of
    // taking another slot.
    if(context.Request.Cookies.TryGetValue(Cookie,out var id)&&_sessions.TryGetValue(id,out var earlier)&&!Expired(earlier))
    {earlier.LastUsed=Now;RenewCookie(context,earlier);await context.Response.WriteAsJsonAsync(new{ok=true});return;}
    // Expired, idle sessions are removed before the limit check so they do not block a new join.
    foreach(var stale in _sessions.Values.Where(s=>Expired(s)&&s.ActiveRequests==0).ToArray()){_sessions.Remove(stale.Id);await CloseSession(stale);}
    if(_sessions.Count>=Maximum){await Failure(context,429,"sharing_sessions","Osiągnięto limit sesji telefonu. Zamknij nieużywane sesje lub wyłącz i włącz udostępnianie.");return;}
    // The host is created while the lock is held, so two joins cannot both pass the limit check. A
    // creation failure is logged and returns 500, while cancellation propagates.
    var incoming=await _sessions_factory.CreateAsync(context.RequestAborted);incoming.LastUsed=Now;
    _sessions.Add(incoming.Id,incoming);RenewCookie(context,incoming);await context.Response.WriteAsJsonAsync(new{ok=true});
    }
    catch(Exception error) when(error is not OperationCanceledException)
    {_errors.RecordException(error,"web","sharing/join",code:"sharing_session_start");await Failure(context,500,"sharing_session_start","Nie udało się uruchomić oddzielnej sesji telefonu.");}
    finally{_gate.Release();}
    }
    /// <summary>
    /// Decides which paths a phone may reach; pages outside /api always pass. Equality and
    /// StartsWithSegments on PathString ignore case, and StartsWithSegments matches whole segments,
    /// so /api/tables/5 passes but /api/tablesX does not.
    /// </summary>
    public static bool AllowsRemote(PathString path,string method)
    {
    if(!path.StartsWithSegments("/api"))return true;
    // These desktop paths pass only as exact GETs; deeper desktop paths fall through and are
    // refused.
    if(method=="GET"&&new[]{"/api/desktop","/api/desktop/database","/api/desktop/mariadb-installation","/api/desktop/app-updates"}.Any(p=>path==p))return true;
    // These tool endpoints pass for any method.
    if(new[]{"/api/tools/barcode/print","/api/tools/interest","/api/tools/cashier"}.Any(p=>path==p))return true;
    if(path.StartsWithSegments("/api/help")&&method=="GET")return true;
    if(method=="POST"&&(path=="/api/help/logs/send"||path=="/api/help/reports"))return true;
    // These return directly, so for example a POST to /api/sharing is refused and never reaches
    // the lists below.
    if(path=="/api/license"||path=="/api/sharing")return method=="GET";
    if(path=="/api/sharing/connect")return method=="POST";
    if(path=="/api/backup/status")return method=="GET";
    // Anything not matched by an exact path or a prefix here, such as /api/backup/run, is refused.
    return new[]{"/api/bootstrap","/api/status","/api/connect","/api/disconnect","/api/logout","/api/databases/browse","/api/databases/test","/api/settings/confirmations/reset"}.Any(p=>path==p)
    ||new[]{"/api/login","/api/programs","/api/profiles","/api/forms","/api/navigation","/api/tables","/api/modules","/api/categories","/api/workspace","/api/creator","/api/columns","/api/settings/menu-panel","/api/settings/workspace","/api/settings/showtable-heights","/api/gallery","/api/thumbnails","/api/attachments","/api/print","/api/errors","/api/settings/local","/api/settings/data","/api/interface/languages","/api/interface/preferences"}.Any(p=>path.StartsWithSegments(p));
    }
    /// <summary>
    /// The two listed page prefixes need a signed-in user, other pages do not, and /api paths need
    /// one unless exempted below. For example /api/tables requires login, while
    /// /api/desktop/database does not because it falls under the /api/desktop prefix.
    /// </summary>
    private static bool RequiresLogin(PathString path)
    {
    if(path.StartsWithSegments("/print-preview")||path.StartsWithSegments("/source-browser"))return true;
    if(!path.StartsWithSegments("/api"))return false;
    if(new[]{"/api/bootstrap","/api/status","/api/backup/status","/api/connect","/api/disconnect","/api/logout","/api/license","/api/sharing","/api/sharing/connect","/api/databases/browse","/api/databases/test","/api/settings/local"}.Any(p=>path==p))return false;
    return new[]{"/api/login","/api/programs","/api/profiles","/api/desktop","/api/interface/languages","/api/interface/preferences","/api/errors"}.All(p=>!path.StartsWithSegments(p));
    }
    /// <summary>
    /// The cookie lasts one idle period from the join that sets it; it is HttpOnly, strict
    /// same-site and valid for every path.
    /// </summary>
    private void RenewCookie(HttpContext context,LanClientSession session)
    =>context.Response.Cookies.Append(Cookie,session.Id,new CookieOptions{HttpOnly=true,SameSite=SameSiteMode.Strict,IsEssential=true,Path="/",MaxAge=Idle});
    /// <summary>
    /// A revoked session is always expired; otherwise only one with no request in progress and idle
    /// for at least the timeout. With 120 minutes, one last used at 10:00 expires at 12:00 exactly.
    /// </summary>
    private bool Expired(LanClientSession session)=>session.Revoked||(session.ActiveRequests==0&&Now-session.LastUsed>=Idle);
    /// <summary>
    /// Dispose errors are logged and swallowed, so one failing session does not stop the loops that
    /// close the others.
    /// </summary>
    private async Task CloseSession(LanClientSession session){try{await session.DisposeAsync();}catch(Exception closeError){_errors.RecordException(closeError,"web","sharing/session-close",code:"sharing_cleanup");}}
    private async Task CleanupAsync()
    {
    using var timer=new PeriodicTimer(TimeSpan.FromMinutes(1));
    // Every minute, under the lock, expired sessions with no active request are removed and
    // closed; cancelling _lifetime ends the loop quietly.
    try{while(await timer.WaitForNextTickAsync(_lifetime.Token)){await _gate.WaitAsync(_lifetime.Token);try{foreach(var session in _sessions.Values.Where(s=>Expired(s)&&s.ActiveRequests==0).ToArray()){_sessions.Remove(session.Id);await CloseSession(session);}}finally{_gate.Release();}}}
    catch(OperationCanceledException) when(_lifetime.IsCancellationRequested){}
    }
    /// <summary>
    /// Every error reply has the JSON shape {error, message}, with error holding the code.
    /// </summary>
    private static Task Failure(HttpContext context,int status,string code,string message)
    {context.Response.StatusCode=status;return context.Response.WriteAsJsonAsync(new{error=code,message});}
    /// <summary>
    /// Only the first call runs: it stops sharing and the cleanup loop, then releases the client,
    /// token source and lock.
    /// </summary>
    public async ValueTask DisposeAsync()
    {if(Interlocked.Exchange(ref _disposed,1)!=0)return;await StopAsync(CancellationToken.None);_http.Dispose();_lifetime.Dispose();_gate.Dispose();}
    /// <summary>
    /// Builds the same link form that Status reports for each address.
    /// </summary>
    private string LoginUrl(IPAddress ip)=>$"http://{ip}:{_port}/#access={_access}";
}
