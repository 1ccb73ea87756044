/*
 * Runs Pascal lifecycle hooks from module source files found under configured roots, turning most
 * outcomes of a run into a ModuleLifecycleResult status instead of an exception. The public
 * Execute overloads map a lifecycle event to a fixed file and hook name and funnel into
 * ExecuteOwnedAsync. That method validates names, checks program selection, finds the first root
 * holding the file, prepares the script under the given host capabilities, checks the hook's
 * argument contract and only then runs it. List preparation and source hashing reuse the same root
 * search. Roots, runtime and optional program selection are fixed at construction and shared by
 * every call.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Modules;

/** Native-only owner of versioned Modules startup lifecycle hooks. */
public sealed class ModuleStartupRuntime {
    /// <summary>
    /// Normalized search roots in configuration order, Merged, then Legacy, then
    /// LegacyScriptFallback; each file lookup takes the first root that has the file.
    /// </summary>
    private readonly string[] _roots;
    private readonly PascalRuntime _runtime;
    /// <summary>
    /// When null, the selection call and the module membership check in ExecuteOwnedAsync are both
    /// skipped.
    /// </summary>
    private readonly ProgramSelection? _programs;

    /** Optional program guard makes module access explicit; root-only tools stay available. */
    public ModuleStartupRuntime(IConfiguration configuration, PascalRuntime runtime, ProgramSelection? programs = null) {
        _programs = programs;
        // Blank settings are dropped and duplicates that differ only in case collapse; LocalPath
        // throws ArgumentException here if a configured root is a network path or passes through a
        // reparse point.
        _roots = new[] { configuration["MergedModulesPath"], configuration["LegacyModulesPath"], configuration["LegacyScriptFallbackPath"] }
            .Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => LocalPath(path!)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _runtime = runtime;
    }

    public ModuleLifecycleResult Execute(ModuleLifecycleEvent operation, PascalExecutionContext context, params object[] legacyArguments) => Execute(operation, context, PrimitiveCapabilities, legacyArguments);
    /// <summary>
    /// Blocks the caller until the asynchronous run completes.
    /// </summary>
    public ModuleLifecycleResult Execute(ModuleLifecycleEvent operation, PascalExecutionContext context, PascalHostCapabilities capabilities, params object[] legacyArguments) => ExecuteAsync(operation, context, capabilities, legacyArguments).GetAwaiter().GetResult();
    public Task<ModuleLifecycleResult> ExecuteAsync(ModuleLifecycleEvent operation, PascalExecutionContext context, PascalHostCapabilities capabilities, params object[] legacyArguments) {
        // Hook runs outside ExecuteOwnedAsync's try block, so an unmapped event surfaces as
        // ArgumentOutOfRangeException rather than as a result status.
        var (file, hook) = Hook(operation);
        return ExecuteOwnedAsync("modules", file, hook, context, capabilities, legacyArguments);
    }
    /** Settings resolves a bounded persisted allow-list before Pascal may supply executable strings. */
    internal Task<ModuleLifecycleResult> ExecuteSettingsAsync(ModuleLifecycleEvent operation, PascalExecutionContext context, PascalHostCapabilities capabilities, Action<IReadOnlyDictionary<string, string>> prepared, object[] arguments) { var (file, hook) = Hook(operation); return ExecuteOwnedAsync("modules", file, hook, context, capabilities, arguments, prepared); }
    /// <summary>
    /// Each event maps to one Pascal file under the "modules" folder and the hook name looked up in
    /// it; several events share system.pas.
    /// </summary>
    private static (string File, string Hook) Hook(ModuleLifecycleEvent operation) => operation switch {
        ModuleLifecycleEvent.CanOpenDatabase => ("databases.pas", "CanOpenDatabase"), ModuleLifecycleEvent.BeforeOpenDatabase => ("system.pas", "fbeforeopendatabase"), ModuleLifecycleEvent.OpenDatabase => ("system.pas", "fopendatabase"),
        ModuleLifecycleEvent.CloseDatabase => ("system.pas", "fonclosedatabase"), ModuleLifecycleEvent.BeforeBackup => ("system.pas", "fonbeforebackup"), ModuleLifecycleEvent.OnException => ("system.pas", "fonexception"), ModuleLifecycleEvent.Cron => ("cron.pas", "cron"), ModuleLifecycleEvent.ButtonRefresh => ("refresh.pas", "buttonrefresh"), ModuleLifecycleEvent.QuickMaintenance => ("konserwacja.pas", "szybkakonserwacja"), ModuleLifecycleEvent.MaintenanceSave => ("konserwacja.pas", "fonsavebefore"), _ => throw new System.ArgumentOutOfRangeException(nameof(operation)) };
    /** Exposed so native callers can prove an operator-approved hook still matches the reviewed source. */
    internal IReadOnlyDictionary<string, string> LifecycleSourceHashes(ModuleLifecycleEvent operation, PascalHostCapabilities capabilities) { var (file, hook) = Hook(operation); var path = _roots.Select(root => Path.Combine(root, "modules", file)).FirstOrDefault(path => PascalSourceLoader.ResourceExists(Path.ChangeExtension(path, ".mts")) || PascalSourceLoader.ResourceExists(path)); return path == null ? new Dictionary<string, string>() : _runtime.WithHostCapabilities(capabilities).Prepare(LocalPath(path), new[] { hook }).SourceHashes; }

