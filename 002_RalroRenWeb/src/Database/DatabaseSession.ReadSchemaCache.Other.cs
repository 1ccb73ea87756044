/*
 * Searches candidate values for a relation field inside one read transaction, after rejecting
 * oversized queries and non-integer selected values up front. The body reads the searched table's
 * columns, then picks an ownership matcher and, when ownership applies, a permission context. With
 * relations, it builds one SQL predicate per relation from its terms, links and primary code.
 * Without relations, it evaluates the legacy read permission and branch visibility instead, and
 * may return an empty denied result. Finally it types the selected value, gathers identity keys
 * and name-column facts per table, and hands everything to NavigationManager.SearchRelationsAsync,
 * rejecting results whose identity facts are incomplete.
 */
namespace RalroRen.Web.Database;

// Another version's relation search, moved whole from DatabaseSession.ReadSchemaCache.cs (its read runs on
// MutationPolicies, NavigationManager, ApplicationIdentitySchema, LegacyReadMode and more, which
// exist in none of the parts); kept out of the build. This version's SearchRelationsAsync in ReadSchemaCache
// runs DatabaseSession.NavigationSearchRelations ListNavigationSearchRelationsAsync.
public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// The result comes from NavigationManager.SearchRelationsAsync or is an empty
    /// VisibleRead.Denied result; every other refusal surfaces as an ApiException with status 400,
    /// 403 or 409.
    /// </summary>
    internal Task<NavigationSearchRelationsResult> SearchRelationsAsync(NavigationItem item, IReadOnlyList<SourceRelationSearch> relations, string field, string? query, string? selected, CancellationToken ct)
    {
        // A null query becomes empty; queries longer than 200 characters and a non-integer
        // selected value are rejected before any database work.
        query = query?.Trim() ?? "";
        if (query.Length > 200
            || (selected is not null && !long.TryParse(selected, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)))
            throw new ApiException(400, "search_relation_value", "Niepoprawna wartość filtra relacji.");
        var table = item.Table;
        // The item's own read requirements are merged with every relation's conditions, and
        // Distinct drops repeated entries before their fields are requested from the schema.
        var conditions = NavigationReadRequirements.Conditions(item)
            .Concat(relations.SelectMany(relation => relation.Conditions))
            .Distinct()
            .ToArray();
        // All working state below is local to the inner lambda, which is handed to ReadAsync
        // through MutationPolicies.WithReadOnlyPolicyRetryAsync, so nothing is shared between
        // invocations of it.
        return ReadAsync((connection, transaction, info, ct) => MutationPolicies.WithReadOnlyPolicyRetryAsync(async () =>
        {
            // The transaction is disposed when the lambda ends, whichever path it leaves by.
            await using var tx = await BeginTransactionAsync(connection, transaction, ct);
            // The null-forgiving access needs a logged-in application session; without one this
            // line throws a NullReferenceException.
            var userTable = _applicationSession!.User.UserTable;
            var factTable = NavigationItemMetadata.LoginFact.Matches(table);
            // The columns dictionary is keyed by field name and keeps growing through TryAdd in
            // later steps, so the first definition read for a name is the one that stays.
            var columns = await WorkspaceSchema(connection, tx, info, table, [field, .. conditions.Select(item => item.Field)],
                ct, factTable, userTable);
            ApplicationIdentityMatcher matcher;
            if (factTable)
                matcher = ApplicationIdentitySchema.Matcher(userTable,
                    await WorkspaceSchema(connection, tx, info, userTable, [LoginRequestColumns.Id, LoginRequestColumns.Username(info.Type)!], ct));
            else if (NavigationItemMetadata.UserCatalog.Matches(table))
                matcher = ApplicationIdentityMatcher.Record(
                    ApplicationIdentitySchema.AuthorityColumns(table, columns)!);
            else
                matcher = ApplicationIdentityMatcher.Unbound;
            // Ownership filtering is either by the policy store's column or absent, depending on
            // whether read ownership is enabled for this table.
            var ownership = await EnabledReadOwnershipAsync(info, connection, tx, table, ct)
                ? ApplicationOwnershipMatcher.Column(ApplicationOwnershipPolicyStore.Column)
                : ApplicationOwnershipMatcher.None;
            RalroRen.Web.Navigation.NavigationPermissionContext? permissions = null;
            if (ownership != ApplicationOwnershipMatcher.None)
            {
                // The permission context is loaded here only for owned data; an account whose
                // ownership policy does not apply is refused with 403.
                permissions = await GetNavigationPermissionContextAsync(connection, tx, info, ct, conditions, table);
                if (!permissions.OwnershipPolicy.Applies)
                    throw new ApiException(403, "application_owned_data_access",
                        "Bieżące konto nie ma zakresu odczytu własnych danych.");
            }

            var relationPredicates = new List<NavigationTermPredicate>();
            // Whether any relations were passed decides the whole later path: predicate building
            // here, or the permission and branch checks below.
            var relationSearch = relations.Count > 0;
            var index = 0;
            foreach (var relation in relations)
            {
                // Per-relation caps: at most 100 exact identifiers and 3 search terms.
                if (relation.ExactMatches.Count > 100)
                    throw new ApiException(400, "relation_search_limit", "Jeden filtr relacji może zawierać maksymalnie 100 listowanych identyfikatorów.");
                if (relation.Terms.Count > 3)
                    throw new ApiException(400, "relation_search_terms", "Jeden filtr relacji może zawierać maksymalnie trzy człony wyszukiwania.");
                // Source table and source conditions come from the first item only, so each
                // relation needs at least one item or Items[0] throws.
                var source = relation.Items[0].Item.Table;
                var sourceConditions = relation.Items[0].Item.Conditions;
                // The relation field is read from the searched table, while source-condition
                // fields are read from the source table; a name already present keeps its earlier
                // definition.
                columns.TryAdd(relation.Field, await ReadUtilityColumnAsync(tx, info.Database, table, relation.Field, ct));
                var relationTables = relation.Items.Select(item => item.Item.Table);
                foreach (var condition in sourceConditions)
                    columns.TryAdd(condition.Field, await ReadUtilityColumnAsync(tx, info.Database, source, condition.Field, ct));

                // The catalog is read again for every relation and supplies the aliases and the
                // indexes passed to each term predicate.
                var catalog = NavigationManager.ReadCatalog(await ReadUtilityColumnsAsync(tx, info.Database,
                    ItemSelection.CatalogTable, ct));
                var aliases = NavigationManager.LoadItemAliasCatalog(catalog);
                foreach (var searchedItem in relation.Items)
                    NavigationManager.TryReadItemAlias(searchedItem.Item.Alias, info.Type, out _, aliases);
                // These table and alias pairs drive the secondary-source check, the primary-code
                // lookup and the display-metadata flag below.
                var links = relation.Items.Select(item => new Navigation.NavigationItemReference(item.Item.Table, item.Item.Alias)).ToArray();
                // The web-resource secondary source is used only for a single free-text term with
                // no match-all and no exact matches.
                var secondarySource = links.Any(item => NavigationRelationCatalog.IsWebResource(
                        info.Database, item, NavigationManager.WebResourceTable))
                    && relation.Terms.Count == 1
                    && !relation.MatchAll
                    && relation.ExactMatches.Count == 0
                    ? ReadColumn(await WorkspaceSchema(connection, tx, info, NavigationManager.WebResourceTable,
                        [RalroRen.Web.Extensions.Web.NavigationRegularExtensions.WebResourceTitleColumn,
                            RalroRen.Web.Extensions.Web.NavigationRegularExtensions.WebResourceUrlColumn],
                        ct, false, null, LegacyReadMode.NameFallback))
                    : null;
                // Both stay at their defaults when no link requires a primary code, and they are
                // passed that way to every term predicate.
                TranslatedColumn? relationCode = null;
                NavigationItemReference relationCodeSource = default;
                // All linked items needing a primary code must agree on one translation from one
                // source table; a second, different way of getting the code raises 409.
                foreach (var searchedItem in links.Where(NavigationRelationCatalog.RequiresPrimaryCode))
                {
                    // Each qualifying link is resolved against the searched table and relation
                    // field, with "legacy_relation_code_limit" handed on as its error code.
                    var translated = await AuthorizedPrimaryCodeAsync(Command,
                        tx, info, table, relation.Field, searchedItem, aliases, ct,
                        "legacy_relation_code_limit");
                    if (relationCode is null)
                    {
                        // The first resolved code and its link become the reference that every
                        // later link is compared against.
                        relationCode = translated;
                        relationCodeSource = searchedItem;
                    }
                    else if (translated != relationCode
                        || !string.Equals(relationCodeSource.Table, searchedItem.Table, StringComparison.Ordinal))
                        throw new ApiException(409, "legacy_relation_code_ambiguous",
                            "Było więcej niż jeden sposób uzyskania kodu głównej pozycji dla tej relacji.");
                }
                // Each term gets a distinct prefix of index 'x' characters plus its term position,
                // so predicates of different relations cannot clash; for example relation 2, term
                // 1 starts with "xx1".
                var termPredicates = await Task.WhenAll(relation.Terms.Select((item, predicateIndex) =>
                    NavigationManager.SearchPredicate(connection, tx, info, table, relation.Field,
                        new string('x', index) + predicateIndex.ToString(CultureInfo.InvariantCulture) + item,
                        columns, false, ct,
                        NavigationRelationCatalog.RequiresDisplayMetadata(links), links, relation.MatchAll, relationCode,
                        sourceConditions, relationCodeSource, permissions?.UserId, permissions?.BranchId,
                        LegacyReadMode.NameFallback, aliases, catalog.Indexes)));
                NavigationTermPredicate relationPredicate;
                // This branch runs only under the single-term condition above, so termPredicates
                // holds exactly one predicate here.
                if (secondarySource != null)
                {
                    var secondaryCode = ReadColumn(await WorkspaceSchema(connection, tx, info, NavigationManager.WebResourceTable,
                        [RalroRen.Web.Extensions.Web.NavigationRegularExtensions.WebResourceCodeColumn],
                        ct, false, null, LegacyReadMode.NameFallback));
                    // The term predicate is joined with an extra predicate requiring a non-null
                    // relation field and an EXISTS match against the first link's table; case
                    // sensitivity follows the first term.
                    relationPredicate = LowPriorityExtensionOr(table, relation.Field,
                        ReadLegacy, termPredicates[0].CaseSensitive, false, termPredicates, new NavigationTermPredicate(
                        table, relation.Field, relation.Field + " IS NOT NULL",
                        $"EXISTS (SELECT 1 FROM {BusinessDb.Qualified("", links[0].Table)} a WHERE {NavigationRegularExtensions.WebResourceText(secondarySource, table)} = CONCAT('http://','localhost/files/',{NavigationRegularExtensions.WebResourceText(secondaryCode)},'/',{NavigationRegularExtensions.WebResourceText(secondarySource, table)}))"));
                }
                else
                {
                    // Match-all combines every term predicate; otherwise only the first term's
                    // predicate is used.
                    relationPredicate = relation.MatchAll
                        ? MutationPolicies.MetadataIsolatedPredicate(
                            [.. termPredicates],
                            [.. termPredicates.Where(predicate => predicate.RequiresAllPredicates)],
                            "relation")
                        : termPredicates[0];
                }
                // Predicates are added in relation order, and index moves on only after a
                // relation's predicate is stored.
                relationPredicates.Add(relationPredicate);
                index++;
            }

            if (!relationSearch)
            {
                // The scope names the department table and field plus the access-link table joined
                // through "lokal".
                var scope = IntrinsicNavigationTables.Scope(table, info.Database,
                    3, userTable, "lokal");
                // Both scope columns are registered now so the branch filters applied below can
                // find them in columns.
                columns.TryAdd(scope.DepartmentField, await ReadUtilityColumnAsync(tx, info.Database,
                    scope.DepartmentTable, scope.DepartmentField, ct));
                columns.TryAdd("lokal", await ReadUtilityColumnAsync(tx, info.Database,
                    scope.AccessLinkTable, "lokal", ct));
                // A context already loaded for ownership is reused; otherwise it is fetched here.
                permissions ??= await GetNavigationPermissionContextAsync(connection, tx, info, ct, conditions, table);
                // A missing user status is passed as -1 to both the permission evaluation and the
                // scope check.
                var permission = LegacyPermissionPolicy.Evaluate(permissions.UserStatus.GetValueOrDefault(-1),
                    NavigationManager.Singular(table, NavigationManager.FullTodoTable), LegacyPermissionOperation.Read,
                    permissions.BranchId, permissions.Access, permissions.BranchLimits, true,
                    permissions.OwnershipPolicy.Applies, permissions.OwnershipPolicy.Branch);
                var scopeRequired = LegacyPermissionPolicy.ScopeRequired(permissions.UserTable!,
                    permissions.UserStatus.GetValueOrDefault(-1), permissions.BranchLimits);
                // Read is allowed only when the policy allows it and, where a scope is required, a
                // branch id is known.
                var allowsRead = permission.Allows && (!scopeRequired || permissions.BranchId.HasValue);
                // A permitted but incomplete read needs the branch access column before the branch
                // filters are built.
                if (allowsRead && !permission.Complete) EnsureBranchAccessColumn(columns);
                var scopes = LegacyBranchNavigation.ReadScopesFor(table, userTable);
                var factRead = NavigationItemMetadata.LoginFact.Matches(table);
                if (info.Database.Equals(LegacyFirebirdAppUsers.Database,
                        info.Database.Comparison)
                    && LegacyFirebirdAppUsers.IsFirebird(info.Type)
                    && NavigationItemMetadata.User.Matches(table)
                    && !await UserBranchListingProbe.AuthorizedAsync(connection, tx, info,
                        allowsRead, scopes, scopeRequired, permissions, ct))
                    allowsRead = false;
                // A denied read returns an empty result rather than throwing.
                if (!allowsRead) return new NavigationSearchRelationsResult(NavigationSearchRelationFacts.Empty,
                    VisibleRead.Denied);
                if (scopes.Fact == NavigationFactScope.RequesterUserBranch
                    && info.Database.Equals(LegacyFirebirdAppUsers.Database, StringComparison.Ordinal)
                    && LegacyFirebirdAppUsers.IsFirebird(info.Type))
                {
                    // For this Firebird database the branch comes from the fixed branch code; if
                    // it does not parse as a non-negative integer the read is denied.
                    if (int.TryParse(LegacyFirebirdAppUsers.BranchCode,
                            NumberStyles.None, CultureInfo.InvariantCulture,
                            out var branch))
                        ownership.Branch = branch;
                    else
                        return new NavigationSearchRelationsResult(
                            NavigationSearchRelationFacts.Empty, VisibleRead.Denied);
                }
                // Branch visibility applies when the permission is complete or either scope needs
                // branch filtering; a complete permission also needs the branch column to be
                // present.
                if ((permission.Complete || BranchAccess.ShouldApply(scopes.Fact,
                        ownership.Branch ?? permissions.BranchId, ownership.Branch.HasValue, scopeRequired)
                    || BranchAccess.ShouldApply(scopes.Department,
                        ownership.Branch ?? permissions.BranchId, ownership.Branch.HasValue, scopeRequired))
                    && (!permission.Complete || columns.ContainsKey(MutationPolicies.BranchColumn)))
                {
                    // If the branch column was not read, a translated expression built from the
                    // fact scope stands in for it.
                    var branchColumn = columns.ContainsKey(MutationPolicies.BranchColumn)
                        ? ReadColumn(columns, MutationPolicies.BranchColumn, table)
                        : new TranslatedColumn(MutationPolicies.BranchColumn,
                            LegacyFactBranch.Expression(table, MutationPolicies.BranchColumn,
                                scopes.Fact, ReadLegacy),
                            false);
                    // ApplyVisibility updates the ownership matcher, which is later passed to
                    // NavigationManager.SearchRelationsAsync.
                    BranchAccess.ApplyVisibility(ownership, scopes.Fact, scopes.Department,
                        branchColumn, userTable);
                }
                if (NavigationManager.IsAppUsersCatalog(table, userTable))
                {
                    // Linked branches are looked up only when a branch is known, either from the
                    // fixed Firebird code or from the visibility step.
                    if (ownership.Branch.HasValue)
                        ownership.LinkedBranches = await LegacyBranchNavigation.LinkedBranchIdsAsync(
                            Command, tx, info, connection.ConnectionString ?? "", table, userTable,
                            ownership.Branch.Value, ct);
                    // Adding the user write predicate needs a known user id; a null UserId throws
                    // at .Value.
                    if (ownership.HasAuthority)
                        LegacyBranchNavigation.AddUserWritePredicate(ownership, table, userTable,
                            permissions.UserId!.Value, ReadLegacy);
                }
            }

            // The selected value, when given, becomes a field requirement; schema defaults may add
            // further fields before type checking.
            var requested = new Dictionary<string, string>(selected is null
                ? []
                : [new(field, selected!)], StringComparer.Ordinal);
            // Schema defaults may add further fields to requested, and every such field must
            // already be in columns, or the lookup below throws KeyNotFoundException.
            PopulateSchemaDefaults(tx, info, table, requested);
            var fields = requested.Select(item =>
            {
                var type = ColumnType.TryParse(columns[item.Key].TypeName);
                // Columns with an unparsable type fall back to the legacy name types; a value that
                // cannot be normalized to the type is rejected with 400.
                if (type is null) LegacyNameTypes.TryResolve(info.Type, !relationSearch,
                    columns[item.Key].TypeDisplay, item.Value, out type);
                // Normalization only validates the value; the original string is kept as the
                // field's value, paired with its resolved type.
                return type?.TryNormalize(item.Value, info.Type, out _) == true
                    ? (item.Key, Value: item.Value, Type: type.Value)
                    : throw new ApiException(400, "search_relation_value", $"Wartość {item.Key} ma niepoprawny typ.");
            }).ToArray();
            var legacyKeys = new Dictionary<string, NavigationName.LogicalKeys?>(StringComparer.Ordinal);
            // Identity keys are gathered for the searched table and every table any relation
            // predicate touches.
            var referencedTables = new HashSet<string>(
                relationPredicates.SelectMany(predicate => predicate.Tables), StringComparer.Ordinal)
            { table };
            if (NavigationItemMetadata.Todo.Matches(table))
                referencedTables.Add(NavigationManager.FullTodoTable);
            foreach (var referencedTable in referencedTables)
            {
                // Each referenced table's identity is derived from whichever of the listed person
                // and identity columns it actually has.
                legacyKeys[referencedTable] = MutationPolicies.MaterialIdentity(
                    await WorkspaceSchema(connection, tx, info, referencedTable,
                        ["id", "imie", "nazwisko", IdentityCatalog.IdUserColumn, "prototyp",
                            IdentityCatalog.ExposureColumn], ct));
            }
            // Name tables start with the searched table and add every name type that resolves
            // strictly to a table for this database, user and table.
            var nameTables = new HashSet<string>([table], StringComparer.Ordinal);
            foreach (var type in NavigationName.All)
            {
                var resolved = IntrinsicNavigationTables.ResolveStrict(info.Database, type,
                    info.Username, table, userTable);
                if (resolved is not null) nameTables.Add(resolved);
            }
            var nameSchema = new Dictionary<string, Dictionary<string, (bool Exists, bool Text, bool Limited)>>(
                StringComparer.Ordinal);
            foreach (var nameTable in nameTables)
            {
                var nameColumns = await WorkspaceSchema(connection, tx, info, nameTable,
                    NavigationName.Columns, ct);
                // Only name types whose column exists get an entry, so Exists is always true; Text
                // and Limited come from the parsed type and the legacy name type.
                nameSchema.Add(nameTable, NavigationName.All.Where(nameColumns.ContainsKey)
                    .ToDictionary(type => type, type =>
                    {
                        var column = nameColumns[type];
                        var parsed = ColumnType.TryParse(column.TypeName);
                        return (true,
                            NavigationName.CanReadText(type, parsed),
                            LegacyNameTypes.IsLimited(type, LegacyNameTypes.Resolve(
                                info.Type, !relationSearch, column.TypeDisplay)));
                    }));
            }
            // The depth argument is 3 for relation searches and the listed user catalogs,
            // otherwise 2.
            var result = await NavigationManager.SearchRelationsAsync(connection, tx, info,
                table, field, relationPredicates, fields, ct, userTable, legacyKeys,
                scope => nameSchema.GetValueOrDefault(scope),
                NavigationManager.ReadCatalog(await ReadUtilityColumnsAsync(tx, info.Database,
                    ItemSelection.CatalogTable, ct)).Indexes,
                relationSearch || userTable.Equals(NavigationItemMetadata.User.Alias,
                    StringComparison.Ordinal)
                    || userTable.Equals(NavigationItemMetadata.LooseUser.Alias, StringComparison.Ordinal)
                    || userTable.Equals(NavigationItemMetadata.TitleUser.Alias, StringComparison.Ordinal)
                    ? 3 : 2,
                relationSearch, ownership);
            // A result with incomplete identity facts is rejected rather than returned.
            MutationPolicies.ThrowIfIdentityIncomplete(result.Facts);
            // A result that passed the identity check is returned unchanged.
            return result;
        }), ct);
    }
}
