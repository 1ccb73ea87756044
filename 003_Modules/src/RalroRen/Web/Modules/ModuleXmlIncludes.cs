/*
 * Expands module XML sources by replacing each include element with the root elements of the
 * XML/MTL files it names, substituting :key: parameters and merging same-named elements, then
 * caches the result. ReadEntry is the hub: it tries the in-memory cache, then a persisted snapshot
 * from the root's SourceArtifactCache, and only then calls Load, which recurses through includes
 * while recording a SHA-256 hash of every source and the member list of every mask. Current
 * rechecks those hashes and masks against disk before any cached entry is reused. A lighter
 * registry keeps only table and view names per path and is persisted through CacheRegistry and its
 * disposable. Shared dictionaries and counters are guarded by Gate.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace RalroRen.Web.Modules;

/// <summary>XInclude planera, XXE-odporna konkatenacja fragmentów tego samego wzorca, dziedziczenie pól oraz cache rewizji XML/MTL.</summary>
public static partial class ModuleXmlIncludes
{
    /// <summary>
    /// Gate guards Roots, Cache, Registry, Persistent, RegistryRevision and Access; ReadEntry and
    /// ReadRegisteredRelations hold it for the whole lookup-or-load, so expansions run one at a
    /// time.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Entries are full paths ending in a separator, so a prefix test for root "C:\m\" cannot match
    /// a sibling such as "C:\m2\x.xml".
    /// </summary>
    private static readonly HashSet<string> Roots = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string,Entry> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string,RegistryEntry> Registry = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a normalized root to its persistent cache; a root with no entry here still uses the
    /// in-memory caches, because ReadEntry treats a missing cache as enabled.
    /// </summary>
    private static readonly Dictionary<string,SourceArtifactCache> Persistent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented each time ReadRegisteredRelations stores a freshly expanded entry;
    /// RegistryPersistence compares it with its captured value to decide whether anything must be
    /// written back.
    /// </summary>
    private static long RegistryRevision;
    /// <summary>
    /// Per-thread memo of path to hash, present only inside a ValidationPass, so Current hashes
    /// each file at most once per pass even when many entries share it.
    /// </summary>
    [ThreadStatic] private static Dictionary<string,string>? _validationHashes;
    /// <summary>
    /// Ever-increasing stamp put on cache and registry entries; the smallest stamp marks the least
    /// recently used entry, which is evicted first.
    /// </summary>
    private static long Access;

    private static IDisposable? MeasureRegistry(string operation)=>null;

    /// <summary>
    /// Installs a fresh memo and returns a scope that restores the previous one, so nested passes
    /// each get their own memo as long as scopes are disposed in reverse order.
    /// </summary>
    internal static IDisposable ValidationPass()
    {
        var previous = _validationHashes;
        _validationHashes = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        return new ValidationScope(previous);
    }
    private sealed class ValidationScope(Dictionary<string,string>? previous):IDisposable {public void Dispose()=>_validationHashes=previous;}

    /// <summary>
    /// Persisted form of an Entry: the expanded XML text, source hashes, raw source byte count,
    /// whether the compiled-view marker was present, exported source locations and mask members.
    /// </summary>
    private sealed record Snapshot(string Xml,Dictionary<string,string> Hashes,long Bytes,bool Compiled,XmlSourceMap? Sources=null,Dictionary<string,string[]>? Globs=null);

    public static void ConfigureCache(string root,SourceArtifactCache cache)
    {
        // Normalized the same way as RegisterRoot, so the root string matches the Root values
        // stored in entries.
        root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        lock(Gate){Roots.Add(root);Persistent[root]=cache;}
        // When the persistent cache is cleared, the in-memory entries and registry entries of this
        // root are dropped too, so nothing older than the cleared data survives.
        cache.Cleared+=()=>{lock(Gate){
            foreach(var key in Cache.Where(p=>p.Value.Root==root).Select(p=>p.Key).ToArray()) Cache.Remove(key);
            foreach(var key in Registry.Where(p=>p.Value.Root==root).Select(p=>p.Key).ToArray()) Registry.Remove(key);
        }};
    }

    internal static IDisposable? CacheRegistry(string sourceRoot)
    {
        string root=Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        // The registry is persisted only for a root with an enabled persistent cache and only on
        // Windows; otherwise callers get null and nothing is written.
        lock(Gate) if(Persistent.TryGetValue(root,out var cache) && cache.Enabled && OperatingSystem.IsWindows())
        {
            long generation=cache.Generation;
            // The snapshot is read only when no registry entry of this root is in memory yet, so
            // later calls do not overwrite newer in-memory entries.
            if(!Registry.Values.Any(entry=>entry.Root==root))
            {
                using var _=MeasureRegistry("module.registry-buffer-read");
                var snapshot=cache.Read<Dictionary<string,RegistryEntry>>("registered-relations",root);
                int count=snapshot?.Count??0;
                // Accepted only with 1 to 1024 entries and only if the cache generation did not
                // change during the read, so a clear that races with the read discards it.
                if(snapshot is not null && count>0 && count<=1024 && cache.Generation==generation)
                {
                    foreach(var(path,entry) in snapshot)
                    {
                        int hashCount=entry?.Hashes?.Count??0;
                        long expandedBytes=entry?.Bytes??0;
                        // Each entry must belong to this root, its path must lie under the root
                        // and be among its own hashes, and its counts and weight must be within
                        // the limits; failing entries are skipped. Accepted entries are still
                        // checked by Current when used.
                        if(entry is null || entry.Root!=root || !path.StartsWith(root,StringComparison.OrdinalIgnoreCase)
                            || entry.Hashes is null || hashCount<=0 || hashCount>1024 || !entry.Hashes.ContainsKey(path)
                            || entry.Relations is null || entry.Relations.Count>4096 || expandedBytes<=0 || expandedBytes>16_000_000L) continue;
                        // Stored stamps are replaced by new ones from this process's counter, so
                        // eviction order follows the order the snapshot is enumerated.
                        Registry[path]=entry with{Access=++Access};
                    }
                    TrimRegistry();
                }
            }
            // Captures the current revision: only registry stores made after this point cause a
            // write when the returned object is disposed.
            return new RegistryPersistence(root,cache,generation,RegistryRevision);
        }
        return null;
    }

    private static void TrimRegistry()
    {
        // Evicts least recently used entries until at most 1024 remain and their combined weight
        // is at most 16,000,000; the sum is recomputed on each pass and is zero when the registry
        // is empty, so the loop ends.
        while(Registry.Count>1024 || Registry.Values.Sum(item=>item.Bytes)>16_000_000L)
            Registry.Remove(Registry.MinBy(pair=>pair.Value.Access).Key);
    }

    /// <summary>
    /// Main is true only for a table whose maintable attribute is exactly "true".
    /// </summary>
    internal readonly record struct RegisteredRelation(string Name,bool Main);
    /// <summary>
    /// Returns table and view names for a source, from the registry when the entry is current,
    /// otherwise by expanding the source and storing a small entry. Example: tables holding table
    /// name="a" maintable="true" and views holding view name="v" give (a, true) then (v, false).
    /// </summary>
    internal static IReadOnlyList<RegisteredRelation> ReadRegisteredRelations(string path)
    {
        path=Path.GetFullPath(path);
        lock(Gate)
        {
            string root=RegisteredRoot(path);
            // True when the root has no persistent cache or an enabled one; a disabled cache turns
            // the registry off as well.
            bool persistent=!Persistent.TryGetValue(root,out var cache) || cache.Enabled;
            if(persistent && Registry.TryGetValue(path,out var entry) && entry.Root==root && Current(entry.Root,entry.Hashes,entry.Globs))
            {Registry[path]=entry with{Access=++Access};return entry.Relations;}
            Registry.Remove(path);
            using var _=MeasureRegistry("module.registry-expand");
            // With false, ReadEntry can still return an entry it already holds, but a fresh load
            // neither serializes the expanded text nor fills Cache nor writes a snapshot, which
            // keeps this call cheap.
            var verified=ReadEntry(path,false);
            var document=verified.Document;
            if(document.Root is null)throw new XmlException("Niepoprawny dokument modułu.");
            // Tables come before views, nodes without a name attribute are skipped, and views are
            // never Main.
            var relations=Array.AsReadOnly(document.Descendants("tables").Elements("table").Concat(document.Descendants("views").Elements("view"))
                .Where(node=>node.Attribute("name")is not null)
                .Select(node=>new RegisteredRelation((string?)node.Attribute("name")??"",node.Name=="table" && (string?)node.Attribute("maintable")=="true")).ToArray());
            if(persistent && verified.Hashes.Count<=1024 && relations.Count<=4096)
            {
                // Estimates memory at two bytes per character plus fixed overheads. Example: a
                // 40-character path with its 64-character hex hash weighs 2*(40+64)+64 = 272.
                long weight=verified.Hashes.Sum(pair=>(long)2*(pair.Key.Length+pair.Value.Length)+64)
                    +relations.Sum(relation=>(long)2*relation.Name.Length+32)
                    +(verified.Globs?.Sum(glob=>(long)2*glob.Key.Length+glob.Value.Sum(name=>(long)2*name.Length+32)+64)??0);
                Registry[path]=new(root,verified.Hashes,verified.Globs,relations,weight,++Access);
                ++RegistryRevision;
                TrimRegistry();
            }
            return relations;
        }
    }

    /// <summary>
    /// Writes this root's registry back to the persistent cache when the matching CacheRegistry
    /// scope ends.
    /// </summary>
    private sealed class RegistryPersistence(string root,SourceArtifactCache cache,long generation,long revision):IDisposable
    {
        public void Dispose()
        {
            Dictionary<string,RegistryEntry> snapshot;
            // Nothing is written when no new entry was stored since the scope began, or when the
            // cache was cleared and its generation moved on.
            lock(Gate){if(RegistryRevision==revision || cache.Generation!=generation)return;
                // The dictionary is copied under Gate so the write, which runs outside the lock,
                // sees a stable set; all of the root's entries are written, not only new ones.
                snapshot=Registry.Where(pair=>pair.Value.Root==root).ToDictionary(StringComparer.OrdinalIgnoreCase);}
            if(snapshot.Count==0)return;
            using var _=MeasureRegistry("module.registry-buffer-write");
            cache.Write("registered-relations",root,snapshot,expectedGeneration:generation);
        }
    }

    /// <summary>Rejestruje katalog źródłowy aktywnego modułu bez czytania kilkudziesięciu MB XML.</summary>
    public static void RegisterRoot(string root){lock(Gate)Roots.Add(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar);}

    /// <summary>Odczytuje logiczny XML modułu z rozwiniętymi include.</summary>
    public static XDocument Read(string path) => Read(path, out _, int.MaxValue);

    /// <summary>Kopiuje wyłącznie root oraz bloki <c>&lt;menu&gt;</c> i <c>&lt;mainmenu&gt;</c>.</summary>
    internal static XDocument ReadMenu(string path,out string fingerprint,out int sourceBytes)
    {var verified=VerifyXml(path);fingerprint=verified.Fingerprint;sourceBytes=verified.Length;return verified.CopyMenu();}

    /// <summary>
    /// Builds a new document holding a copy of the root with its attributes and clones of its
    /// direct menu and mainmenu children only. Zip pairs old and new attributes by position, which
    /// holds because the copy was built from the same attribute sequence.
    /// </summary>
    private static XDocument CopyMenu(string path,XDocument document)
    {
        var root=document.Root;
        var menu=new XDocument();if(root is not null)
        {var copy=new XElement(root.Name,root.Attributes());XmlSourceLocations.Copy(root,copy);
            foreach(var(old,@new) in root.Attributes().Zip(copy.Attributes()))XmlSourceLocations.Copy(old,@new);
            foreach(var child in root.Elements().Where(node=>node.Name=="menu" || node.Name=="mainmenu"))copy.Add(XmlSourceLocations.Clone(child));
            menu.Add(copy);}
        menu.AddAnnotation(new ModuleXmlOrigin(Path.GetFullPath(path)));return menu;
    }

    /// <summary>
    /// The limit applies to the expanded UTF-8 length; Read(path) passes int.MaxValue, so it never
    /// throws this limit exception.
    /// </summary>
    internal static XDocument Read(string path, out string fingerprint, int maximumExpandedBytes)
    {var verified=VerifyXml(path);if(verified.Length>maximumExpandedBytes)throw new ModuleAssetLimitException(maximumExpandedBytes);fingerprint=verified.Fingerprint;return verified.CopyDocument();}

    /// <summary>
    /// Key format is "name:idname" with "default" when idname is missing, so a table name="orders"
    /// matches "orders:default". Take(2) makes two matches count as ambiguous and return null; a
    /// single match is returned only if it has no form, is not maintable="virtual" and has at least
    /// one field.
    /// </summary>
    internal static XElement? ImplicitFieldsTable(XDocument document,string key)
    {
        var matches=document.Descendants("tables").Elements("table")
            .Where(table=>(string?)table.Attribute("name")+":"+((string?)table.Attribute("idname")??"default")==key)
            .Take(2).ToArray();
        return matches is [var table] && table.Element("form")is null && (string?)table.Attribute("maintable")!="virtual" && table.Elements("field").Any()?table:null;
    }

    /// <summary>
    /// The struct shares the cached entry's document and bytes, so its public members hand out
    /// copies rather than those objects.
    /// </summary>
    internal static VerifiedXml VerifyXml(string path)
    {var entry=ReadEntry(path);return new VerifiedXml(path,entry.Document,entry.Expanded,entry.Fingerprint);}

    internal readonly struct VerifiedXml(string path,XDocument document,byte[] expanded,string fingerprint)
    {
        public string Fingerprint=>fingerprint;
        /// <summary>
        /// Length is the byte count of the expanded UTF-8 text; ReadMenu reports it as sourceBytes.
        /// </summary>
        public int Length=>expanded.Length;
        public XDocument CopyMenu()=>ModuleXmlIncludes.CopyMenu(path,document);
        internal bool HasImplicitFieldsForm(string key)=>ImplicitFieldsTable(document,key)is not null;
        /// <summary>
        /// Returns a clone only when exactly one list has this caption; none or several give null.
        /// </summary>
        internal XElement? CopyNamedList(string caption)
        {var matches=document.Descendants("lists_tables").Elements("list")
            .Where(list=>(string?)list.Attribute("caption")==caption).Take(2).ToArray();
            return matches is [var list]?XmlSourceLocations.Clone(list):null;}

        /// <summary>
        /// Only the root name and attributes are copied, with no children and no origin annotation.
        /// </summary>
        public XDocument CopyRootHeader()
        {var root=document.Root;return root is null?new():new(new XElement(root.Name,root.Attributes()));}

        public byte[] CopyBytes()=>expanded.ToArray();

        /// <summary>
        /// Clones the shared document, marks it with its full source path, and re-adds the
        /// compiled-view marker when the shared document has one.
        /// </summary>
        public XDocument CopyDocument()
        {
            var copy=XmlSourceLocations.Clone(document);
            copy.AddAnnotation(new ModuleXmlOrigin(Path.GetFullPath(path)));
            if(document.Annotation<ModuleXmlCompiledViewContract>() is not null)copy.AddAnnotation(new ModuleXmlCompiledViewContract());
            return copy;
        }
    }

    /// <summary>Hash logicznego XML modułu; wykrywa zmiany plików XML/MTL.</summary>
    public static string Fingerprint(string path)=>ReadEntry(path).Fingerprint;
    /// <summary>Rewizja wszystkich źródeł XML/MTL użytych przez kompilację.</summary>
    public static string ChangeRevision(string path)
    {
        // Hashes the fingerprint together with, per source in ordinal path order, its
        // root-relative path with forward slashes, its content hash and the last write time of its
        // .mtl sibling if one exists, otherwise of the file itself. Touching a file without
        // changing its content therefore changes the revision, while moving the whole root does
        // not.
        var entry=ReadEntry(path);
        return Hash(Encoding.UTF8.GetBytes(entry.Fingerprint+"\n"+
            string.Join('\n',entry.Hashes.OrderBy(pair=>pair.Key,StringComparer.Ordinal).Select(pair=>Path.GetRelativePath(entry.Root,pair.Key).Replace('\\','/')+"\0"+pair.Value+"\0"+new FileInfo(File.Exists(Path.ChangeExtension(pair.Key,".mtl"))?Path.ChangeExtension(pair.Key,".mtl"):pair.Key).LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)))));
    }
    /// <summary>
    /// Tables with a form child, except those with maintable="virtual".
    /// </summary>
    private static IEnumerable<XElement> FormTables(string path)=>ReadEntry(path).Document.Descendants("tables").Elements("table")
        .Where(node=>(string?)node.Attribute("maintable")!="virtual" && node.Element("form")!=null);
    public static bool HasForm(string path,string table)=>FormTables(path).Any(node=>(string?)node.Attribute("name")==table);
    /// <summary>
    /// Nameless tables are dropped and duplicate names collapse, compared ordinally.
    /// </summary>
    internal static IReadOnlyList<string> FormTableNames(string path)=>FormTables(path).Select(node=>(string?)node.Attribute("name")).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// A table counts as virtual through either maintable="virtual" or virtualtable="true".
    /// </summary>
    internal static bool IsVirtualTable(XElement table)=>(string?)table.Attribute("maintable")=="virtual" || (string?)table.Attribute("virtualtable")=="true";
    /// <summary>
    /// Uses the same "name:idname" key as ImplicitFieldsTable.
    /// </summary>
    internal static bool HasVirtualForm(string path,string key)=>ReadEntry(path).Document.Descendants("tables").Elements("table")
        .Any(table=>IsVirtualTable(table)
            && (string?)table.Attribute("name")+":"+((string?)table.Attribute("idname")??"default")==key && table.Element("form")!=null);
    internal static bool HasSelectionList(string path,string caption)=>ReadEntry(path).Document.Descendants("lists_tables").Elements("list").Any(node=>(string?)node.Attribute("caption")==caption);

    /// <summary>
    /// The longest registered root that prefixes the path wins, so with roots C:\m\ and C:\m\a\ the
    /// file C:\m\a\x.xml belongs to C:\m\a\; an unregistered path uses its own directory as root.
    /// Callers hold Gate.
    /// </summary>
    private static string RegisteredRoot(string path)=>Roots.Where(root=>path.StartsWith(root,StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(root=>root.Length).FirstOrDefault()??Path.GetDirectoryName(path)!+Path.DirectorySeparatorChar;

    /// <summary>
    /// Bytes is the raw source total; Expanded and Fingerprint stay empty for fresh loads made with
    /// cacheExpanded false; Access is mutable so hits can refresh it.
    /// </summary>
    private sealed record Entry(XDocument Document,Dictionary<string,string> Hashes,long Bytes,string Root)
    {public byte[] Expanded{get;init;}=[];public string Fingerprint{get;init;}="";public Dictionary<string,string[]>? Globs{get;init;}public long Access{get;set;}}
    private sealed record RegistryEntry(string Root,Dictionary<string,string> Hashes,Dictionary<string,string[]>? Globs,IReadOnlyList<RegisteredRelation> Relations,long Bytes,long Access);
    /// <summary>
    /// Tries, in order, the in-memory cache, then a persisted snapshot, then a full Load; each
    /// cached form is used only if Current confirms its sources are unchanged.
    /// </summary>
    private static Entry ReadEntry(string path,bool cacheExpanded=true)
    {
        path=Path.GetFullPath(path);
        lock(Gate)
        {
            string root=RegisteredRoot(path);
            // Enabled defaults to true when the root has no persistent cache.
            Persistent.TryGetValue(root,out var persistent);bool enabled=persistent?.Enabled??true;
            if(enabled && Cache.TryGetValue(path,out var entry) && entry.Root==root && Current(entry)){entry.Access=++Access;return entry;}
            Cache.Remove(path);
            if(enabled)
            {
                var snapshot=persistent?.Read<Snapshot>("xml",root+"\n"+path);
                // A snapshot is used only with a source map and 1 to 4096 hashes that include the
                // requested path, and only if those hashes and masks are still current; the Entry
                // built here only carries data for Current.
                if(snapshot?.Sources is not null && snapshot.Hashes.Count is >0 and <=4096 && snapshot.Hashes.ContainsKey(path) && Current(new(new(),snapshot.Hashes,snapshot.Bytes,root){Globs=snapshot.Globs}))
                {
                    // Reparsed with DTDs prohibited and no resolver, under the same 50,000,000
                    // character limit as source files.
                    using var reader=XmlReader.Create(new StringReader(snapshot.Xml),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=50_000_000});
                    var cached=XDocument.Load(reader);
                    if(snapshot.Compiled)cached.AddAnnotation(new ModuleXmlCompiledViewContract());
                    // Restore receives the logical names of all sources; if it fails, control
                    // falls through to a full load.
                    if(XmlSourceLocations.Restore(cached,snapshot.Sources,snapshot.Hashes.Keys.Select(p=>XmlSourceLocations.LogicalFile(root,p)).ToHashSet(StringComparer.Ordinal)))
                    {
                        var cachedBytes=Encoding.UTF8.GetBytes(snapshot.Xml);
                        // The snapshot holds the UTF-8 text of the same expanded bytes a fresh
                        // load produced, so hashing it gives the same fingerprint.
                        var restored=new Entry(cached,snapshot.Hashes,snapshot.Bytes,root){Expanded=cachedBytes,Fingerprint=Hash(cachedBytes),Access=++Access,Globs=snapshot.Globs};
                        if(cacheExpanded){Cache[path]=restored;Trim();}
                        return restored;
                    }
                }
            }
            var hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            var globs=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
            var loading=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long bytes=0;
            // The top-level file starts with "prefix" set to empty, so ":prefix:" disappears
            // unless an include supplies a prefix attribute.
            var document=Load(path,root,new(){["prefix"]=""},hashes,globs,loading,ref bytes);var expanded=cacheExpanded?Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)):[];
            // Sources are checked again after loading; a file that changed between reading and
            // checking gives a different hash, and the call throws so the caller can retry.
            var fresh=new Entry(document,hashes,bytes,root){Expanded=expanded,Fingerprint=cacheExpanded?Hash(expanded):"",Access=++Access,Globs=globs.Count==0?null:globs};if(!Current(fresh))throw new IOException("Źródła include zmieniły się podczas odczytu. Uruchom funkcję ponownie: "+path);
            // Snapshots are keyed by root, a newline and the path, so one file read under two
            // roots is stored twice.
            if(enabled&cacheExpanded){Cache[path]=fresh;Trim();persistent?.Write("xml",root+"\n"+path,new Snapshot(Encoding.UTF8.GetString(expanded),hashes,bytes,document.Annotation<ModuleXmlCompiledViewContract>()is not null,XmlSourceLocations.Export(document),fresh.Globs));}return fresh;
        }
    }
    private static void Trim() {
        // Keeps at most 128 entries and, while more than one remains, at most 64,000,000 bytes of
        // source plus expanded text; the newest entry is never evicted for size alone, since the
        // loop stops at one.
        while (Cache.Count > 128 || (Cache.Count > 1 && Cache.Values.Sum(e => e.Bytes + e.Expanded.Length) > 64_000_000))
            Cache.Remove(Cache.MinBy(pair => pair.Value.Access).Key);
    }
    private static bool Current(Entry entry)=>Current(entry.Root,entry.Hashes,entry.Globs);

    /// <summary>
    /// True only if every mask still lists the same members in the same order and every source
    /// passes the path checks and still has its recorded hash. IO, access and cryptographic errors
    /// mean stale, not failure. One directory set is shared across all checks so each ancestor
    /// directory is inspected once per call.
    /// </summary>
    private static bool Current(string root,Dictionary<string,string> hashes,Dictionary<string,string[]>? globs)
    {
        var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            return (globs is null || (globs.Count<=1024 && globs.All(glob=>GlobMembers(glob.Key,root,checkedDirectories).SequenceEqual(glob.Value,StringComparer.OrdinalIgnoreCase))))
                && hashes.All(h=>
                {
                    ValidatePath(h.Key,root,checkedDirectories);
                    string actual;
                    if(_validationHashes is not null)
                    {
                        if(!_validationHashes.TryGetValue(h.Key,out actual!))_validationHashes[h.Key]=actual=Hash(ModuleFiles.ReadBytes(h.Key,50_000_000));
                    }
                    else actual=Hash(ModuleFiles.ReadBytes(h.Key,50_000_000));
                    return actual==h.Value;
                });
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException){return false;}
    }

    private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Requires the path under the root with an .xml or .mtl extension, rejects reparse points
    /// anywhere in its directory chain up to the root, and rejects the file or its .mtl sibling if
    /// either is a reparse point. Example: C:\m\a\b.xml checks both b.xml and b.mtl.
    /// </summary>
    private static void ValidatePath(string path,string root,HashSet<string>? checkedDirectories=null)
    {
        if(!path.StartsWith(root,StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).ToLowerInvariant() is not ".xml" and not ".mtl")throw new IOException("Include poza katalogiem modułów lub nieprawidłowy typ pliku: "+path);
        ValidateDirectory(Path.GetDirectoryName(path)!,root,checkedDirectories);
        foreach(var source in new[]{path,Path.ChangeExtension(path,".mtl")})
            if(File.Exists(source) && File.GetAttributes(source).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Include przez dowiązanie pliku: "+source);
    }

    private static void ValidateDirectory(string directory,string root,HashSet<string>? checkedDirectories)
    {
        var info=new DirectoryInfo(directory);
        // Walks upward while the name is at least as long as the root without its separator, so
        // the root itself is checked: for root C:\m\ it visits C:\m\a, then C:\m, and stops at
        // C:\.
        for(;info is not null && info.FullName.Length>=root.TrimEnd(Path.DirectorySeparatorChar).Length;info=info.Parent)
        {
            // A directory already checked had its ancestors checked as well, so the walk stops
            // there.
            if(checkedDirectories?.Contains(info.FullName)==true)break;
            if(info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Include przez dowiązanie katalogu: "+directory);
            checkedDirectories?.Add(info.FullName);
        }
    }
    /// <summary>
    /// Lists the files matched by a mask whose wildcards sit only in the file name. For an .xml
    /// mask, .mtl files matching the same mask are reported under their .xml names, so an .mtl-only
    /// source still appears. A missing directory gives an empty list.
    /// </summary>
    private static string[] GlobMembers(string path,string root,HashSet<string>? checkedDirectories=null)
    {
        path=Path.GetFullPath(path);
        string directory=Path.GetDirectoryName(path)!;string pattern=Path.GetFileName(path);string extension=Path.GetExtension(pattern).ToLowerInvariant();
        if(!path.StartsWith(root,StringComparison.OrdinalIgnoreCase) || directory.IndexOfAny(['*','?'])>=0 || extension is not ".xml" and not ".mtl")
            throw new IOException("Maska include musi wskazywać pliki XML lub MTL w jednym katalogu modułów: "+path);
        ValidateDirectory(directory,root,checkedDirectories);
        if(!Directory.Exists(directory))return [];
        // AttributesToSkip is None because the default options skip hidden and system files.
        var options=new EnumerationOptions{MatchCasing=MatchCasing.CaseInsensitive,MatchType=MatchType.Simple,AttributesToSkip=FileAttributes.None};
        IEnumerable<string> files=Directory.EnumerateFiles(directory,pattern,options);
        if(extension==".xml")files=files.Concat(Directory.EnumerateFiles(directory,Path.ChangeExtension(pattern,".mtl"),options).Select(file=>Path.ChangeExtension(file,".xml")));
        // Dot-files are excluded; Take(4097) stops enumeration one past the limit so an oversized
        // mask is detected without listing every file, and sorting gives Current a stable order to
        // compare.
        var members=files.Where(file=>!Path.GetFileName(file).StartsWith('.')).Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4097).OrderBy(file=>file,StringComparer.OrdinalIgnoreCase).ToArray();
        if(members.Length>4096)throw new IOException("Maska include wskazuje ponad 4096 plików: "+path);
        return members;
    }

    /// <summary>
    /// Reads one XML/MTL source with its includes expanded. An &lt;include&gt; names a file, or a
    /// file-name mask, relative to the including file; its attributes become :key: parameters of
    /// the included files, whose root elements take its place in order. An included element with
    /// the same name and name attribute as one already beside the include is merged into that one
    /// (it inherits the included fields) instead of being added twice.
    /// </summary>
    private static XDocument Load(string path,string root,Dictionary<string,string> parameters,Dictionary<string,string> hashes,Dictionary<string,string[]> globs,HashSet<string> loading,ref long bytes)
    {
        // The path is checked before reading, and the loading set holds the current include chain,
        // so a cycle throws while the same file may still be included on separate branches.
        ValidatePath(path,root);
        if(!loading.Add(path))throw new IOException("Cykliczny include: "+path);
        var source=ModuleFiles.ReadBytes(path,50_000_000);XDocument document;
        try
        {
            hashes[path]=Hash(source);
            // The limit applies to the running total of all sources in one expansion, not to each
            // file.
            if((bytes+=source.Length)>50_000_000)throw new ModuleAssetLimitException(50_000_000);
            using var reader=XmlReader.Create(new MemoryStream(source,false),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=50_000_000});
            document=XDocument.Load(reader,LoadOptions.SetLineInfo);
        }
        finally{CryptographicOperations.ZeroMemory(source);}
        // Locations are captured before substitution and expansion change the tree.
        XmlSourceLocations.Capture(document,path,root);
        // Parameters are substituted before includes are read, so include names and attributes can
        // use :key: values.
        Substitute(document,parameters);
        // ToArray is needed because includes are removed from the tree during the loop.
        foreach(var include in document.Descendants("include").ToArray())
        {
            var name=include.Value.Trim().Replace('\\','/');
            if(name.Length==0)throw Failure(path,include,"Pusty include.");
            var target=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!,name));
            string[] members;
            // Mask results are recorded with their members so Current notices files added to or
            // removed from the directory.
            if(name.IndexOfAny(['*','?'])>=0)globs[target]=members=GlobMembers(target,root);
            else if(ModuleFiles.Exists(target))members=[target];
            else throw Failure(path,include,"Brak pliku include: "+name);
            // An include passes on the caller's parameters, overridden by its own attributes.
            // Example: with prefix empty, an include with prefix="inv_" makes ":prefix:orders" in
            // the included file read "inv_orders".
            var arguments=new Dictionary<string,string>(parameters);
            foreach(var attribute in include.Attributes())arguments[attribute.Name.LocalName]=attribute.Value;
            foreach(var member in members)
            {
                var element=Load(member,root,arguments,hashes,globs,loading,ref bytes).Root!;element.Remove();
                // Only a sibling of the include with the same element name and the same non-empty
                // name is merged into, the first such one; any other root is inserted before the
                // include, keeping mask order.
                var existing=(string?)element.Attribute("name") is {Length:>0} named?include.Parent?.Elements(element.Name).FirstOrDefault(node=>(string?)node.Attribute("name")==named):null;
                if(existing is not null)MergeInherited(existing,element);else include.AddBeforeSelf(element);
            }
            include.Remove();
        }
        loading.Remove(path);
        return document;
    }

    /// <summary>
    /// Messages read "path:line: text"; line numbers come from SetLineInfo in Load.
    /// </summary>
    private static IOException Failure(string path,XElement include,string message)=>new(path+":"+((IXmlLineInfo)include).LineNumber+": "+message);

    /// <summary>
    /// Merges an inherited element into a target. inherited="false" or "f" on the target blocks the
    /// merge and only removes that attribute. A missing or empty target attribute takes the source
    /// value; otherwise a source value starting with '+' is appended and one ending with '+' is
    /// prepended, so class="a" with "+b" gives "a b" and with "b+" gives "b a"; any other source
    /// value leaves the target's.
    /// </summary>
    private static void MergeInherited(XElement target,XElement source)
    {
        if((string?)target.Attribute("inherited") is "false" or "f"){target.Attribute("inherited")!.Remove();return;}
        foreach(var attribute in source.Attributes())
        {
            string? current=(string?)target.Attribute(attribute.Name);
            if(string.IsNullOrEmpty(current))
            {
                target.SetAttributeValue(attribute.Name,attribute.Value);
                XmlSourceLocations.Copy(attribute,target.Attribute(attribute.Name)!,false);
            }
            else
            {
                string value=attribute.Value.Trim();
                if(value.StartsWith('+'))
                {target.SetAttributeValue(attribute.Name,current+" "+value[1..].Trim());XmlSourceLocations.Copy(attribute,target.Attribute(attribute.Name)!,true);}
                else if(value.EndsWith('+'))
                {target.SetAttributeValue(attribute.Name,value[..^1]+" "+current);XmlSourceLocations.Copy(attribute,target.Attribute(attribute.Name)!,true);}
            }
        }
        // An inherited child element in the target marks where inherited nodes go; it is removed
        // after merging.
        var marker=target.Element("inherited");
        foreach(var node in source.Nodes())
        {
            XNode copy;
            if(node is XElement element)
            {
                string? name=(string?)element.Attribute("name");
                // Children match by element name and name attribute; merge defaults to "true", and
                // any other value adds the child as new.
                XElement? existing=string.IsNullOrEmpty(name) || ((string?)element.Attribute("merge")??"true").Trim()!="true"?null
                    :target.Elements(element.Name).FirstOrDefault(child=>(string?)child.Attribute("name")==name);
                // An inherited editbox whose type differs from the matching target child's is added as a new
                // element instead of being merged.
                if(existing is not null && (string?)existing.Attribute("type")!=(string?)element.Attribute("type") && (string?)element.Attribute("type")=="editbox")existing=null;
                if(existing is not null){MergeInherited(existing,element);continue;}
                // A new child is built empty and filled by the recursive merge, which copies every
                // attribute and child along with its source location.
                var added=new XElement(element.Name);
                XmlSourceLocations.Copy(element,added,false);
                MergeInherited(added,element);
                copy=added;
            }
            else if(node is XCData cdata)copy=new XCData(cdata.Value);
            else if(node is XText text && !string.IsNullOrWhiteSpace(text.Value))copy=new XText(text.Value);
            else continue;
            // Without a marker, inherited nodes go after the target's own content.
            if(marker is null)target.Add(copy);else marker.AddBeforeSelf(copy);
        }
        marker?.Remove();
    }

    /// <summary>
    /// Replaces each ":key:" in attribute values and text nodes with its value, ordinally and in
    /// dictionary order; CDATA is included because it is a kind of text node.
    /// </summary>
    private static void Substitute(XDocument document,Dictionary<string,string> parameters)
    {
        string Expand(string value)
        {
            foreach(var(key,replacement) in parameters)value=value.Replace(":"+key+":",replacement,StringComparison.Ordinal);
            return value;
        }
        foreach(var attribute in document.Descendants().Attributes())attribute.Value=Expand(attribute.Value);
        foreach(var text in document.DescendantNodes().OfType<XText>())text.Value=Expand(text.Value);
    }

    /// <summary>
    /// Returns a copy so callers cannot alter the cached expanded bytes.
    /// </summary>
    public static byte[] Bytes(string path)=>ReadEntry(path).Expanded.ToArray();
}
