/*
 * Runs a local Model Context Protocol endpoint. It stores an encrypted on/off state with a bearer
 * token bound to one login scope, checks loopback HTTP requests against that state, and dispatches
 * tool calls to RAG, record, document and assistant services. Configure and AuthorizeAsync both
 * read the settings file under _gate. Each state change cancels the previous _credentialLifetime,
 * which ends every in-flight tool call linked to it in CallToolAsync. RecordCall keeps a short
 * call history that Status reports for the current scope.
 */
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Programs;
using RalroRen.Web.Navigation;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Tools;
using RalroRen.Web.Licensing;
using Microsoft.Extensions.Primitives;
using ModelContextProtocol.Protocol;

namespace RalroRen.Web.Rag;

public sealed class LocalMcpService
{
    /// <summary>
    /// The settings path comes from the McpSettingsPath configuration key, else a local product
    /// path. Navigation and records are optional: PrepareDocument builds a NavigationCatalog from
    /// configuration when none is given, and ReadRecords refuses with 422 without a record reader.
    /// </summary>
    public LocalMcpService(DatabaseSession db, FormCatalog forms, RagSettingsStore settings, RagModelClient model, IConfiguration configuration, NavigationCatalog? navigation = null, AssistantRecordRead? records = null)
    { _db=db; _forms=forms; _settings=settings; _model=model; _configuration=configuration; _navigation=navigation; _records=records; _path=_configuration["McpSettingsPath"] ?? ProductIdentity.LocalPath("mcp-settings.dat"); }
    readonly DatabaseSession _db; readonly FormCatalog _forms; readonly RagSettingsStore _settings; readonly RagModelClient _model; readonly IConfiguration _configuration; readonly NavigationCatalog? _navigation; readonly AssistantRecordRead? _records;
    /// <summary>
    /// _toolSlots lets at most two tool calls run at once. _credentialLifetime is swapped for a
    /// fresh source on each stored-state change, and its token is handed out as
    /// Authorization.Revoked.
    /// </summary>
    readonly SemaphoreSlim _toolSlots = new(2,2);CancellationTokenSource _credentialLifetime=new();
    /// <summary>
    /// _calls holds at most 20 entries (trimmed by RecordCall) and is guarded by locking on itself.
    /// </summary>
    public const string Protocol="2025-11-25";const int CredentialVersion=1; readonly string _path; readonly SemaphoreSlim _gate=new(1,1); readonly Queue<(RagScope Scope,string Tool,DateTimeOffset At)> _calls=new();
    /// <summary>
    /// A missing file or directory yields a disabled state with an empty token, which is never
    /// Active. Decryption or JSON errors propagate. FileShare.Delete lets Configure replace the
    /// file while a reader has it open.
    /// </summary>
    State Read(){try{using var file=new FileStream(_path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);using var memory=new MemoryStream();file.CopyTo(memory);return JsonSerializer.Deserialize<State>(LocalSecretProtection.Unprotect(memory.ToArray()))??new(false,"");}catch(FileNotFoundException){return new(false,"");}catch(DirectoryNotFoundException){return new(false,"");}}
    /// <summary>
    /// Opens an exclusive .lock file beside the settings file. On sharing (32) or lock (33)
    /// violations it retries every 50 ms, about 5 seconds for 100 attempts, then rethrows.
    /// Disposing the returned stream releases the lock.
    /// </summary>
    async Task<FileStream> LockSettings(CancellationToken ct){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);for(int attempt=0;;attempt++){ct.ThrowIfCancellationRequested();try{return new FileStream(_path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException error) when((error.HResult&0xffff) is 32 or 33 && attempt<100){await Task.Delay(50,ct);}}}
    public async Task<object> Status(CancellationToken ct,bool developer)
    {var login=await _db.GetApplicationLoginStatusAsync(ct);if(!login.Authenticated||login.User is null||login.ConnectionId is null||login.LoggedInAt is null)throw new ApiException(403,"mcp_login","Zaloguj się do bazy, aby używać MCP."){IsUserNotice=true};
        // The scope combines connection, user id and login time, so logging in again gives a
        // different scope. The no-op body makes the call a pure permission check.
        var scope=new RagScope(login.ConnectionId,login.User.Id,login.LoggedInAt.Value);await _db.WithMcpAuthorizationAsync(scope,_=>Task.FromResult(true),ct);
        var tools=developer?McpCatalog.Names:McpCatalog.StandardNames;
        // Enabled is true only when the stored state is active and bound to exactly this scope.
        // Calls are filtered to this scope and to tools visible at the caller's level.
        var state=Read();lock(_calls)return new{Enabled=state.Active&&state.Scope==scope,Protocol,Endpoint="/mcp",Tools=tools,Calls=_calls.Where(call=>call.Scope==scope&&tools.Contains(call.Tool)).Select(call=>(object)new{call.Tool,call.At}).ToArray(),Scope=scope};
    }internal AssistantDocuments.Draft PrepareDocument(RagScope scope,JsonElement arguments){var d=AssistantDocuments.Bind(arguments);AssistantDocuments.Source(_navigation??new NavigationCatalog(_configuration),AssistantDocuments.Get(d.Kind),"add",d.Fields);RecordCall(scope,"prepare_document");return d;} internal async Task<object> ReadRecords(string name,RagScope scope,JsonElement arguments,CancellationToken ct){if(_records is null)throw new ApiException(422,"assistant_record_read","Odczyt rekordów jest niedostępny."){IsUserNotice=true};var value=await _records.Execute(name,scope,arguments,ct);RecordCall(scope,name);return value;}
    /// <summary>
    /// Drops the oldest entries so only the newest 20 calls remain.
    /// </summary>
    void RecordCall(RagScope scope,string tool){lock(_calls){_calls.Enqueue((scope,tool,DateTimeOffset.UtcNow));while(_calls.Count>20)_calls.Dequeue();}}
    /// <summary>
    /// The order is: _gate, then the cross-process file lock, then the permission check, then
    /// read-modify-write. The old lifetime is cancelled only after the gate is released.
    /// </summary>
    public async Task<object> Configure(McpSettingsRequest request,CancellationToken ct)
    {CancellationTokenSource? revoked=null;await _gate.WaitAsync(ct);try{await using var lease=await LockSettings(ct);return await _db.WithMcpAuthorizationAsync(request.Scope,async token=>{var current=Read();
        // The existing token is reused only when the caller stays enabled for the same active
        // scope and no rotation is asked for.
        var keep=request.Enabled&&current.Active&&current.Scope==request.Scope&&!request.RotateToken;
        // 32 random bytes give 64 lowercase hex characters, matching the 64-length rule in
        // State.Active. Disabling stores an empty token.
        var secret=!request.Enabled?"":keep?current.Token:Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // Record equality skips both the write and the revocation when nothing changed. Writing to
        // a unique temp file and moving it over the target means readers see the old or the new
        // file. After a successful move the finally-delete finds no file.
        var state=new State(request.Enabled,secret,request.Enabled?request.Scope:null,CredentialVersion);if(state!=current){var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";try{await File.WriteAllBytesAsync(temp,LocalSecretProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(state)),token);File.Move(temp,_path,true);}finally{File.Delete(temp);}revoked=_credentialLifetime;_credentialLifetime=new();}
        // The token is returned only while enabled. The revoked source is cancelled and disposed
        // after _gate is free.
        return (object)new{state.Enabled,Token=request.Enabled?secret:null,request.Scope,Protocol,Endpoint="/mcp"};},ct);}finally{_gate.Release();if(revoked is not null){using(revoked)await revoked.CancelAsync();}}}
    internal sealed record Authorization(RagScope Scope,string Subject,CancellationToken Revoked);
    /// <summary>
    /// Checks run in this order: loopback address, Origin, active state, bearer token, and finally
    /// database authorization outside the gate.
    /// </summary>
    internal async Task<Authorization> AuthorizeAsync(HttpContext context,CancellationToken ct)
    {var remote=context.Connection.RemoteIpAddress;if(remote is null||!IPAddress.IsLoopback(remote))throw new ApiException(403,"mcp_loopback","MCP jest dostępne wyłącznie lokalnie.");
        if(context.Request.Headers.TryGetValue("Origin",out var origin)&&(!Uri.TryCreate(origin.ToString(),UriKind.Absolute,out var uri)||uri.Authority!=context.Request.Host.Value||uri.Scheme!=context.Request.Scheme))throw new ApiException(403,"mcp_origin","Niedozwolone pochodzenie MCP.");
        await _gate.WaitAsync(ct);Authorization authorization;try{var current=Read();if(!current.Active||current.Scope is not {} scope)throw new ApiException(403,"mcp_disabled","MCP jest wyłączone.");
            var token=context.Request.Headers.Authorization.ToString();var expected="Bearer "+current.Token;
            // FixedTimeEquals compares without stopping early at the first differing byte. The
            // preceding length check rejects a wrong-length header at once.
            if(token.Length!=expected.Length||!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token),Encoding.UTF8.GetBytes(expected)))throw new ApiException(401,"mcp_token","Podaj token MCP.");
            // Subject is a SHA-256 hex digest of scope and token, so rotating the token or
            // changing scope changes it and the owner string built from it. Revoked is captured
            // under the gate, so it belongs to the state just read.
            var fingerprint=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{scope,token=current.Token})));authorization=new(scope,fingerprint,_credentialLifetime.Token);
        }finally{_gate.Release();}await _db.WithMcpAuthorizationAsync(authorization.Scope,_=>Task.FromResult(true),ct);return authorization;
    }
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    static readonly JsonSerializerOptions ToolJson=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Rejects non-objects and objects repeating a name ignoring case, such as token and Token,
    /// since case-insensitive binding would map both to one property. A null result also throws.
    /// </summary>
    static T ReadFormArguments<T>(JsonElement arguments)=>arguments.ValueKind==JsonValueKind.Object&&!arguments.EnumerateObject().GroupBy(property=>property.Name,StringComparer.OrdinalIgnoreCase).Any(group=>group.Count()>1)?JsonSerializer.Deserialize<T>(arguments,ToolJson)??throw new JsonException():throw new JsonException();
    /// <summary>
    /// State written under another credential version (Version defaults to 0 when absent) is
    /// treated as disabled.
    /// </summary>
    sealed record State(bool Enabled,string Token,RagScope? Scope=null,int Version=0){[System.Text.Json.Serialization.JsonIgnore]public bool Active=>Enabled&&Version==CredentialVersion&&Scope is not null&&Token is {Length:64};}
    /// <summary>
    /// Binds target and query, then authorizes RAG access for the scope before any branch runs.
    /// </summary>
    async Task<object> RunRagToolAsync(McpCatalog.Contract contract,RagScope scope,JsonElement arguments,CancellationToken ct)
    {var (target,query)=contract.Bind(arguments);await _db.RagAuthorizeAsync(scope,ct);
        switch(contract.Type)
        {case McpCatalog.Kind.Modules:var s=await _db.RagStatusAsync(_forms,await _settings.ReadAsync(ct),ct);return new{s.Modules,s.SchemaReady,s.ServerVersion};
            // Reports the loaded run's job, or State "empty" when no run exists.
            case McpCatalog.Kind.JobStatus:var profile=RagSettingsStore.Profile(await _settings.ReadAsync(ct));var run=await _db.RagLoadRunAsync(scope,profile,ct,false);return (object?)run?.Job ?? new{State="empty"};
            case McpCatalog.Kind.Attachments:{var files=await _db.RagFilesAsync(_forms,scope,target,ct);return files.Select(file=>new{file.Id,file.Name,file.Size}).ToArray();}
            // With no files it returns no hits without calling the model. Otherwise it embeds the
            // single query and searches with the first vector.
            case McpCatalog.Kind.Search:{var files=await _db.RagFilesAsync(_forms,scope,target,ct);if(files.Count==0)return Array.Empty<RagHit>();var settings=await _settings.ReadAsync(ct);var embeddings=await _model.EmbedAsync(settings,[query],true,ct);return await _db.RagSearchAsync(_forms,scope,target,settings,embeddings[0],ct);}
            // This ArgumentException reaches the client as the invalid-arguments tool error.
            default:throw new ArgumentOutOfRangeException(nameof(contract));}
    }
    /// <summary>
    /// IsError marks the result as a failed tool call inside a normal response.
    /// </summary>
    static CallToolResult Failure(string message)=>new(){Content=[new TextContentBlock{Text=message}],IsError=true};
    /// <summary>Arguments of reply_to_form and read_form_choices, as the catalog describes them.</summary>
    sealed record FormReplyArguments(string Token,int? Choice=null,string? Text=null,bool? Confirm=null,string? RequestId=null,int? Version=null);
    sealed record FormChoicesArguments(string Token,string? RequestId=null,int? Offset=null,int? Limit=null);
    /// <summary>
    /// Runs one tool for an authorized MCP client. Only tools listed for the caller's level run,
    /// at most two at a time. Refusals and invalid arguments come back as tool errors the client
    /// can show; the session's pending form questions belong to the client's subject.
    /// </summary>
    internal async Task<CallToolResult> CallToolAsync(HttpContext context,Authorization authorization,string name,JsonElement arguments,CancellationToken ct)
    {
        // The visible tool set is chosen per request from developer access.
        var developer=context.RequestServices.GetRequiredService<DeveloperAccess>().Current.Enabled;
        if(!(developer?McpCatalog.Names:McpCatalog.StandardNames).Contains(name))return Failure("Nieznane narzędzie MCP.");
        // The linked token cancels when the request aborts or Configure revokes the credential.
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(ct,authorization.Revoked);
        var token=lifetime.Token;
        // Waiting for a slot is also cancelled by revocation.
        await _toolSlots.WaitAsync(token);
        // ApiExceptions with 4xx codes and argument or JSON errors become tool errors. Other
        // exceptions propagate.
        try
        {
            // Assistant state is owned per credential fingerprint, not per login.
            var scope=authorization.Scope;var owner="mcp:"+authorization.Subject;
            var assistant=context.RequestServices.GetRequiredService<WorkspaceAssistant>();
            object? value;
            // Catalog RAG contracts are tried first, then named tools, and anything else goes to
            // ExecuteSource. RecordCall runs only after a call succeeds.
            if(McpCatalog.Find(name) is {} contract){value=await RunRagToolAsync(contract,scope,arguments,token);RecordCall(scope,name);}
            else if(name==McpCatalog.PrepareDocument.Name){await _db.WithMcpAuthorizationAsync(scope,_=>Task.FromResult(true),token);value=PrepareDocument(scope,arguments);}
            else if(AssistantRecordRead.IsTool(name))value=await ReadRecords(name,scope,arguments,token);
            else if(name==McpCatalog.SaveProductionOrder.Name){value=await assistant.SaveProductionFromMcpAsync(scope,arguments,token,owner);RecordCall(scope,name);}
            else if(name==McpCatalog.ReplyToForm){var reply=ReadFormArguments<FormReplyArguments>(arguments);value=await assistant.ReplyForm(new AssistantFormReply(scope,reply.Token,reply.Choice,reply.Text,reply.Confirm==false?true:null,reply.Text),owner,token);RecordCall(scope,name);}
            else if(name==McpCatalog.ReadFormChoices){var choices=ReadFormArguments<FormChoicesArguments>(arguments);value=await assistant.FormChoices(new AssistantFormSelection(scope,choices.Token,"",choices.Offset??0),owner,token);RecordCall(scope,name);}
            else{value=await assistant.ExecuteSource(name,scope,owner,arguments,token);RecordCall(scope,name);}
            // The result is sent as one text block of web-style JSON.
            return new(){Content=[new TextContentBlock{Text=JsonSerializer.Serialize(value,ToolJson)}]};
        }
        catch(ApiException error) when(error.StatusCode is >=400 and <500){return Failure(error.Message);}
        catch(Exception error) when(error is JsonException or ArgumentException){return Failure("Nieprawidłowe argumenty narzędzia MCP.");}
        finally{_toolSlots.Release();}
    }
}
