/*
 * Tracks the selected program and copies its module set into the shared IConfiguration, so both
 * instance queries and the static helpers that read configuration see the same scope. Selecting is
 * split into two steps: PrepareSelection does the catalog lookups and builds restrictions up
 * front, then returns an action that applies all state under one lock. Module, table, and bookmark
 * checks consult the selected members and restrictions. While selection is disabled, these checks
 * allow everything.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Programs;

public sealed class ProgramSelection(
    IConfiguration configuration,
    ProgramCatalog catalog)
{
    private readonly IConfiguration configuration = configuration;
    private readonly ProgramCatalog catalog = catalog;
    /// <summary>
    /// The lock is the configuration instance itself, which the static helpers also lock, so they
    /// never observe half-written selection keys when given the same instance.
    /// </summary>
    private readonly object _gate = configuration;
    private HashSet<string> _members = new(StringComparer.OrdinalIgnoreCase);
    private LegacyProgram? _current;
    /// <summary>
    /// Stays null until the first selection, which is why the checks below test it for null.
    /// </summary>
    private LegacyRestrictions _restrictions = default!;

    public bool Enabled => catalog.Enabled;
    public int? SelectedId
    {
        get
        {
            lock (_gate)
                return _current?.Id;
        }
    }

    public LegacyProgram? Current
    {
        get
        {
            lock (_gate)
                return _current;
        }
    }

    public LegacyRestrictions Restrictions
    {
        get
        {
            lock (_gate)
                return _restrictions;
        }
    }

    public ProgramChoices Choices()
    {
        return new ProgramChoices(Enabled, SelectedId,
            catalog.Programs.Select(catalog.Choice).ToArray(), catalog.Diagnostics);
    }

    internal LegacyProgram Validate(int id) => catalog.Get(id);

    public void RequireSelected()
    {
        // Throws 409 only when selection is enabled and nothing has been selected yet.
        if (Enabled && SelectedId is null)
            throw new ApiException(409, "program_selection_required",
                "Wybierz program przed połączeniem z bazą danych.");
    }

    public LegacyProgram Select(int id)
    {
        return PrepareSelection(id)();
    }

    /// <summary>
    /// Lookups and restriction building run outside the lock, so any exception they raise happens
    /// before any shared state changes; the caller decides when to run the returned action.
    /// </summary>
    internal Func<LegacyProgram> PrepareSelection(int id)
    {
        var program = catalog.Get(id);
        var modules = catalog.ModuleNames(program);
        // Hidden modules that the program itself lists in Modules are not passed on as hidden.
        var hiddenModules = catalog.HiddenModulesFor(program)
            .Except(program.Modules, StringComparer.OrdinalIgnoreCase);
        var restrictions = LegacyRestrictions.ForConfiguration(
            configuration, id, hiddenModules);
        // Metadata is serialized with an empty Modules list; the global and hidden lists are still
        // included.
        var scopedProgram = JsonSerializer.Serialize(program with { Modules = [] });
        var members = modules.ToHashSet(StringComparer.OrdinalIgnoreCase);

        return () =>
        {
            lock (_gate)
            {
                // Clears the previous program's flags by setting them to null; otherwise modules
                // of the earlier selection would still read as "true".
                foreach (var module in configuration.GetSection("ProgramSelectionModules")
                    .GetChildren())
                    configuration[module.Path] = null;
                foreach (var module in modules)
                    configuration["ProgramSelectionModules:" + module] = "true";
                configuration["SelectedProgramId"] =
                    program.Id.ToString(CultureInfo.InvariantCulture);
                configuration["SelectedProgramMetadata"] = scopedProgram;
                // Fields are swapped only after the configuration writes, all inside the same
                // lock.
                _current = program;
                _members = members;
                _restrictions = restrictions;
            }
            return program;
        };
    }

    public bool ContainsModule(string module)
    {
        lock (_gate)
            return !Enabled || _members.Contains(module);
    }

    public bool AllowsModule(string module, LicenseStatus license, bool visibleOnly = false)
    {
        lock (_gate)
        {
            if (!Enabled)
                return true;
            // A module must be a member and allowed under "module"; with visibleOnly it must also
            // not be allowed under "modulehidden".
            return _restrictions is not null
                && _members.Contains(module)
                && _restrictions.Allows("module", module, license)
                && (!visibleOnly
                    || !_restrictions.Allows("modulehidden", module, license));
        }
    }

    public bool AllowsTable(string table, LicenseStatus license)
    {
        lock (_gate)
            return !Enabled
                || _restrictions?.Allows("table", table, license) == true;
    }

    public void RequireBookmark(SourceBookmark bookmark, LicenseStatus license)
    {
        lock (_gate)
        {
            // Only an explicit false throws; with no restrictions yet, the bookmark passes.
            if (_restrictions?.AllowsBookmark(bookmark, license) == false)
                throw new ApiException(403, "bookmark_restricted",
                    "Licencja wybranego programu nie udostępnia tej zakładki lub pozycji menu.");
        }
    }

    public IReadOnlyList<string> SchemaModules(LicenseStatus license)
    {
        lock (_gate)
        {
            if (_current is null)
                return [];
            // Calling AllowsModule while holding the lock is fine because Monitor locks are
            // reentrant.
            return catalog.ModuleNames(_current)
                .Where(module => AllowsModule(module, license))
                .ToArray();
        }
    }

    public SelectedProgram Describe(LicenseStatus license)
    {
        lock (_gate)
        {
            RequireSelected();
            var program = _current
                ?? throw new ApiException(409, "program_selection_required", "Wybierz program.");
            // If MergedModulesPath is unset, the config.xml check falls back to the relative path
            // module/config.xml.
            var merged = configuration["MergedModulesPath"] ?? "";
            var modules = catalog.ModuleNames(program).Select(module =>
                new ProgramModule(module,
                    program.Modules.Contains(module, StringComparer.OrdinalIgnoreCase),
                    catalog.GlobalModulesFor(program).Contains(module, StringComparer.OrdinalIgnoreCase),
                    catalog.HiddenModulesFor(program).Contains(module, StringComparer.OrdinalIgnoreCase),
                    ModuleFiles.Exists(Path.Combine(merged, module, "config.xml")),
                    AllowsModule(module, license),
                    AllowsModule(module, license, true))).ToArray();
            return new SelectedProgram(program.Id, catalog.Choice(program), modules,
                _restrictions?.Count ?? 0);
        }
    }

    /// <summary>
    /// Selection is on by default when the key is missing, but it only takes effect when an ini
    /// path is configured.
    /// </summary>
    private static bool WaitingForProgram(IConfiguration configuration) =>
        configuration.GetValue("ProgramSelectionEnabled", true)
        && !string.IsNullOrWhiteSpace(configuration["LegacyProgramIniPath"]);

    internal static bool HasModuleScope(IConfiguration configuration) =>
        configuration["SelectedProgramId"] is not null
        || WaitingForProgram(configuration);

    /// <summary>
    /// Before any selection, this returns true only if the app is not waiting for one, so while
    /// waiting every module reads false; after a selection, only modules flagged "true" count.
    /// </summary>
    public static bool ConfiguredModule(IConfiguration configuration, string module)
    {
        lock (configuration)
        return configuration["SelectedProgramId"] is null
            ? !WaitingForProgram(configuration)
            : configuration["ProgramSelectionModules:" + module] == "true";
    }

    /// <summary>
    /// Without a module scope, every subdirectory of root is returned; with one, only the selected
    /// modules plus commonResources are returned, and while waiting that means only
    /// commonResources.
    /// </summary>
    internal static IEnumerable<string> ModuleDirectories(
        IConfiguration configuration,
        string root,
        params string[] commonResources)
    {
        string[] modules;
        lock (configuration)
        {
            if (!HasModuleScope(configuration))
                return Directory.EnumerateDirectories(root);
            var programModules = configuration["SelectedProgramId"] is not null
                ? configuration.GetSection("ProgramSelectionModules")
                    .GetChildren()
                    .Where(entry => entry.Value == "true"
                        && entry.Key.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                    .Select(entry => entry.Key)
                : [];
            modules = programModules.Concat(commonResources)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        // Paths are combined after the lock is released, using the copied array; Directory.Exists
        // runs lazily as the result is enumerated.
        return modules.Select(name => Path.Combine(root, name))
            .Where(Directory.Exists);
    }
}
