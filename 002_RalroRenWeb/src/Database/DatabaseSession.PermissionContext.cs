/*
 * Builds the navigation permission context for one user inside an open transaction. It confirms
 * the user's identity, reads the user's option columns and optional startup menu from dk_users,
 * then gathers schema columns, variables, module lists, license state and counters. The local
 * Requires helper gates most of these lookups: a null condition list loads everything, otherwise
 * only what the named conditions need. Every query runs on the same connection and transaction, so
 * the user reader is closed before later commands start. The results are assembled into a
 * NavigationPermissionContext.
 */
using System.Collections.Frozen;
using System.Data.Common;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async ValueTask<Navigation.NavigationPermissionContext> CreatePermissionContextAsync(
        DbConnection connection,
        DbTransaction transaction,
        string database,
        long userId,
        IReadOnlyList<TableInfo> tables,
        IReadOnlyCollection<Navigation.NavigationCondition>? requiredConditions,
        string? currentTable,
        IReadOnlySet<string>? sourceColumnTables,
        bool includeMenuPresentation,
        bool includeCatalogViews,
        IReadOnlySet<string>? menuColumnTables,
        CancellationToken ct)
    {
        using var trace = Diagnostics.OperationTrace.Measure("database.permission-context");
        // The returned status is kept for the context and also gates the counter query: counters
        // load only when it equals 0.
        var userStatus = await RequireBusinessReadIdentityAsync(
            connection,
            transaction,
            database,
            userId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ct,
            false);
        // Branch access exists only when the transaction has a registered read authorization; a
        // null transaction or a missing entry leaves branchAccess null, which means no branch
        // restriction.
        DatabaseSession.ReadAuthorization? authorization =
            transaction is not null
            && ReadAuthorizations.TryGetValue(transaction, out var current)
                ? current
                : null;
        var branchAccess = authorization?.BranchAccess;
        // Case-insensitive set of the known table names, used below to filter condition tables and
        // to check that tables exist.
        var tableNames = tables.Select(table => table.Name).ToFrozenSet(
            StringComparer.OrdinalIgnoreCase);
        // Condition tables are collected only when specific conditions are given and iffieldexists
        // is among them; a null condition list yields an empty array here. The table alternatives
        // of iftableexist/iftableexists conditions, plus currentTable, are kept only if they name
        // a known table, then de-duplicated ignoring case.
        var conditionTables = requiredConditions is null
            || !Requires("iffieldexists")
            ? Array.Empty<string>()
            : requiredConditions
                .Where(c => c.Name is "iftableexist" or "iftableexists")
                .SelectMany(c => Navigation.NavigationConditions.TableAlternatives(c.Value)
                    ?? Array.Empty<string>())
                .Concat(currentTable is null ? Array.Empty<string>() : [currentTable])
                .Where(tableNames.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        if (sourceColumnTables is not null)
        {
            // This set uses ordinal comparison, so a dependency must match table.Name exactly in
            // case before it is primed below.
            var dependencies = sourceColumnTables
                .Concat(conditionTables)
                .Concat(Requires(
                        "ifwieleoddzialow",
                        "ifoddzialy")
                    ? ["dk_oddzialy"]
                    : Array.Empty<string>())
                .Concat(Requires("ifgetvariable")
                    ? ["dk_variables"]
                    : Array.Empty<string>())
                .ToHashSet(StringComparer.Ordinal);
            // Only base tables that something depends on are primed, so views and unrelated tables
            // skip the column read.
            await PrimeSourceColumnsAsync(
                connection,
                transaction,
                database,
                [.. tables
                    .Where(table => table.Kind == "BASE TABLE"
                        && dependencies.Contains(table.Name))
                    .Select(table => table.Name)],
                ct);
        }
        // Three states: null when no branch condition is required, false when required but the
        // table or its id column is missing, and otherwise the result of the row count.
        bool? hasOtherBranches = null;
        if (Requires("ifwieleoddzialow", "ifoddzialy"))
        {
            hasOtherBranches = false;
            if (tableNames.Contains("dk_oddzialy"))
            {
                var branches = await ReadUtilityColumnsAsync(
                    connection, transaction, database,
                    "dk_oddzialy", ct);
                if (branches.TryGetValue("id", out var id))
                {
                    await using var countCommand = CreateCommand(
                        connection,
                        transaction,
                        $"SELECT COUNT({QuoteIdentifier(id.Name)}) "
                            + $"FROM {Qualified(database, "dk_oddzialy")}");
                    var countValue = await countCommand.ExecuteScalarAsync(ct);
                    // COUNT over the id column counts non-null ids; for example, 1 branch gives
                    // false and 2 branches give true.
                    hasOtherBranches = Convert.ToInt64(
                        countValue,
                        System.Globalization.CultureInfo.InvariantCulture)
                        > 1;
                }
            }
        }
        var userColumns = await ReadUtilityColumnsAsync(connection, transaction, database, "dk_users", ct);
        // Option columns are the opc_ columns with valid identifiers. The sorted order fixes their
        // SELECT positions, and values are later read back by those same indexes.
        var utilityColumns = userColumns.Values
            .Where(column => column.Name.StartsWith("opc_", StringComparison.Ordinal)
                && Forms.FormCatalog.ValidIdentifier(column.Name))
            .OrderBy(column => column.Name)
            .ToArray();
        // The startup module column is read only when menu presentation is requested and the
        // column exists.
        var startupColumn = includeMenuPresentation
            ? userColumns.GetValueOrDefault("modul_start")
            : null;
        var columns = string.Join(
            ',',
            utilityColumns.Select(column => QuoteIdentifier(column.Name)));
        if (startupColumn is not null)
        {
            // The startup value is cut to 129 characters in SQL. It is appended last, so its
            // reader index equals utilityColumns.Length.
            var startupText = $"LEFT({QuoteIdentifier(startupColumn.Name)}, 129)";
            columns = columns.Length == 0
                ? startupText
                : columns + "," + startupText;
        }
        // With no option or startup columns, the id is selected instead so the query stays valid
        // and still proves that the user row exists.
        if (columns.Length == 0)
            columns = QuoteIdentifier(userColumns["id"].Name);
        // LIMIT 2 is enough to tell one matching row from a duplicate without reading further.
        var userSql = $"SELECT {columns} FROM {Qualified(database, "dk_users")} "
            + $"WHERE {QuoteIdentifier(userColumns["id"].Name)}=@uid LIMIT 2";
        await using var userCommand = CreateCommand(connection, transaction, userSql);
        Providers.BusinessDb.AddWithValue(userCommand.Parameters, "@uid", userId);
        Navigation.NavigationPermissionContext context;
        await using (var userReader = await userCommand.ExecuteReaderAsync(ct))
        {
            if (!await userReader.ReadAsync(ct))
            {
                // No row for the user id means the options cannot be confirmed, so access is
                // refused with 403.
                throw new ApiException(403, "navigation_permission_context",
                    "Nie można potwierdzić opcji bieżącego użytkownika.");
            }
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < utilityColumns.Length; index++)
            {
                // Index matches the column position in userSql because both come from the same
                // ordered array.
                options[utilityColumns[index].Name]
                    = LoginText(userReader.GetValue(index));
            }
            string? startupMenu = startupColumn is null
                ? null
                : Navigation.NavigationStartup.MenuId(
                    userReader.GetValue(utilityColumns.Length));
            // A second row means the id is not unique, which is rejected as 422 rather than
            // picking one.
            if (await userReader.ReadAsync(ct))
                throw new ApiException(422, "navigation_permission_context",
                    "Tożsamość bieżącego użytkownika nie jest jednoznaczna.");
            // Closed explicitly so the schema and variable commands below don't start while this
            // reader is still open on the shared connection.
            await userReader.DisposeAsync();

            // Column sets per table. The map stays empty when specific conditions are given
            // without iffieldexists.
            var columnsByTable = new Dictionary<string, IReadOnlySet<string>>(
                StringComparer.OrdinalIgnoreCase);
            if (requiredConditions is not null
                && Requires("iffieldexists"))
            {
                using (Diagnostics.OperationTrace.Measure(
                    "database.condition-columns"))
                {
                    // On MySQL with more than one table, the columns come from one batched read. A
                    // table absent from the result gets an empty set rather than no entry.
                    if (connection is MySqlConnector.MySqlConnection
                        && conditionTables.Length > 1)
                    {
                        var sets = await ReadMySqlUtilityColumnSetsAsync(
                            connection,
                            transaction,
                            database,
                            conditionTables,
                            ct,
                            UtilityColumnMemo(transaction, false),
                            trackColumns: true);
                        foreach (var table in conditionTables)
                        {
                            columnsByTable[table] = sets.TryGetValue(
                                    table,
                                    out var columnSet)
                                ? columnSet.Keys.ToFrozenSet(
                                    StringComparer.OrdinalIgnoreCase)
                                : FrozenSet<string>.Empty;
                        }
                    }
                    else
                    {
                    // Other providers, or a single table, read columns table by table.
                    foreach (var tableName in conditionTables)
                    {
                        var tableColumns = await ReadUtilityColumnsAsync(
                            connection,
                            transaction,
                            database,
                            tableName,
                            ct);
                        columnsByTable[tableName] = tableColumns.Keys
                            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
                    }
                    }
                }
            }
            else if (requiredConditions is null)
            {
                // With no specific conditions, columns for the whole schema are loaded, optionally
                // narrowed to menuColumnTables.
                using (Diagnostics.OperationTrace.Measure(
                    "database.condition-columns"))
                {
                    // Null means no narrowing. Otherwise only names present in tables are kept, in
                    // the order of tables.
                    var requestedMenuTables = menuColumnTables is null
                        ? null
                        : tables.Select(table => table.Name)
                            .Where(menuColumnTables.Contains)
                            .ToArray();
                    // A filter that matched no table skips the query entirely, leaving
                    // columnsByTable empty.
                    if (!(requestedMenuTables is { Length: 0 }))
                    {
                    var sql = "SELECT TABLE_NAME,COLUMN_NAME "
                        + "FROM information_schema.columns "
                        + "WHERE TABLE_SCHEMA=@db";
                    // One parameter per table name (@table0, @table1, ...), so the names are never
                    // spliced into the SQL.
                    var parameters = requestedMenuTables is null
                        ? null
                        : requestedMenuTables.Select(
                            (_, index) => "@table" + index).ToArray();
                    if (requestedMenuTables is not null
                        && parameters is not null)
                    {
                        sql += " AND TABLE_NAME IN ("
                            + string.Join(',', parameters)
                            + ')';
                    }
                    // One row past the 100000 limit is fetched so that overflow can be detected.
                    await using var command = CreateCommand(
                        connection,
                        transaction,
                        sql + " LIMIT 100001");
                    Providers.BusinessDb.AddWithValue(command.Parameters, "@db", database);
                    if (requestedMenuTables is not null
                        && parameters is not null)
                    {
                        for (var index = 0; index < requestedMenuTables.Length; index++)
                        {
                            Providers.BusinessDb.AddWithValue(
                                command.Parameters,
                                parameters[index],
                                requestedMenuTables[index]);
                        }
                    }
                    await using var reader = await command.ExecuteReaderAsync(ct);
                    var grouped = new Dictionary<string, HashSet<string>>(
                        StringComparer.OrdinalIgnoreCase);
                    for (var count = 1; await reader.ReadAsync(ct); count++)
                    {
                        // For example, with 100001 rows the last read makes count 100001 and the
                        // request fails with 422 instead of returning a truncated schema.
                        if (count > 100000)
                            throw new ApiException(
                                422,
                                "navigation_condition_schema_limit",
                                "Struktura bazy przekracza limit warunków XML.");
                        var table = reader.GetString(0);
                        // Rows are grouped by table ignoring case, so differently cased names
                        // merge into one set.
                        if (!grouped.TryGetValue(table, out var set))
                            grouped[table] = set = new HashSet<string>(
                                StringComparer.OrdinalIgnoreCase);
                        set.Add(reader.GetString(1));
                    }
                    foreach (var entry in grouped)
                        columnsByTable[entry.Key] = entry.Value.ToFrozenSet(
                            StringComparer.OrdinalIgnoreCase);
                }
                }
            }

            var hasModuleConditions = Requires("ifmoduleexists")
                || Requires("ifmodulenameexists");
            var hasMeteorytCondition = Requires("ifmeteoryt");
            // Registry-based table conditions apply only when the programs feature exists and is
            // enabled.
            var programsEnabled = _programs?.Enabled ?? false;
            var hasTableRegistryCondition = programsEnabled
                && Requires("iftableexist", "iftableexists");
            // License status is fetched only when a module, meteoryt or table-registry condition
            // needs it, and only when a license service is configured.
            Licensing.LicenseStatus? licenseStatus = _licenses is not null
                && (hasModuleConditions
                    || hasMeteorytCondition
                    || hasTableRegistryCondition)
                    ? await _licenses.StatusAsync(ct, false)
                    : null;
            Forms.InvoiceModuleAvailability.RegistrySnapshot? moduleRegistry = null;
            if ((hasTableRegistryCondition
                    || (hasMeteorytCondition
                        && tableNames.Contains("mt_serials4")))
                && _connectionInfo is not null)
            {
                // The cached source-existence registry is preferred. It is consulted only when
                // connection info is available.
                moduleRegistry = SourceExistenceCache.For(
                    _connectionInfo,
                    connection,
                    transaction)?.Read(
                        connection,
                        transaction,
                        database,
                        ct).Registry;
            }
            if (hasTableRegistryCondition
                && moduleRegistry is null
                && _schemaConfiguration is not null)
            {
                // If the cache gave nothing, table-registry conditions fall back to reading the
                // registry from configuration.
                moduleRegistry = Forms.InvoiceModuleAvailability.ReadRegistry(
                    _schemaConfiguration,
                    ct);
            }
            var moduleAccess = _moduleAccess;
            var hasVariableCondition = Requires("ifgetvariable");
            var variables = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            if (hasVariableCondition
                && tableNames.Contains("dk_variables"))
            {
                var variableColumns = await ReadUtilityColumnsAsync(
                    connection, transaction, database, "dk_variables", ct);
                // Variables are read only when the table has both the nazwa and wartosc columns;
                // otherwise the map stays empty.
                if (variableColumns.ContainsKey("nazwa")
                    && variableColumns.ContainsKey("wartosc"))
                {
                    // Over-long names and values are filtered out in SQL, and the row count is
                    // capped by LIMIT.
                    var variableSql = "SELECT nazwa,wartosc FROM "
                        + $"{Qualified(database, "dk_variables")} "
                        + "WHERE CHAR_LENGTH(nazwa)<=64 AND CHAR_LENGTH(wartosc)<=128 "
                        + "LIMIT 10001";
                    await using var variableCommand = CreateCommand(
                        connection, transaction, variableSql);
                    await using var variableReader = await variableCommand
                        .ExecuteReaderAsync(ct);
                    for (var count = 1;
                        await variableReader.ReadAsync(ct);
                        count++)
                    {
                        // Exceeding MaximumLoginChoices rows fails the request rather than
                        // silently dropping variables.
                        if (count > MaximumLoginChoices)
                            throw new ApiException(
                                422,
                                "navigation_variable_limit",
                                "Przekroczono limit zmiennych warunków XML.");
                        var name = LoginText(variableReader.GetValue(0));
                        // Rows whose name is not a valid identifier are skipped. A later row with
                        // the same name, ignoring case, overwrites an earlier one.
                        if (Forms.FormCatalog.ValidIdentifier(name))
                            variables[name] = LoginText(variableReader.GetValue(1));
                    }
                }
            }
            // Meteoryt counts as installed only when mt_serials4 exists, configuration and license
            // status are present, and the availability check passes.
            var meteorytAvailable = hasMeteorytCondition
                && tableNames.Contains("mt_serials4")
                && _schemaConfiguration is not null
                && licenseStatus is not null
                && Forms.InvoiceModuleAvailability.Evaluate(
                    "mt_serials4",
                    true,
                    _schemaConfiguration,
                    licenseStatus,
                    moduleRegistry);
            var enabledModuleIds = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            var mergedModules = _schemaConfiguration?["MergedModulesPath"];
            if (hasModuleConditions
                && mergedModules is not null
                && Directory.Exists(mergedModules))
            {
                // A module directory is enabled only if it was named by a module condition (or all
                // are requested) and it contains config.xml.
                foreach (var directory in Programs.ProgramSelection
                    .ModuleDirectories(
                        _schemaConfiguration,
                        mergedModules,
                        Array.Empty<string>()))
                {
                    var name = Path.GetFileName(directory);
                    if (!RequestedModule(name)
                        || !Modules.ModuleFiles.Exists(
                            Path.Combine(directory, "config.xml")))
                        continue;
                    enabledModuleIds.Add(name);
                }
            }
            // Counters load only for menu presentation, for a user with status 0, with no branch
            // access restriction, and when dk_liczniki_mod exists and is not blocked. Otherwise a
            // completed null result is used.
            var counterTask = includeMenuPresentation
                && userStatus == 0
                && branchAccess is null
                && tableNames.Contains("dk_liczniki_mod")
                && !_moduleAccess.BlockedTables.Contains("dk_liczniki_mod")
                ? ReadNavigationCountersAsync(
                    connection, transaction, database, userId.ToString(System.Globalization.CultureInfo.InvariantCulture), ct)
                : Task.FromResult<IReadOnlyDictionary<string,
                    Navigation.SourceMenuCount>?>(null);
            var counters = await counterTask;
            context = new Navigation.NavigationPermissionContext(
                true,
                Navigation.NavigationConditions.PermissionOptionEnabled(
                    options.GetValueOrDefault("opc_czk")),
                tableNames,
                hasOtherBranches)
            {
                UserStatus = userStatus,
                BranchId = _applicationSession?.Branch?.Id,
                UserOptions = options,
                Columns = columnsByTable,
                EnabledModules = enabledModuleIds,
                Variables = variables,
                CurrentTable = currentTable,
                BranchRestricted = branchAccess?.Restricts(currentTable)
                    ?? false,
                BranchLimitedProfile = branchAccess is not null
                    || _applicationSession?.BranchLimitedNavigation == true,
                StartupMenuId = startupMenu,
                MenuCounters = counters,
                MenuTableKinds = includeMenuPresentation
                    ? tables.ToDictionary(
                        table => table.Name,
                        table => table.Kind,
                        StringComparer.Ordinal)
                    : null,
                CatalogViews = includeCatalogViews
                    ? tables.Where(table => table.Kind == "VIEW")
                        .Select(table => table.Name)
                        .ToFrozenSet(StringComparer.OrdinalIgnoreCase)
                    : null,
                ModuleAccess = moduleAccess,
                TableRegisteredInVisibleModule = hasTableRegistryCondition
                    ? new Func<string, bool>(table => moduleRegistry is not null
                        && moduleRegistry.HasVisibleDeclaration(table, module => !moduleAccess.HiddenModules.Contains(module)))
                    : null,
                MeteorytInstalled = meteorytAvailable,
                OnlyMail = _schemaConfiguration?
                    .GetValue("LegacyProgramOnlyMail", false) ?? false,
                ApplicationPath =
                    _schemaConfiguration?["LegacyApplicationPath"]
                        ?? AppContext.BaseDirectory
            };
        }
        return context;

        // A null condition list means every fact is wanted. Otherwise the check is true when any
        // condition's name exactly matches one of the given names.
        bool Requires(params string[] names) =>
            requiredConditions is null
            || requiredConditions.Any(condition => names.Contains(condition.Name));

        // Module names are compared ignoring case against the values of
        // ifmoduleexists/ifmodulenameexists conditions, and every module is requested when the
        // list is null.
        bool RequestedModule(string name) =>
            requiredConditions is null
            || requiredConditions.Any(condition =>
                (condition.Name is "ifmoduleexists" or "ifmodulenameexists")
                && string.Equals(condition.Value, name, StringComparison.OrdinalIgnoreCase));
    }
}
