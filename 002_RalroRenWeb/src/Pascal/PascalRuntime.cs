/*
 * Entry point that prepares and runs Pascal scripts found under a fixed set of local module roots.
 * A runtime holds the normalized roots, a snapshot of host capabilities and a preparation cache.
 * Every Prepare variant passes its source, roots, hooks and capabilities to that cache. Execute
 * prepares first and then runs the requested hook. WithHostCapabilities and ForModuleRoot build
 * new runtimes that reuse the same cache. PrepareBackgroundCall additionally resolves a selector
 * to a file inside the roots and rejects hooks or analyses that cannot run.
 */
using System.Collections.Concurrent;
using System.IO;

namespace RalroRen.Web.Pascal;

public sealed class PascalRuntime
{
    private readonly string[] _moduleRoots;
    private readonly PascalHostCapabilities _hostCapabilities;
    private readonly PascalPreparationCache _preparationCache;
    internal PascalBackgroundCall PrepareBackgroundCall(string selector)
    {
        var reference = PascalBackgroundReference.Parse(selector);
        // A rooted file is used as given. A relative file is tried under each root, then that
        // root's modules and data folders, in root order, with duplicates removed
        // case-insensitively.
        var resolved = Path.IsPathRooted(reference.File)
            ? [Path.GetFullPath(reference.File)]
            : _moduleRoots.SelectMany(root => new[]
            {
                Path.GetFullPath(Path.Combine(root, reference.File)),
                Path.GetFullPath(Path.Combine(root, "modules", reference.File)),
                Path.GetFullPath(Path.Combine(root, "data", reference.File)),
            }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string? path = null;
        foreach (var candidate in resolved)
        {
            // Skips UNC paths and any candidate not strictly inside a root, which also drops
            // rooted or ".."-escaping paths that leave every root.
            if (candidate.StartsWith(@"\\", StringComparison.Ordinal) ||
                !_moduleRoots.Any(root => candidate.StartsWith($"{Path.TrimEndingDirectorySeparator(root)}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))) continue;
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The candidate and its .mts sibling are checked with one shared seen set, before the
            // existence test.
            PascalSourceLoader.CheckReparse(candidate, seenPaths);
            PascalSourceLoader.CheckReparse(Path.ChangeExtension(candidate, ".mts"), seenPaths);
            // The first existing candidate wins, so earlier roots take precedence.
            if (Modules.ModuleFiles.Exists(candidate)) { path = candidate; break; }
        }
        if (path is null) throw PascalSourceCallReference.Failure("thread_source_missing", "Nie znaleziono pliku zadania w dozwolonych katalogach modułów.", reference.File);
        var prepared = Prepare(path, [reference.Hook]);
        // The script was prepared for this single hook. A missing signature is reported with a
        // code chosen from the search status, and the search result is attached to the diagnostic.
        if (!prepared.HookSignatures.ContainsKey(reference.Hook))
        {
            var search = prepared.DescribeHookSearch(reference.Hook);
            var (code, message) = search.Status switch
            {
                "incomplete-uses" => ("thread_incomplete_uses", "Nie można ustalić funkcji zadania: graf uses zawiera brakujące lub nieczytelne źródła."),
                "ambiguous" => ("thread_function_ambiguous", "Funkcja zadania jest niejednoznaczna w grafie uses; wskaż Unit.Function."),
                _ => ("thread_function_missing", "Nie znaleziono funkcji zadania w pełnym uses."),
            };
            throw new PascalRuntimeException([new PascalDiagnostic(
                code,
                message,
                0,
                0,
                reference.Hook,
                null,
                path) { SourceSearch = search }]);
        }
        if (!prepared.Analysis.IsSupported) throw new PascalRuntimeException(prepared.Analysis.Diagnostics);
        // Returns a new dictionary built from the prepared source hashes.
        return new PascalBackgroundCall(selector, path, reference.Hook, prepared, new Dictionary<string, string>(prepared.SourceHashes, StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// True only when native routine lookup is enabled and the diagnostic is the unsupported
    /// default parameter one.
    /// </summary>
    internal static bool IgnoredNativeDefault(PascalHostCapabilities? capabilities, PascalDiagnostic diagnostic) =>
        capabilities?.UseNativeRoutineLookup == true &&
        diagnostic.Code == "unsupported_default_parameter";
    internal object SourceMemoryStatistics => _preparationCache.Sources.Statistics;
    public PascalRuntime() : this(new PascalRuntimeOptions()) { }
    public PascalRuntime(PascalRuntimeOptions options) : this(options, new(options.SourceCache, options.SyntaxPersistence))
    {
    }

    private PascalRuntime(
        PascalRuntimeOptions options,
        PascalPreparationCache preparationCache)
    {
        ArgumentNullException.ThrowIfNull(options);
        _preparationCache = preparationCache;
        // Stays null when no capabilities were given; HasHostFunction then always returns false.
        _hostCapabilities = options.HostCapabilities?.Snapshot();
        // Blank roots are dropped and each remaining root is made absolute. A UNC root throws, and
        // the order is kept because lookups try roots in sequence.
        _moduleRoots = [.. options.ModuleRoots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(root =>
            {
                var full = Path.GetFullPath(root);
                return full.StartsWith(@"\\", StringComparison.Ordinal)
                    ? throw new ArgumentException("Katalogi modułów Pascal muszą być ścieżkami lokalnymi.")
                    : full;
            })];
    }

    /// <summary>
    /// Keeps the current roots and cache but swaps in the new capabilities.
    /// </summary>
    public PascalRuntime WithHostCapabilities(PascalHostCapabilities capabilities) =>
        new(new PascalRuntimeOptions
        {
            ModuleRoots = _moduleRoots,
            HostCapabilities = capabilities,
        }, _preparationCache);

    /// <summary>
    /// The root must equal an existing root, compared case-insensitively and ignoring a trailing
    /// separator. The new runtime sees only that root but shares capabilities and cache.
    /// </summary>
    internal PascalRuntime ForModuleRoot(string root)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!_moduleRoots.Any(existing =>
            Path.TrimEndingDirectorySeparator(existing).Equals(
                full,
                StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException(
                "Katalog nie należy do korzeni tego interpretera.",
                nameof(root));
        return new PascalRuntime(new PascalRuntimeOptions
        {
            ModuleRoots = [full],
            HostCapabilities = _hostCapabilities,
        }, _preparationCache);
    }

    public bool HasHostFunction(string name) => _hostCapabilities?.Function(name) is not null;

    public PascalAnalysis Analyze(string sourcePath, params string[] hookNames) =>
        Prepare(sourcePath, hookNames).Analysis;

    public PascalExecutionResult Execute(
        string sourcePath,
        string hookName,
        PascalExecutionContext context) =>
        Prepare(sourcePath, hookName).Execute(hookName, context, []);

    public PascalExecutionResult Execute(
        string sourcePath,
        string hookName,
        PascalExecutionContext context,
        params object[] arguments) =>
        Prepare(sourcePath, hookName).Execute(hookName, context, arguments);

    public PascalPreparedScript Prepare(string sourcePath, params string[] hookNames)
    {
        using var trace = Diagnostics.OperationTrace.Measure("pascal.prepare");
        // With no hooks given, the two save hooks are prepared.
        string[] hooks = hookNames.Length == 0
            ? ["fonsavebefore", "fonsaveafter"]
            : hookNames;
        return _preparationCache.Prepare(
            sourcePath,
            _moduleRoots,
            hooks,
            _hostCapabilities);
    }

    internal PascalPreparedScript? PrepareSharedLibrary(string hook) =>
        PrepareModuleScript("modules", "functions.pas", hook);

    internal PascalPreparedScript? PrepareModuleScript(
        string module,
        string file,
        string hook)
    {
        // Module and file must be bare names without directory parts or dot segments, so the path
        // cannot leave the root.
        if (module != Path.GetFileName(module) ||
            file != Path.GetFileName(file) ||
            module is "." or ".." ||
            file is "." or "..")
            throw new ArgumentException("Oczekiwano nazwy modułu i pliku skryptu.");
        // Returns null when no root contains the file; otherwise the first root that has it is
        // used.
        var path = _moduleRoots.Select(root => Path.Combine(root, module, file))
            .FirstOrDefault(Modules.ModuleFiles.Exists);
        return path is null ? null : Prepare(path, hook);
    }

    internal PascalPreparedScript PrepareInline(
        string relativeXmlPath,
        PascalInlineSource source,
        string[] hookNames)
    {
        // Falls back to the current directory when there are no roots. The combined path serves as
        // the cache selector for the inline source.
        var root = _moduleRoots.FirstOrDefault() ?? Directory.GetCurrentDirectory();
        var selector = Path.GetFullPath(Path.Combine(root, relativeXmlPath));
        return _preparationCache.Prepare(
            selector,
            _moduleRoots,
            hookNames,
            _hostCapabilities,
            inline: source);
    }

    public PascalPreparedScript PrepareFragment(
        string sourcePath,
        string unitName,
        params string[] hookNames)
    {
        // The unit name must be 1 to 100 ASCII letters, digits or underscores.
        if (unitName.Length is > 100 or 0 || !unitName.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            throw new ArgumentException("Invalid fragment unit");
        return _preparationCache.Prepare(
            sourcePath,
            _moduleRoots,
            hookNames,
            _hostCapabilities,
            unitName);
    }

    public PascalPreparedScript PrepareFragmentInContext(
        string sourcePath,
        string unitName,
        IReadOnlyList<string> contextSources,
        params string[] hookNames)
    {
        if (unitName.Length is > 100 or 0 || !unitName.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            throw new ArgumentException("Invalid fragment unit");
        // At most 64 context sources are allowed, and they are copied into an array for the cache.
        if (contextSources.Count > 64)
            throw new ArgumentException("Too many fragment context roots");
        return _preparationCache.Prepare(
            sourcePath,
            _moduleRoots,
            hookNames,
            _hostCapabilities,
            unitName,
            [.. contextSources]);
    }
}
