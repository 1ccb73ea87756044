/*
 * Keeps the files received during one form request in memory, under generated marker tokens that
 * the context's host values map to normalized paths. Reserve must run first for a path: it records
 * the token, drops export entries aimed at the same path and installs this instance as
 * context.OperationFiles. Publish, Read, Write, Exists and Delete then accept a path only if its
 * token is in the host values and also held by this instance.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

/// <summary>
/// Per-form-request received files. Stable logical tokens are stored in
/// host values and context.OperationFiles is the ownership authority.
/// </summary>
internal sealed class SourceReceivedFiles : IPascalOperationFiles
{
    private const string Marker = "native:received-file:";
    /// <summary>
    /// Token to content; null means reserved but not yet received, or deleted.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _files = new();
    /// <summary>
    /// Normalized path to token, case-insensitive, so a path reserved again reuses its earlier
    /// token.
    /// </summary>
    private readonly Dictionary<string,string> _paths=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the lookup path is normalized here; stored values are already normalized by Reserve.
    /// With no match, the default pair's Key is null.
    /// </summary>
    internal static string? Key(PascalExecutionContext context,string path)=>
        context.HostValues.FirstOrDefault(p=>
            p.Key.StartsWith(Marker,StringComparison.Ordinal)&&
            p.Value.Equals(path.Replace('\\','/'),StringComparison.OrdinalIgnoreCase)).Key;
    internal static bool Known(PascalExecutionContext context,string path)=>Key(context,path)is not null;

    /// <summary>
    /// Returns the owner installed by Reserve; with none installed, the 409 asks the user to rerun
    /// the import.
    /// </summary>
    internal static IPascalOperationFiles View(PascalExecutionContext context)
        => context.OperationFiles
           ?? throw new ApiException(409, "source_received_expired",
               "Odebrany plik nie należy do bieżącej operacji. Uruchom import ponownie.");

    private static void Authorize(PascalExecutionContext context)
    {
        if (!PascalPermissionScope.Check(context, 4, context.TableName, "0"))
            throw new ApiException(403, "application_import_forbidden",
                "Bieżące konto nie ma prawa importu danych.");
    }

    internal void Reserve(PascalExecutionContext context,string path)
    {
        Authorize(context);
        var normalized=path.Replace('\\','/');
        // Rejects blank, control-character or overlong names and anything under source-input/, so
        // a reservation cannot point into the import input area.
        if(string.IsNullOrWhiteSpace(path)||path.Length>32767||
            path.Any(char.IsControl)||normalized.StartsWith("source-input/",StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422,"source_erida_file","Import Erida: nieprawidłowa nazwa pliku docelowego.");
        var key=Key(context,path);
        if(key is null){
            // At most 8 marker tokens per context, so a ninth new path fails while an already
            // known path still passes.
            if(context.HostValues.Keys.Count(k=>k.StartsWith(Marker,StringComparison.Ordinal))>=8)
                throw new ApiException(422,"source_received_limit","Przekroczono limit 8 plików odbioru tego formularza.");
            key=_paths.GetValueOrDefault(normalized)??Marker+Guid.NewGuid().ToString("N");
            context.HostValues[key]=normalized;
        }
        // Export entries that already target this path are dropped, so the
        // newest reservation owns it.
        _paths[normalized]=key;
        var stale=context.HostValues.Where(p=>p.Key.StartsWith("export:",StringComparison.Ordinal)&&
            p.Key.EndsWith(":Path",StringComparison.Ordinal)&&
            p.Value.Equals(normalized,StringComparison.OrdinalIgnoreCase)).Select(p=>p.Key[..^4]).ToArray();
        foreach(var prefix in stale)foreach(var k in context.HostValues.Keys.Where(k=>k.StartsWith(prefix,StringComparison.Ordinal)).ToArray())context.HostValues.Remove(k);
        // TryAdd keeps bytes already stored under a reused token.
        _files.TryAdd(key,null);context.OperationFiles=this;
    }
    private string Owned(PascalExecutionContext context,string path)
    {
        Authorize(context);
        var key=Key(context,path);
        // A token left in host values by another instance fails here, because only this instance's
        // _files counts.
        return key is not null&&_files.ContainsKey(key)?key
            :throw new ApiException(409,"source_received_expired","Odebrany plik nie należy do bieżącej operacji. Uruchom import ponownie.");
    }

    internal void Publish(PascalExecutionContext context,string path,byte[] bytes)
        => Put(Owned(context,path),bytes);

    private void Put(string key,byte[] bytes)
    {
        // The replaced entry's old size is left out of the sum: with two other files of 3,000,000
        // bytes, a new 2,000,001-byte file gives 8,000,001 and is refused.
        if(_files.Count>8||_files.Where(p=>p.Key!=key).Sum(p=>(long)(p.Value?.Length??0))+bytes.Length>8_000_000)
            throw new ApiException(422,"source_received_limit","Odebrane pliki jednej operacji przekraczają limit 8 MB.");
        _files[key]=bytes;
    }
    public bool Exists(PascalExecutionContext context,string path)=>_files[Owned(context,path)]is not null;
    public byte[] Read(PascalExecutionContext context,string path)
        => _files[Owned(context,path)]??throw new ApiException(409,"source_file_missing","Nie odebrano pliku w bieżącej operacji lub został on usunięty.");
    public bool Delete(PascalExecutionContext context,string path){
        // The reservation stays, so a later Write to the same path still succeeds; the result
        // tells whether content was present.
        var key=Owned(context,path);var existed=_files[key]is not null;_files[key]=null;return existed;
    }
    public object? Write(PascalExecutionContext context,string path,byte[] bytes)
    {
        Put(Owned(context,path),bytes);return PascalNil.Instance;
    }
}
