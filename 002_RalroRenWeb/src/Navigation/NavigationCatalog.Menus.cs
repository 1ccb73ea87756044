/*
 * Builds the navigation catalog from each module's XML source: for every module directory it reads
 * menu.xml, or config.xml when that is absent, turns each menu and its items into NavigationMenu
 * and NavigationItem records, and collects the global shortcuts and per-module diagnostics. Parsed
 * menus are memoised per source file by content fingerprint. A program switch, an artifact cache
 * generation change or Invalidate drops the assembled list, and everything under _gate is rebuilt
 * on the next read. Two menus that modules do not declare, system logs and mass SMS, are
 * synthesised from config.xml. The Current* methods bypass the cache and re-read XML from disk so
 * callers can revalidate an item or shortcut before acting on it.
 */
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;
using System.Text;

namespace RalroRen.Web.Navigation;

public sealed class NavigationCatalog
{
    /// <summary>
    /// Read for MergedModulesPath, the root that holds module directories, and for
    /// SelectedProgramId, whose change invalidates the cached menus.
    /// </summary>
    private readonly IConfiguration configuration;
    /// <summary>
    /// Only used through null-conditional calls, so when no journal is supplied exceptions are
    /// simply not recorded.
    /// </summary>
    private readonly ErrorJournal errors;
    /// <summary>
    /// When present, module membership is decided by its ContainsModule; when null,
    /// ProgramSelection.ConfiguredModule checks the configuration instead.
    /// </summary>
    private readonly ProgramSelection? programs;
    /// <summary>
    /// When null, the per-file memo is always used. When disabled, the memo is skipped and every
    /// ReadMenus call discards the cached list. A change in its Generation clears both caches.
    /// </summary>
    private readonly SourceArtifactCache? artifacts;
    /// <summary>
    /// Only PrepareAsync uses this, to time its background warm-up.
    /// </summary>
    private readonly OperationTimings? timings;
    /// <summary>
    /// These names identify the two synthetic menus that CurrentMenu and Load build from config.xml
    /// rather than from a declared &lt;menu&gt; element.
    /// </summary>
    private const string SystemModule = "00_system";
    private const string SystemLogsMenu = "system_logs";
    private const string MailModule = "01_poczta";
    private const string MassSmsMenu = "mass_sms";
    private const string MassSmsList = "list_dk_massms";
    private const string MassSmsCaption = "Masowa Korespondencja - SMS";
    /// <summary>Transport of fields declared with a blob type: their bytes are read back as text.</summary>
    internal const string BinaryTransport = "binary";
    /// <summary>
    /// Guards _programId, _menus, _globalShortcuts, _diagnostics, _moduleMenus and
    /// _cacheGeneration. ReadMenus, Invalidate and GlobalShortcuts take it, and Load runs only
    /// while it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last SelectedProgramId seen by ReadMenus; a different value clears _menus so menus of
    /// another program are never returned.
    /// </summary>
    private string? _programId;
    /// <summary>
    /// Sorted result of the last accepted Load; null means the next read rebuilds. PrepareAsync
    /// reads it with Volatile.Read outside the lock as a cheap early exit.
    /// </summary>
    private IReadOnlyList<NavigationMenu>? _menus;
    private IReadOnlyList<SourceGlobalShortcut> _globalShortcuts = Array.Empty<SourceGlobalShortcut>();
    private IReadOnlyList<NavigationDiagnostic> _diagnostics = Array.Empty<NavigationDiagnostic>();
    /// <summary>
    /// Memo keyed by source file path, compared case-insensitively. A file whose verified
    /// fingerprint still equals the stored Hash reuses its menus and shortcuts without parsing.
    /// Load bounds it to 64 entries and 16,000,000 total bytes.
    /// </summary>
    private readonly Dictionary<string, ModuleMemo> _moduleMenus = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot of artifacts.Generation taken when the caches were last valid; a mismatch in
    /// ReadMenus means artifacts changed and cached parses must go.
    /// </summary>
    private long _cacheGeneration;
    private readonly object _prepareGate = new();
    /// <summary>
    /// The background warm-up task, shared so concurrent PrepareAsync callers wait on one run
    /// instead of starting several.
    /// </summary>
    private Task? _preparation;

    /// <summary>
    /// Snapshotting the artifact generation here keeps the first ReadMenus from treating an
    /// untouched cache as stale.
    /// </summary>
    public NavigationCatalog(IConfiguration configuration, ErrorJournal? errors, ProgramSelection? programs, SourceArtifactCache? artifacts, OperationTimings? timings)
    {
        this.configuration = configuration;
        this.errors = errors!;
        this.programs = programs;
        this.artifacts = artifacts;
        this.timings = timings;
        _cacheGeneration = artifacts?.Generation ?? 0;
    }

    public NavigationCatalog(IConfiguration configuration, ErrorJournal? errors = null, ProgramSelection? programs = null) : this(configuration, errors, programs, null, null)
    {
    }
    public NavigationCatalog(IConfiguration configuration, ErrorJournal? errors, ProgramSelection? programs, SourceArtifactCache? artifacts) : this(configuration, errors, programs, artifacts, null)
    {
    }
    /// <summary>
    /// Returns a completed task when artifacts are disabled, when program selection is enabled but
    /// no program is chosen, or when menus are already cached. Otherwise it returns the
    /// still-running warm-up, or starts a new one. The warm-up calls ReadMenus(false), so errors
    /// are not recorded and its result is only kept if no diagnostics came up. Any exception is
    /// swallowed, so the returned task never faults.
    /// </summary>
    public Task PrepareAsync()
    {
        if (artifacts?.Enabled == false || programs is { Enabled: true, SelectedId: null } || Volatile.Read(ref _menus) is not null) return Task.CompletedTask;
        lock (_prepareGate)
        {
            if (_preparation is { IsCompleted: false }) return _preparation;
            // Suppressing flow keeps the caller's ExecutionContext, including AsyncLocal values,
            // from being captured by the background task.
            using var _ = System.Threading.ExecutionContext.SuppressFlow();
            return _preparation = Task.Run(() =>
            {
                try
                {
                    // Re-checked inside the task because artifacts may have been disabled between
                    // scheduling and execution.
                    if (artifacts?.Enabled == false) return;
                    using var trace = timings is null ? null : new OperationTrace(timings, "navigation.prepare-sources", null);
                    ReadMenus(false);
                }
                catch (Exception)
                {
                }
            });
        }
    }