    /** Execute the root-module list refresh hook without invoking unrelated startup hooks. */
    public ModuleLifecycleResult ExecuteListRefresh(string module, string file, PascalExecutionContext context, PascalHostCapabilities? capabilities = null) => ExecuteOwned(module, file, "fonrefresh", context, capabilities ?? PrimitiveCapabilities, ["false"]);

    /** Prepare a native list refresh under the host widget/view contract. */
    public PascalPreparedScript PrepareList(string module, string file, params string[] hooks) => PrepareList(module, file, NavigationPascalHost.Capabilities, hooks);
    /// <summary>
    /// Uses the same name validation and root search as ExecuteOwnedAsync, but throws instead of
    /// reporting: ArgumentException for bad names, PascalRuntimeException when no root has the
    /// file.
    /// </summary>
    internal PascalPreparedScript PrepareList(string module, string file, PascalHostCapabilities capabilities, params string[] hooks) { if (!FormCatalog.ValidIdentifier(module) || !file.EndsWith(".pas", StringComparison.OrdinalIgnoreCase) || !FormCatalog.ValidIdentifier(file[..^4]) || Path.GetFileName(file) != file) throw new ArgumentException("Niepoprawne źródło listy."); var path = _roots.Select(root => Path.Combine(root, module, file)).FirstOrDefault(path => PascalSourceLoader.ResourceExists(Path.ChangeExtension(path, ".mts")) || PascalSourceLoader.ResourceExists(path)) ?? throw new PascalRuntimeException([new PascalDiagnostic("source_missing", "Brak pliku: " + module + "/" + file)]); return _runtime.WithHostCapabilities(capabilities).Prepare(LocalPath(path), hooks); }
    /** Tableview deletes consume declared plugin records, never a second host-discovered path set. */
    internal SourceRecordPluginPlan PrepareDeletePlugins(string root, string table) => SourceRecordPlugins.ReadDelete(root, table, _runtime.ForModuleRoot(root).WithHostCapabilities(NavigationPascalHost.Capabilities));

    /// <summary>
    /// Synchronous wrapper used by ExecuteListRefresh.
    /// </summary>
    private ModuleLifecycleResult ExecuteOwned(string module, string file, string hook, PascalExecutionContext context, PascalHostCapabilities capabilities, object[] arguments) =>
        ExecuteOwnedAsync(module, file, hook, context, capabilities, arguments).GetAwaiter().GetResult();

