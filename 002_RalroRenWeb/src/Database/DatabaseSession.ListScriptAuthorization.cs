/*
 * Authorizes a list action and then runs it. It resolves the form scope and checks the licence,
 * the list conditions and the chosen action's visibility. It then builds a row predicate from the
 * list source rules, the panel filters and the source groups. When ids are selected, it locks
 * exactly those rows with SELECT ... FOR UPDATE under that predicate and rejects the call if any
 * id is not returned. It also requires a transactional table, passes the resolved columns, a
 * value-check delegate and the identity column to optional callbacks, and finally runs execute on
 * the same connection and transaction, so the row locks last until that transaction ends.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Licensing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// The optional callbacks are invoked only after every check passes and just before execute, in
    /// the order cellColumns, firstRowAuthorization, deleteOwner. A failed check throws
    /// ApiException with status 400, 403, 409 or 422, so execute never runs.
    /// </summary>
    internal async Task<T> AuthorizedListScriptAsync<T>(DbConnection connection, DbTransaction transaction, ConnectionInfo info, NavigationItem list, NavigationContextAction action, IReadOnlyList<string> ids, IReadOnlyDictionary<string, RalroRen.Web.Navigation.NavigationPanelValue>? panels, FormSessionScope? expected, Func<DbConnection, DbTransaction, ConnectionInfo, FormSessionScope, CancellationToken, Task<T>> execute, CancellationToken token, bool deletion = false, bool inlineEditing = false, Action<SourceGroupState, IReadOnlyList<string>>? groupSelection = null, Action<NavigationItem, IReadOnlySet<string>>? cellColumns = null, bool nativeReferenceEntry = false, Action<Func<string, Task>>? firstRowAuthorization = null, Action<string>? deleteOwner = null)
    {
        // The scope is checked against the "Menu/Name" path with the "List" kind, and the returned
        // session is the one execute receives.
        var session = await RequireFormScopeAsync(connection, transaction, info, list.Module, $"{list.Menu}/{list.Name}", "List", expected, token);
        var full = _applicationSession!;
        var requirements = NavigationReadRequirements.ActionConditions(list, action);
        // The child catalog covers the filter query's tables plus the list table itself.
        var childCatalog = await ReadChildCatalogAsync(connection, transaction, info.Database, requirements, (list.FilterQuery?.Tables ?? Array.Empty<string>()).Append(list.Table), token);
        // CurrentTable is cleared so conditions are evaluated without a current table; only the
        // inline-editing branch sets it to the list table.
        var baseContext = await ReadNavigationPermissionContextAsync(connection, transaction, info.Database, childCatalog, full.User.Id, token, requirements, list.Table) with { CurrentTable = null };
        // With no licence service the call fails with 403 before any action is selected.
        var license = _licenses is null ? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.", null) : await _licenses.StatusAsync(token, false);
        NavigationContextAction selectedAction;
        if (deletion)
        {
            // For deletion, visibility depends only on the list declaring the "delete" action.
            selectedAction = action with { Visible = list.Actions.Contains("delete", StringComparer.Ordinal) };
        }
        else if (inlineEditing)
        {
            // Inline editing needs "edit" in the list actions and the action's own conditions
            // passing with CurrentTable set to list.Table.
            selectedAction = action with { Visible = list.Actions.Contains("edit", StringComparer.Ordinal) && NavigationConditions.Rejection(action.Conditions, license, baseContext with { CurrentTable = list.Table }) == null };
        }
        else
        {
            // Single throws if no context menu or cell action has this handler, or if more than
            // one does, so an unknown handler ends in an exception rather than a 403.
            selectedAction = NavigationContextMenus.Context(list.ContextMenu.Concat(list.CellActions).ToArray(), license, baseContext)
                .Single(candidate => string.Equals(candidate.Handler, action.Handler, StringComparison.Ordinal));
        }
        _programs?.RequireBookmark(list.Bookmark, license);
        var rejection = NavigationConditions.Rejection(list.Conditions, license, baseContext);
        // The 403 message uses the list condition rejection first, then the action's unsupported
        // reason, then a generic text.
        if (!license.CanUse || rejection != null || !selectedAction.Visible || !selectedAction.Supported)
        {
            throw new ApiException(403, "list_action_restricted", rejection ?? selectedAction.UnsupportedReason ?? "Ta opcja nie jest dostępna.", null);
        }
        await RequireTableAllowedAsync(list.Table, token, true);
        var utilityColumns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, list.Table, token);
        // CPP keeps an alternate field in the list behind QClassListView so row
        // actions can use it without displaying it. Resolve the same physical
        // column here; only the source projection decides what this user may see.
        string identityColumn = "id";
        // The chosen owner column must differ from "id", be owned by the native identity, pass the
        // joined-key check and be exposed among fields visible under the current conditions.
        // Otherwise the call ends with 422 or 403.
        if (deletion && list.AlternateOwnerDeletion)
        {
            identityColumn = NavigationOwnerColumn(list, utilityColumns, baseContext.BranchRestricted || baseContext.BranchLimitedProfile);
            if (identityColumn == "id" || !list.SourceProjection!.NativeIdentity.OwnsColumn(identityColumn))
            {
                throw new ApiException(422, "list_delete_unsupported", "Źródłowy fieldid nie wskazuje fizycznego klucza tej listy.", null);
            }
            await RequireAlternateJoinedKeyAsync(connection, transaction, info, list, identityColumn, utilityColumns, token);
            // Each field contributes DataColumn, else PhysicalColumn, else Name, compared
            // case-insensitively.
            var allowed = list.Fields.Where(field => field.Visible && NavigationConditions.Matches(field.Conditions, license, baseContext))
                .Select(field => field.DataColumn ?? field.PhysicalColumn ?? field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!list.SourceProjection!.NativeIdentity.Exposed(list, allowed, identityColumn))
            {
                throw new ApiException(403, "list_row_key_hidden", "Klucz wiersza nie jest dostępny w bieżących warunkach listy.", null);
            }
        }
        else
        {
            DatabaseSession.RequireLegacyNavigationOwner(utilityColumns);
        }
        // This runs for both branches, so a list whose utility columns lack the identity column
        // fails here with 422.
        if (!utilityColumns.ContainsKey(identityColumn))
        {
            throw new ApiException(422, "list_action_identity", "Lista nie ma klucza ID.", null);
        }
        var primaryIdIdentifier = Identifier(identityColumn);
        DateTime environmentNow = DateTime.Now;
        // The "source-groups/group" panel is left out here because source groups are filtered by
        // groupPlan below, which receives the full panels.
        var predicatePanels = panels?.Where(p => p.Key != "source-groups/group").ToDictionary(p => p.Key, p => p.Value);
        // The flag tells the predicate builders whether a column other than "id" serves as the row
        // key.
        NavigationPredicatePlan predicate = await SourceListPredicateAsync(connection, transaction, info, list, full.User.Id, environmentNow, utilityColumns.Keys.ToArray(), token, baseContext, identityColumn != "id", identityColumn);
        NavigationPredicatePlan panelPredicate = await SourcePanelPredicateAsync(list, predicatePanels, utilityColumns.Keys.ToArray(), full.User.Id, license, baseContext, environmentNow.Date, token, identityColumn != "id", false, identityColumn);
        predicate = DatabaseSession.CombineNavigationPredicates(predicate, panelPredicate);
        var groupPlan = await SourceGroups.FilterAsync(connection, transaction, info, this, list, panels, token, groupSelection, false);
        if (groupPlan.Sql.Length != 0)
        {
            // Example: predicate "a=@p" and group SQL "b=@q" give "(a=@p) AND (b=@q)". The
            // parameters are concatenated and the columns are kept from the first predicate.
            predicate = new NavigationPredicatePlan(predicate.Sql.Length == 0 ? groupPlan.Sql : $"({predicate.Sql}) AND ({groupPlan.Sql})", [.. predicate.Parameters, .. groupPlan.Parameters], predicate.Columns);
        }
        // An empty selection is allowed only for toolbar actions and the listed special cases; the
        // last case applies only to native reference entry with the handler ImportujKursy, matched
        // case-insensitively.
        if (ids.Count == 0 && !selectedAction.Toolbar &&
            !SourceGoogleCalendarSyncHost.SelectionOptional(list, action) &&
            !GoogleContactsListHost.Matches(list, action) &&
            !NavigationListActionService.InvoiceRestoreAction(list, action) &&
            !NavigationPressImport.IsAction(list, action) &&
            !(nativeReferenceEntry && action.Handler.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ApiException(400, "list_selection_invalid", "Ta opcja wymaga zaznaczenia rekordów.", null);
        }
        if (ids.Count > 0)
        {
            // Matching SQL is not synthesizable later; lock only the verified
            // selected rows until this same InnoDB transaction ends.
            await using var select = CreateCommand(connection, transaction,
                $"SELECT {primaryIdIdentifier} FROM {Qualified(info.Database, list.Table)} WHERE {primaryIdIdentifier} IN ({string.Join(',', ids.Select((_, i) => "@selected" + i))})" +
                (predicate.Sql.Length == 0 ? "" : $" AND ({predicate.Sql})") + " FOR UPDATE");
            // Predicate parameters are added first, then one parameter per selected id, named by
            // index. For example, three ids produce IN (@selected0,@selected1,@selected2).
            foreach (var parameter in predicate.Parameters) BusinessDb.AddWithValue(select.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
            for (int i = 0; i < ids.Count; i++) BusinessDb.AddWithValue(select.Parameters, "@selected" + i, ids[i]);
            var found = new HashSet<string>(StringComparer.Ordinal);
            // Keys are converted with the invariant culture, so numeric keys become plain strings
            // that compare ordinally against the given ids.
            await using (var reader = await select.ExecuteReaderAsync(token)) while (await reader.ReadAsync(token)) found.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!);
            // The count check also catches duplicate ids. Example: ids ["5","5"] return one row,
            // so 1 != 2 and the call fails with 409.
            if (found.Count != ids.Count || ids.Any(id => !found.Contains(id)))
            {
                throw new ApiException(409, "list_selection_changed", "Zaznaczone rekordy zmieniły się lub nie należą do tej listy. Odśwież dane.", null);
            }
        }
        // A custom legacy MethodHandler runs inside this same managed transaction,
        // so the row lock and its write commit or roll back together.
        await using var engineQuery = CreateCommand(connection, transaction, "SELECT engine FROM information_schema.tables WHERE table_schema=@db AND table_name=@table");
        BusinessDb.AddWithValue(engineQuery.Parameters, "@db", info.Database);
        BusinessDb.AddWithValue(engineQuery.Parameters, "@table", list.Table);
        // A missing table yields null, which becomes "" before the transactional check.
        var transactionalTable = Convert.ToString(await engineQuery.ExecuteScalarAsync(token)) ?? "";
        if (!BusinessDb.IsTransactionalTable(transactionalTable))
        {
            throw new ApiException(422, "list_transaction_required", "Akcja listy wymaga transakcyjnej tabeli InnoDB.", null);
        }
        // The callback receives the fields resolved under the current conditions and the union of
        // utility column names and source projection output names.
        cellColumns?.Invoke(NavigationConditions.ResolveFields(list, license, baseContext), utilityColumns.Keys.Concat(list.SourceProjection?.OutputNames ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase));
        if (firstRowAuthorization != null)
        {
            // The delegate binds the database, list table and token, so the callback supplies only
            // an attribute name.
            firstRowAuthorization(attribute => ValueAsync(info.Database, list.Table, attribute, token));
        }
        // Reports the column used as the row key: "id" unless alternate owner deletion chose
        // another.
        deleteOwner?.Invoke(identityColumn);
        return await execute(connection, transaction, info, session, token);
    }

    /// <summary>
    /// What a first-row authorization may ask for: a plain column name of an allowed list table.
    /// </summary>
    private async Task ValueAsync(string database, string table, string attribute, CancellationToken ct)
    {
        // The table check runs first, so a disallowed table fails before the attribute is
        // validated. An invalid identifier or an empty database name gives 422.
        await RequireTableAllowedAsync(table, ct, true);
        if (!FormCatalog.ValidIdentifier(attribute) || database.Length == 0)
            throw new ApiException(422, "list_action_attribute", "Akcja listy odwołuje się do niepoprawnego pola.", null);
    }
}
