/*
 * Nested helper types for DatabaseSession that carry per-operation state. ListLabelPrintScope
 * gathers a list, an action, selected rows and a callback, runs access, licence and selection
 * checks on the caller's connection and transaction, and only then calls the callback.
 * UniqueNameScope hands out names that are not yet in its set and tests tables against a schema
 * map. CreatorStructureScope holds state for creator structure work. Callers must fill the fields
 * before calling any method.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using System.Data.Common;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using FirebirdSql.Data.FirebirdClient;
using ExcelDataReader;
using Microsoft.Data.Sqlite;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using MySqlConnector;

namespace RalroRen.Web.Database;

/// <summary>
/// Połączenie i transakcja dla jednego żądania API.
/// </summary>
public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed class ListLabelPrintScope<T>
    {
        public DatabaseSession session;
        public NavigationItem list;
        public FormSessionScope expected;
        public NavigationContextAction action;
        public IReadOnlyList<SourceListRow> sourceRows;
        public IReadOnlyDictionary<string, NavigationPanelValue> panels;
        public IReadOnlyList<string> ids;
        public Func<DbConnection, DbTransaction, ConnectionInfo, FormSessionScope, CancellationToken, Task<T>> execute;
        public Func<NavigationContextAction, bool> actionMatcher;

        /// <summary>
        /// Checks run in a fixed order: form scope, application print right, permission context,
        /// licence, bookmark, context action, list conditions, table read access, then row
        /// selection. Any failure throws ApiException, so execute never runs on a partly checked
        /// request.
        /// </summary>
        internal async Task<T> ExecuteAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken token)
        {
            FormSessionScope forms = await session.RequireFormScopeAsync(connection, transaction, info, list.Module, list.Menu + "/" + list.Name, "List", expected, token);
            await session.RequireApplicationPrintAsync(connection, transaction, info, token);
            IReadOnlyList<NavigationCondition> conditionTokens = NavigationReadRequirements.ActionConditions(list, action);
            // The catalog covers the list table plus any filter query tables; with no FilterQuery,
            // only the list table is read.
            IReadOnlyList<TableInfo> catalog = await ReadChildCatalogAsync(connection, transaction, info.Database, conditionTokens, (list.FilterQuery?.Tables ?? Array.Empty<string>()).Append(list.Table), token);
            NavigationPermissionContext permissions = await session.ReadNavigationPermissionContextAsync(connection, transaction, info.Database, catalog, forms.UserId, token, conditionTokens, list.Table);
            // Conditions and visibility use a context with no current table. The context menu gets
            // list.Table back so that it can resolve its actions.
            NavigationPermissionContext actionPermissions = permissions with { CurrentTable = null };
            if (session._licenses == null) throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            LicenseStatus licence = await session._licenses.StatusAsync(token);
            session._programs?.RequireBookmark(list.Bookmark, licence);
            // Single throws unless exactly one action matches. When actionMatcher is null, ??=
            // stores MatchesAction in it, so later calls reuse the key comparison.
            NavigationContextAction command = NavigationContextMenus.Context(list.ContextMenu, licence, actionPermissions with { CurrentTable = list.Table })
                .Single(actionMatcher ??= MatchesAction);
            string? rejection = NavigationConditions.Rejection(list.Conditions, licence, actionPermissions);
            if (!licence.CanUse || rejection != null || !command.Visible || !command.Supported)
                throw new ApiException(403, "labels_restricted", rejection ?? "Wydruk kopert lub etykiet nie jest dostępny.");
            session.RequireTableReadAccess(list.Table);
            // Lists whose projection has a native identity need explicit source rows. Other lists
            // must not send them and are checked by id instead. A mismatch gives 409 and asks the
            // user to reselect or refresh.
            if (list.SourceProjection?.NativeIdentity != null)
            {
                if (sourceRows == null) throw new ApiException(409, "labels_source_rows", "Wybierz ponownie konkretne wiersze listy z własnym kluczem XML.");
                await session.RequireSourceListRowsAsync(connection, transaction, info, list, sourceRows, panels, licence, token);
            }
            else
            {
                if (sourceRows != null) throw new ApiException(409, "labels_source_rows", "Lista zmieniła sposób identyfikacji wierszy. Odśwież listę.");
                await session.SelectListRecordsAsync(connection, transaction, info, list, ids, panels, forms, licence, actionPermissions, "labels_selection_changed", token);
            }
            return await execute(connection, transaction, info, forms, token);
        }
        internal bool MatchesAction(NavigationContextAction a) => a.Key == action.Key;
    }
    private sealed class UniqueNameScope
    {
        public HashSet<string> names;
        public Dictionary<string, UtilityColumn> schema;

        /// <summary>
        /// Tries prefix1, prefix2 and so on, and returns the first value that HashSet.Add accepts.
        /// With names {"T1"} and prefix "T", the result is "T2", and "T2" is now taken too. The
        /// loop has no upper bound.
        /// </summary>
        internal string NextName(string prefix)
        {
            for (int i = 1; ; i++)
            {
                string value = prefix + i.ToString(CultureInfo.InvariantCulture);
                if (names.Add(value)) return value;
            }
        }
        /// <summary>
        /// Only the table part of the pair is checked; the field is ignored.
        /// </summary>
        internal bool HasTable((string Table, string Field) field)
        {
            return schema.ContainsKey(field.Table);
        }
    }
    private sealed partial class CreatorStructureScope
    {
        public DatabaseSession session;
        public RalroRen.Web.Schema.XmlSchemaPlanner planner;
        public LegacyCreatorStructureRequest request;
        public string id;
        public IConfiguration configuration;
        public long project;
    }
}
