/*
 * Caches parsed Pascal programs and the scripts prepared from them for given hooks and host
 * capabilities, keyed by source path, roots and context. Prepare reuses an in-memory entry while
 * its source hashes and probed paths still match, otherwise restores one from the optional disk
 * cache or loads and parses the sources, then writes new syntax back to disk outside the lock.
 * Prepared scripts lazily bind their CallFunction references through BindSourceCalls, which calls
 * Prepare recursively for each target file. All mutable state is guarded by one lock, and entries
 * are evicted least-recently-used by entry count and retained source bytes.
 */
namespace RalroRen.Web.Pascal;

using RalroRen.Web.Diagnostics;
using RalroRen.Web.Modules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

internal sealed partial class PascalPreparationCache(SourceArtifactCache? disk = null, PascalSyntaxPersistence? persistence = null)
{
    /// <summary>
    /// Single lock for all fields below; BindSourceCalls re-enters it through nested Prepare calls,
    /// which works because Monitor locks are reentrant.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the source key built in Prepare, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private SourceArtifactCache? disk = disk;
    private PascalSyntaxPersistence? persistence = persistence;
    /// <summary>
    /// Monotonic counter stamped on an entry at each access; eviction removes the smallest stamp.
    /// </summary>
    private long _clock;
    private const int EntryLimit = 32;
    private const long ByteLimit = 64_000_000L;
    /// <summary>
    /// Last disk generation seen; a different value on the disk cache means every in-memory entry
    /// is dropped.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Nesting depth and running totals for one outermost BindSourceCalls pass, shared by every
    /// recursive Prepare it triggers and reset only when depth returns to zero.
    /// </summary>
    private int _sourceBindingDepth;
    private long _sourceBindingBytes;
    private readonly HashSet<ParsedProgram> _sourceBindingPrograms = [];

    internal PascalSourceMemory Sources { get; } = new();

