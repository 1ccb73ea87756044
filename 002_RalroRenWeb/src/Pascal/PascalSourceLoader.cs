/*
 * Loads a Pascal entry source and every unit it imports into one sealed source graph, and keeps
 * every import and include inside the configured module roots. Load records the optional fragment
 * and inline overrides, reads the context sources, then reads the entry through Read. Read checks
 * the path, reuses a unit already loaded from the same path, gets a unit from PascalSourceMemory
 * or by lexing and parsing, and then follows each resolved import recursively. Most failures
 * become diagnostics on a ParsedProgram instead of exceptions. The byte total, content hashes,
 * checked path prefixes and probed candidates all live on the loader and are shared by every read
 * it makes.
 */
using System.Linq;
using System.Text;

namespace RalroRen.Web.Pascal;

internal sealed class PascalSourceLoader
{
    /// <summary>
    /// UnitLimit caps both the number of distinct unit paths and the depth of nested includes.
    /// SourceLimit caps inline script text at 2,000,000 UTF-8 bytes.
    /// </summary>
    private const int UnitLimit = 64, SourceLimit = 2_000_000;
    /// <summary>
    /// Total bytes of all units and includes, enforced in AddBytes.
    /// </summary>
    private const long AggregateLimit = 16_000_000;
    /// <summary>
    /// Full paths without a trailing separator. When empty, the entry source may be anywhere, but
    /// every import and include is rejected.
    /// </summary>
    private readonly string[] _roots;
    /// <summary>
    /// Path prefixes already walked by CheckReparse without finding a reparse point.
    /// PascalSourceMemory receives the same set.
    /// </summary>
    private readonly HashSet<string> _checkedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _paths is keyed by full path and returns a unit on repeat reads. _names is keyed by declared
    /// unit name and detects two files that declare the same unit.
    /// </summary>
    private readonly Dictionary<string, ParsedProgram> _paths = new(StringComparer.OrdinalIgnoreCase), _names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hash of each file read during this loader's lifetime. RegisterHash raises source_changed
    /// when the same path yields a different hash.
    /// </summary>
    internal Dictionary<string, string> ContentHashes { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each probed import candidate path, mapped to whether a source or .mts sibling existed.
    /// </summary>
    internal Dictionary<string, bool> ResolutionCandidates { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly PascalSourceGraph _graph = new();
    private readonly PascalSourceMemory _memory;
    private long _bytes;
    internal long SourceBytes => _bytes;
    /// <summary>
    /// When a read path equals _fragmentPath, its text is wrapped in a synthetic unit header named
    /// _fragmentUnit.
    /// </summary>
    private string? _fragmentPath, _fragmentUnit;
    /// <summary>
    /// The text in _inline replaces the file content for the single path _inlinePath.
    /// </summary>
    private string? _inlinePath;
    private PascalInlineSource? _inline;
    internal PascalSourceLoader(IEnumerable<string> roots, PascalSourceMemory? memory = null)
    {
        _memory = memory ?? new();
        // Whitespace entries are dropped, and trailing separators are trimmed because Inside
        // appends exactly one. For example, "C:\mods\" becomes "C:\mods", which then contains
        // "C:\mods\a.pas".
        _roots = roots.Where(r => !string.IsNullOrWhiteSpace(r)).Select(Path.GetFullPath).Select(r => Path.TrimEndingDirectorySeparator(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    internal ParsedProgram Load(string sourcePath, string? fragmentUnit = null, IReadOnlyList<string>? contextSources = null, PascalInlineSource? inline = null)
    {
        if (fragmentUnit is not null) { _fragmentPath = Path.GetFullPath(sourcePath); _fragmentUnit = fragmentUnit; }
        if (inline is not null) { _inlinePath = Path.GetFullPath(sourcePath); _inline = inline; }
        // Context sources are read first, so their units are already in _paths. If the entry path
        // is one of them, Read returns the existing unit.
        foreach (var context in contextSources ?? []) Read(context, null, null);
        var program = Read(sourcePath, null, null);
        _graph.Root = program;
        // Snapshot copy, so later changes to ContentHashes do not reach the graph.
        _graph.SourceHashes = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new Dictionary<string, string>(ContentHashes, StringComparer.OrdinalIgnoreCase));
        // Adds a key of the form path + "#inline/" + slot that carries the inline text's hash. The
        // inline text itself is never registered in ContentHashes.
        if (inline is not null) _graph.InlineExecutionHashes = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new Dictionary<string, string>(ContentHashes, StringComparer.OrdinalIgnoreCase) { [_inlinePath! + "#inline/" + inline.Slot] = inline.Hash });
        // Sealed only after Root and the hash maps are set.
        _graph.Seal();
        return program;
    }
    /// <summary>
    /// For the entry and context sources, imported and parent are null. For imports, Failure
    /// attaches diagnostics to the parent instead of returning a standalone failure unit.
    /// </summary>
    private ParsedProgram Read(string sourcePath, SourceImport? imported, ParsedProgram? parent)
    {
        string path;
        try
        {
            path = Path.GetFullPath(sourcePath);
            // UNC paths are turned into an ArgumentException, which is reported as import_path.
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) throw new ArgumentException();
            if (_roots.Length != 0 && !_roots.Any(root => Inside(path, root))) return Failure("import_outside_root", "Źródło Pascal znajduje się poza skonfigurowanymi katalogami modułów.", imported, parent);
            CheckReparse(path, _checkedPaths);
            // The compiled .mts sibling is also checked for reparse points when it exists.
            var compiled = Path.ChangeExtension(path, ".mts");
            if (File.Exists(compiled)) CheckReparse(compiled, _checkedPaths);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return Failure("import_path", "Ścieżka źródła Pascal jest niedozwolona albo niedostępna.", imported, parent); }
        // Units enter _paths before their imports are followed, so an import cycle ends here by
        // returning the unit that is still being read.
        if (_paths.TryGetValue(path, out var known)) return known;
        // Failure units are never added to _paths, so only successfully registered paths count
        // toward the 64-unit limit.
        if (_paths.Count >= UnitLimit) return Failure("unit_limit", "Przekroczono limit 64 jednostek źródłowych Pascal.", imported, parent);
        ParsedProgram unit;
        try
        {
            if (_inline is not null && path == _inlinePath)
            {
                var inline = _inline;
                // Measured in UTF-8 bytes, not characters. For example, 1,000,000 two-byte
                // characters equal exactly 2,000,000 bytes and pass, while one more byte fails.
                int inlineBytes = Encoding.UTF8.GetByteCount(inline.Text);
                if (inlineBytes > SourceLimit) return Failure("source_limit", "Skrypt w XML przekracza limit 2 MB.", imported, parent, path);
                AddBytes(inlineBytes);
                // The inline text uses a fresh include chain and a throwaway used map, so its
                // includes are not remembered in PascalSourceMemory.
                unit = new PascalParser(ReadTokens(path, new(StringComparer.OrdinalIgnoreCase), new(StringComparer.OrdinalIgnoreCase), inline)).ParseProgram();
            }
            else
            {
                // A cached unit comes back with the files it used, their hashes and its byte
                // count. Null means nothing is cached, and that case is handled below despite the
                // null-forgiving operator.
                unit = _memory.Unit(path, path == _fragmentPath ? _fragmentUnit : null, _checkedPaths, out var used, out var bytes)!;
                if (unit is not null)
                {
                    // Re-registering the cached hashes makes a cached unit agree with files
                    // already read in this load. A mismatch throws source_changed, which is caught
                    // as a SyntaxFailure.
                    foreach (var item in used) RegisterHash(item.Key, item.Value);
                    AddBytes(bytes);
                }
                else
                {
                    var used2 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Snapshot taken so that the bytes of this unit and its includes can be stored
                    // with it.
                    var before = _bytes;
                    List<Token> tokens;
                    using (Diagnostics.OperationTrace.Measure("pascal.source-tokens")) tokens = ReadTokens(path, new(StringComparer.OrdinalIgnoreCase), used2);
                    using (Diagnostics.OperationTrace.Measure("pascal.source-parse")) unit = new PascalParser(tokens).ParseProgram();
                    // The cache key includes the fragment unit name, so wrapped and unwrapped
                    // reads of one path stay apart.
                    _memory.RememberUnit(path, path == _fragmentPath ? _fragmentUnit : null, unit, used2, _bytes - before);
                }
            }
        }
        catch (SyntaxFailure failure) { unit = new(); unit.Diagnostics.Add(failure.Diagnostic); }
        catch (Exception error) when (Missing(error, path)) { return Failure("source_missing", "Brak pliku: " + LogicalName(path), imported, parent, path); }
        catch (Modules.ModuleAssetLimitException) { return Failure("source_limit", "Skrypt przekracza limit 2 MB.", imported, parent, path); }
        catch (DecoderFallbackException) { return Failure("unsupported_encoding", "Kodowanie źródła skryptu nie jest obsługiwane. Oczekiwano UTF-8 lub pliku z BOM.", imported, parent, path); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException) { return Failure(imported is null ? "source_unavailable" : "import_unavailable", "Nie można odczytać źródła jednostki Pascal.", imported, parent, path); }
        // Registered even after a SyntaxFailure, as an empty unit that carries the diagnostic.
        unit.Graph = _graph; _paths.Add(path, unit);
        // Diagnostics are records, so each one is replaced with a copy stamped with the unit's
        // name.
        for (int i = 0; i < unit.Diagnostics.Count; i++) unit.Diagnostics[i] = unit.Diagnostics[i] with { UnitName = unit.UnitName };
        // On a collision, _names keeps the first unit and the later unit gets the diagnostic.
        if (!_names.TryAdd(unit.UnitName, unit)) unit.Diagnostics.Add(new("unit_collision", "Dwa różne źródła deklarują tę samą jednostkę Pascal.", 0, 0, null, unit.UnitName, null));
        foreach (var import in unit.Imports)
        {
            if (_roots.Length == 0) { unit.Diagnostics.Add(Diagnostic("unsupported_import", "Import źródłowy wymaga jawnie skonfigurowanych katalogów modułów.", import, unit)); continue; }
            string? resolved;
            try { resolved = Resolve(path, import); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { unit.Diagnostics.Add(Diagnostic("import_path", "Ścieżka uses jest niedozwolona albo niedostępna.", import, unit)); continue; }
            // Appends .pas to the name in the message when the import has no extension, matching
            // what Resolve searched for.
            if (resolved is null) unit.Diagnostics.Add(Diagnostic("source_missing", "Brak pliku: " + import.Name + (Path.GetExtension(import.Name).Length == 0 ? ".pas" : ""), import, unit));
            else Read(resolved, import, unit);
        }
        // Added after its imports are read, so dependencies normally precede dependents in Units.
        // A unit that is still being read when a cycle returns it is the exception.
        _graph.Units.Add(unit);
        return unit;
    }
    private void RegisterHash(string path, string hash)
    {
        if (ContentHashes.TryGetValue(path, out var existing) && existing != hash)
            throw new SyntaxFailure(new("source_changed", "Źródło zmieniło się podczas odczytu. Uruchom ponownie.", 0,0,null,null,path));
        ContentHashes[path] = hash;
    }
    private void AddBytes(long count)
    {
        _bytes = checked(_bytes + count);
        if (_bytes > AggregateLimit) throw new SyntaxFailure(new("source_graph_limit", "Źródła Pascal przekraczają łączny limit 16 MB.", 0,0,null,null,null));
    }
    /// <summary>
    /// active holds the current include chain. The finally block removes each path, so the same
    /// file may be included again at sibling positions, and only true recursion or nesting deeper
    /// than 64 fails.
    /// </summary>
    private List<Token> ReadTokens(string path, HashSet<string> active, Dictionary<string, string> used, PascalInlineSource? inline = null)
    {
        if (active.Count >= UnitLimit || !active.Add(path)) throw new SyntaxFailure(new("include_cycle", "Cykl lub limit zagnieżdżeń include Pascal.", 0,0,null,null,path));
        try
        {
            string text; var source = inline?.Text;
            if (source is null)
            {
                // Every file in the include chain adds its bytes and hash, and used collects them
                // for caching the unit.
                var cached = _memory.Read(path, _checkedPaths); AddBytes(cached.Bytes); RegisterHash(path, cached.Hash); used[path] = cached.Hash;
                text = cached.Text;
            }
            else { text = source; }
            // For example, text "x := 1;" with fragment unit F becomes "unit F; x := 1;\nend.".
            if (path == _fragmentPath) text = "unit " + _fragmentUnit + "; " + text + "\nend.";
            // The callback resolves an include name found by the lexer and returns the tokens to
            // splice in at that point.
            return PascalLexer.Read(text, path, (sourceName, at) =>
            {
                try
                {
                    sourceName = sourceName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                    if (_roots.Length == 0 || string.IsNullOrWhiteSpace(sourceName) || Path.IsPathRooted(sourceName) || sourceName.Contains(':') || sourceName.Contains('\0')) throw new IOException("Include wymaga lokalnej ścieżki i jawnego katalogu modułów.");
                    if (Path.GetExtension(sourceName).Length == 0) sourceName += ".pas";
                    if (!Path.GetExtension(sourceName).Equals(".pas", StringComparison.OrdinalIgnoreCase)) throw new IOException("Include Pascal wymaga pliku .pas.");
                    // Include names resolve relative to the directory of the including file, then
                    // must land inside a root.
                    string target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, sourceName));
                    if (!_roots.Any(root => Inside(target, root))) throw new IOException("Include poza katalogiem modułów.");
                    CheckReparse(target, _checkedPaths); CheckReparse(Path.ChangeExtension(target, ".mts"), _checkedPaths);
                    // End tokens are stripped so that an included stream does not end the outer
                    // one.
                    return ReadTokens(target, active, used).Where(token => token.Kind != TokenKind.End).ToArray();
                }
                catch (SyntaxFailure) { throw; }
                catch (Exception error) when (Missing(error, Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, sourceName))))
                { throw new SyntaxFailure(new("source_missing", "Brak pliku: " + sourceName, at.Line, at.Column, null, null, path)); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException)
                { throw new SyntaxFailure(new("include_unavailable", "Nie można dołączyć " + sourceName + ": " + error.Message, at.Line, at.Column, null, null, path)); }
            }, inline?.Line ?? 1);
        }
        finally { active.Remove(path); }
    }
    /// <summary>
    /// Reports absence only on clear not-found results. Any other error from File.GetAttributes
    /// propagates.
    /// </summary>
    internal static bool ResourceExists(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var full = Path.GetFullPath(path);
            // Extended syntax disables Win32 dot/slash normalization and reaches UNC shares
            // through the same server-side filesystem API as local drive paths.
            var extended = full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full :
                full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..] : @"\\?\" + full;
            // uint.MaxValue is the Win32 failure value for GetFileAttributesW.
            if (GetFileAttributesW(extended) != uint.MaxValue) return true;
            // Only an unambiguous file- or path-not-found result proves absence. Other Win32 failures keep
            // the File API semantics.
            int error = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            if (error is 2 or 3)
                return false;
        }
        try { File.GetAttributes(path); return true; }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// Relative to the first root containing the path, with forward slashes. For example, root
    /// C:\mods and C:\mods\lib\a.pas give "lib/a.pas". Outside every root, only the file name is
    /// used.
    /// </summary>
    private string LogicalName(string path)
    {
        var root = _roots.FirstOrDefault(root => Inside(path, root));
        return (root is null ? Path.GetFileName(path) : Path.GetRelativePath(root, path)).Replace('\\', '/');
    }
    /// <summary>
    /// An InvalidDataException counts as missing only when ResourceExists finds neither the .mts
    /// sibling nor the source. A failure while probing counts as not missing.
    /// </summary>
    private static bool Missing(Exception error, string path)
    {
        bool missing = error is FileNotFoundException or DirectoryNotFoundException;
        if (!missing && error is InvalidDataException)
            try { var compiledPath = Path.ChangeExtension(path, ".mts"); missing = !ResourceExists(File.Exists(compiledPath) ? compiledPath : path); }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException or ArgumentException) { missing = false; }
        return missing;
    }
    /// <summary>
    /// Throws ArgumentException for disallowed names, which callers report as import_path. Returns
    /// null when no allowed candidate exists.
    /// </summary>
    private string? Resolve(string source, SourceImport imported)
    {
        string name = imported.Name.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // .NET treats a bare drive designator such as "C:" as relative to the
        // current directory of that drive instead of the drive root. Reject
        // any colon and any rooted form.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOf(':') >= 0 || name.IndexOf('\0') >= 0 || Path.IsPathRooted(name) || name.StartsWith(Path.DirectorySeparatorChar)
            || (!imported.Quoted && name.Any(static c => !char.IsLetterOrDigit(c) && c != '_'))) throw new ArgumentException();
        var extension = Path.GetExtension(name);
        if (extension.Length > 0 && !extension.Equals(".pas", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException();
        if (extension.Length == 0) name += ".pas";
        // The importing file's directory is tried first. For unquoted names, each root's "modules"
        // folder and then the root itself follow in root order.
        var directory = Path.GetDirectoryName(source)!; var candidates = new List<string> { Path.Combine(directory, name) };
        // Quoted names mirror the source's directory path relative to its root into every root.
        // For example, source C:\a\lib\x.pas with roots C:\a and C:\b adds C:\a\lib\y.pas and
        // C:\b\lib\y.pas.
        if (imported.Quoted) { var root = _roots.First(r => Inside(source, r)); var relative = Path.GetRelativePath(root, directory); foreach (var usedRoot in _roots) candidates.Add(Path.Combine(usedRoot, relative, name)); }
        else foreach (var root in _roots) { candidates.Add(Path.Combine(root, "modules", name)); candidates.Add(Path.Combine(root, name)); }
        // Distinct keeps the first occurrence, so duplicates do not change priority.
        var paths = candidates.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Bad candidates are ignored while lower-priority relative roots are searched.
        if (!paths.Any(path => _roots.Any(root => Inside(path, root)))) throw new ArgumentException();
        foreach (var path in paths.Where(path => _roots.Any(root => Inside(path, root))))
        {
            CheckReparse(path, _checkedPaths);
            if (File.Exists(Path.ChangeExtension(path, ".mts"))) CheckReparse(Path.ChangeExtension(path, ".mts"), _checkedPaths);
            // A candidate counts as found if either its .mts sibling or the .pas file exists. The
            // first one found wins.
            bool available = ResourceExists(Path.ChangeExtension(path, ".mts")) || ResourceExists(path);
            ResolutionCandidates[path] = available;
            if (available) return path;
        }
        return null;
    }
    /// <summary>
    /// With a parent, the returned empty unit is discarded by the import loop and only the parent's
    /// diagnostic remains. Without a parent, the failure unit joins the graph's Units.
    /// </summary>
    private ParsedProgram Failure(string code, string message, SourceImport? imported, ParsedProgram? parent, string? sourcePath = null)
    {
        // The position comes from the import site when there is one. Otherwise the line and column
        // are 0 and the path is sourcePath.
        var unit = new ParsedProgram { Graph = _graph }; var diagnostic = new PascalDiagnostic(code, message, imported?.At.Line ?? 0, imported?.At.Column ?? 0, null, parent?.UnitName, imported?.At.SourcePath ?? sourcePath);
        if (parent is not null) parent.Diagnostics.Add(diagnostic); else { unit.Diagnostics.Add(diagnostic); _graph.Units.Add(unit); }
        return unit;
    }
    /// <summary>
    /// Subject carries the import name exactly as written.
    /// </summary>
    private static PascalDiagnostic Diagnostic(string code, string message, SourceImport imported, ParsedProgram unit) => new PascalDiagnostic(code, message, imported.At.Line, imported.At.Column, null, unit.UnitName, imported.At.SourcePath) with { Subject = imported.Name };
    /// <summary>
    /// Requires a separator after the root, so "C:\mods2\x" is not inside "C:\mods", and the root
    /// itself is not inside.
    /// </summary>
    private static bool Inside(string path, string root) => path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Walks from the path up to the filesystem root, skipping components that do not exist. Any
    /// existing reparse point throws an IOException.
    /// </summary>
    internal static void CheckReparse(string path, HashSet<string>? checkedPaths = null)
    {
        var walked = new List<string>();
        for (string? current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            // Each prefix is checked once per loader; once a prefix was already seen its ancestors
            // were too, so the walk stops there. A path that became a reparse point after its
            // first check is not detected again. Prefixes are recorded only when the whole walk passes.
            if (checkedPaths is not null && checkedPaths.Contains(current)) break;
            walked.Add(current);
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Niedozwolone przekierowanie ścieżki źródła Pascal.");
        }
        checkedPaths?.UnionWith(walked);
    }

    /// <summary>
    /// SetLastError makes the Win32 error readable through Marshal.GetLastPInvokeError after a
    /// failed call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", ExactSpelling = true, SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetFileAttributesW(string path);
}
