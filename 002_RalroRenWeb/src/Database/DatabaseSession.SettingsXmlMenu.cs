using System.Data;
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Builds the context menu of one settings source. Checks run before any permission
    /// lookup, so a caller without admin identity, table access or a usable licence gets an
    /// exception instead of a partial menu.
    /// </summary>
    internal Task<SettingsCurrencyMenu> SettingsXmlMenuAsync(SettingsXmlActions.Source source,
        LicenseStatus license, CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
    {
        await RequireAdministrationIdentityAsync(c, tx, info, token, true);
        await RequireTableAllowedAsync(source.Table, token, true);

        // The licence check comes after the identity and table checks, so those failures
        // surface first.
        if (!license.CanUse)
            throw SettingsActionRestricted();
        // Distinct keeps a condition shared by several actions from being evaluated more than
        // once.
        NavigationCondition[] conditions = source.Changes.SelectMany(change => change.Action.Conditions).Distinct().ToArray();
        NavigationPermissionContext permissions = await GetNavigationPermissionContextAsync(c, tx, info, token, conditions, source.Table, null);
        IReadOnlyList<NavigationContextAction> contextActions = NavigationContextMenus.Context(source.Changes.Select(change => change.Action).ToArray(), license, permissions);
        // A read-only licence keeps every action visible but marks each unsupported with the
        // same reason.
        return new SettingsCurrencyMenu(
            WorkspaceScope(info),
            source.Caption,
            contextActions.Select(action => license.ReadOnly
                ? action with { Supported = false, UnsupportedReason = "Bieżąca licencja pozwala tylko na podgląd." }
                : action).ToArray());
    }, ct);
}
