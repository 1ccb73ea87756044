/*
 * Publishes database connection profiles to a machine-wide registry key in the 64-bit view and
 * reads them back. Each profile is stored as JSON without credentials, under a value named by its
 * credential hash. Change writes or deletes one entry. Read returns every valid entry as a
 * read-only shared profile with a synthetic negative id. Both paths parse through the same
 * validation and reject unknown JSON members.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;
using Microsoft.Win32;
namespace RalroRen.Web.Database;
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LocalDatabaseCreateRequest(DbConnectionRequest Connection,bool TestConfirmation)
{
    /// <summary>
    /// Keeps connection details out of logs and debugger output.
    /// </summary>
    public override string ToString()=>"LocalDatabaseCreateRequest { dane połączenia ukryte }";
}
public sealed record CreatedLocalDatabase(string Database,bool Created);
public sealed class MachineDatabaseProfiles(RegistryHive hive,string productKey)
{
    const int Limit=1000;
    /// <summary>
    /// SessionPortCount also serves as the maximum JSON length for registry values.
    /// </summary>
    public const int SessionDatabasePortBase=35000,SessionPortCount=4096;
    readonly string _key=productKey+"\\SharedDatabaseProfiles";
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    /// <summary>
    /// A profile qualifies when it can connect and uses one of three protocols. It must also have a
    /// non-loopback host, be MSSQL, or be a loopback profile that was not made by the app test,
    /// whose port is not 3366 or 3377 and lies outside 35000–39095.
    /// </summary>
    public static bool CanShare(DatabaseProfile profile)=>profile.CanConnect&&profile.Protocol is "MariaDB" or "MySQL" or "MSSQL"&&
        (!(profile.Host=="."||profile.Host.TrimEnd('.').Equals("localhost",StringComparison.OrdinalIgnoreCase)||
        (System.Net.IPAddress.TryParse(profile.Host,out var address)&&System.Net.IPAddress.IsLoopback(address)))||profile.Protocol=="MSSQL"||
        !profile.CreatedByAppTest&&profile.Port is not (3366 or 3377)&&
        (profile.Port<SessionDatabasePortBase||profile.Port>=SessionDatabasePortBase+SessionPortCount));
    [SupportedOSPlatform("windows")]
    public IReadOnlyList<DatabaseProfile> Read(){
        using var root=RegistryKey.OpenBaseKey(hive,RegistryView.Registry64);using var key=root.OpenSubKey(_key);
        if(key==null)return Array.Empty<DatabaseProfile>();var result=new List<DatabaseProfile>();var ids=new HashSet<int>();
        foreach(var name in key.GetValueNames().OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).Take(Limit)){
            // Skips names that are not 64 hex characters, non-string values, and JSON over 4096
            // characters.
            if(name.Length!=64||!name.All(Uri.IsHexDigit)||key.GetValue(name) is not string json||json.Length>SessionPortCount)
                continue;
            // Recomputing the name rejects entries whose stored key does not match their content.
            try{var profile=Parse(json);if(!CanShare(profile)||!Name(profile).Equals(name,StringComparison.OrdinalIgnoreCase))continue;
                // With first bytes read as 1,234,567,890, the remainder is 234,567,890, giving id
                // -1,234,567,890. On collision the id is decremented until it is unused.
                int id=-1000000000-(int)(BinaryPrimitives.ReadUInt32LittleEndian(Convert.FromHexString(name))%500000000);
                while(!ids.Add(id))id--;result.Add(profile with{Id=id,ReadOnly=true,Shared=true});
            }catch(Exception ex) when(ex is JsonException or ApiException){}
        }
        return result;
    }
    [SupportedOSPlatform("windows")]
    public void Change(string operation,string payload){
        if(payload.Length>SessionPortCount||operation is not ("publish" or "remove"))throw new ArgumentException("Nieprawidłowa operacja udostępniania bazy.");
        var profile=Parse(payload);if(!CanShare(profile))throw new ArgumentException("Udostępnianie jest dostępne dla baz na serwerze sieciowym.");
        var name=Name(profile);using var root=RegistryKey.OpenBaseKey(hive,RegistryView.Registry64);using var key=root.CreateSubKey(_key);
        // Removing a missing value is not an error.
        if(operation=="remove"){key.DeleteValue(name,false);return;}
        // The 1000-entry cap applies only to new names, so an existing entry can still be
        // overwritten.
        if(key.ValueCount>=Limit&&key.GetValue(name)==null)throw new InvalidOperationException("Osiągnięto limit wspólnych połączeń.");
        key.SetValue(name,Serialize(profile),RegistryValueKind.String);
    }
    public static string Serialize(DatabaseProfile profile)=>JsonSerializer.Serialize(new DatabaseProfileRequest(profile.Caption,profile.Protocol,profile.Host,profile.Port,profile.Database,profile.Username,profile.SslMode),Json);
    static DatabaseProfile Parse(string payload){
        var request=DatabaseProfiles.Validate(JsonSerializer.Deserialize<DatabaseProfileRequest>(payload,Json));
        // The id is 0 here. Read assigns the real id afterwards.
        return new(0,request.Caption,request.Protocol,request.Host,request.Port,request.Database,request.Username,request.SslMode,null,false,false,true,null,false,null);
    }
    static string Name(DatabaseProfile profile)=>CredentialKey.ForDatabase(profile).Hash;
}
