/*
 * Builds the option flags a native list view needs, running inside one query transaction. Access
 * checks come first: an unsupported or navigate-only list gets 422, a failed navigation condition
 * gets 403, and the form-scope, bookmark, program and table checks run before any data is read.
 * The rest comes from the table's column catalog, where the presence of a column switches a
 * feature on. A failed write-permission check, restricted marks or an unsupported map turns only
 * that feature off and does not fail the request.
 */
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public Task<NativeListOptions> GetNativeListOptionsAsync(
        IConfiguration configuration,
        NavigationItem list,
        CancellationToken ct) => QueryAsync(async (connection, transaction, info, cancellationToken) =>
    {
        if (!list.Supported || list.Table == null || list.NavigateOnly)
        {
            throw new ApiException(422, "list_action_unsupported", "Nieobsługiwane źródło listy.");
        }
        await RequireFormScopeAsync(
            connection, transaction, info, list.Module, $"{list.Menu}/{list.Name}", "List", null, cancellationToken);
        var license = await _licenses.StatusAsync(cancellationToken);
        var navigationContext = await GetNavigationPermissionContextAsync(
            connection, transaction, info, cancellationToken,
            NavigationReadRequirements.Conditions(list),
            list.Table);
        _programs?.RequireBookmark(list.Bookmark, license);
        SourceFormProgramAccess.Require(configuration, _programs, license, list.Module, [list.Table]);

        var navigationRejection = NavigationConditions.Rejection(list.Conditions, license, navigationContext);
        if (navigationRejection != null)
        {
            throw new ApiException(403, "list_action_restricted", navigationRejection);
        }
        await RequireTableAllowedAsync(list.Table, cancellationToken);
        var catalog = await ReadUtilityColumnsAsync(connection, transaction, info.Database, list.Table, cancellationToken);
        // Editing starts as allowed only when the navigation status is 0. The write-permission
        // call is then used as a probe, so its exception just clears the flag.
        var canEdit = navigationContext.UserStatus == 0;
        try
        {
            RequireWritePermission(configuration, info, true);
        }
        catch (ApiException)
        {
            canEdit = false;
        }

        // Marks stay empty unless the table has an fscolor column.
        IReadOnlyList<ListMark> marks = Array.Empty<ListMark>();
        if (catalog.ContainsKey("fscolor"))
        {
            try
            {
                marks = await NativeListMarks.ReadAsync(connection, transaction, info, this, cancellationToken);
            }
            catch (ApiException exception) when (exception.Code is "program_table_restricted" or "module_access_denied")
            {
                // Restricted marks must not hide the whole list.
            }
        }

        // Groups are read only when the group mode is supported for this table.
        IReadOnlyList<SourceGroup> groups = Array.Empty<SourceGroup>();
        var supportsGroups = SourceGroups.SupportedMode(list.GroupsSupport, list.Table);
        if (supportsGroups)
        {
            var groupsState = await SourceGroups.ReadAsync(
                connection, transaction, info, this, list.GroupsSupport, list.Table,
                null, null, cancellationToken);
            groups = groupsState.Groups;
        }

        // These fixed tables get a map by default. When the list defines source maps, the probe
        // below overrides this either way.
        var canOpenMap = list.Table is GoogleContactsTable or "dk_zamowienia" or "dk_faktury" or "dk_ks_koresp";
        string? mapUnsupportedReason = null;
        if (list.SourceMaps.Count > 0)
        {
            try
            {
                // The probe runs with an empty selection and requireAny set. Any error code
                // starting with list_map_ disables the map and passes its message on as the
                // reason.
                await SourceMapAddressesAsync(connection, transaction, info, list, [], cancellationToken, requireAny: true);
                canOpenMap = true;
            }
            catch (ApiException exception) when (exception.Code.StartsWith("list_map_", StringComparison.Ordinal))
            {
                canOpenMap = false;
                mapUnsupportedReason = exception.Message;
            }
        }
        // Edit needs both canEdit and an "edit" action on the list. Phone support holds if either
        // komorka or telefon exists. Messaging depends on a dk_messages table in the database
        // catalog.
        var options = new NativeListOptions(
            canEdit && list.Actions.Contains("edit"),
            catalog.ContainsKey("fscolor"), marks, supportsGroups, groups,
            catalog.ContainsKey("email"),
            catalog.ContainsKey("komorka") || catalog.ContainsKey("telefon"),
            (await ReadCatalogAsync(connection, transaction, info.Database, cancellationToken)).Any(t => t.Name == "dk_messages"),
            canOpenMap)
        {
            MapUnsupportedReason = mapUnsupportedReason,
            CanImportDirectories = canEdit && SourceDirectoryImport.Allowed(license)
                && SourceDirectoryImport.Read(list) is { } importDefinition
                && catalog.ContainsKey(importDefinition.PathField)
                && catalog.ContainsKey(importDefinition.TitleField)
        };
        return options;
    }, ct);
}
