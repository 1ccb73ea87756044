/*
 * Collects interface translations from the module trees of several configured roots and serves
 * them per language as a bundle with a content revision. Scan walks each root's modules for lang,
 * inc/lang and data/lang folders, maps each language folder to a code, and records .lng and
 * translation.json files as entries, rejecting reparse points on the way. Bundle reads those
 * entries in priority order, rekeys .lng texts through their "def" counterpart, and hashes the
 * result. All public calls hold one lock, because scan results, bundles and the remembered program
 * id are shared mutable caches.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Interface;

public sealed class LanguageCatalog(IConfiguration configuration, IWebHostEnvironment environment, Programs.ProgramCatalog? programs = null)
{
    /// <summary>
    /// The startup dictionaries are the global modules named "00_system" or "modules", resolved
    /// once on first use. _entries and _scanned cache the last scan of all languages, and
    /// _programId records which selected program every cache belongs to.
    /// </summary>
    readonly IConfiguration _configuration=configuration; readonly IWebHostEnvironment _environment=environment; readonly Lazy<string[]> _startupDictionaries=new(()=>(programs ?? new Programs.ProgramCatalog(configuration)).GlobalModules.Where(name=>name is "00_system" or "modules").ToArray()); readonly object _gate=new(); Entry[] _entries=[]; DateTime _scanned; string? _programId;
    /// <summary>
    /// Scan results of a single language with their scan time, reused for one minute.
    /// </summary>
    readonly Dictionary<string,(Entry[] Entries,DateTime Scanned)> _languageEntries=new(StringComparer.Ordinal);
    /// <summary>
    /// Built bundles by code; they are dropped only by a refresh or a program change, not when a
    /// scan expires.
    /// </summary>
    readonly Dictionary<string,InterfaceLanguageBundle> _cache=new(StringComparer.Ordinal);
    /// <summary>
    /// Accepts two or three lowercase letters with an optional region, e.g. "pl" or "en-US", and
    /// nothing else around them.
    /// </summary>
    public static bool ValidCode(string? code) => code is not null&&Regex.IsMatch(code,@"\A[a-z]{2,3}(?:-[A-Z]{2})?\z");
    /// <summary>
    /// The lowered name is used only for the aliases; any other name must already be a valid code,
    /// so "EN" is skipped while "Polski" becomes "pl".
    /// </summary>
    static string? Code(string value)=>(value.ToLowerInvariant()) switch{"def" or "plold"=>null,"polski"=>"pl","english"=>"en","deutsch"=>"de","cz"=>"cs",_=>ValidCode(value)?value:null};
    /// <summary>
    /// "pl" is always offered, even without files, and sorts first because it is ordered as an
    /// empty string.
    /// </summary>
    public IReadOnlyList<InterfaceLanguage> Choices(bool refresh=false){lock(_gate)return Scan(refresh).Select(e=>e.Code).Append("pl").Distinct(StringComparer.Ordinal).OrderBy(c=>c=="pl"?"":c,StringComparer.Ordinal).Select(c=>new InterfaceLanguage(c,Name(c))).ToArray();}
    /// <summary>
    /// Apart from "pl", a code is known only if at least one of its files was found; the lock is
    /// reentrant, so Bundle can call this while holding it.
    /// </summary>
    public void RequireLanguage(string? code){lock(_gate)if(!ValidCode(code)||code!="pl"&&Scan(false,code).Length==0)throw new ApiException(400,"interface_language_unknown","Wybierz język dostępny w modułach.");}
    /// <summary>
    /// The texts of one language: the desktop's own and the startup dictionaries' under Common, each
    /// module's under its name. A .lng file with a "def" counterpart maps the default text to the
    /// translation; otherwise its keys are taken as they are. Where two files give one key, the
    /// root of lower priority (the overrides first) wins. Kept until a rescan.
    /// </summary>
    public InterfaceLanguageBundle Bundle(string code,bool refresh=false)
    {
      lock(_gate)
      {
        // Validation scans without refresh, so the refreshing scan on the next line can still
        // clear the bundle cache before it is checked.
        RequireLanguage(code);
        var entries=Scan(refresh,code);
        if(_cache.TryGetValue(code,out var cached))return cached;
        // Shared by every read of this bundle, so each ancestor directory is checked for links
        // once.
        var checkedPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var common=new Dictionary<string,string>(StringComparer.Ordinal);
        var modules=new SortedDictionary<string,Dictionary<string,string>>(StringComparer.Ordinal);
        var shared=new HashSet<string>(_startupDictionaries.Value.Append("g5_desktop"),StringComparer.OrdinalIgnoreCase);
        // Overrides have priority -1, so they come first, and TryAdd below keeps the first value
        // given for a key.
        foreach(var entry in entries.OrderBy(e=>e.Priority).ThenBy(e=>e.Module,StringComparer.Ordinal).ThenBy(e=>e.Relative,StringComparer.Ordinal))
        {
          Dictionary<string,string> values;
          // Only JSON parse errors are turned into a 422; a .lng file never throws JsonException.
          try{values=IsJson(entry)?Json(Text(entry.Path,checkedPaths)):Lng(Text(entry.Path,checkedPaths));}
          catch(JsonException){throw new ApiException(422,"interface_language_file","Plik językowy "+entry.Relative+" modułu "+entry.Module+" ma niepoprawny format.");}
          // For .../lang/en/main.lng this reads .../lang/def/main.lng when it exists.
          var defaults=DefaultPath(entry) is {} path&&File.Exists(path)?Lng(Text(path,checkedPaths)):null;
          var target=shared.Contains(entry.Module)?common:modules.TryGetValue(entry.Module,out var existing)?existing:modules[entry.Module]=new(StringComparer.Ordinal);
          // If def holds HELLO=Dzień dobry and en holds HELLO=Good morning, the bundle maps "Dzień
          // dobry" to "Good morning"; a key missing from def is kept as is.
          foreach(var (key,value) in values)target.TryAdd(defaults is not null&&defaults.TryGetValue(key,out var source)?source:key,value);
        }
        // The first 16 hex digits of a SHA-256 over the serialized texts, so any change of content
        // gives a new revision.
        var revision=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{common,modules})))[..16];
        return _cache[code]=new InterfaceLanguageBundle(code,revision,common,modules);
      }
    }
    Entry[] Scan(bool refresh,string? selectedCode=null)
    {
      string? programId=_configuration["SelectedProgramId"];
      // A different selected program invalidates every cache, since module sets differ per
      // program.
      if(_programId!=programId)
      {
        _programId=programId;
        _entries=[];
        _scanned=default;
        _languageEntries.Clear();_cache.Clear();
      }
      if(!refresh&&selectedCode is not null&&_languageEntries.TryGetValue(selectedCode,out var selectedCached)&&DateTime.UtcNow-selectedCached.Scanned<TimeSpan.FromMinutes(1))return selectedCached.Entries;
      if(!refresh&&selectedCode is null&&_scanned!=default&&DateTime.UtcNow-_scanned<TimeSpan.FromMinutes(1))return _entries;
      // The array index becomes the priority, except the overrides root at index 4, which gets -1.
      var roots=new[]{_configuration["MergedModulesPath"],_configuration["LegacyModulesPath"],_configuration["LegacyScriptFallbackPath"],Path.Combine(_environment.ContentRootPath,"wwwroot","interface-languages"),_configuration["InterfaceLanguageOverridesPath"]};
      // Only the first 30000 files are accepted; the next one aborts the scan.
      var found=new List<Entry>();const int limit=30000;var checkedPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // The startup dictionaries are added only when no program is selected and a module scope
      // exists.
      var globals=programId is null&&Programs.ProgramSelection.HasModuleScope(_configuration)?_startupDictionaries.Value:[];
      // Roots that resolve to one full path, compared case-insensitively, are scanned once with
      // the lowest priority among them.
      foreach(var scan in roots.Select((path,index)=>(Path:path,Priority:index==4?-1:index)).Where(r=>!string.IsNullOrWhiteSpace(r.Path)&&Directory.Exists(r.Path)).Select(r=>(Path:Path.GetFullPath(r.Path!),r.Priority)).GroupBy(r=>r.Path,StringComparer.OrdinalIgnoreCase).Select(g=>g.MinBy(r=>r.Priority))){
        var root=scan.Path; var priority=scan.Priority;
        Safe(root,checkedPaths);
        // The desktop's texts are looked up only in the overrides and the bundled wwwroot root.
        var moduleNames=priority is -1 or 3?globals.Append("g5_desktop").ToArray():globals;
        foreach(var moduleDirectory in Programs.ProgramSelection.ModuleDirectories(_configuration,root,moduleNames).Order(StringComparer.Ordinal)){
            Safe(moduleDirectory,checkedPaths);var moduleName=Path.GetFileName(moduleDirectory);
            foreach(var directory in new[]{Path.Combine(moduleDirectory,"lang"),Path.Combine(moduleDirectory,"inc","lang"),Path.Combine(moduleDirectory,"data","lang")})
            {
                if(!Directory.Exists(directory))continue;
                Safe(directory,checkedPaths);
                foreach(var languageDirectory in Directory.EnumerateDirectories(directory).Order(StringComparer.Ordinal))
                {
                    var code=Code(Path.GetFileName(languageDirectory)); if(code is null||selectedCode is not null&&code!=selectedCode)continue;Safe(languageDirectory,checkedPaths);
                    foreach(var file in new DirectoryInfo(languageDirectory).EnumerateFiles().OrderBy(f=>f.Name,StringComparer.Ordinal))
                    {var path=file.FullName;
                        // Other JSON files are ignored; only translation.json is read.
                        if(!Path.GetExtension(path).Equals(".lng",StringComparison.OrdinalIgnoreCase)&&!Path.GetFileName(path).Equals("translation.json",StringComparison.OrdinalIgnoreCase))continue;
                        SafeFile(file,checkedPaths);
                        found.Add(new Entry(code,moduleName,path,priority,languageDirectory,Path.GetRelativePath(moduleDirectory,path)));
                        if(found.Count>limit)
                            throw new ApiException(422,"interface_language_limit","Zbyt wiele plików językowych w modułach.");
                }}
            }
        }
      }
      var result=found.ToArray();var scanned=DateTime.UtcNow;
      // A full scan also refills every per-language cache, while a single-language scan updates
      // only its own entry.
      if(selectedCode is null){_entries=result;_scanned=scanned;_languageEntries.Clear();foreach(var group in result.GroupBy(e=>e.Code))_languageEntries[group.Key]=(group.ToArray(),scanned);}else _languageEntries[selectedCode]=(result,scanned);
      if(refresh)_cache.Clear();
      return result;
    }
    /// <summary>
    /// Walks from the path up through its ancestors and stops at the first one already checked,
    /// rejecting any reparse point on the way.
    /// </summary>
    static void Safe(string path,HashSet<string>checkedPaths){for(string? p=Path.GetFullPath(path);p is not null&&!checkedPaths.Contains(p);p=Path.GetDirectoryName(p)){if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new ApiException(422,"interface_language_link","Katalog języków nie może zawierać dowiązań.");checkedPaths.Add(p);}}
    /// <summary>
    /// The file itself is checked first, then its directory chain.
    /// </summary>
    static void SafeFile(FileInfo file,HashSet<string>checkedPaths){if((file.Attributes&FileAttributes.ReparsePoint)!=0)throw new ApiException(422,"interface_language_link","Katalog języków nie może zawierać dowiązań.");Safe(file.DirectoryName!,checkedPaths);checkedPaths.Add(file.FullName);}
    /// <summary>
    /// Decoding is strict UTF-8 and a leading BOM is removed; invalid bytes fall back to code page
    /// 1250 only for .lng files, while for JSON the error propagates.
    /// </summary>
    static string Text(string path,HashSet<string>checkedPaths)
    {Safe(path,checkedPaths);var bytes=ModuleFiles.ReadBytes(path,1048576);try{return new UTF8Encoding(false,true).GetString(bytes).TrimStart('\uFEFF');}catch(DecoderFallbackException) when(Path.GetExtension(path).Equals(".lng",StringComparison.OrdinalIgnoreCase)){Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);return Encoding.GetEncoding(1250).GetString(bytes);}}
    /// <summary>
    /// The root must be an object whose values are all strings; a duplicate name or any other value
    /// kind throws JsonException.
    /// </summary>
    static Dictionary<string,string> Json(string text){using var document=JsonDocument.Parse(text,new JsonDocumentOptions{MaxDepth=4});if(document.RootElement.ValueKind!=JsonValueKind.Object)throw new JsonException();var result=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var property in document.RootElement.EnumerateObject())if(property.Value.ValueKind!=JsonValueKind.String||!result.TryAdd(property.Name,property.Value.GetString()!))throw new JsonException();return result;}
    /// <summary>
    /// Lines are trimmed, which also drops \r; a later duplicate key overwrites an earlier one, and
    /// a quoted value like "say ""hi""" becomes say "hi".
    /// </summary>
    static Dictionary<string,string> Lng(string text){var result=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var raw in text.Split('\n')){var line=raw.Trim();if(line.Length==0||line.StartsWith(';')||line.StartsWith('#')||line.StartsWith('['))continue;var offset=line.IndexOf('=');if(offset<1)continue;var value=line[(offset+1)..].Trim();if(value.Length>=2&&value[0]=='"'&&value[^1]=='"')value=value[1..^1].Replace("\"\"","\"");result[line[..offset].Trim()]=value;}return result;}
    /// <summary>
    /// For "pl" this gives "Polski (pl)"; a code that no culture knows is returned unchanged.
    /// </summary>
    static string Name(string code){try{var name=CultureInfo.GetCultureInfo(code).NativeName;return char.ToUpper(name[0],CultureInfo.GetCultureInfo(code))+name[1..]+" ("+code+")";}catch(CultureNotFoundException){return code;}}
    static bool IsJson(Entry e)=>Path.GetExtension(e.Path).Equals(".json",StringComparison.OrdinalIgnoreCase);
    static string? DefaultPath(Entry e)=>IsJson(e)?null:Path.Combine(Path.GetDirectoryName(e.Directory)!,"def",Path.GetRelativePath(e.Directory,e.Path));
    /// <summary>
    /// Directory is the language folder, Relative is the path from the module folder, and a lower
    /// Priority wins.
    /// </summary>
    sealed record Entry(string Code,string Module,string Path,int Priority,string Directory,string Relative);
}
