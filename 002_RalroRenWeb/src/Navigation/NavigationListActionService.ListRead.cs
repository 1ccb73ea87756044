using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Reads one page of the list for the list action endpoint: the list window is opened or
    /// resumed, the start-up maintenance runs on the first read, and the rows come with the
    /// column layout and the script warnings the client asked for.
    /// </summary>
    private async Task<NavigationListActionResult> ActionWithDatabaseCancellationAsync(string module, string menu,
        string item, NavigationItem definition, NavigationListActionRequest request, LicenseStatus license,
        CancellationToken ct)
    {
        if (request.Action is not ("read" or "refresh"))
            throw new ApiException(400, "navigation_action_invalid", "Nieznana czynność listy.");
        if (definition.NavigateOnly)
            throw new ApiException(422, "navigation_group", "Ta pozycja grupuje menu i nie zawiera listy danych.");
        var window = await database.SourceListWindowAsync(definition, request.ThreadWindow, request.WindowInstance,
            true, ct, request.ThreadScope);
        var reports = new List<ModuleLifecycleResult>();
        // Start-up maintenance of the warehouse and invoice lists runs only when the list opens.
        if (request.Initialize)
        {
            if (await InitializeWarehouseListAsync(definition, ct, window) is { } warehouse) reports.Add(warehouse);
            if (HasKsefStatusMaintenance(definition)) reports.Add(await RefreshKsefStatusesAsync(definition, ct));
        }
        var read = definition;
        var (rows, _) = await database.PreviewNavigationActionAsync(definition, license, request.Limit, request.Offset,
            definition.Sortable ? request.SortColumn : null, request.Descending,
            request.Panels ?? new Dictionary<string, NavigationPanelValue>(), null, null, null, ct,
            resolved => read = resolved, request.IncludeCounterRows);
        ColumnLayout? layout = null;
        string? revision = null;
        // The layout is sent only when asked for and when the client's copy is not current.
        if (request.IncludeLayout)
        {
            revision = columns.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (request.ColumnLayoutRevision != revision)
                layout = SortableLayout(definition, await columns.GetAsync(definition.Table!, definition.LegacyKey, ct,
                    new ColumnNavigationOrigin(module, menu, item)));
        }
        var warnings = reports.Where(report => !report.Executed).Select(DescribeScriptWarning)
            .OfType<NavigationListScriptWarning>().ToArray();
        return new NavigationListActionResult(read, rows, reports, false)
        {
            ColumnLayout = layout,
            ColumnLayoutRevision = revision,
            ThreadWindow = window?.Token,
            ScriptWarnings = warnings.Length == 0 ? null : warnings
        };
    }
}