    /// <summary>
    /// Only the assembled list and its diagnostics are dropped; the per-file memo stays, so the
    /// next read re-verifies each file but still skips parsing for files whose fingerprint is
    /// unchanged.
    /// </summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            _menus = null;
            _diagnostics = Array.Empty<NavigationDiagnostic>();
        }
    }

    /// <summary>
    /// Passes reportErrors true, so any source failure is journaled and the result is cached even
    /// when diagnostics exist.
    /// </summary>
    public IReadOnlyList<NavigationMenu> Menus() => ReadMenus(true);

    /// <summary>
    /// The lock spans both the load and the read of _globalShortcuts, so the returned shortcuts
    /// come from the same Load as the cached menus; Monitor is reentrant, so ReadMenus taking _gate
    /// again is fine.
    /// </summary>
    public IReadOnlyList<SourceGlobalShortcut> GlobalShortcuts()
    {
        lock (_gate)
        {
            ReadMenus(true);
            return _globalShortcuts;
        }
    }

    /// <summary>
    /// Validates a shortcut key against the current XML before it is used. An empty key or one
    /// longer than 300 characters gives 400. Zero or several cached matches give 404, and a module
    /// outside the program gives 403. The module's menu.xml, or config.xml, is then re-parsed. The
    /// shortcut must still be unique and keep the same Shortcut and Action, otherwise 409. The
    /// freshly read record is returned, not the cached one.
    /// </summary>
    internal SourceGlobalShortcut CurrentGlobalShortcut(string key)
    {
        if (string.IsNullOrEmpty(key) || key.Length > 300)
            throw new ApiException(400, "global_shortcut_invalid", "Niepoprawny identyfikator skrótu menu.");
        // Take(2) is enough to tell one match from many without scanning every shortcut.
        var matches = GlobalShortcuts().Where(item => item.Key == key).Take(2).ToArray();
        if (matches.Length != 1)
            throw new ApiException(404, "global_shortcut_missing", "Skrót menu nie jest już dostępny lub jest niejednoznaczny. Odśwież listę.");
        var captured = matches[0];
        if (!(programs?.ContainsModule(captured.Module) ?? ProgramSelection.ConfiguredModule(configuration, captured.Module)))
            throw new ApiException(403, "global_shortcut_denied", "Wybrany program nie udostępnia skrótu menu.");
        var moduleDirectory = Path.Combine(configuration["MergedModulesPath"]!, captured.Module);
        var source = Path.Combine(moduleDirectory, "menu.xml");
        if (!ModuleFiles.Exists(source)) source = Path.Combine(moduleDirectory, "config.xml");
        var revalidated = SourceGlobalShortcuts.Read(ModuleFiles.ReadXml(source), captured.Module, captured.Source).Where(item => item.Key == key).Take(2).ToArray();
        if (revalidated.Length != 1 || revalidated[0].Shortcut != captured.Shortcut || revalidated[0].Action != captured.Action)
            throw new ApiException(409, "global_shortcut_changed", "Definicja skrótu menu zmieniła się. Odśwież listę.");
        return revalidated[0];
    }

    /// <summary>
    /// Order matters. A program change clears the list first. An artifact generation change or
    /// disabled artifacts then also clears the memo. Only after both checks can a cached list be
    /// returned. With artifacts disabled the list is cleared on every call, so each read rebuilds.
    /// </summary>
    private IReadOnlyList<NavigationMenu> ReadMenus(bool reportErrors)
    {
        lock (_gate)
        {
            var selectedProgram = configuration["SelectedProgramId"];
            if (_programId != selectedProgram) { _programId = selectedProgram; _menus = null; }
            if (artifacts is not null && (_cacheGeneration != artifacts.Generation || !artifacts.Enabled))
            {
                _menus = null;
                _moduleMenus.Clear();
                _cacheGeneration = artifacts.Generation;
            }
            if (_menus is not null) return _menus;
            var result = Load(reportErrors);
            // A run without error reporting that produced diagnostics is not cached, so the next
            // Menus() call loads again and journals those failures.
            if (reportErrors || _diagnostics.Count == 0) _menus = result;
            return result;
        }
    }

    /// <summary>
    /// Menus() guarantees a load has run; the returned list is whatever the most recent Load
    /// stored.
    /// </summary>
    public IReadOnlyList<NavigationDiagnostic> Diagnostics()
    {
        Menus();
        return _diagnostics;
    }

    /// <summary>
    /// Works on the cached catalog. The module must belong to the program, otherwise 404. Load has
    /// already removed duplicated module and menu pairs, so SingleOrDefault sees at most one menu.
    /// Items are searched through the whole child tree: none gives 404 and two or more give 422. A
    /// resource-planner item is refused with 422 because it has its own view.
    /// </summary>
    public NavigationItem Get(string module, string menu, string item)
    {
        RequireProgramModule(module);
        var selected = Menus().SingleOrDefault(m => m.Module == module && m.Name == menu)
            ?? throw new ApiException(404, "navigation_menu_missing", "Nie znaleziono menu w źródłowym XML.");
        var matched = Descendants(selected.Items).Where(i => i.Name == item).Take(2).ToArray();
        if (matched.Length != 1) throw new ApiException(matched.Length == 0 ? 404 : 422, matched.Length == 0 ? "navigation_item_missing" : "navigation_item_ambiguous", "Pozycja menu nie istnieje lub jej nazwa jest niejednoznaczna w XML.");
        if (matched[0].ViewKind == "resource-planner") throw new ApiException(422, "resource_planner_route", "Planer zasobów wymaga swojego widoku, a nie odczytu zwykłej listy.");
        return matched[0];
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is either the same instance, or a 64-character
    /// fingerprint, the length of a SHA-256 hex string, equal on both sides together with equal
    /// module, menu and name. A missing or shorter captured fingerprint only passes on reference
    /// equality.
    /// </summary>
    internal static bool SameSource(NavigationItem captured, NavigationItem current) =>
        ReferenceEquals(captured, current) || captured.SourceFingerprint is { Length: 64 }
            && captured.SourceFingerprint == current.SourceFingerprint
            && captured.Module == current.Module && captured.Menu == current.Menu && captured.Name == current.Name;

    /// <summary>
    /// Reads the item afresh from disk via CurrentElement instead of the cache, so the result
    /// reflects the XML as it is now.
    /// </summary>
    internal NavigationItem GetCurrent(string module, string menu, string item)
    {
        var element = CurrentElement(module, menu, item);
        return ReadCurrentItem(module, menu, element);
    }

    /// <summary>
    /// The caption comes from the nearest enclosing &lt;menu&gt;, falling back to the menu name.
    /// Whatever SourceDashboard.Identity returns for the element is passed as identity, and
    /// ReadItem prefers it over the name attribute when it is not null.
    /// </summary>
    internal static NavigationItem ReadCurrentItem(string module, string menu, XElement element) =>
        ReadItem(module, menu, (string?)element.Ancestors("menu").First().Attribute("caption") ?? menu, element, SourceDashboard.Identity(element));

    /// <summary>
    /// Flattens the menu's item tree depth-first and matches on MenuItemName. For names starting
    /// "__dashboard_" it also matches dashboard lists by their identity. Missing and ambiguous
    /// items both give 422 here, unlike Get, which separates them.
    /// </summary>
    internal XElement CurrentElement(string module, string menu, string item)
    {
        var selected = CurrentMenu(module, menu);
        var visited = MenuItems(selected.Elements("item")).ToArray();
        var matches = visited.Where(element => MenuItemName(element) == item);
        if (item.StartsWith("__dashboard_", StringComparison.Ordinal))
            matches = matches.Concat(visited.SelectMany(SourceDashboard.Lists).Where(list => SourceDashboard.Identity(list) == item));
        var matched = matches.Take(2).ToArray();
        if (matched.Length != 1) throw new ApiException(422, "navigation_item_ambiguous", "Źródłowa pozycja nie istnieje lub jest niejednoznaczna.");
        return matched[0];
    }

    internal SourceResourcePlannerDefinition CurrentResourcePlanner(string module, string menu, string name) =>
        SourceResourcePlannerDefinition.Read(module, menu, CurrentResourcePlannerElement(module, menu, name));

    /// <summary>
    /// Only direct &lt;planner&gt; children of the menu are considered, matched by their name
    /// attribute; there must be exactly one.
    /// </summary>
    internal XElement CurrentResourcePlannerElement(string module, string menu, string name)
    {
        var matches = CurrentMenu(module, menu).Elements("planner").Where(node => (string?)node.Attribute("name") == name).Take(2).ToArray();
        if (matches.Length != 1) throw new ApiException(422, "resource_planner_missing", "Planer zasobów nie istnieje lub jego nazwa jest niejednoznaczna.");
        return matches[0];
    }

    /// <summary>
    /// Checks the identifier first (400), then program membership (404). The mass SMS and system
    /// logs menus are rebuilt from config.xml, since no source declares them as &lt;menu&gt;. Any
    /// other menu is looked up in menu.xml, or config.xml when that is absent, and must match
    /// exactly one accepted menu element (422 otherwise).
    /// </summary>
    private XElement CurrentMenu(string module, string menu)
    {
        if (!FormCatalog.ValidIdentifier(module)) throw new ApiException(400, "navigation_module_invalid", "Niepoprawny moduł.");
        RequireProgramModule(module);
        var moduleDirectory = Path.Combine(configuration["MergedModulesPath"]!, module);
        if (module == MailModule && menu == MassSmsMenu)
            return ReadMassSmsMenu(Path.Combine(moduleDirectory, "config.xml")) ?? throw new ApiException(404, "navigation_menu_missing", "Moduł Poczta nie zawiera listy kampanii masowego SMS.") { IsValidation = true };
        if (module == SystemModule && menu == SystemLogsMenu)
            return ReadSystemLogsMenu(Path.Combine(moduleDirectory, "config.xml")) ?? throw new ApiException(404, "navigation_menu_missing", "Nie znaleziono źródłowej listy logów.");
        var source = Path.Combine(moduleDirectory, "menu.xml");
        if (!ModuleFiles.Exists(source)) source = Path.Combine(moduleDirectory, "config.xml");
        var document = ModuleFiles.ReadXml(source);
        var matched = ModuleMenus(document).Where(m => (string?)m.Attribute("name") == menu).Take(2).ToArray();
        if (matched.Length != 1) throw new ApiException(422, "navigation_menu_invalid", "Źródłowe menu jest niedostępne lub niejednoznaczne.");
        return matched[0];
    }

    private void RequireProgramModule(string module)
    {
        if (!(programs?.ContainsModule(module) ?? ProgramSelection.ConfiguredModule(configuration, module)))
            throw new ApiException(404, "unknown_module", "Moduł nie należy do wybranego programu.") { IsUserNotice = true };
    }

    /// <summary>
    /// Yields menus only when the root element is &lt;module&gt; and its moduletype attribute is
    /// missing or empty; any other document contributes no menus.
    /// </summary>
    private static IEnumerable<XElement> ModuleMenus(XDocument source)
    {
        var root = source.Root;
        return root?.Name != "module" || !string.IsNullOrEmpty((string?)root.Attribute("moduletype"))
            ? Array.Empty<XElement>()
            : root.Elements("menu");
    }

    /// <summary>
    /// Takes the copied list_dk_logs list and requires exactly one tab whose query targets dk_logs.
    /// That tab is detached, renamed to &lt;item&gt; named list_dk_logs, and wrapped in a synthetic
    /// system_logs menu. Returns null when the list or a unique tab is missing.
    /// </summary>
    private static XElement? ReadSystemLogsMenu(string path)
    {
        var list = ModuleXmlIncludes.VerifyXml(path).CopyNamedList("list_dk_logs");
        if (list is null) return null;
        var matches = list.Elements("tab").Where(tab => (string?)tab.Element("query")?.Attribute("table") == "dk_logs").Take(2).ToArray();
        XElement? item = matches is [var only] ? only : null;
        if (item is null) return null;
        // Detaching first matters because LINQ to XML clones an element that already has a parent
        // when it is added elsewhere; after Remove, this same element becomes the new menu's
        // child.
        item.Remove();
        item.Name = "item";
        item.SetAttributeValue("name", "list_dk_logs");
        return new("menu", new XAttribute("name", SystemLogsMenu), new XAttribute("caption", "Logi"), item);
    }

    /// <summary>
    /// Returns null when config.xml is absent, when there is not exactly one list captioned
    /// list_dk_massms under lists_tables, or when its query does not target dk_massms. The matched
    /// list is detached and renamed to an &lt;item&gt;. The synthetic menu carries licence and
    /// table-existence attributes, because ReadItem gathers condition attributes from every
    /// ancestor of an item as well as the item.
    /// </summary>
    private static XElement? ReadMassSmsMenu(string path)
    {
        if (!ModuleFiles.Exists(path)) return null;
        var matches = ModuleFiles.ReadXml(path).Descendants("lists_tables").Elements("list").Where(item => (string?)item.Attribute("caption") == MassSmsList).Take(2).ToArray();
        XElement? list = matches is [var only] ? only : null;
        if (list is null || (string?)list.Element("query")?.Attribute("table") != "dk_massms") return null;
        list.Remove();
        list.Name = "item";
        list.SetAttributeValue("name", MassSmsList);
        list.SetAttributeValue("caption", MassSmsCaption);
        return new("menu", new XAttribute("name", MassSmsMenu), new XAttribute("caption", MassSmsCaption),
            new XAttribute("iflicense", "standard"), new XAttribute("iftableexist", "dk_massms"), new XAttribute("iftableexists", "dk_massms_pr"), list);
    }
    /// <summary>
    /// Replaces the generic rejection reason only for the mass SMS list item; any other item gets
    /// reason back unchanged. An edition below 1 gives the licence message whatever the tables.
    /// Null ExistingTables keeps the generic reason. Otherwise the first missing table of dk_massms
    /// then dk_massms_pr is named. For example, edition 1 with only dk_massms present gives the
    /// dk_massms_pr message.
    /// </summary>
    internal static string DescribeRejection(NavigationItem item, string reason, LicenseStatus license, NavigationPermissionContext permissions)
    {
        if (item.Module != MailModule || item.Menu != MassSmsMenu || item.Name != MassSmsList) return reason;
        if (license.EffectiveEdition < 1) return "Masowy SMS wymaga licencji START lub wyższej.";
        var tables = permissions.ExistingTables;
        if (tables is null) return reason;
        if (!tables.Contains("dk_massms")) return "Brak tabeli dk_massms w bieżącej bazie danych.";
        if (!tables.Contains("dk_massms_pr")) return "Brak tabeli odbiorców dk_massms_pr w bieżącej bazie danych.";
        return reason;
    }
    /// <summary>
    /// Runs under _gate from ReadMenus. Diagnostics and shortcuts are reset up front, so a missing
    /// root yields an empty catalog with no diagnostics. Modules are visited in ordinal order of
    /// their directory paths, which keeps the output stable. Each module is either fully added or,
    /// on failure, removed and reported. The synthetic menus are appended afterwards, duplicated
    /// menus are dropped, and the list is sorted.
    /// </summary>
    private IReadOnlyList<NavigationMenu> Load(bool reportErrors)
    {
        using var timing = OperationTrace.Measure("navigation.catalog-build");
        using var validation = ModuleXmlIncludes.ValidationPass();
        _diagnostics = [];
        _globalShortcuts = [];
        var root = configuration["MergedModulesPath"] ?? "";
        if (!Directory.Exists(root)) return [];
        var all = new List<NavigationMenu>();
        var shortcuts = new List<SourceGlobalShortcut>();
        var sourceProblems = new List<NavigationDiagnostic>();
        foreach (var moduleDirectory in ProgramSelection.ModuleDirectories(configuration, root).Order(StringComparer.Ordinal))
        {
            var module = Path.GetFileName(moduleDirectory);
            var path = Path.Combine(moduleDirectory, "menu.xml");
            if (!ModuleFiles.Exists(path))
                path = Path.Combine(moduleDirectory, "config.xml");
            if (!ModuleFiles.Exists(path)) continue;
            try
            {
                ModuleXmlIncludes.VerifiedXml verified;
                // VerifyXml provides both the content fingerprint used as the memo key check and
                // the byte length used for the memo budget.
                using (OperationTrace.Measure("navigation.source-xml")) verified = ModuleXmlIncludes.VerifyXml(path);
                var hash = verified.Fingerprint;
                var bytes = verified.Length;
                // A null artifacts cache counts as enabled here, so the memo is used unless
                // artifacts are explicitly disabled.
                if ((artifacts?.Enabled ?? true) && _moduleMenus.TryGetValue(path, out var cached) && cached.Hash == hash)
                {
                    all.AddRange(cached.Menus);
                    shortcuts.AddRange(cached.GlobalShortcuts);
                    continue;
                }
                var document = verified.CopyMenu();
                using var parseTiming = OperationTrace.Measure("navigation.source-models");
                var parsed = new List<NavigationMenu>();
                // Raised as an ApiException so the catch below turns it into a per-module
                // diagnostic instead of aborting the whole catalog.
                if (document.Root?.Name != "module") throw new ApiException(422, "navigation_module_invalid", "Menu ma niezgodną tożsamość modułu.");
                var moduleShortcuts = SourceGlobalShortcuts.Read(document, module, $"{module}/{Path.GetFileName(path)}");
                foreach (var menu in ModuleMenus(document))
                {
                    // Binds the menu as the XML location for the duration of this iteration, so
                    // errors thrown while reading its items are attributed to it.
                    using var source = XmlDiagnosticContext.Bind(menu, module, (string?)menu.Attribute("name"), null, (string?)menu.Attribute("caption"));
                    var name = (string?)menu.Attribute("name") ?? "";
                    if (name.Length == 0) throw new ApiException(422, "navigation_menu_invalid", "Brak wymaganego atrybutu name w elemencie <menu>. Nadaj menu unikalną nazwę w źródłowym XML.");
                    var caption = (string?)menu.Attribute("caption") ?? name;
                    // A missing or non-numeric position falls back to 100, the same value the
                    // synthetic menus use.
                    var position = int.TryParse((string?)menu.Attribute("position"), out var value) ? value : 100;
                    var items = menu.Elements().Where(i => i.Name.LocalName is "item" or "planner")
                        .Select(i => i.Name.LocalName == "planner" ? SourceResourcePlannerOrigin.MenuItem(module, name, i) : ReadItem(module, name, caption, i, null))
                        .ToArray();
                    // Names repeated anywhere in one menu's item tree, children included, are
                    // collected once here. Every item carrying such a name is kept but marked
                    // unsupported with a message naming it. For example, two items named "x" under
                    // different parents both become unsupported.
                    var ambiguous = Descendants(items).GroupBy(item => item.Name, StringComparer.Ordinal)
                        .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
                    NavigationItem MarkAmbiguous(NavigationItem item) => item with
                    {
                        Supported = item.Supported && !ambiguous.Contains(item.Name),
                        UnsupportedReason = ambiguous.Contains(item.Name) ? $"Powtarza się źródłowa nazwa pozycji menu: {item.Name}." : item.UnsupportedReason,
                        Children = item.Children.Select(MarkAmbiguous).ToArray()
                    };
                    items = items.Select(MarkAmbiguous).ToArray();
                    var uiCaption = (string?)menu.Attribute("caption_ui");
                    parsed.Add(new(module, name, caption, position, items) { CaptionUi = string.IsNullOrWhiteSpace(uiCaption) ? null : uiCaption, Icon = (string?)menu.Attribute("icon"), Bookmark = Bookmark(module, menu, [caption]), SourceStatistics = SourceStatistics.Read(menu), SourceMenuId = NavigationStartup.MenuId((string?)menu.Attribute("menuid")) });
                }
                all.AddRange(parsed);
                shortcuts.AddRange(moduleShortcuts);
                // Files above 8,000,000 bytes are never memoised. After storing, entries are
                // evicted in the dictionary's enumeration order until there are at most 64 and
                // their Bytes total at most 16,000,000.
                if ((artifacts?.Enabled ?? true) && bytes <= 8_000_000)
                {
                    // Removing before Add prevents Add from throwing when a stale entry for the
                    // same path exists.
                    _moduleMenus.Remove(path);
                    _moduleMenus.Add(path, new(hash, bytes, parsed.ToArray(), moduleShortcuts));
                    while (_moduleMenus.Count > 64 || _moduleMenus.Values.Sum(entry => (long)entry.Bytes) > 16_000_000)
                        _moduleMenus.Remove(_moduleMenus.Keys.First());
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or ApiException)
            {
                if (reportErrors) errors?.RecordException(ex, "navigation", $"catalog/{module}", "navigation_source_invalid");
                // Anything this module already contributed is taken back, and its memo entry is
                // dropped so the next load re-parses it. The diagnostic uses the ApiException code
                // when there is one, otherwise navigation_xml_invalid.
                all.RemoveAll(m => m.Module == module);
                shortcuts.RemoveAll(item => item.Module == module);
                _moduleMenus.Remove(path);
                sourceProblems.Add(new(module, ex is ApiException api ? api.Code : "navigation_xml_invalid", "Nie można odczytać źródłowego menu tego modułu. Pozycje nie zostały zastąpione tabelami."));
            }
        }
        // The logs menu is added only when 00_system belongs to the program and its config.xml
        // exists; a failure here is journaled but adds no diagnostic, unlike the mass SMS block.
        var systemLogsPath = Path.Combine(root, SystemModule, "config.xml");
        if ((programs?.ContainsModule(SystemModule) ?? ProgramSelection.ConfiguredModule(configuration, SystemModule)) && ModuleFiles.Exists(systemLogsPath)) try
        {
            if (ReadSystemLogsMenu(systemLogsPath) is { } logs)
                all.Add(new(SystemModule, SystemLogsMenu, "Logi", 100, [ReadItem(SystemModule, SystemLogsMenu, "Logi", logs.Element("item")!)]));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or ApiException)
        {
            if (reportErrors) errors?.RecordException(ex, "navigation", "catalog/system-logs", "navigation_source_invalid");
        }
        // The mass SMS menu is flagged as a tool window, and a failure to read it adds a
        // diagnostic under the mail module.
        if (programs?.ContainsModule(MailModule) ?? ProgramSelection.ConfiguredModule(configuration, MailModule)) try
        {
            if (ReadMassSmsMenu(Path.Combine(root, MailModule, "config.xml")) is { } mailSms)
                all.Add(new(MailModule, MassSmsMenu, MassSmsCaption, 100, [ReadItem(MailModule, MassSmsMenu, MassSmsCaption, mailSms.Element("item")!)]) { ToolWindow = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or ApiException)
        {
            if (reportErrors) errors?.RecordException(ex, "navigation", "catalog/mass-sms", "navigation_source_invalid");
            sourceProblems.Add(new(MailModule, "navigation_source_invalid", "Nie można odczytać listy kampanii masowego SMS."));
        }
        // Every copy of a duplicated module and menu pair is removed, not just the extras, with
        // one diagnostic per pair. For example, a declared system_logs menu in 00_system would
        // collide with the synthetic one and both would disappear.
        foreach (var duplicate in all.GroupBy(m => (m.Module, m.Name)).Where(g => g.Count() > 1).ToArray())
        {
            all.RemoveAll(m => m.Module == duplicate.Key.Module && m.Name == duplicate.Key.Name);
            sourceProblems.Add(new(duplicate.Key.Module, "navigation_menu_ambiguous", "Powtarza się źródłowa nazwa menu."));
        }
        _diagnostics = sourceProblems;
        _globalShortcuts = shortcuts.ToArray();
        // Final order is position, then caption, module and name with ordinal comparison, so equal
        // positions still sort deterministically.
        return all.OrderBy(m => m.Position).ThenBy(m => m.Caption, StringComparer.Ordinal).ThenBy(m => m.Module, StringComparer.Ordinal).ThenBy(m => m.Name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// An explicit non-blank name wins. Otherwise cid is used when it is a valid identifier, else
    /// an empty string, which ReadItem rejects with 422.
    /// </summary>
    private static string? MenuItemName(XElement item)
    {
        var explicitName = (string?)item.Attribute("name");
        if (!string.IsNullOrWhiteSpace(explicitName)) return explicitName;
        var cid = (string?)item.Attribute("cid");
        return FormCatalog.ValidIdentifier(cid) ? cid! : "";
    }

    /// <summary>
    /// Turns one &lt;item&gt; or dashboard list into a NavigationItem, recursing into nested items
    /// and dashboard lists. The first reason found that makes the item unsupported is kept, because
    /// each later check only fills the reason while it is still null. Problems that still allow
    /// display are gathered as compatibility or lifecycle diagnostics instead.
    /// </summary>
    private static NavigationItem ReadItem(string module, string menu, string menuCaption, XElement item, string? identity = null)
    {
        var name = identity ?? MenuItemName(item)!;
        using var xmlLocation = XmlDiagnosticContext.Bind(item, module, menu, name, (string?)item.Attribute("caption") ?? name, (string?)item.Element("query")?.Attribute("table"));
        if (name.Length == 0) throw new ApiException(422, "navigation_item_invalid", "Brak wymaganego atrybutu name w elemencie <item> menu. Nadaj tej pozycji unikalną nazwę w źródłowym XML.");
        // For a dashboard list (identity given) the parent element's caption is tried first;
        // otherwise the item's caption, then its name attribute, then the resolved name.
        var caption = identity is null ? null : (string?)item.Parent?.Attribute("caption");
        caption ??= (string?)item.Attribute("caption") ?? (string?)item.Attribute("name") ?? name;
        var dashboard = SourceDashboard.Read(item);
        var children = item.Elements("item").Select(c => ReadItem(module, menu, menuCaption, c)).Concat(SourceDashboard.Lists(item).Select(list => ReadItem(module, menu, menuCaption, list, SourceDashboard.Identity(list)))).ToArray();
        var query = item.Element("query");
        var planning = item.Element("ganttchart");
        var forcedGantt = (string?)planning?.Attribute("force_gantt") == "1";
        // The table comes from <query>; a <ganttchart> table is used only when force_gantt is "1".
        var table = (string?)query?.Attribute("table") ?? (forcedGantt ? (string?)planning?.Attribute("table") : null);
        var variant = (string?)query?.Attribute("idname") ?? "default";
        SourceFormVariant? selector = null;
        // A variant that SourceFormVariant cannot parse stays as written; a parsed one becomes a
        // selector and the plain variant becomes its default.
        try { selector = SourceFormVariant.Parse(variant); }
        catch (ApiException) { }
        if (selector is not null) variant = selector.Default;
        var filter = (string?)query?.Attribute("where") ?? "";
        // Ancestors from the root down, then the item, then its query, so outer conditions come
        // first in the collected list.
        var queryContext = item.AncestorsAndSelf().Reverse().Concat(query is null ? [] : [query]);
        var conditions = queryContext
            .SelectMany(e => e.Attributes()
                .Where(a => NavigationConditions.IsSourceCondition(a.Name.LocalName)))
            .Select(a => new NavigationCondition(NavigationConditions.SourceConditionName(a.Name.LocalName), a.Value))
            .ToArray();
        // A condition no adapter knows makes the item unsupported, naming that condition; this
        // takes precedence over the dashboard's own reason.
        var unsupportedCondition = conditions.FirstOrDefault(c => !NavigationConditions.Known(c));
        string? unsupported = unsupportedCondition is null ? null : $"Brak adaptera warunku {unsupportedCondition.Name}.";
        unsupported ??= dashboard?.UnsupportedReason;
        // A dashboard list hidden by visible="false" on itself or any ancestor is unsupported,
        // unless an earlier reason already applies.
        if (identity is not null && item.AncestorsAndSelf().Any(element => (string?)element.Attribute("visible") == "false") && unsupported is null)
            unsupported = "Lista dashboardu jest ukryta w XML.";
        List<string> compatibilityDiagnostics = [];
        var hasCalendarChild = item.Elements().Any(node => node.Name.LocalName is "planner" or "cloud_planner");
        var declaredCalendar = string.Equals((string?)item.Attribute("default_page"), "calendar", StringComparison.OrdinalIgnoreCase);
        // Declaring default_page="calendar" without a planner, cloud_planner or ganttchart only
        // adds a diagnostic; DefaultPlanningView then resolves to null.
        if (declaredCalendar && !hasCalendarChild && planning is null)
            compatibilityDiagnostics.Add("Domyślny kalendarz wskazany przez default_page wymaga definicji planner, cloud_planner lub ganttchart. Lista: " + caption + " [" + module + "/" + menu + "/" + name + "]. Uzupełnij źródłowy XML albo usuń default_page=calendar.");
        List<NavigationScriptReference> scripts = [];
        List<string> scriptDiagnostics = [];
        // A script counts only if ReadListScript resolves its src, it has no inline text and no
        // attributes besides src and name; repeats of the same reference are ignored. Two or more
        // distinct scripts add a further diagnostic.
        foreach (var script in item.Elements("script").Concat(item.Elements("scripts").Elements("script")))
        {
            var reference = ReadListScript(module, (string?)script.Attribute("src"));
            if (reference is null || !string.IsNullOrWhiteSpace(script.Value) || script.Attributes().Any(attribute => attribute.Name.LocalName is not ("src" or "name")))
                scriptDiagnostics.Add("Źródłowy skrypt listy nie ma obsługiwanego lokalnego odwołania do pliku Pascal.");
            else if (!scripts.Contains(reference)) scripts.Add(reference);
        }
        if (scripts.Count > 1) scriptDiagnostics.Add("Połączone skrypty listy wymagają wspólnego stanu interpretera, którego ten adapter jeszcze nie obsługuje.");
        if (item.Elements("event").Concat(item.Elements("events").Elements("event")).Any(e => string.Equals((string?)e.Attribute("action"), "onrefresh", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(e.Value)))
            scriptDiagnostics.Add("Źródłowy kod XML onrefresh wymaga osobnego adaptera zdarzeń listy.");
        LegacyInvoiceListPlan? invoicePlan = null;
        // A failing invoice plan is reduced to a diagnostic; invoicePlan stays null and the item
        // continues to the generic projection path.
        try { invoicePlan = LegacyInvoiceListPlan.TryCreate(module, menu, item); }
        catch (ApiException) { compatibilityDiagnostics.Add("Źródłowe kolumny obliczane tej listy wymagają dalszego adaptera."); }
        SourceNavigationProjection? sourceProjection = null; string? projectionErrorMessage = null;
        // Only checked when the query declares tableoddzial; a missing branch table, or an adapter
        // error, becomes a diagnostic rather than making the item unsupported.
        if (query?.Attribute("tableoddzial") is not null)
        {
            try
            {
                var names = query.Attributes().ToDictionary(attribute => attribute.Name.LocalName, attribute => attribute.Value);
                var missingTable = SourceBranchFilter.MissingTable(names);
                if (missingTable is not null)
                    compatibilityDiagnostics.Add(SourceBranchFilter.MissingTableMessage(missingTable));
            }
            catch (ApiException adapterError) { compatibilityDiagnostics.Add(adapterError.Message); }
        }
        // The projection is read only when no invoice plan applies. Its error message is kept so a
        // later unsupported reason can reuse it.
        if (invoicePlan is null)
        {
            try { sourceProjection = SourceNavigationProjection.Read(item, module); }
            catch (ApiException projectionError)
            {
                projectionErrorMessage = projectionError.Message;
                compatibilityDiagnostics.Add($"Kolumny źródłowe listy: {projectionError.Code} — {projectionError.Message}");
            }
        }
        var legacyFields = item.Elements("field").Select(field =>
        {
            var name = (string?)field.Attribute("name") ?? "";
            // Strips a leading "table." prefix case-insensitively: with table dk_x, field
            // dk_x.kwota maps to column kwota. A name that is not a valid identifier, or a field
            // with an sql attribute, gets no column, and the fifth constructor argument is true
            // exactly in that case.
            var column = name.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase) ? name[(table!.Length + 1)..] : name;
            if (!FormCatalog.ValidIdentifier(column) || field.Attribute("sql") is not null) column = null;
            var width = ColumnSizing.Read(field);
            var alignment = (string?)field.Attribute("align");
            // A field is visible unless visible="false" or ifcloud="true"; sorting requires that
            // neither the item nor the field switches it off.
            return new NavigationField(name, (string?)field.Attribute("caption") ?? name, (string?)field.Attribute("type") ?? "text", (string?)field.Attribute("visible") != "false" && (string?)field.Attribute("ifcloud") != "true", column is null, column)
            {
                DataColumn = table is null ? column : NavigationColumnIdentity.Output(table, name),
                DefaultVisible = SourceColumnPolicy.DefaultVisible(field) ? null : false,
                Lookup = table is null ? null : NavigationLookup.Read(module, table, field, NavigationColumnIdentity.Output(table, name)),
                Alignment = alignment is "left" or "center" or "right" ? alignment : null,
                DisplayFormat = (string?)field.Attribute("mtype"),
                DateFormat = (string?)field.Attribute("format"),
                ShowTemplate = (string?)field.Attribute("show"),
                CellButton = SourceCellActions.Presentation(field),
                FixedWidth = width.FixedWidth, MaxWidth = width.MaxWidth, MinWidth = ColumnSizing.ReadMinimum(field),
                InlineEditor = (string?)field.Attribute("inlineeditor") == "true" && SourceInlinePolicy.WritableColumn(column),
                InlineRefreshAll = (string?)field.Attribute("inlineeditor_refresh") == "true",
                ReadOnly = (string?)field.Attribute("readonly") == "true",
                Searchable = (string?)field.Attribute("search") != "false",
                Sortable = (string?)item.Attribute("sortable") != "false" && (string?)field.Attribute("sort") != "false" && (string?)field.Attribute("sortable") != "false",
                AllowHash = (string?)field.Attribute("allowhash") == "true", HtmlCode = (string?)field.Attribute("htmlcode") == "true",
                NoSum = (string?)field.Attribute("nosum") == "true",
                Sum = (string?)field.Attribute("sum"), FieldRules = SourceFieldRules.Read(field),
                Conditions = field.Attributes().Where(a => NavigationConditions.IsSourceCondition(a.Name.LocalName)).Select(a => new NavigationCondition(NavigationConditions.SourceConditionName(a.Name.LocalName), a.Value)).ToArray(),
                Options = field.Elements("option").Where(option => option.Attribute("table") is null)
                    .Select(option => new NavigationFieldOption((string?)option.Attribute("id") ?? option.Value, option.Value)
                    {
                        Conditions = option.Attributes()
                            .Where(attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                            .Select(attribute => new NavigationCondition(Guid.TryParseExact(attribute.Name.LocalName[2..], "D", out _)
                                ? "group_id" : attribute.Name.LocalName, attribute.Value))
                            .ToArray()
                    })
                    .GroupBy(option => option.Value, StringComparer.Ordinal)
                    .Select(group => group.First()).ToArray()
            };
        }).ToArray();
        // Parses the query's default attribute as semicolon-separated field=expression pairs.
        // Empty parts are dropped, splitting stops at the first '=', and a later pair for the same
        // field, compared case-insensitively, overwrites an earlier one. For "status=1;;x", status
        // maps to "1" and "x" sets both flags and adds a diagnostic.
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var unsupportedDefaults = false;
        var malformedDefaults = false;
        foreach (var part in ((string?)query?.Attribute("default") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            var fieldName = pair[0].Trim();
            if (pair.Length != 2 || !FormCatalog.ValidIdentifier(fieldName)) { unsupportedDefaults = malformedDefaults = true; compatibilityDiagnostics.Add("Nieobsługiwana źródłowa wartość domyślna zapytania."); continue; }
            var expression = pair[1].Trim();
            if (SourceFormDefaults.NeedsAdapter(expression)) unsupportedDefaults = true;
            defaults[fieldName] = expression;
        }
        SourceReadTableQuery? filterQuery = null;
        // An item with no query but with children is a grouping node, and a dashboard is handled
        // by its own model; both skip the table, variant and WHERE checks below.
        var bootstrapFilter = query is null && children.Length != 0 && dashboard is null;
        if (!bootstrapFilter && dashboard is null)
        {
            if (!FormCatalog.ValidIdentifier(table ?? "") && unsupported is null) unsupported = "Pozycja wymaga akcji hosta zamiast tabeli.";
            if (!FormCatalog.ValidIdentifier(variant) && unsupported is null) unsupported = "Dynamiczny wybór wariantu formularza wymaga adaptera hosta.";
            // Inner query text always blocks. Groupby, having or query attributes block only when
            // the projection offers neither a raw native identity nor a flat navigation. The
            // projection error, if any, is preferred as the reason.
            if (query is not null && (!string.IsNullOrWhiteSpace(query.Value) || sourceProjection?.NativeIdentity?.RawProjection is null && sourceProjection?.FlatNavigation is null
                && (query.Attribute("groupby") is not null || query.Attribute("having") is not null || query.Attribute("query") is not null)) && unsupported is null)
                unsupported = projectionErrorMessage ?? "Lista zawiera dodatkową strukturę zapytania wymagającą adaptera hosta.";
            if (unsupported is null)
            {
                // Points XML diagnostics at the where attribute, else the query, else the item,
                // while the filter is being checked.
                using var boundary = XmlDiagnosticContext.Bind(query?.Attribute("where") ?? (XObject?)query ?? item, null, null, null, null, null);
                try
                {
                    // A WHERE clause needing joined context is compiled into a filter query;
                    // otherwise it is only validated. If either step throws, building the filter
                    // query is retried once more, and only that failure marks the item
                    // unsupported.
                    if (query is not null && NavigationSqlText.NeedsJoinedContext(filter, table))
                        filterQuery = SourceListFilter.Create(query);
                    else
                        NavigationSourceParameters.Validate(filter, table);
                }
                catch (ApiException)
                {
                    try { filterQuery = SourceListFilter.Create(query); } catch (ApiException) { unsupported = "Nieobsługiwany źródłowy warunek WHERE."; }
                }
            }
            if (invoicePlan is null && sourceProjection is null)
            {
                if (legacyFields.Any(f => f.Computed) || query is not null && query.Attributes().Any(a => a.Name.LocalName.Contains("join", StringComparison.OrdinalIgnoreCase)))
                    compatibilityDiagnostics.Add("Podgląd zawiera fizyczne pola tabeli i źródłowy filtr WHERE; obliczane kolumny oraz złączenia starej listy wymagają dalszych adapterów.");
            }
        }
        var showGroups = SourceGroups.ReadMode(query, table);
        List<NavigationPanelField> panels = [.. NavigationPanels.Read(item, table)];
        var rules = NavigationRules.Read(item, table);
        // A grouping panel is appended only when the group mode is set to something other than ""
        // or "false" and the table is a valid identifier.
        if (showGroups is not ("" or "false") && FormCatalog.ValidIdentifier(table))
            panels.Add(SourceGroups.Panel(showGroups));
        // Any ondelete event or attribute on the item or query marks custom deletion, a non-blank
        // ondel attribute marks an active delete handler, and tableedit, relation or an idfield
        // other than "id" bind deletion to extra schema. Each of these, or the two listed tables,
        // rules out default deletion and chooses DeleteUnsupportedReason in that order.
        var hasDeletion = item.Elements("event").Concat(item.Elements("events").Elements("event")).Any(e => (((string?)e.Attribute("action")) ?? "").StartsWith("ondelete", StringComparison.OrdinalIgnoreCase)) ||
            item.Attributes().Concat(query?.Attributes() ?? []).Any(a => a.Name.LocalName.StartsWith("ondelete", StringComparison.OrdinalIgnoreCase));
        var activeDeleteEvent = item.Attributes().Concat(query?.Attributes() ?? [])
            .Any(a => a.Name.LocalName == "ondel" && !string.IsNullOrWhiteSpace(a.Value));
        var deletionSchemaBound = query is not null && query.Attributes().Any(a => a.Name.LocalName is "tableedit" or "relation" || a.Name.LocalName == "idfield" && a.Value != "id");
        var compatibilityTable = table is "dk_attachments" or "dk_creator";
        // In the 01_rejestr_pojazdow module and its underscore-suffixed variants, buttons and
        // context actions captioned Harmonogram, after trimming and ignoring case, are kept but
        // made invisible.
        bool HiddenScheduling(string text) =>
            (module.Equals("01_rejestr_pojazdow", StringComparison.OrdinalIgnoreCase) || module.StartsWith("01_rejestr_pojazdow_", StringComparison.OrdinalIgnoreCase))
            && text.Trim().Equals("Harmonogram", StringComparison.OrdinalIgnoreCase);
        // The form key "table:variant" exists only when both parts are valid identifiers;
        // otherwise it is null.
        return new NavigationItem(module, menu, name, caption, table, variant, FormCatalog.ValidIdentifier(table ?? "") && FormCatalog.ValidIdentifier(variant) ? $"{table}:{variant}" : null,
            bootstrapFilter, unsupported is null, unsupported, legacyFields, defaults, conditions,
            compatibilityDiagnostics.Distinct(StringComparer.Ordinal).ToArray(), children, filter)
        {
            Bookmark = Bookmark(module, item, [menuCaption, ..item.AncestorsAndSelf("item").Reverse().Select(node => (string?)node.Attribute("caption") ?? (string?)node.Attribute("name") ?? "")]),
            SourceMenuId = NavigationStartup.MenuId((string?)item.Attribute("menuid")),
            Sortable = (string?)item.Attribute("sortable") != "false",
            SearchEnabled = (string?)item.Attribute("panel_search") != "false" && (string?)item.Attribute("search") != "false",
            AdvancedSearch = (string?)item.Attribute("advanced_search") != "false",
            Dashboard = dashboard,
            ViewKind = dashboard is null ? "list" : "dashboard",
            SourceFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{module}/{menu}/{name}\n{string.Join("\n", item.Ancestors().Reverse().Select(node => new XElement(node.Name, node.Attributes().Select(a => new XAttribute(a))).ToString(SaveOptions.DisableFormatting)))}\n{item.ToString(SaveOptions.DisableFormatting)}"))),
            XmlSource = XmlDiagnosticContext.Describe(query?.Attribute("where") ?? (XObject?)query ?? item),
            VariantSelector = selector,
            VariantJoin = (string?)query?.Attribute("leftjoin") ?? "", HasUnsupportedDefaults = unsupportedDefaults, HasMalformedDefaults = malformedDefaults,
            Actions = SourceButtonPolicy.QueryActions(query),
            SourceButtons = SourceListButtons.Read(item).Select(button => HiddenScheduling(button.Caption)
                ? button with { Visible = false } : button).ToArray(),
            SourceMaps = SourceNavigationMaps.Read(item),
            FilterQuery = filterQuery,
            FilterAttributes = sourceProjection?.GroupedFilterAttributes ?? query?.Attributes().ToDictionary(attribute => attribute.Name.LocalName, attribute => attribute.Value) ?? new Dictionary<string, string>(),
            AlternateOwnerDeletion = !hasDeletion && !activeDeleteEvent && !deletionSchemaBound && !compatibilityTable && sourceProjection?.NativeIdentity?.RawProjection is null && sourceProjection?.NativeIdentity?.Expression.StartsWith($"{table}.", StringComparison.OrdinalIgnoreCase) == true,
            DeleteUnsupportedReason = hasDeletion
                ? "Źródłowe zdarzenie XML usuwania wymaga adaptera."
                : activeDeleteEvent
                ? "Źródłowe ondel wymaga odrębnego mechanizmu usuwania."
                : deletionSchemaBound || query?.Attribute("fieldid") is not null
                ? "Usuwanie tej listy wymaga mapowania dodatkowej relacji lub klucza."
                : compatibilityTable ? "Usuwanie tej tabeli wymaga źródłowego adaptera plików lub definicji modułu." : null,
            GroupsSupport = showGroups,
            GroupsAddons = SourceCategoryPresentation.Normalize((string?)query?.Attribute("groupsshowaddons")),
            TableStyle = (string?)query?.Attribute("style-atg-table"),
            ForceSearchFocus = (string?)query?.Attribute("forcesearchfocus") == "1",
            WindowSize = SourceWindowSize.Read(query, item),
            OnlyModal = (string?)query?.Attribute("onlymodal") == "true",
            DownloadAttachments = (string?)item.Attribute("download_attachments") == "true",
            Panels = panels, Rules = rules,
            ContextMenu = NavigationContextMenus.Read(item).Select(action => !HiddenScheduling(action.Caption) ? action : action with { Visible = false })
                .Select(action => NavigationListActionService.InvoiceRestoreAction(module, menu, name, table, variant, action) || NavigationPressImport.IsAction(module, menu, name, table, action) ? action with { SelectionOptional = true } : action)
                .Select(action => SourceScenarioListEditor.Matches(module, menu, name, table, action) ? action with { Caption = "Edytuj scenariusz", SingleSelection = true } : action)
                .Select(action => module == "04_faktury" && table == "dk_faktury" && variant == "idsprzedazowa"
                        && action.Handler.ToLowerInvariant() is "wystawfakturezproformy" or "wystawparagonzproformy" or "mmduplikuj"
                    ? action with { SingleSelection = true } : action).ToArray(),
            CellActions = SourceCellActions.Read(item), PrintTemplates = NavigationPrintTemplates.Read(item, module),
            InvoiceList = invoicePlan,
            SourceProjection = sourceProjection,
            HasCalendar = hasCalendarChild,
            DefaultPlanningView = declaredCalendar ? hasCalendarChild ? "calendar" : planning is not null ? "gantt" : null : null, HasGantt = planning is not null, ForceGantt = forcedGantt,
            ListScripts = [.. scripts],
            ListLifecycleDiagnostics = scriptDiagnostics.Distinct(StringComparer.Ordinal).ToArray(),
            ImportSupport = SourceTableImport.Read(item, module),
            LegacyKey = query is null ? null : LegacyColumnCodec.LocalName(
                (string?)query.Attribute("uniquename") ?? (string?)item.Attribute("uniquename")
                ?? identity ?? menuCaption + "_" + caption)
        };
    }

    /// <summary>
    /// Resolves a list script src to a module-local .pas file; backslashes are treated as slashes.
    /// "../other/calc.pas" switches the module to other, "./calc.pas" drops the prefix, and any
    /// other multi-segment path gives null. The module and the file stem before ".pas" must both
    /// pass ValidIdentifier.
    /// </summary>
    internal static NavigationScriptReference? ReadListScript(string module, string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        var parts = source.Replace('\\', '/').Split('/');
        if (parts.Length == 3 && parts[0] == "..") { module = parts[1]; parts = [parts[2]]; }
        else if (parts.Length == 2 && parts[0] == ".") parts = [parts[1]];
        return parts is [var file] && FormCatalog.ValidIdentifier(module) && file.EndsWith(".pas", StringComparison.OrdinalIgnoreCase)
            && FormCatalog.ValidIdentifier(file[..^4]) ? new(module, file) : null;
    }
    /// <summary>
    /// Aliases are the document root's name attribute, or the module when that is missing, plus the
    /// module and both with a two-digit underscore prefix removed. For example, 01_poczta also
    /// yields poczta. Repeats are removed case-insensitively.
    /// </summary>
    private static SourceBookmark? Bookmark(string module, XElement node, IReadOnlyList<string> captions)
    {
        // Requires more than three characters, so a bare "01_" is kept as it is.
        static string LegacyRoot(string value) =>
            value.Length > 3 && char.IsAsciiDigit(value[0]) && char.IsAsciiDigit(value[1]) && value[2] == '_'
                ? value[3..]
                : value;
        var sourceModule = (string?)node.Document?.Root?.Attribute("name") ?? module;
        return new SourceBookmark([.. new[] { sourceModule, module, LegacyRoot(sourceModule), LegacyRoot(module) }.Distinct(StringComparer.OrdinalIgnoreCase)], captions);
    }

    /// <summary>
    /// Lazy pre-order walk: each item is yielded before its children, depth-first.
    /// </summary>
    public static IEnumerable<NavigationItem> Descendants(IEnumerable<NavigationItem> items)
    {
        foreach (var item in items) { yield return item; foreach (var child in Descendants(item.Children)) yield return child; }
    }

    /// <summary>
    /// Same pre-order walk over XML, following only &lt;item&gt; children, so planners and
    /// dashboard lists are not visited.
    /// </summary>
    internal static IEnumerable<XElement> MenuItems(IEnumerable<XElement> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in MenuItems(node.Elements("item"))) yield return child;
        }
    }

    /// <summary>
    /// Bytes counts toward the memo's 16,000,000 budget; Hash is compared with the verified
    /// fingerprint to decide whether the cached menus and shortcuts still apply.
    /// </summary>
    private sealed record ModuleMemo(string Hash, int Bytes, IReadOnlyList<NavigationMenu> Menus, IReadOnlyList<SourceGlobalShortcut> GlobalShortcuts);
}
