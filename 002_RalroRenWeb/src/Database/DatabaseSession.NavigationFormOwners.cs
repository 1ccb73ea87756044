/*
 * Refreshes and checks per-user navigation data in a DatabaseSession: a list's task counter row,
 * the link between a list row and a form record, the owner key of lists whose primary key is not
 * "id", permission contexts and filter-panel options. A counter refresh first previews in a read
 * transaction. Only if a write is still needed does it preview again and insert or update inside a
 * serializable write transaction. Form identity checks compare a stored binding (fingerprint,
 * plan, session scope, primary key) with the current state and re-read the target record.
 * Mismatches raise ApiException with 401, 403, 404, 409 or 422, and the methods that need
 * _applicationSession fail with 401 when no one is signed in.
 */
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
{
    public sealed partial class DatabaseSession
    {
        /// <summary>
        /// Returns the counter result for a list item. It opens a write transaction only when the
        /// preview reports that the stored counter row is missing or stale.
        /// </summary>
        internal async Task<NavigationCounterResult> RefreshTaskCounterAsync(
            IConfiguration configuration, NavigationItem item, NavigationCounterRequest request,
            LicenseStatus license, CancellationToken ct)
        {
            var preview = await ReadAsync(async (c, tx, info, token) =>
            {
                // Write permission is checked before the preview, so a caller without write rights
                // fails even when the counter would need no write.
                RequireWritePermission(configuration, info, true);
                return await PreviewTaskCounterAsync(c, tx, info, item, request, license, false, token);
            }, ct);
            // When the counter is already current, the preview result is returned and no write
            // transaction is opened.
            if (!preview.NeedsWrite) return preview.Result;
            // Set only after an insert or update succeeds. It is passed to MutateAsync as the last
            // argument so the call can tell whether this attempt actually wrote.
            var wrote = false;
            return await MutateAsync(configuration, async (c, tx, info, token) =>
            {
                // The preview runs again inside the serializable write transaction because another
                // request may have written the counter between the two transactions. The re-check
                // keeps the insert or update based on current rows.
                var current = await PreviewTaskCounterAsync(c, tx, info, item, request, license, true, token);
                if (!current.NeedsWrite) return current.Result;
                var table = Qualified(info.Database, "dk_liczniki_mod");
                // When no row exists yet, a new one is inserted for this user, key and table with
                // typ, idr and licznik all 0 and an empty add_where. The same user parameter fills
                // both add_id_users and user_id.
                if (current.ExistingId == null) await using (var command = CreateCommand(c, tx,
                    $"INSERT INTO {table}(add_id_users,user_id,tabela,xmlid,typ,idr,licznik,check_time,add_where) VALUES (@user,@user,@table,@key,0,0,0,NOW(),'')"))
                {
                    BindCounterOwner(command, item, current.User);
                    await command.ExecuteNonQueryAsync(token);
                }
                else await using (var command = CreateCommand(c, tx,
                    $"UPDATE {table} SET licznik=@count WHERE id=@id AND add_id_users=@user AND BINARY xmlid=BINARY @key AND BINARY tabela=BINARY @table AND IFNULL(typ,0)=0 AND IFNULL(idr,0)=0"))
                {
                    // The update matches the row by id and again by owner, key, table and zero
                    // typ/idr. BINARY makes the key and table comparisons byte-exact, so a row
                    // whose key differs only in case is not touched.
                    BusinessDb.AddWithValue(command.Parameters, "@id", current.ExistingId);
                    BusinessDb.AddWithValue(command.Parameters, "@count", current.Result.Count);
                    BindCounterOwner(command, item, current.User);
                    // Any affected count other than one means the row was changed or removed after
                    // the re-preview, so the request fails with 409 instead of silently losing the
                    // count.
                    if (await command.ExecuteNonQueryAsync(token) != 1) throw new ApiException(409,
                        "navigation_counter_changed", "Licznik zmienił się podczas przeliczania.");
                }
                wrote = true;
                return current.Result;
            }, true, ct, IsolationLevel.Serializable, () => wrote);
        }

        /// <summary>
        /// Runs every access check for a list's counter in order and returns the signed-in user's
        /// id to use as the row owner.
        /// </summary>
        private async Task<string> RequireNavigationCounterAccessAsync(
            DbConnection connection, DbTransaction transaction, ConnectionInfo info,
            NavigationItem item, NavigationCounterRequest request, LicenseStatus license,
            CancellationToken ct)
        {
            var app = _applicationSession ?? throw new ApiException(401,
                "navigation_login_required", "Zaloguj się do aplikacji.");
            // The session token sent with the request must equal the current thread scope for this
            // connection and sign-in. A list opened under an earlier connection or login is
            // rejected with 409.
            if (request.Session != DatabaseStatus.ThreadScopeFor(info, app)) throw new ApiException(409,
                "navigation_counter_session", "Sesja zmieniła się od otwarcia listy.");
            CheckModuleName(item.Module);
            CheckModuleTable("dk_liczniki_mod");
            var permissionContext = await GetNavigationPermissionContextAsync(
                connection, transaction, info, ct,
                requiredConditions: NavigationReadRequirements.Conditions(item),
                currentTable: item.Table);
            // Any one of these denies the counter with 403: branch-limited navigation on the
            // session or the profile, user status 9, a blocked counter table, a hidden module, a
            // hidden menu entry at menu level (null name) or at item level, or a rejected list
            // condition.
            if (app.BranchLimitedNavigation || permissionContext.BranchLimitedProfile ||
                permissionContext.UserStatus == 9 ||
                permissionContext.ModuleAccess.BlockedTables.Contains("dk_liczniki_mod") ||
                permissionContext.ModuleAccess.HiddenModules.Contains(item.Module) ||
                permissionContext.ModuleAccess.HiddenMenuEntries.Contains(
                    ModuleAccessCatalog.MenuKey(item.Module, item.Menu, null)) ||
                permissionContext.ModuleAccess.HiddenMenuEntries.Contains(
                    ModuleAccessCatalog.MenuKey(item.Module, item.Menu, item.Name)) ||
                NavigationConditions.Rejection(item.Conditions, license, permissionContext) is not null)
                throw new ApiException(403, "navigation_counter_access",
                    "Bieżąca lista nie udostępnia licznika.");
            // Read access to the list's own table is checked after the counter-specific checks.
            // The async allow-list check follows.
            RequireTableReadAccess(item.Table);
            await RequireTableAllowedAsync(item.Table, ct);
            return app.User.Id;
        }

        /// <summary>
        /// Builds a form binding in a read transaction. A null id is passed as "0", and the
        /// transaction is passed with a null-forgiving operator.
        /// </summary>
        internal Task<SourceNavigationFormBinding> PrepareNavigationFormAsync(
            NavigationItem item, SourceNavigationFormIdentity plan, FormNavigationOrigin origin,
            string? id, LicenseStatus license, CancellationToken ct) =>
            ReadAsync((connection, transaction, info, token) => CreateNavigationFormBindingAsync(
                connection, transaction!, info, origin, item, plan, id ?? "0", license, token), ct);

        /// <summary>
        /// Revalidates a form binding against the current list definition, session, license,
        /// permissions and records. It returns the binding with its physical target key resolved
        /// and, for non-drafts, its record id.
        /// </summary>
        internal async Task<SourceNavigationFormBinding> RequireNavigationFormIdentityAsync(
            DbConnection c, DbTransaction tx, ConnectionInfo info, NavigationItem item,
            SourceNavigationFormBinding binding, LicenseStatus license, CancellationToken ct,
            bool write = false)
        {
            // A changed source fingerprint or identity plan means the list or form definition was
            // edited after the binding was made, so the form must be reopened (409).
            if (item.SourceFingerprint != binding.Fingerprint ||
                SourceNavigationFormIdentity.Read(item) != binding.Plan)
                throw new ApiException(409, "form_native_source_changed",
                    "Zmieniono źródłowe fieldid, tableedit lub definicję listy. Otwórz formularz ponownie.");
            var scope = binding.Scope;
            var currentApp = _applicationSession ?? throw new ApiException(401,
                "form_login_required", "Zaloguj się do aplikacji.");
            // The binding is tied to one connection time, user, branch and login time. Any
            // difference, including a branch added or removed, gives 409.
            if (scope.ConnectedAt != info.ConnectedAt || scope.UserId != currentApp.User.Id ||
                scope.BranchId != currentApp.Branch?.Id ||
                scope.LoggedInAt != currentApp.LoggedInAt)
                throw new ApiException(409, "form_session_scope",
                    "Połączenie lub użytkownik zmienił się od wyboru wiersza. Otwórz formularz ponownie.");
            await RequireBusinessReadIdentityAsync(c, tx, info.Database, currentApp.User.Id, ct);
            // The license is read again when a license service exists, so a license that lapsed
            // since the binding was created is caught. Otherwise the caller's license is used.
            var currentLicense = _licenses is null ? license :
                await _licenses.StatusAsync(ct: ct);
            _programs?.RequireBookmark(item.Bookmark, currentLicense);
            var permissionContext = await GetNavigationPermissionContextAsync(
                c, tx, info, ct,
                requiredConditions: NavigationReadRequirements.Conditions(item), currentTable: item.Table);
            var rejection = NavigationConditions.Rejection(item.Conditions, currentLicense, permissionContext);
            // A draft binding needs the "add" action and an existing record needs "edit". Each is
            // matched ordinally against the item's actions.
            var action = binding.Draft ? "add" : "edit";
            // `is false` passes when _programs is null, because a null result is not false. Only
            // an explicit refusal of the module denies access.
            if (!currentLicense.CanUse || rejection is not null || !item.Supported ||
                !item.Actions.Contains(action, StringComparer.Ordinal) ||
                _programs?.AllowsModule(item.Module, currentLicense, true) is false)
                throw new ApiException(403, "form_navigation_conditions",
                    rejection ?? "Źródłowa lista nie udostępnia edycji rekordu.");
            // Both the list table and the form's target table are checked. Distinct ignores case,
            // so a form on the list's own table is checked once.
            foreach (var accessTable in new[] { item.Table, binding.Plan.Table }.Distinct(
                StringComparer.OrdinalIgnoreCase))
            {
                CheckModuleTable(accessTable);
                RequireTableReadAccess(accessTable);
                await RequireTableAllowedAsync(accessTable, ct);
            }
            // The row itself is added to the checked rows unless it is a draft, newly created or
            // already selected. Example: selection [A,B] and row C give [A,B,C], while row B gives
            // [A,B].
            var identityRows = binding.Draft || binding.Created ||
                binding.Selection.Contains(binding.Row)
                ? binding.Selection : [.. binding.Selection, binding.Row];
            // Lists with a native identity projection validate all rows in one source-list check.
            // Plain lists validate each row on its own, and an empty row set checks nothing.
            if (item.SourceProjection?.NativeIdentity != null && identityRows.Length != 0)
                await RequireSourceListRowsAsync(c, tx, info, item, identityRows, binding.Panels,
                    currentLicense, ct, write);
            else foreach (var row in identityRows)
            {
                // On a plain list the native and physical ids must be the same value, since there
                // is no separate key column to map one to the other.
                if (row.NativeId != row.PhysicalId)
                    throw SourceNavigationFormIdentity.Bad("Zwykła lista nie udostępnia innego klucza rekordu.");
                await RequireNavigationRecordAsync(c, tx, info, item, row.PhysicalId, currentLicense, ct);
            }

            // Reads the primary key of the target table as it is now, to compare with the key
            // recorded in the binding.
            var target = await FormService.ReadNavigationTargetKeyAsync(c, tx, info, binding.Plan, ct);
            // A null stored key means this is the first resolution and it is simply filled in. A
            // different non-null key means the table's primary key changed (409).
            if (binding.PhysicalTargetKey is not null && binding.PhysicalTargetKey != target)
                throw new ApiException(409, "form_primary_key_changed",
                    "Zmieniono klucz główny tabeli. Otwórz formularz ponownie.");
            var resolved = binding with { PhysicalTargetKey = target };
            // A draft has no record yet, so only the resolved key is returned and RecordId is left
            // as it was.
            if (binding.Draft) return resolved;
            var recordId = await RequireNavigationFormTargetAsync(c, tx, info, resolved, ct, write);
            return resolved with { RecordId = recordId };
        }

        /// <summary>
        /// Finds the single record whose plan column equals the row's native id and returns its
        /// physical primary key as text.
        /// </summary>
        internal async Task<string?> RequireNavigationFormTargetAsync(
            DbConnection c, DbTransaction tx, ConnectionInfo info,
            SourceNavigationFormBinding binding, CancellationToken ct, bool write)
        {
            var plan = binding.Plan;
            var primaryKey = binding.PhysicalTargetKey
                ?? throw SourceNavigationFormIdentity.Bad("Brakuje potwierdzonego klucza głównego formularza.");
            // LIMIT 2 is enough to tell "one" from "several" matches. With write, FOR UPDATE locks
            // the matched rows until the transaction ends.
            await using var command = CreateCommand(c, tx,
                $"SELECT {Identifier(primaryKey)},{Identifier(plan.Column)} FROM {Qualified(info.Database, plan.Table)} WHERE {Identifier(plan.Column)}=@nativeKey LIMIT 2" + (write ? " FOR UPDATE" : ""));
            // The native id is bound as a number through Numeric, so the comparison in SQL is
            // numeric rather than textual.
            BusinessDb.AddWithValue(command.Parameters, "@nativeKey",
                SourceNavigationFormIdentity.Numeric(binding.Row.NativeId));
            await using var reader = await command.ExecuteReaderAsync(ct);
            // No matching row means the record was removed or its key changed since the list was
            // read (404).
            if (!await reader.ReadAsync(ct))
                throw new ApiException(404, "form_native_record_missing",
                    $"Nie znaleziono rekordu w tabeli {plan.Table} według kolumny {plan.Column}. Odśwież listę.");
            // Both cells are formatted and converted with the invariant culture so they compare
            // reliably with the stored ids. Null becomes "".
            var target = Convert.ToString(FormatCell(reader.GetValue(0)),
                CultureInfo.InvariantCulture) ?? "";
            var native = Convert.ToString(FormatCell(reader.GetValue(1)),
                CultureInfo.InvariantCulture) ?? "";
            // The request fails with 422 when the key is not a valid physical id, when the
            // returned native text differs from the binding's, or when a second row exists.
            if (!SourceListRow.ValidPhysical(target) || native != binding.Row.NativeId ||
                await reader.ReadAsync(ct))
                throw new ApiException(422, "form_native_identity_ambiguous",
                    $"Kolumna {plan.Table}.{plan.Column} nie wskazuje dokładnie jednego rekordu o wybranym kluczu.");
            // `&&` binds tighter than `||`. Without an explicit target the key must equal the
            // row's physical id, and a non-empty RecordId must also match. Example: physical id
            // "5" and target "7" give 409.
            if (!plan.ExplicitTarget && target != binding.Row.PhysicalId ||
                binding.RecordId.Length != 0 && target != binding.RecordId)
                throw new ApiException(409, "form_native_identity_changed",
                    "Powiązanie klucza listy z rekordem formularza zmieniło się. Otwórz formularz ponownie.");
            return target;
        }

        /// <summary>
        /// Take(2) plus the single-element pattern match exactly one PRI column. Two or more key
        /// columns, none, or a lone "id" key (any case) all give null.
        /// </summary>
        private static UtilityColumn? AlternateNavigationOwner(
            IReadOnlyDictionary<string, UtilityColumn> schema)
            => schema.Values.Where(column => column.Key == "PRI").Take(2).ToArray() is [var key]
                && !key.Name.Equals("id", StringComparison.OrdinalIgnoreCase) ? key : null;

        /// <summary>
        /// Picks the column that identifies list owners. It is "id" unless the table has a single
        /// differently named primary key, which is accepted only in the narrow case below;
        /// otherwise 422.
        /// </summary>
        private static string NavigationOwnerColumn(
            NavigationItem item, IReadOnlyDictionary<string, UtilityColumn> schema, bool branchRestricted)
        {
            if (AlternateNavigationOwner(schema) is not { } alternate) return "id";
            // The alternate key is used only on a list with no branch restriction, invoice list,
            // variant selector or supported groups mode. It also needs a native identity without
            // raw projection and without flat navigation, plus a valid, integer, auto_increment
            // key column.
            if (!branchRestricted && item.InvoiceList is null && item.VariantSelector is null &&
                !SourceGroups.SupportedMode(item.GroupsSupport, item.Table) &&
                item.SourceProjection is { NativeIdentity: { RawProjection: null }, FlatNavigation: null } &&
                FormCatalog.ValidIdentifier(alternate.Name) && IntegerType(alternate.Type) &&
                alternate.Extra.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(
                    "auto_increment", StringComparer.OrdinalIgnoreCase))
                return alternate.Name;
            // An alternate key on any other kind of list is refused rather than falling back to
            // "id", which the table does not have as its key.
            throw new ApiException(422, "list_owner_key_unsupported",
                $"Lista z kluczem głównym {alternate.Name} wymaga obsługi tego źródłowego zapytania, klucza fieldid lub profilu dostępu.");
        }

        /// <summary>
        /// Makes sure no declared join can repeat a list row when the owner column is not "id".
        /// Each join must be keyed by the native identity or bind all its primary-key columns.
        /// </summary>
        private async Task RequireAlternateJoinedKeyAsync(
            DbConnection connection, DbTransaction transaction, ConnectionInfo info,
            NavigationItem item, string ownerColumn,
            IReadOnlyDictionary<string, UtilityColumn> schema, CancellationToken ct)
        {
            if (ownerColumn == "id") return;
            // The null-forgiving operators assume a native identity exists whenever ownerColumn is
            // not "id", as NavigationOwnerColumn requires before returning such a column.
            var native = item.SourceProjection!.NativeIdentity!;
            var joins = SourceReadTableQuery.DeclaredJoins(item.FilterAttributes);
            if (joins.Length == 0) return;
            // Seeded with the list table's schema, so a join back to that table reuses it instead
            // of reading the columns again.
            var tables = new Dictionary<string, IReadOnlyDictionary<string, UtilityColumn>>(
                StringComparer.OrdinalIgnoreCase) { [item.Table] = schema };
            // Every distinct joined table must pass the allow-list check. Its columns are then
            // read once, even when several aliases refer to it.
            foreach (var table in joins.Select(join => join.Table).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                await RequireTableAllowedAsync(table, ct, false);
                if (!tables.ContainsKey(table))
                    tables.Add(table, await ReadUtilityColumnsAsync(connection, transaction, info.Database, table, ct));
            }
            var aliases = joins.ToDictionary(join => join.Alias, join => tables[join.Table],
                StringComparer.OrdinalIgnoreCase);
            // An alias equal to the list table's name would make column references ambiguous, so
            // it is rejected with 422.
            if (!aliases.TryAdd(item.Table, schema)) throw new ApiException(422,
                "list_owner_join_identity", "Alias złączenia koliduje z tabelą właściciela listy.");
            foreach (var join in joins)
            {
                // A join passes at once when its table has one primary-key column and the native
                // identity is exactly that column. Example: alias j with key id and native
                // expression "j.id".
                var keys = aliases[join.Alias].Values.Where(column => column.Key == "PRI").ToArray();
                if (keys is [var key] && native.Expression.Equals(join.Alias + "." + key.Name,
                    StringComparison.OrdinalIgnoreCase)) continue;
                // Otherwise every primary-key column of the joined table must be fixed by an
                // equality in its ON clause, or the join could multiply rows.
                if (!BindsJoinedPrimaryKey(join, keys, aliases))
                    throw new ApiException(422, "list_owner_join_identity",
                        $"Złączenie {join.Alias} może powielić wiersz listy. Wskaż jego klucz w fieldid lub powiąż wszystkie kolumny klucza głównego.");
            }
        }

        private static bool BindsJoinedPrimaryKey(
            SourceReadTableQuery.DeclaredJoin join, IReadOnlyList<UtilityColumn> keys,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, UtilityColumn>> aliases)
        {
            // Only integer primary keys can count as bound. A table with no key, or with any
            // non-integer key column, fails.
            if (keys.Count == 0 || keys.Any(key => !IntegerType(key.Type))) return false;
            var bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var start = 0;
            // The ON clause is split at top-level AND positions, with its length appended so the
            // last segment is also read.
            var words = SourceReadTableQuery.TopLevel(join.On).Where(word => word.Text == "AND")
                .Select(word => word.Position).Append(join.On.Length);
            foreach (var end in words)
            {
                // Every segment must be a plain column equality. An OR, a literal or a function
                // call in any segment makes the whole join unbound.
                var match = JoinEquality.Match(join.On[start..end].Trim());
                if (!match.Success) return false;
                var left = match.Groups["left"].Value.Split('.', StringSplitOptions.TrimEntries);
                var right = match.Groups["right"].Value.Split('.', StringSplitOptions.TrimEntries);
                // Both sides are tried, since either may name the joined table's key. Example:
                // keys a and b with "j.a = o.x AND o.y = j.b" bind both.
                if (binds(left, right)) bound.Add(left[1].Trim('`'));
                if (binds(right, left)) bound.Add(right[1].Trim('`'));
                // Skips the three letters of AND to start the next segment.
                start = end + 3;
            }
            return keys.All(key => bound.Contains(key.Name));

            // A column side binds only when it names a primary-key column of the joined alias
            // itself (same alias name) and the value side names an existing column of any
            // known alias, so "j.id = o.x" counts but "o.id = j.x" does not.
            bool binds(string[] column, string[] value) => column.Length == 2 &&
                aliases.TryGetValue(column[0], out var values) &&
                values.TryGetValue(column[1].Trim('`'), out var boundKey) && boundKey.Key == "PRI" &&
                string.Equals(column[0], join.Alias, StringComparison.OrdinalIgnoreCase) &&
                value.Length == 2 && aliases.TryGetValue(value[0], out var valueColumns) &&
                valueColumns.ContainsKey(value[1].Trim('`'));
        }

        /// <summary>One top-level conjunct of a join condition: a column equality "a.x = b.y".</summary>
        private static readonly System.Text.RegularExpressions.Regex JoinEquality = new(
            @"\A(?<left>`?\w+`?\s*\.\s*`?\w+`?)\s*=\s*(?<right>`?\w+`?\s*\.\s*`?\w+`?)\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        private static void RequireLegacyNavigationOwner(
            IReadOnlyDictionary<string, UtilityColumn> schema)
        {
            // For list actions that only work with an "id" owner: a table with a single
            // differently named primary key is refused with 422.
            if (AlternateNavigationOwner(schema) is { } alternate) throw new ApiException(
                422, "list_owner_action_unsupported", $"Ta akcja listy wymaga obsługi klucza głównego {alternate.Name}.");
        }

        internal async Task<NavigationPermissionContext> GetNavigationPermissionContextAsync(
            DbConnection connection,
            DbTransaction transaction,
            ConnectionInfo info,
            CancellationToken ct,
            IReadOnlyList<NavigationCondition>? requiredConditions = null,
            string? currentTable = null,
            IReadOnlyList<string>? additionalCatalogTables = null)
        {
            // Requires a signed-in user, whose id the permission context is read for.
            var application = _applicationSession
                ?? throw new ApiException(401, "form_login_required", "Zaloguj się do aplikacji.");
            IEnumerable<string> tables = currentTable is null ? [] : [currentTable];
            // Without required conditions the full catalog is read. With them, only a child
            // catalog for those conditions and for the current and extra tables is read.
            var catalog = await (requiredConditions is null
                ? ReadCatalogAsync(connection, transaction, info.Database, ct)
                : ReadChildCatalogAsync(connection, transaction, info.Database, requiredConditions,
                    tables.Concat(additionalCatalogTables ?? []), ct));
            // The last argument is true only when extra catalog tables were actually given.
            return await ReadNavigationPermissionContextAsync(connection, transaction, info.Database,
                catalog, application.User.Id, ct, requiredConditions, currentTable, false, null,
                additionalCatalogTables is { Count: > 0 });
        }

        /// <summary>
        /// The general overload passes false for both flags, whereas the list variant below passes
        /// true for the first.
        /// </summary>
        public Task<NavigationPermissionContext> GetNavigationPermissionContextAsync(
            CancellationToken ct = default,
            IReadOnlyList<NavigationCondition>? requiredConditions = null,
            string? currentTable = null) => GetNavigationPermissionContextAsync(
                ct, requiredConditions, currentTable, false, false);

        /// <summary>
        /// Used for lists: it also optionally loads menu presentation for the given menu column
        /// tables.
        /// </summary>
        internal Task<NavigationPermissionContext> GetNavigationListPermissionContextAsync(
            CancellationToken ct, IReadOnlyList<NavigationCondition>? requiredConditions = null,
            string? currentTable = null, bool includeMenuPresentation = false,
            IReadOnlySet<string>? menuColumnTables = null) => GetNavigationPermissionContextAsync(
                ct, requiredConditions, currentTable, true, includeMenuPresentation, menuColumnTables);

        /// <summary>
        /// The filter panels of a list as the signed-in user may use them, with the options of
        /// dictionary panels read from their tables.
        /// </summary>
        internal Task<IReadOnlyList<NavigationPanelField>> NavigationPanelsAsync(
            NavigationItem definition, LicenseStatus license, CancellationToken ct) => ReadAsync<IReadOnlyList<NavigationPanelField>>(
            async (connection, transaction, info, token) =>
            {
                // Panels are only served to a signed-in user, so anonymous calls fail with 401
                // before any reads.
                if (_applicationSession is null) throw new ApiException(401,
                    "navigation_login_required", "Zaloguj się do aplikacji.");
                CheckModuleName(definition.Module);
                var permission = await GetNavigationPermissionContextAsync(connection, transaction, info, token,
                    requiredConditions: NavigationReadRequirements.Conditions(definition));
                // A list whose conditions reject this license or permission context yields 403
                // with the rejection text as the message.
                if (NavigationConditions.Rejection(definition.Conditions, license, permission) is { } reason)
                    throw new ApiException(403, "navigation_conditions", reason);
                var panels = new List<NavigationPanelField>();
                // Panels keep their order. Configured-server panels take options from the schema
                // configuration, supported visible panels with an options table read them from the
                // database, and the rest pass unchanged.
                foreach (var panel in NavigationPanels.Context(definition.Panels, license, permission))
                {
                    if (panel.UsesConfiguredServers)
                        panels.Add(panel with { Options = NavigationConfiguredServers.Read(_schemaConfiguration) });
                    else if (panel.Supported && panel.Visible && panel.OptionsTable is { } table)
                        panels.Add(panel with { Options = await ReadNavigationPanelOptionsAsync(connection, transaction, info, panel, table, token) });
                    else panels.Add(panel);
                }
                return panels;
            }, ct);

        /// <summary>
        /// Reads up to 1000 options of a dictionary panel: the key column (the caption itself when
        /// the panel names no key) and the caption, one option per caption for grouped panels.
        /// </summary>
        private async Task<IReadOnlyList<NavigationPanelOption>> ReadNavigationPanelOptionsAsync(
            DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
            NavigationPanelField panel, string table, CancellationToken ct)
        {
            // The options table must pass the allow-list check before any query is built on it.
            await RequireTableAllowedAsync(table, ct);
            // The panel's filter is compiled against the table name. It yields SQL text plus
            // parameters, and empty SQL means no WHERE clause.
            var where = NavigationPredicate.Compile(panel.OptionsWhere, table);
            string caption = QuoteIdentifier(panel.OptionsCaptionColumn);
            string key = panel.OptionsValueColumn is { } column ? QuoteIdentifier(column) : caption;
            // A panel's own options query is wrapped as a derived table aliased to the table name,
            // so the compiled filter still resolves. Grouped panels return one row per caption
            // with MIN(key), e.g. keys 3 and 7 for "A" give one option (3, "A").
            await using var command = Command(connection, transaction,
                "SELECT " + (panel.GroupOptions ? "MIN(" + key + ")" : key) + "," + caption + " FROM "
                + (panel.OptionsQuery is { } query ? "(" + query + ") AS " + QuoteIdentifier(table) : Qualified(info.Database, table))
                + (where.Sql.Length == 0 ? "" : " WHERE " + where.Sql)
                + (panel.GroupOptions ? " GROUP BY " + caption : "") + " ORDER BY " + caption + " LIMIT 1000");
            // Binds the filter's values as parameters instead of putting them into the SQL text.
            foreach (var parameter in where.Parameters)
                BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value);
            var options = new List<NavigationPanelOption>();
            await using var reader = await command.ExecuteReaderAsync(ct);
            // Each row becomes a key/caption pair converted with the invariant culture, so numeric
            // keys keep one text format.
            while (await reader.ReadAsync(ct))
                options.Add(new(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? ""));
            return options;
        }
    }
}
