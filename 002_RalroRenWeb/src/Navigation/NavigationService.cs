/*
 * Builds the source navigation menu and guards every per-item operation on it. The menu path takes
 * catalogue menus and one licence status, then loads a single permission context for the whole
 * tree. It filters items with PresentationVisible and recursively resolves each one through
 * Prepare into the client-facing item. Dashboard, panels, relation search, preview and global
 * shortcut methods each recheck the bookmark, licence and program rules for one item before
 * calling the database. Calendar, Gantt, statistics and resource-planner methods pass the database
 * layer a callback that resolves the catalogue origin, rather than a resolved value.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
using RalroRen.Web.Columns;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;

namespace RalroRen.Web.Navigation;

// Source-menu bridge: resolves items, states support by live conditions, and applies
// license/read-only rules.
public sealed class NavigationService(NavigationCatalog catalog, DatabaseSession database,
    LicenseService licenses, ProgramSelection? programs = null,
    RalroRen.Web.Columns.ColumnCatalog? columnCatalog = null)
{
    /// <summary>
    /// Primary-constructor parameters are copied into private fields; no shown member reassigns
    /// them. The program selection and column catalogue may be null, and every use treats null as
    /// "no restriction" or "no relations".
    /// </summary>
    private NavigationCatalog catalog = catalog;
    private DatabaseSession database = database;
    private LicenseService licenses = licenses;
    private ProgramSelection? programs = programs;
    private RalroRen.Web.Columns.ColumnCatalog? columnCatalog = columnCatalog;

    /// <summary>
    /// When the licence is read-only, every field becomes read-only and every context action
    /// becomes unsupported with a fixed view-only message. Otherwise the same item is returned
    /// unchanged.
    /// </summary>
    internal static NavigationItem ForLicense(NavigationItem item, LicenseStatus license) =>
        license.ReadOnly
            ? item with
            {
                Fields = item.Fields.Select(field => field with { ReadOnly = true }).ToArray(),
                ContextMenu = [.. item.ContextMenu.Select(action => action with
                {
                    Supported = false, UnsupportedReason = "Okres próbny zakończony — tylko podgląd."
                })]
            }
            : item;

    /// <summary>
    /// Reduces an item for a branch-limited permission profile. It drops context menus, panels,
    /// advanced search, calendar, Gantt, planning view and attachment download, and marks every
    /// field read-only.
    /// </summary>
    internal static NavigationItem ForBranchProfile(NavigationItem item)
    {
        // An item keeps its form only when all of these hold: it has a form key, no variant
        // selector, no invoice list and no native identity projection. It must also offer "edit",
        // have a blank or missing "tableedit" attribute, and a "fieldid" that is missing or "id".
        // Example: FormKey set with Actions ["edit","delete"] and no fieldid gives editOnly true
        // and Actions ["edit"]. Setting fieldid to "code" gives FormKey null and no actions.
        var editOnly = item.FormKey is not null && item.VariantSelector is null && item.InvoiceList is null &&
            item.SourceProjection?.NativeIdentity is null && item.Actions.Contains("edit", StringComparer.Ordinal) &&
            string.IsNullOrWhiteSpace(item.FilterAttributes.GetValueOrDefault("tableedit")) &&
            item.FilterAttributes.GetValueOrDefault("fieldid", "id") == "id";
        return item with
        {
            FormKey = editOnly ? item.FormKey : null,
            Actions = editOnly ? ["edit"] : [],
            ContextMenu = [],
            Panels = [],
            AdvancedSearch = false,
            HasCalendar = false,
            HasGantt = false,
            ForceGantt = false,
            DefaultPlanningView = null,
            DownloadAttachments = false,
            Fields = item.Fields.Select(field => field with { ReadOnly = true }).ToArray()
        };
    }

    // Source menu: licence + XML/SQL conditions + one current-listing count per item.
    public Task<IReadOnlyList<NavigationMenu>> MenusAsync(CancellationToken ct = default) => MenusCoreAsync(true, ct);
    /// <summary>
    /// Same pipeline as MenusAsync, but with includePresentation false. The permission context is
    /// loaded with that flag, and the result skips NavigationStartup.Mark.
    /// </summary>
    internal Task<IReadOnlyList<NavigationMenu>> AssistantMenusAsync(CancellationToken ct) => MenusCoreAsync(false, ct);

    /// <summary>
    /// Both timing scopes stay open until the method returns, so live-condition time is nested
    /// inside the total.
    /// </summary>
    private async Task<IReadOnlyList<NavigationMenu>> MenusCoreAsync(bool includePresentation, CancellationToken ct)
    {
        using var access = RalroRen.Web.Diagnostics.OperationTrace.Measure("navigation.menus-total");
        // One licence status is read here and reused by all the local functions below. Every item
        // in a single call is therefore judged against the same licence.
        var license = await licenses.StatusAsync(ct, false);
        var catalogued = catalog.Menus();
        // Collects table names, case-insensitively, only for items whose conditions include
        // "iffieldexists". It adds the item's own table plus every alternative named by its
        // "iftableexist"/"iftableexists" conditions. The set is the last argument of the
        // permission-context load.
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks every descendant, not just top-level items. It pools item read requirements,
        // context-menu action conditions and visible dashboard cell conditions.
        foreach (var item in NavigationCatalog.Descendants(catalogued.SelectMany(menu => menu.Items)))
        {
            var requirements = NavigationReadRequirements.Conditions(item)
                .Concat(item.ContextMenu.SelectMany(action => action.Conditions))
                .Concat(item.Dashboard?.Rows.SelectMany(row => row.Cells).SelectMany(cell => cell.Conditions) ?? [])
                .ToArray();
            if (requirements.Any(condition => condition.Name == "iffieldexists"))
            {
                if (item.Table is not null) tables.Add(item.Table);
                foreach (var condition in requirements.Where(condition =>
                    condition.Name is "iftableexist" or "iftableexists"))
                    tables.UnionWith(NavigationConditions.TableAlternatives(condition.Value) ??
                        Array.Empty<string>());
            }
        }
        // A single permission context serves the whole menu tree. Visible, PresentationVisible and
        // Prepare all close over it and over the licence above.
        var permissions = await database.GetNavigationListPermissionContextAsync(ct, null, null, includePresentation, tables);
        using var conditionTiming = RalroRen.Web.Diagnostics.OperationTrace.Measure(
            "navigation.live-conditions");
        // Only the licence, cloud and module-name condition kinds can hide an item, and only when
        // the condition is known and rejects by itself. Other failing conditions leave the item
        // visible and are reported by Prepare as unsupported.
        bool Visible(NavigationItem item) =>
            !item.Conditions.Any(condition => condition.Name is "iflicenseonly" or "ifcloud" or "ifnotcloud"
                or "ifmodulenameexists" && NavigationConditions.Known(condition) &&
                NavigationConditions.Rejection([condition], license, permissions) is not null);

        // Developer-only presentation items stay hidden outside developer licences.
        bool PresentationVisible(NavigationItem item) => (!item.DeveloperOnly || license.Developer)
            && !permissions.ModuleAccess.HiddenModules.Contains(item.Module)
            && !permissions.ModuleAccess.HiddenMenuEntries.Contains(
                ModuleAccessCatalog.MenuKey(item.Module, item.Menu, item.Name))
            && programs?.Restrictions?.AllowsBookmark(item.Bookmark, license) != false
            && (item.Table is null || !permissions.ModuleAccess.BlockedTables.Contains(item.Table))
            && Visible(item) && (!permissions.BranchLimitedProfile || item.NavigateOnly ||
                item.ViewKind == "list" && item.Table is not (null or "dk_creator") &&
                LegacyPermissionPolicy.Allows(9, item.Table, LegacyPermissionOperation.Read, true,
                    Array.Empty<LegacyTablePermission>(), false, false, false) &&
                (permissions.ExistingTables?.Contains(item.Table) ?? false));
        // Converts one catalogue item into its live form and recurses into children that pass
        // PresentationVisible. Hidden branches are therefore never prepared.
        NavigationItem Prepare(NavigationItem item)
        {
            // A condition rejection is rewritten into a descriptive message first. The
            // program-version table message applies only when no condition rejection exists, so
            // the condition message wins.
            var rejection = NavigationConditions.Rejection(item.Conditions, license, permissions);
            if (rejection is not null) rejection = NavigationCatalog.DescribeRejection(item, rejection, license, permissions);
            if (item.Table is not null && programs?.AllowsTable(item.Table, license) == false && rejection is null)
                rejection = "Wybrana wersja programu nie udostępnia tej tabeli.";
            var cataloged = NavigationConditions.ResolveFields(item, license, permissions);
            // NewRecordCount is nonzero only for a supported, unrejected list item on a usable,
            // writable licence. Its counter entry must also name the same table, and that table
            // must exist. Example: a list on table "a" whose counter has Table "a" and Count 7
            // shows 7. If the counter names "b", or the licence is read-only, it shows 0.
            var count = item.Supported && rejection is null && license.CanUse && !license.ReadOnly &&
                !item.NavigateOnly && item.ViewKind == "list" &&
                permissions.MenuCounters?.GetValueOrDefault(SourceMenuCounter.Key(item)) is { } counted &&
                counted.Table == item.Table && item.Table is not null &&
                (permissions.ExistingTables?.Contains(item.Table) ?? false)
                ? counted.Count : 0;
            // The table kind is withheld when there is no table. It is also withheld when the user
            // status is 9 and the table is not allowed read-only. TableAvailable follows this, so
            // it can be false even when the table exists.
            string? tableKind = item.Table is null
                || permissions.UserStatus == 9 && !DatabaseSession.ReadOnlyTableAllowed(item.Table)
                ? null : permissions.MenuTableKinds?.GetValueOrDefault(item.Table);
            // UnsupportedReason prefers the item's own reason, then the rejection, then the
            // licence message. Supported is cleared by either of the last two.
            var source = cataloged with
            {
                Supported = item.Supported && rejection is null && license.CanUse,
                TableAvailable = tableKind is not null,
                TableKind = tableKind,
                UnsupportedReason = item.UnsupportedReason ?? rejection ??
                    (!license.CanUse ? "Licencja nie zezwala na pracę." : null),
                NewRecordCount = count,
                Children = item.Children.Where(PresentationVisible).Select(Prepare).ToArray(),
                Dashboard = SourceDashboard.Context(item.Dashboard, license, permissions),
                Panels = NavigationPanels.Context(item.Panels, license, permissions),
                Rules = NavigationRules.Context(item.Rules, license, permissions),
                Warnings = license.Developer
                    ? [.. item.Warnings, .. item.Rules.Where(rule => !rule.Supported).Select(rule =>
                        $"Pominięto regułę wyróżniania XML „{rule.Id}” dla pola „{rule.Field}”. {rule.UnsupportedReason}")]
                    : item.Warnings,
                PrintTemplates = NavigationPrintTemplates.Resolve(item, license, permissions),
                Fields = cataloged.Fields.Select(field => license.ReadOnly ? field with { ReadOnly = true } : field).ToArray(),
                ContextMenu = NavigationContextMenus.Context(item.ContextMenu, license, permissions with { CurrentTable = item.Table })
                    .Select(action => license.ReadOnly ? action with
                    {
                        Supported = false, UnsupportedReason = "Okres próbny zakończony — tylko podgląd."
                    } : action).ToArray()
            };
            // The branch-profile reduction runs after full preparation, so it also strips the
            // panels and context menu computed above.
            return permissions.BranchLimitedProfile ? ForBranchProfile(source) : source;
        }

        // Menus are filtered by hidden modules, program module rules, hidden menu entries and
        // bookmark rules. After their items are filtered and prepared, menus left with no items
        // are dropped.
        var items = catalogued
            .Where(menu => !permissions.ModuleAccess.HiddenModules.Contains(menu.Module) && (programs?.AllowsModule(menu.Module, license) ?? true))
            .Where(menu => !permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(menu.Module, menu.Name, null)))
            .Where(menu => programs?.Restrictions?.AllowsBookmark(menu.Bookmark, license) != false)
            .Select(menu => menu with { Items = menu.Items.Where(PresentationVisible).Select(Prepare).ToArray() })
            .Where(menu => menu.Items.Count > 0).ToArray();
        // Startup marking receives both the raw catalogue and the filtered result, and runs only
        // on the presentation path.
        return includePresentation ? NavigationStartup.Mark(catalogued, items, permissions) : items;
    }

    public async Task<NavigationItem> DashboardAsync(string module, string menu, string item,
        CancellationToken ct = default)
    {
        // Uses the fully filtered menu, so a dashboard hidden or rejected there is unavailable
        // here too. SingleOrDefault throws if two descendants share the requested name.
        var selected = NavigationCatalog.Descendants((await MenusAsync(ct))
            .Where(entry => entry.Module == module && entry.Name == menu)
            .SelectMany(entry => entry.Items)).SingleOrDefault(entry => entry.Name == item);
        // The property pattern also fails on null, so a missing item gets the generic message
        // instead of an item reason.
        if (selected is not { Supported: true, ViewKind: "dashboard", Dashboard: not null })
            throw new Database.ApiException(403, "dashboard_unavailable",
                selected?.UnsupportedReason ?? "Dashboard nie jest dostępny w bieżącym programie lub uprawnieniach.");
        // With no visible metric cell, the prepared item is returned without a second licence read
        // or metric query.
        if (!selected.Dashboard.Rows.SelectMany(row => row.Cells).Any(cell => cell.Visible && cell.Metric is not null))
            return selected;
        var license = await licenses.StatusAsync(ct, false);
        var source = selected with { Dashboard = await database.DashboardMetricsAsync(selected, license, ct) };
        return source;
    }

    public async Task<IReadOnlyList<NavigationPanelField>> PanelsAsync(string module, string menu, string item,
        CancellationToken ct = default)
    {
        // Reads the raw catalogue definition, so live XML/SQL conditions are not evaluated here.
        // Only licence, support, group and program rules gate the database call.
        var definition = catalog.Get(module, menu, item);
        var license = await licenses.StatusAsync(ct, false);
        programs?.RequireBookmark(definition.Bookmark, license);
        if (!license.CanUse || !definition.Supported || definition.NavigateOnly || definition.Table is null)
            throw new Database.ApiException(422, "navigation_item_unsupported", definition.UnsupportedReason ?? "Ta lista nie jest dostępna.");
        // The user-notice flag is set only on the program-version error, not on the generic
        // unsupported one above.
        if (programs?.AllowsModule(module, license) == false || programs?.AllowsTable(definition.Table, license) == false)
            throw new Database.ApiException(422, "navigation_item_unsupported", "Wybrana wersja programu nie udostępnia tej listy.") { IsUserNotice = true };
        return await database.NavigationPanelsAsync(definition, license, ct);
    }

    public async Task<NavigationSearchRelationsResult> SearchRelationsAsync(
        string module, string menu, string item, string? field, string? query, string? selected,
        CancellationToken ct)
    {
        // The licence and support checks all produce the same 403 error code regardless of which
        // one failed.
        var definition = catalog.GetCurrent(module, menu, item);
        var license = await licenses.StatusAsync(ct, false);
        programs?.RequireBookmark(definition.Bookmark, license);
        if (!license.CanUse || !definition.Supported || definition.NavigateOnly ||
            definition.Table is null || programs?.AllowsModule(module, license) == false)
            throw new Database.ApiException(403, "search_relation_list", "Ta lista nie udostępnia wyszukiwania zaawansowanego.");
        // A null column catalogue yields no relations.
        var relations = columnCatalog?.SearchRelations(definition) ?? Array.Empty<SourceRelationSearch>();
        // Skips the database only when no field is requested and there are no relations. A named
        // field still goes to the database with an empty relation list.
        if (field is null && relations.Count == 0)
            return new([], null, false);
        return await database.SearchRelationsAsync(definition, relations, field, query, selected, ct);
    }

    public async Task<NavigationPreview> PreviewAsync(string module, string menu, string item,
        int limit = 50, int offset = 0, string? sortColumn = null, bool descending = false, CancellationToken ct = default)
    {
        // The checks run in a fixed order: bookmark, licence (403), item conditions, program
        // version, then group or no-table (422). An unsupported group item therefore reports the
        // unsupported error, not the group error.
        var definition = catalog.Get(module, menu, item);
        var license = await licenses.StatusAsync(ct, false);
        programs?.RequireBookmark(definition.Bookmark, license);
        if (!license.CanUse) throw new Database.ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        // Loads permissions only for this item's own read requirements and table, not for the
        // whole menu.
        var permissions = await database.GetNavigationListPermissionContextAsync(ct,
            NavigationReadRequirements.Conditions(definition), definition.Table);
        var conditionRejection = NavigationConditions.Rejection(definition.Conditions, license, permissions);
        if (!definition.Supported || conditionRejection is not null)
            throw new Database.ApiException(422, "navigation_item_unsupported", definition.UnsupportedReason ?? conditionRejection);
        if (programs?.AllowsModule(module, license) == false ||
            definition.Table is not null && programs?.AllowsTable(definition.Table, license) == false)
            throw new Database.ApiException(422, "navigation_item_unsupported", "Wybrana wersja programu nie udostępnia tej listy.") { IsUserNotice = true };
        if (definition.NavigateOnly || definition.Table is null)
            throw new Database.ApiException(422, "navigation_group", "Ta pozycja grupuje menu i nie zawiera listy danych.");
        // Data is read with the raw definition, before field resolution and the read-only or
        // branch-profile reductions. Those affect only the returned item description.
        var preview = await database.PreviewNavigationAsync(definition, license, limit, offset, sortColumn, descending, ct);
        var resolved = ForLicense(NavigationConditions.ResolveFields(definition, license, permissions), license);
        return new(permissions.BranchLimitedProfile ? ForBranchProfile(resolved) : resolved, preview);
    }

    public async Task<IReadOnlyList<SourceGlobalShortcut>> GlobalShortcutsAsync(CancellationToken ct = default)
    {
        // All shortcut conditions are de-duplicated and checked with one permission load. The
        // program module filter defaults to allowed when no program selection is set.
        var definitions = catalog.GlobalShortcuts();
        var license = await licenses.StatusAsync(ct, false);
        var permissions = await database.GetNavigationPermissionContextAsync(ct,
            definitions.SelectMany(item => item.Conditions).Distinct().ToArray());
        return SourceGlobalShortcuts.Resolve(definitions, license, permissions,
            module => programs?.AllowsModule(module, license) ?? true);
    }

    public async Task<SourceGlobalShortcut> AuthorizeGlobalShortcutAsync(
        GlobalShortcutRequest request, CancellationToken ct = default)
    {
        // A null request passes a null key to the catalogue lookup.
        var definition = catalog.CurrentGlobalShortcut(request?.Key);
        var license = await licenses.StatusAsync(ct, false);
        var permissions = await database.GetNavigationPermissionContextAsync(ct, definition.Conditions);
        var resolved = SourceGlobalShortcuts.Resolve([definition], license, permissions,
            module => programs?.AllowsModule(module, license) ?? true);
        // Requires exactly one resolved shortcut that is enabled. Any other outcome becomes the
        // same 403.
        if (resolved.Count != 1 || !resolved[0].Enabled)
            throw new Database.ApiException(403, "global_shortcut_denied",
                "Skrót menu nie jest dostępny przy bieżących uprawnieniach lub ustawieniach.");
        return resolved[0];
    }

    public async Task OpenGlobalHelpFileAsync(GlobalShortcutRequest request,
        string applicationPath, Action<string> open, CancellationToken ct = default)
    {
        // The help file opens only after authorization succeeds and the shortcut's action is
        // "help-file".
        var shortcut = await AuthorizeGlobalShortcutAsync(request, ct);
        if (shortcut.Action != "help-file")
            throw new Database.ApiException(422, "global_shortcut_action",
                "Ten skrót nie otwiera lokalnej instrukcji.");
        var target = SourceGlobalHelpFile.Target(applicationPath);
        // Cancellation is checked after the target path is computed and right before the caller's
        // open callback. A cancelled request therefore never reaches the callback.
        ct.ThrowIfCancellationRequested();
        open(target);
    }

    /// <summary>
    /// Resolves the calendar origin from the catalogue. The optional calendar argument selects
    /// among an item's calendars and is passed through unchanged.
    /// </summary>
    internal SourceCalendarOrigin CurrentCalendar(string module, string menu, string item,
        string? calendar = null) => SourceCalendarNavigation.Current(catalog, module, menu, item, calendar);
    /// <summary>
    /// The four calendar methods share one pattern. They hand the database a callback that resolves
    /// the origin instead of a resolved origin, leaving the database method to decide when
    /// resolution happens.
    /// </summary>
    internal Task<SourceCalendarOptions> CalendarOptionsAsync(string module, string menu, string item,
        string scope, CancellationToken ct, string? calendar = null) =>
        database.SourceCalendarOptionsAsync(() => CurrentCalendar(module, menu, item, calendar), scope, ct);
    internal Task<SourceCalendarChoices> CalendarChoicesAsync(string module, string menu, string item,
        SourceCalendarChoicesRequest request, CancellationToken ct, string? calendar = null) =>
        database.SourceCalendarChoicesAsync(() => CurrentCalendar(module, menu, item, calendar), request, ct);
    internal Task<SourceCalendarChoices> CalendarUsersAsync(string module, string menu, string item,
        SourceCalendarChoicesRequest request, CancellationToken ct, string? calendar = null) =>
        database.SourceCalendarUsersAsync(() => CurrentCalendar(module, menu, item, calendar), request, ct);
    internal Task<SourceCalendarPage> SourceCalendarAsync(string module, string menu, string item,
        SourceCalendarRead request, CancellationToken ct, string? calendar = null) =>
        database.ReadSourceCalendarAsync(() => CurrentCalendar(module, menu, item, calendar), request, ct);
    /// <summary>
    /// The Gantt methods follow the calendar pattern with the Gantt origin. Creation also receives
    /// the configuration, and preparation receives the scope and fingerprint unchanged.
    /// </summary>
    internal SourceGanttOrigin CurrentGantt(string module, string menu, string item) =>
        SourceGanttNavigation.Current(catalog, module, menu, item);
    internal Task<SourceGanttOptions> GanttOptionsAsync(string module, string menu, string item,
        string scope, CancellationToken ct) =>
        database.SourceGanttOptionsAsync(() => CurrentGantt(module, menu, item), scope, ct);
    internal Task<SourceGanttPage> GanttReadAsync(string module, string menu, string item,
        SourceGanttRead request, CancellationToken ct) =>
        database.ReadSourceGanttAsync(() => CurrentGantt(module, menu, item), request, ct);
    internal Task<SourceGanttResources> GanttResourcesAsync(string module, string menu, string item,
        SourceGanttResourceRead request, CancellationToken ct) =>
        database.ReadSourceGanttResourcesAsync(() => CurrentGantt(module, menu, item), request, ct);
    internal Task<SourceGanttCreateOptions> PrepareGanttCreateAsync(string module, string menu,
        string item, string scope, string fingerprint, CancellationToken ct) =>
        database.PrepareGanttCreateAsync(() => CurrentGantt(module, menu, item), scope, fingerprint, ct);
    internal Task<SourceResourcePlannerWriteResult> CreateGanttAsync(IConfiguration configuration,
        string module, string menu, string item, SourceGanttCreateRequest request, CancellationToken ct) =>
        database.CreateGanttAsync(configuration, () => CurrentGantt(module, menu, item), request, ct);

    /// <summary>
    /// Only catalogue menus with a positive StatisticsCount reach the statistics catalogue. Licence
    /// and program rules are not applied here.
    /// </summary>
    public Task<IReadOnlyList<StatisticsCatalogueGroup>> StatisticsCatalogueAsync(CancellationToken ct)
        => database.StatisticsCatalogueAsync(
            catalog.Menus().Where(menu => menu.StatisticsCount > 0).ToArray(), ct);

    /// <summary>
    /// Throws a 404 API error when no menu matches the module and name. SingleOrDefault throws if
    /// more than one matches.
    /// </summary>
    private NavigationMenu StatisticsMenu(string module, string menu) =>
        catalog.Menus().SingleOrDefault(m => m.Module == module && m.Name == menu)
        ?? throw new Database.ApiException(404, "statistics_menu", "Nie znaleziono źródła raportów.");

    /// <summary>
    /// The three statistics methods resolve the menu synchronously, so the 404 is thrown before any
    /// Task is created.
    /// </summary>
    public Task<IReadOnlyList<SourceStatistic>> StatisticsAsync(string module, string menu, CancellationToken ct)
        => database.StatisticsDefinitionsAsync(StatisticsMenu(module, menu), ct);

    public Task<StatisticsResult> GenerateStatisticsAsync(string module, string menu,
        StatisticsRequest request, CancellationToken ct)
        => database.GenerateStatisticsAsync(StatisticsMenu(module, menu), request, ct);

    public Task<StatisticsChoices> StatisticsChoicesAsync(string module, string menu, string kind,
        string? search, CancellationToken ct)
        => database.StatisticsChoicesAsync(StatisticsMenu(module, menu), kind, search, ct);

    /// <summary>
    /// Resolves a named resource planner from the catalogue. The three planner methods pass this as
    /// a deferred callback, like the calendar methods.
    /// </summary>
    private SourceResourcePlannerOrigin CurrentResourcePlanner(string module, string menu, string planner)
        => SourceResourcePlannerOrigin.Current(catalog, module, menu, planner);
    internal Task<SourceResourcePlannerOptions> ResourcePlannerOptionsAsync(string module, string menu,
        string planner, string scope, CancellationToken ct) =>
        database.ResourcePlannerOptionsAsync(() => CurrentResourcePlanner(module, menu, planner), scope, ct);
    internal Task<SourceResourcePlannerPage> ResourcePlannerReadAsync(string module, string menu,
        string planner, SourceResourcePlannerRead request, CancellationToken ct) =>
        database.ReadResourcePlannerAsync(() => CurrentResourcePlanner(module, menu, planner), request, ct);
    /// <summary>
    /// Only the scope and fingerprint from the request are forwarded to the write-token call.
    /// </summary>
    internal Task<string> ResourcePlannerPermitAsync(string module, string menu, string planner,
        ResourcePlannerPermitRequest request, CancellationToken ct) =>
        database.ResourcePlannerWriteTokenAsync(() => CurrentResourcePlanner(module, menu, planner),
            request.Scope, request.Fingerprint, ct);
}
