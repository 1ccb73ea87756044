/*
 * Builds the export choices for the signed-in application session within one database query: it
 * requires export rights, reads the table catalog, keeps export definitions whose conditions pass,
 * and lists permitted tables with captions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public Task<SourceExportOptions> SourceExportsAsync(IReadOnlyList<SourceExportDefinition> definitions,
        LicenseStatus? license, IReadOnlyDictionary<string, string> captions, CancellationToken token = default)
    {
        return QueryAsync(async (c, tx, info, token) =>
        {
            // A missing application session fails with status 401 before any catalog read.
            var application = _applicationSession ?? throw new ApiException(401, "export_login_required", "Zaloguj się przed eksportem.");
            await RequireApplicationExportAsync(c, tx, info, new DatabaseStatus(true, info, 0, application), token);
            var tables = await ReadCatalogAsync(c, tx, info.Database, token);
            var conditions = definitions.SelectMany(d => d.Conditions).ToArray();
            var permissions = await GetNavigationPermissionContextAsync(c, tx, info, token, conditions);
            // Without a license only unconditioned definitions remain; with one, a definition
            // stays unless its rejection marks it unavailable.
            var accessible = definitions
                .Where(d => license is null
                    ? d.Conditions.Count == 0
                    : NavigationConditions.Rejection(d.Conditions, license, permissions, out var unavailable) is null || !unavailable)
                .ToArray();
            // When programs are enabled and no license is given, every table is dropped; captions
            // fall back to the table name and sort case-insensitively.
            var expanded = tables
                .Where(t => SourceExportCatalog.TableVisible(t.Name, t.Kind) &&
                    FormCatalog.ValidIdentifier(t.Name) &&
                    !permissions.ModuleAccess.BlockedTables.Contains(t.Name) &&
                    (_programs?.Enabled != true ||
                        license is not null && _programs.AllowsTable(t.Name, license)))
                .Select(t => new SourceExportChoice(t.Name, captions.GetValueOrDefault(t.Name, t.Name)))
                .OrderBy(t => t.Caption, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            // The scope is built from the same status values used for the export check.
            return new SourceExportOptions(
                FormSessionScope.From(new DatabaseStatus(true, info, 0, application), "exports", "export:default", "0"),
                accessible,
                expanded);
        }, token);
    }
}
