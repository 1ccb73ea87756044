/*
 * Flattens the statistics reports of every navigation menu into one catalogue, tagging each report
 * with its menu name and whether any of its conditions requires a developer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<IReadOnlyList<StatisticsCatalogueReport>> GetStatisticsCatalogueAsync(CancellationToken token)
    {
        var reports = new List<StatisticsCatalogueReport>();
        // Menus are awaited one at a time, so reports stay grouped by menu in registry order.
        foreach (var menu in NavigationMenuRegistry.Load(Root).Menus)
            reports.AddRange((await GetStatisticsViewerReportsAsync(menu.Name, token, false).ConfigureAwait(false)).Select(report =>
                new StatisticsCatalogueReport(
                    menu.Name,
                    report.Id,
                    report.Caption,
                    report.Supported,
                    report.UnsupportedReason,
                    report.Conditions.Any(static item => NavigationConditions.RequiresDeveloper(item)))));
        // No menus or reports gives an empty list, not null.
        return reports;
    }
}