    private async Task<ModuleLifecycleResult> ExecuteOwnedAsync(string module, string file, string hook, PascalExecutionContext context, PascalHostCapabilities capabilities, object[] arguments, Action<IReadOnlyDictionary<string, string>>? prepared = null) {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(capabilities);
        // Rejects names that are not plain identifiers or that contain directory parts, so the
        // combined path stays root/module/file. For example, "lists.pas" passes, while "../x.pas"
        // fails.
        if (!FormCatalog.ValidIdentifier(module) || !file.EndsWith(".pas", StringComparison.OrdinalIgnoreCase) || !FormCatalog.ValidIdentifier(file[..^4]) || Path.GetFileName(file) != file)
            throw new ArgumentException("Zdarzenie modułu wymaga serwerowej nazwy modułu i pliku Pascal.");
        _programs?.RequireSelected();
        var logical = module + "/" + file;
        // With selection enabled, a module outside the selected program is reported as missing
        // before any file is touched.
        if (_programs?.Enabled == true && !_programs.ContainsModule(module)) return Report("missing", logical, hook, [new PascalDiagnostic("module_not_selected", "Moduł zdarzenia nie należy do wybranego programu.", 0, 0, hook)]);
        // Only messages added after this offset belong to this run, so earlier messages in a
        // shared context are left out of the result.
        var messageOffset = context.Messages.Count;
        try {
            // A file counts as present if either its .mts sibling or the .pas itself exists.
            var path = _roots.Select(root => Path.Combine(root, module, file)).FirstOrDefault(path => PascalSourceLoader.ResourceExists(Path.ChangeExtension(path, ".mts")) || PascalSourceLoader.ResourceExists(path));
            if (path == null)
                return Report("missing", logical, hook, [new PascalDiagnostic("source_missing", "Brak pliku: " + logical, 0, 0, hook)]);
            // Called only for its checks; a rejection raises ArgumentException, which the filter
            // at the end turns into source_unavailable.
            LocalPath(path);
            var script = _runtime.WithHostCapabilities(capabilities).Prepare(path, hook);
            // A missing hook means "hook_absent" only when the script is otherwise supported;
            // otherwise the analysis diagnostics explain the failure.
            if (!script.HookSignatures.TryGetValue(hook, out var hookSignature))
                return script.Analysis.IsSupported ? Report("hook_absent", logical, hook, [])
                    : Report("unsupported", logical, hook, script.Analysis.Diagnostics);
            if (!script.Analysis.IsSupported)
                return Report("unsupported", logical, hook, script.Analysis.Diagnostics);
            // fonbeforebackup is the one hook taking integer parameters; every other hook expects
            // only string parameters.
            var backupLifecycle = hook.Equals("fonbeforebackup", StringComparison.OrdinalIgnoreCase);
            /** Preserve old lifecycle signatures, but reject lossy compatibility calls in one arity branch. */
            if (hookSignature.ArgumentCount > 4 || hookSignature.Parameters.Any(parameter => parameter.ByReference || !parameter.Type.Equals(backupLifecycle ? "integer" : "string", StringComparison.OrdinalIgnoreCase)) || ((backupLifecycle || hook.Equals("fonexception", StringComparison.OrdinalIgnoreCase)) && hookSignature.ArgumentCount != 1) || arguments.Length > 4)
                return Report("unsupported", logical, hook, [new PascalDiagnostic("lifecycle_arguments", "Zdarzenie wymaga nieobsługiwanego kontraktu argumentów starego hosta.", 0, 0, hook, hookSignature.UnitName)]);
            // Pads missing arguments with empty strings and drops extras. For example, three
            // declared parameters with arguments ["false"] become ["false", "", ""].
            var given = Enumerable.Range(0, hookSignature.ArgumentCount).Select(index => index < arguments.Length ? arguments[index] : "").ToArray();
            // Padding uses strings, so a backup hook called without an argument fails here instead
            // of receiving a non-number.
            if (given.Any(value => backupLifecycle ? value is not (int or long or decimal) : value is not string))
                return Report("unsupported", logical, hook, [new PascalDiagnostic("lifecycle_arguments", "Parametry zdarzenia modułu muszą być tekstami przypisanymi przez hosta.", 0, 0, hook)]);
            // Source hashes are handed out only after every contract check passes and before the
            // hook runs.
            prepared?.Invoke(script.SourceHashes);
            var result = await script.ExecuteAsync(hook, context, given).ConfigureAwait(false);
            // The result carries the hook's return value and the messages it emitted.
            return new("executed", logical, hook, result.Result, [], context.Messages.Skip(messageOffset).ToArray());
        } catch (PascalRuntimeException runtime) {
            // Messages written before the failure are kept alongside the runtime diagnostics.
            return Report("unsupported", logical, hook, runtime.Diagnostics, context.Messages.Skip(messageOffset).ToArray());
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) {
            // Read, permission and path-rule failures share one diagnostic and return no messages.
            return Report("unsupported", logical, hook, [new PascalDiagnostic("source_unavailable", "Nie można bezpiecznie odczytać źródeł zdarzenia modułu.", 0, 0, hook)]);
        }
    }

    /// <summary>
    /// Non-executed results always have an empty return value and default to no messages.
    /// </summary>
    private static ModuleLifecycleResult Report(string status, string source, string hook, IReadOnlyList<PascalDiagnostic> diagnostics, IReadOnlyList<PascalMessage>? messages = null) => new(status, source, hook, "", diagnostics, messages ?? []);
    private static string LocalPath(string path) {
        var full = Path.GetFullPath(path);
        // Rejects UNC-style paths in either slash form.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal))
            throw new ArgumentException("Źródła zdarzeń modułów muszą być lokalne.");
        // Walks from the file up to the drive root, for example C:\a\b\c.pas, C:\a\b, C:\a, C:\.
        // Any existing level that is a reparse point rejects the path; the loop ends when
        // GetDirectoryName returns null at the root.
        for (var current = full; current != null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new ArgumentException("Źródła zdarzeń modułów nie mogą korzystać z dowiązań.");
        // Returns the absolute path, so callers that use the return value compare and load
        // normalized paths.
        return full;
    }

    /** Shared primitive capabilities for callers that need only completed editor lifecycle hooks. */
    public static PascalHostCapabilities PrimitiveCapabilities { get; } = new() {
        UseNativeNilConversions = true, ValueTypeAliases = PascalNativeTypes.ValueAliases, UseNativeVariantParameters = true, UseNativeGlobalLookup = true, UseNativeLocalParameterShadowing = true, UseOleVariantOperators = true, UseTypedExceptionHandlers = true };
}
