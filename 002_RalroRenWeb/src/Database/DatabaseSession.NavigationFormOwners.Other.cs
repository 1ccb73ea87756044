using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database
{    // The other version's navigation-form preparation (persistent incremental flows, form source
    // rows) and its navigation panel read (panel service): kept out of the build. This version
    // prepares the binding in CreateNavigationFormBindingAsync (DatabaseSession.NavigationForm.cs).
    public sealed partial class DatabaseSession
    {
        internal Task<SourceNavigationFormBinding> PrepareNavigationFormAsync(
            NavigationItem item, SourceNavigationFormIdentity plan, FormNavigationOrigin origin,
            string? id, LicenseStatus license, CancellationToken ct)
        {
            return ReadAsync(async (connection, transaction, info, token) =>
            {
                var rows = await RequireFormSourceRowsAsync(
                    connection, transaction, info, item, id, license, token);
                var rowsById = rows.ToDictionary(row => row.NativeId, StringComparer.Ordinal);
                var created = id == null;
                // An "add" origin must arrive with an empty row set and no native key, target key
                // or panels, and the new record id stands in as both native and physical id.
                var draft = origin.Action == "add";
                SourceListRow selected;
                if (draft)
                {
                    if (rows.Length != 0 || origin.NativeId != null || origin.PhysicalTargetKey != null ||
                        origin.Panels.Count != 0)
                        throw SourceNavigationFormIdentity.Bad("Pusty flow dodawania nie jest poprawny.");
                    ArgumentNullException.ThrowIfNull(id);
                    selected = SourceListRow.Form(id, id);
                }
                else if (created)
                {
                    if (rows.Length != 0) throw SourceNavigationFormIdentity.Bad(
                        "Trwały flow przyrostowy może wskazywać wyłącznie utworzony rekord.");
                    selected = SourceListRow.Form(origin.NativeId, origin.PhysicalTargetKey);
                }
                else
                {
                    // An edit must name a row that the current list query still returns, using
                    // ordinal id comparison.
                    if (!rowsById.TryGetValue(id, out var chosen))
                        throw SourceNavigationFormIdentity.Bad("Identyfikator formularza jest poza listą.");
                    selected = chosen;
                }
                var binding = new SourceNavigationFormBinding(
                    plan, [..rows], selected, draft, created,
                    info.ConnectedAt, _applicationSession?.User.Id ??
                        throw new ApiException(401, "form_login_required", "Zaloguj się do aplikacji."),
                    _applicationSession?.Branch?.Id,
                    _applicationSession!.LoggedInAt,
                    SourceNavigationFormIdentity.Fingerprint(item), null,
                    origin.PhysicalTargetKey, origin.NativeId, origin.Panels);
                return await RequireNavigationFormIdentityAsync(connection, transaction, info, item, binding,
                    license, token);
            }, ct);
        }

        internal Task<IReadOnlyList<NavigationPanelField>> NavigationPanelsAsync(
            NavigationItem definition, LicenseStatus license, CancellationToken ct) => ReadAsync(
            async (connection, transaction, info, token) =>
            {
                if (_applicationSession is null) throw new ApiException(401,
                    "navigation_login_required", "Zaloguj się do aplikacji.");
                SourceValueQuery.CheckModuleName(definition.Module);
                // Definitions without a bookmark have no panels, so an empty list is returned
                // before the program context is needed.
                if (definition.Bookmark is not { } binding) return [];
                if (_programs is null) throw new ApiException(400, "program_context_missing", "Podaj książkę.");
                var bookmark = await _programs.RequireBookmarkAsync(binding, license, token);
                _programs.RequireAccess(bookmark, license);
                var permission = await GetNavigationPermissionContextAsync(connection, transaction, info, token,
                    requiredConditions: NavigationReadRequirements.Conditions(definition));
                if (NavigationConditions.Rejection(definition.Conditions, license, permission) is { } reason)
                    throw new ApiException(403, "navigation_conditions", reason);
                return await NavigationPanelService.ReadAsync(connection, transaction, info.Database, bookmark,
                    _applicationSession.User.Id, token);
            }, ct);
    }
}