    /// <summary>
    /// Returns a cached prepared script when possible; scripts whose units have diagnostics are
    /// returned without being cached or persisted.
    /// </summary>
    internal PascalPreparedScript Prepare(string path, string[] roots, string[] hooks, PascalHostCapabilities? capabilities,
        string? fragmentUnit = null, string[]? contextSources = null, PascalInlineSource? inline = null)
    {
        // A path that cannot be normalized bypasses the cache entirely and is loaded directly.
        try { path = Path.GetFullPath(path); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        { return new(new PascalSourceLoader(roots).Load(path), hooks, capabilities); }
        var contract = PascalPreparationCache.ContractKey(capabilities);
        // Hook names are trimmed, stripped of leading '%', lowercased, deduplicated and sorted, so
        // [" %OnLoad", "onload", "Init"] gives "init\nonload" after the contract line.
        var requested = contract + "\n" + string.Join("\n", hooks.Select(h => h.Trim().TrimStart('%').ToLowerInvariant()).Distinct().Order());
        // A null fragmentUnit contributes an empty line; context and inline parts are appended
        // only when present.
        var sourceKey = path + "\n" + fragmentUnit + "\n" + string.Join("\n", roots.Select(Path.GetFullPath))
            + (contextSources is { Length: > 0 } ? "\ncontext:\n" + string.Join("\n", contextSources.Select(Path.GetFullPath)) : "")
            + (inline is null ? "" : $"\ninline:{inline.Slot}:{inline.Line}:{inline.Hash}");
        PascalDiskSyntax? writePayload = null; long? writeGeneration = null;
        PascalPreparedScript prepared;
        lock (_gate)
        {
            if (disk is not null)
            {
                // A clear or a budget expressed in bytes makes the whole runtime view incomplete, not only unavailable.
                if (!disk.Enabled || disk.Generation != _generation)
                {
                    // Sources is cleared together with entries so cached file reads do not outlive
                    // the disk generation.
                    _entries.Clear(); Sources.Clear(); _generation = disk.Generation;
                }
            }
            // Snapshot taken before loading so a generation change during the load can be detected
            // before storing.
            var generation = disk?.Generation;
            if (!_entries.TryGetValue(sourceKey, out var entry) || !Current(entry))
            {
                _entries.Remove(sourceKey); entry = null;
                PascalDiskEntry? disk2;
                // Inline sources are never read from or written to disk.
                using (OperationTrace.Measure("pascal.disk-read")) disk2 = inline is null ? disk?.Read<PascalDiskEntry>("pascal", sourceKey) : null;
                if (disk2 is not null && PascalSyntaxBinary.HasCurrentHeader(disk2.Syntax))
                {
                    var sources = disk2.Hashes.Count;
                    // A corrupt external entry cannot be allowed to force unbounded source touches.
                    const int ProgramUnits = 4096;
                    // Hashes and candidates are validated with a placeholder program before the
                    // costlier decode, and the entry must include the requested path itself.
                    if (sources > 0 && sources <= ProgramUnits && disk2.Hashes.ContainsKey(path)
                        && Current(new Entry(new ParsedProgram(), disk2.Hashes, disk2.Candidates, disk2.Bytes)))
                        try { using var restore = OperationTrace.Measure("pascal.disk-restore"); entry = new Entry(PascalSyntaxBinary.Decode(disk2).Restore(), disk2.Hashes, disk2.Candidates, disk2.Bytes); }
                        catch (Exception exception) when (exception is JsonException or ArgumentException or IOException or InvalidDataException) { entry = null; }
                }
                if (entry is null)
                {
                    var loader = new PascalSourceLoader(roots, Sources);
                    ParsedProgram syntax;
                    using (OperationTrace.Measure("pascal.source-load"))
                        syntax = loader.Load(path, fragmentUnit, contextSources, inline);
                    // Any unit diagnostic returns an uncached script that still carries the
                    // loader's candidates and byte count.
                    if (syntax.Graph.Units.Any(unit => unit.Diagnostics.Count != 0))
                    {
                        var invalid = new PascalPreparedScript(syntax, hooks, capabilities) { SourceResolutionKey = sourceKey };
                        foreach (var candidate in loader.ResolutionCandidates) invalid.SourceCandidatePaths[candidate.Key] = candidate.Value;
                        invalid.ConfigureSourceCalls(null, loader.SourceBytes);
                        return invalid;
                    }
                    entry = new Entry(syntax, loader.ContentHashes, loader.ResolutionCandidates, loader.SourceBytes);
                    // Only the payload and expected generation are captured here; the write itself
                    // happens after the lock is released.
                    if (inline is null && disk?.Enabled == true) { writePayload = PascalDiskSyntax.From(syntax, loader.ContentHashes, loader.ResolutionCandidates, loader.SourceBytes); writeGeneration = generation; }
                }
                // A source root or its resolution alias changed while this prepared view was being built.
                if (disk is null || (disk.Enabled && disk.Generation == generation)) _entries[sourceKey] = entry;
            }
            var accepted = entry!; accepted.Access = ++_clock;
            // Prepared scripts are per entry, keyed by contract plus normalized hooks.
            if (!accepted.Prepared.TryGetValue(requested, out prepared!))
            {
                using (OperationTrace.Measure("pascal.hook-analysis"))
                    prepared = new PascalPreparedScript(accepted.Program, hooks, capabilities);
                prepared.SourceResolutionKey = sourceKey;
                // Past 64 prepared variants the whole map is discarded rather than evicted one by
                // one.
                if (accepted.Prepared.Count >= 64) accepted.Prepared.Clear();
                accepted.Prepared.Add(requested, prepared);
                var candidates = accepted.Candidates;
                // Source-call binding is deferred to a callback; it copies the entry's probed
                // candidates into the view before binding.
                prepared.ConfigureSourceCalls(view =>
                {
                    foreach (var candidate in candidates) view.SourceCandidatePaths.TryAdd(candidate.Key, candidate.Value);
                    BindSourceCalls(view, roots); }, accepted.Bytes);
            }
            // During nested binding, trimming is deferred to the outermost BindSourceCalls exit so
            // entries in use are not evicted midway.
            if (_sourceBindingDepth == 0) TrimPreparedCache();
        }
        // When scheduling is unavailable or declined, the payload is written synchronously
        // instead.
        if (writePayload is not null && disk is not null && writeGeneration is { } expectedGeneration
            && persistence?.Schedule(disk, sourceKey, writePayload, expectedGeneration) != true) PascalSyntaxPersistence.Write(disk, sourceKey, writePayload, expectedGeneration);
        return prepared;
    }

    /// <summary>
    /// Rejects reparse points with an exception, records the path as checked, and returns true only
    /// for an existing non-directory; an attributes value of -1 is treated as absent.
    /// </summary>
    private static bool CheckedFile(string path, HashSet<string> checkedPaths)
    {
        var attributes = new FileInfo(path).Attributes;
        if (attributes == (FileAttributes)(-1)) return false;
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Niedozwolone przekierowanie ścieżki źródła Pascal.");
        checkedPaths.Add(path);
        return (attributes & FileAttributes.Directory) == 0;
    }

    /// <summary>
    /// Builds a stable key: "pure" without capabilities, otherwise JSON of the flags and the
    /// capability dictionaries sorted case-insensitively, so insertion order does not change the
    /// key.
    /// </summary>
    internal static string ContractKey(PascalHostCapabilities? capabilities) => capabilities is null ? "pure" : System.Text.Json.JsonSerializer.Serialize(new
    {
        capabilities.DeferUnsupportedHostCalls, capabilities.DeferSourceCallValidation, capabilities.UseOleVariantOperators, capabilities.UseTypedExceptionHandlers,
        capabilities.UseNativeNilConversions, capabilities.UseNativeLocalParameterShadowing, capabilities.UseNativeVariantParameters, capabilities.UseNativeObjectAssignments,
        capabilities.UseNativeGlobalLookup, capabilities.UseNativeRoutineLookup, capabilities.UseNativeLiteralSourceReferences, capabilities.InstructionLimit,
        Functions = capabilities.Functions.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase),
        Globals = capabilities.Globals.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase),
        Types = capabilities.ValueTypeAliases.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase),
        Objects = capabilities.Objects.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new { pair.Key, pair.Value.IndexReturnType, pair.Value.IndexWritable,
                Members = pair.Value.Members.OrderBy(member => member.Key, StringComparer.OrdinalIgnoreCase) })
    });

    /// <summary>
    /// Program, content hashes by path, probed candidate paths with their existence, and source
    /// byte total, plus the mutable access stamp and prepared scripts.
    /// </summary>
    private sealed class Entry(ParsedProgram program, Dictionary<string, string> hashes, Dictionary<string, bool> candidates, long bytes)
    { internal ParsedProgram Program { get; } = program; internal Dictionary<string, string> Hashes { get; } = hashes; internal Dictionary<string, bool> Candidates { get; } = candidates; internal Dictionary<string, PascalPreparedScript> Prepared { get; } = new(StringComparer.Ordinal); internal long Bytes { get; } = bytes; internal long Access { get; set; } }

    /// <summary>
    /// An entry stays current while every source it was built from has the same hash and every
    /// path that was looked for still exists, or still does not.
    /// </summary>
    private bool Current(Entry entry)
    {
        try
        {
            // One checked-path set is shared across all source reads in this check.
            var checkedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return entry.Hashes.All(pair => Sources.Read(pair.Key, checkedPaths).Hash == pair.Value)
                && entry.Candidates.All(pair => ModuleFiles.Exists(pair.Key) == pair.Value);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or CryptographicException)
        { return false; }
    }

    /// <summary>
    /// Resolves each literal CallFunction reference in the view's hooks to a file under the roots,
    /// prepares it for the named hook, and records either the nested script or diagnostics in
    /// view.SourceCalls.
    /// </summary>
    private void BindSourceCalls(PascalPreparedScript view, string[] roots)
    {
        lock (_gate)
        {
            // Marked before any work so each view is bound at most once.
            if (view.SourceBindingStarted) return;
            view.SourceBindingStarted = true;
            // The outermost call starts fresh totals for the whole call graph.
            if (_sourceBindingDepth++ == 0) { _sourceBindingBytes = 0; _sourceBindingPrograms.Clear(); }
            try
            {
                // Bytes are counted once per distinct program, even when several views share it.
                if (_sourceBindingPrograms.Add(view.SourceProgram)) _sourceBindingBytes += view.OwnSourceBytes;
                foreach (var call in view.InspectNativeCalls(view.SourceHooks).Where(call => call.Name.Equals("CallFunction", StringComparison.OrdinalIgnoreCase)))
                {
                    // Calls without a literal first argument, or already bound, are skipped.
                    if (call.LiteralArguments.FirstOrDefault() is not { } function || view.SourceCalls.ContainsKey(function)) continue;
                    try
                    {
                        // Limits: nesting above 16, more than 64,000,000 bytes, more than 256
                        // programs, or 64 calls already bound on this view.
                        if (_sourceBindingDepth > 16 || _sourceBindingBytes > ByteLimit || _sourceBindingPrograms.Count > 256
                            || view.SourceCalls.Count >= 64) throw PascalSourceCallReference.Failure(
                                "source_call_limit", "Graf CallFunction przekracza limit zależności lub rozmiaru.", null);
                        var reference = PascalSourceCallReference.Parse(function);
                        // A rooted reference is used as is; a relative one is tried under each
                        // root in order.
                        var files = Path.IsPathRooted(reference.File) ? [Path.GetFullPath(reference.File)]
                            : roots.Select(root => Path.GetFullPath(Path.Combine(root, reference.File))).ToArray();
                        string? target = null;
                        foreach (var candidate in files)
                        {
                            // Paths starting with a double backslash are never probed.
                            if (candidate.StartsWith(@"\\", StringComparison.Ordinal)) continue;
                            // The separator suffix keeps root "C:\mods" from matching
                            // "C:\mods2\a.pas".
                            if (!roots.Any(root => candidate.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase)))
                                continue;
                            var checkedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            PascalSourceLoader.CheckReparse(candidate, checkedPaths);
                            // The sibling with the .mts extension is checked for reparse points as
                            // well.
                            PascalSourceLoader.CheckReparse(Path.ChangeExtension(candidate, ".mts"), checkedPaths);
                            var exists = ModuleFiles.Exists(candidate);
                            // Misses are recorded too; the first existing candidate wins.
                            view.SourceCandidatePaths[candidate] = exists;
                            if (exists) { target = candidate; break; }
                        }
                        if (target is null) throw PascalSourceCallReference.Failure(
                            "source_call_missing", "Nie znaleziono wskazanego pliku CallFunction w dozwolonych korzeniach modułów.", reference.File);
                        var nested = Prepare(target, roots, [reference.Hook], view.SourceCapabilities);
                        // The nested script's whole reachable call tree is added to the totals,
                        // then the limits are checked again.
                        foreach (var reachable in nested.SourceCallTree(false))
                            if (_sourceBindingPrograms.Add(reachable.SourceProgram)) _sourceBindingBytes += reachable.OwnSourceBytes;
                        if (_sourceBindingBytes > ByteLimit || _sourceBindingPrograms.Count > 256) throw PascalSourceCallReference.Failure(
                            "source_call_limit", "Graf CallFunction przekracza limit zależności lub rozmiaru.", null);
                        // A missing hook is recorded as a diagnostic call entry chosen by the
                        // search status instead of being thrown.
                        if (!nested.HookSignatures.ContainsKey(reference.Hook))
                        {
                            var search = nested.DescribeHookSearch(reference.Hook);
                            var (diagnostic, message) = search.Status switch
                            {
                                "incomplete-uses" => ("source_call_incomplete_uses", "Nie można ustalić funkcji CallFunction: graf uses zawiera brakujące lub nieczytelne źródła."),
                                "ambiguous" => ("source_call_hook_ambiguous", "Funkcja CallFunction jest niejednoznaczna w grafie uses; wskaż Unit.Function."),
                                _ => ("source_call_hook_missing", "Nie znaleziono wskazanej funkcji w pełnym uses pliku CallFunction.")
                            };
                            view.SourceCalls.Add(function, new(reference, nested, [new(diagnostic, message, 0, 0, reference.Hook, null, target) { SourceSearch = search }]));
                            continue;
                        }
                        view.SourceCalls.Add(function, new(reference, nested, null));
                    }
                    catch (PascalRuntimeException exception) { view.SourceCalls.Add(function, new(null, null, exception.Diagnostics)); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or CryptographicException)
                    {
                        // File-access failures become a diagnostic on the call's routine and
                        // source path.
                        view.SourceCalls.Add(function, new(null, null, [new("source_call_path", "Nie można odczytać dozwolonego źródła CallFunction.",
                            0, 0, call.Routine, null, call.SourcePath)]));
                    }
                }
            }
            finally
            {
                // At the outermost exit, prepared scripts that hit a source-call limit are removed
                // so later requests rebuild them.
                if (--_sourceBindingDepth == 0)
                {
                    foreach (var entry in _entries.Values)
                        foreach (var function in entry.Prepared.Where(pair => pair.Value.HasSourceCallLimit).Select(pair => pair.Key).ToArray())
                            entry.Prepared.Remove(function);
                    TrimPreparedCache();
                }
            }
        }
    }

    /// <summary>
    /// Evicts least-recently-accessed entries until at most 32 remain and retained bytes are within
    /// the limit.
    /// </summary>
    private void TrimPreparedCache()
    {
        long RetainedBytes()
        {
            // Each program is counted once across entries and every script reachable through their
            // source calls.
            var programs = new Dictionary<ParsedProgram, long>();
            foreach (var entry in _entries.Values)
            {
                programs.TryAdd(entry.Program, entry.Bytes);
                foreach (var prepared in entry.Prepared.Values.SelectMany(view => view.SourceCallTree(true)))
                    programs.TryAdd(prepared.SourceProgram, prepared.OwnSourceBytes);
            }
            return programs.Values.Sum();
        }
        // Retained bytes are recomputed after each removal, because evicting one entry may leave
        // shared programs still held by others.
        while (_entries.Count > 0 && (_entries.Count > EntryLimit || RetainedBytes() > ByteLimit))
            _entries.Remove(_entries.MinBy(pair => pair.Value.Access).Key);
    }
}
