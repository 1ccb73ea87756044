/*
 * Checks navigation access and builds what a navigation list page shows: lookup captions, display
 * text, per-column warnings and computed date-progress columns. It also confirms that an origin
 * record belongs to a list, and resolves which form variant a record opens. The database methods
 * share the pattern of reading the table catalog, building a permission context for the signed-in
 * user and checking bookmark and conditions against the license before any table is queried. Table
 * and column names are checked against the read schema before they are placed in SQL, and record
 * ids and filter values are sent as parameters. The page-shaping methods are static and return
 * modified copies of the RowPreview they receive.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable {
    /// <summary>
    /// Builds the permission context for the signed-in user. When no conditions are given it reads
    /// the whole catalog; otherwise it reads only the catalog part those conditions need, scoped to
    /// currentTable when one is set. Without a bound connection or application session it returns
    /// Unbound without opening a read.
    /// </summary>
    private async Task<NavigationPermissionContext> GetNavigationPermissionContextAsync(
        CancellationToken ct, IReadOnlyList<NavigationCondition>? requiredConditions, string? currentTable, bool branchNavigation,
        bool includeMenuPresentation = false, IReadOnlySet<string>? menuColumnTables = null) {
        ct.ThrowIfCancellationRequested();
        if (_connectionInfo is null || _applicationSession is null) { return NavigationPermissionContext.Unbound; }
        return await ReadAsync(async (connection, transaction, info, token) => {
            // The session is read again inside the callback, and a null there also yields Unbound.
            var application = _applicationSession; if (application is null) { return NavigationPermissionContext.Unbound; }
            var tables = requiredConditions is null
                ? await ReadCatalogAsync(connection, transaction, info.Database, token)
                : await ReadChildCatalogAsync(connection, transaction, info.Database, requiredConditions, currentTable is null ? [] : [currentTable], token);
            var permissions = await ReadNavigationPermissionContextAsync(
                connection, transaction, info.Database, tables, application.User.Id, token, requiredConditions, currentTable,
                includeMenuPresentation, menuColumnTables);
            return permissions;
        }, ct, branchNavigation);
    }
    /// <summary>
    /// For each visible field with a lookup, fetches dictionary captions only for the values
    /// present on the page and stores them as the field's Options. Fields without a lookup, without
    /// a matching column or without values are kept unchanged and in their original order. Lookup
    /// problems become warnings instead of failures.
    /// </summary>
    private async Task<NavigationItem> NavigationOptionsAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info, NavigationItem definition, RowPreview data, CancellationToken ct) {
        var fields = new List<NavigationField>();
        var warnings = definition.Warnings.ToList();
        foreach (var field in definition.Fields) {
            var lookup = field.Lookup;
            if (!field.Visible || lookup is null) { fields.Add(field); continue; }
            if (!lookup.Supported) {
                warnings.Add($"{field.Caption} ({field.Name}): " + string.Join(" ", lookup.Diagnostics));
                fields.Add(field); continue;
            }
            // The page column is matched by DataColumn, then PhysicalColumn, then Name, ignoring
            // case. An index of -1 yields no values, so the field is kept as it is.
            var index = data.Columns.ToList().FindIndex(name => name.Equals(field.DataColumn ?? field.PhysicalColumn ?? field.Name, StringComparison.OrdinalIgnoreCase));
            // Nulls are dropped, values are formatted invariantly, overlong values are skipped,
            // and duplicates are removed by ordinal comparison. For example, cells "5", 5 and null
            // give the single value "5".
            var values = index < 0 ? Array.Empty<string>() : data.Rows.Select(row => row[index]).Where(value => value is not null)
                .Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
                .Where(value => value.Length <= AttachmentRebuildLimit).Distinct(StringComparer.Ordinal).ToArray();
            if (values.Length == 0) { fields.Add(field); continue; }
            try {
                // The limit is never below 500: 3 requested values give 500, and 800 give 800.
                var materialized = await MaterializeLegacyFieldOptionsAsync(connection, transaction, info, lookup, Math.Max(500, values.Length), ct, requestedValues: values);
                // HasMore is raised as a 422 so that the catch below turns it into a warning for
                // this field.
                if (materialized.HasMore) { throw new ApiException(422, "navigation_option_limit", "Słownik ma niejednoznaczne lub zbyt liczne podpisy zaznaczonych wartości."); }
                // When a dictionary returns a value more than once, only the first caption is
                // kept, so each value has one option.
                var options = materialized.Options.GroupBy(choice => choice.Value, StringComparer.Ordinal)
                    .Select(group => new NavigationFieldOption(group.Key, group.First().Caption)).ToArray();
                fields.Add(field with { Options = options });
            } catch (ApiException error) when (error.StatusCode is 403 or 404 or 422) {
                warnings.Add($"{field.Caption} ({field.Name}): {error.Message}");
                fields.Add(field);
            }
        }
        return definition with { Fields = fields, Warnings = warnings.Distinct().ToArray() };
    }
    /// <summary>
    /// Adds a CellText entry for each cell of a visible field whose display text differs from its
    /// raw invariant string. Pascal runtime errors become column warnings, and when several rows
    /// fail, the last message is kept. It also warns when a stored value has no matching option.
    /// That check uses the Options already on the definition, such as those set by
    /// NavigationOptionsAsync.
    /// </summary>
    private static RowPreview NavigationOptionCells(RowPreview data, NavigationItem definition) {
        var cells = data.CellText.ToList();
        var warnings = new Dictionary<string, string>(data.ColumnWarnings, StringComparer.OrdinalIgnoreCase);
        // One timestamp is taken for every row, so time-dependent display text is consistent
        // across the page.
        var now = DateTime.Now;
        foreach (var field in definition.Fields.Where(field => field.Visible)) {
            var name = field.DataColumn ?? field.PhysicalColumn ?? field.Name;
            var index = data.Columns.ToList().FindIndex(column => column.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) {
                for (var row = 0; row < data.Rows.Count; row++) {
                    var raw = Convert.ToString(data.Rows[row][index], CultureInfo.InvariantCulture) ?? "";
                    try {
                        var text = SourceListDisplay.Text(field, data.Rows[row][index], data, data.Rows[row], now);
                        if (text != raw) { cells.Add(new NavigationCellText(row, name, text)); }
                    } catch (PascalRuntimeException error) {
                        warnings[name] = "Kolumna „" + field.Caption + "” (" + field.Name + "): " + string.Join(" ", error.Diagnostics.Select(d => d.Message));
                    }
                    // Empty or null values skip the dictionary check, so blank cells never produce
                    // a mismatch warning.
                    if (raw.Length == 0) { continue; }
                    var lookup = field.Lookup;
                    // A warning needs a lookup that is not "selectedit" and has at least one
                    // source.
                    if (lookup is not null && lookup.Editor != "selectedit" && (lookup.Sources?.Count ?? 0) > 0 &&
                        !field.Options.Any(option => option.Value == raw)) {
                        warnings[name] = "Kolumna „" + field.Caption + "”: zapisana wartość nie ma odpowiednika w słowniku XML. Zachowano identyfikator; sprawdź dane lub wybierz poprawną wartość.";
                    }
                }
            }
        }
        return data with { CellText = cells, ColumnWarnings = warnings };
    }
    private static RowPreview NavigationDateProgress(RowPreview data, SourceNavigationProjection? source) {
        if (source is null || source.DateProgress.Count == 0) { return data; }
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first index when a column name repeats.
        foreach (var (column, index) in data.Columns.Select((column, index) => (column, index))) { indices.TryAdd(column, index); }
        var warnings = new Dictionary<string, string>(data.ColumnWarnings, StringComparer.OrdinalIgnoreCase);
        // Each progress column reads its start, end and completion dates from the page's own
        // columns: by the show= alias, the full name or its last dotted segment. A missing or
        // ambiguous date column, or one that carries a warning, leaves the column empty with a
        // warning.
        var plans = new List<(int Target, SourceDateProgress Progress, Dictionary<string, int> Inputs)>();
        foreach (var (name, progress) in source.DateProgress) {
            // A target that is not on the page, or that already has its own warning, gets no plan,
            // so its cells keep their current values.
            if (!indices.TryGetValue(name, out var target) || data.ColumnWarnings.ContainsKey(name)) { continue; }
            var inputs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var reference in progress.Dependencies) {
                // An alias is turned into its canonical column name before the lookup. If that
                // fails, the last dotted segment is tried, so "a.start" can match a column named
                // "start".
                var column = source.Aliases.TryGetValue(reference, out var canonical) ? canonical : reference;
                if (!indices.TryGetValue(column, out var found) && !indices.TryGetValue(column.Split('.')[^1], out found)) {
                    // As a last resort, aliases whose key ends in the reference are used. Their
                    // value must be on the page and must not itself be a progress column. The
                    // indices must collapse to exactly one column.
                    var native = source.Aliases
                        .Where(pair => !source.DateProgress.ContainsKey(pair.Value) && indices.ContainsKey(pair.Value) &&
                            pair.Key.Split('.')[^1].Equals(reference, StringComparison.OrdinalIgnoreCase))
                        .Select(pair => indices[pair.Value]).Distinct().ToArray();
                    if (native.Length != 1) {
                        warnings[name] = native.Length > 1 ? $"Postęp czasu {progress.Name}: niejednoznaczne pole {reference}." : $"Postęp czasu {progress.Name}: brakuje pola {reference}.";
                        // A null input map marks the target to be blanked in every row, and the
                        // break stops checking further dependencies.
                        inputs = null;
                        break;
                    }
                    found = native[0];
                }
                inputs[reference] = found;
            }
            if (inputs is null) { continue; }
            if (inputs.Values.Any(index => data.ColumnWarnings.ContainsKey(data.Columns[index]))) {
                warnings[name] = $"Postęp czasu {progress.Name}: niedostępne pole daty. Sprawdź ostrzeżenia kolumn źródłowych.";
                inputs = null;
            }
            // Plans with null inputs are still added, so the column is set to null on every row
            // instead of keeping stale values.
            plans.Add((target, progress, inputs!));
        }
        // The same date is used for every row's progress.
        var today = DateTime.Today;
        var rows = data.Rows.Select(row => {
            // Each row is copied, so the incoming rows are not modified.
            var result = row.ToArray();
            foreach (var (target, progress, inputs) in plans) {
                result[target] = inputs is null ? null : progress.Evaluate(reference => row[inputs[reference]], today).ToString(CultureInfo.InvariantCulture);
            }
            return (IReadOnlyList<object?>)result;
        }).ToArray();
        return data with { Rows = rows, ColumnAliases = source.Aliases, ColumnWarnings = warnings };
    }
    /// <summary>
    /// Confirms that record id exists in the list's table and passes the list's filter for the
    /// current user. If not, it throws 401, 403, 404 or 422. An id of "0" returns immediately with
    /// no checks.
    /// </summary>
    internal async Task RequireNavigationRecordAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, NavigationItem item, string id, LicenseStatus? license, CancellationToken ct) {
        if (id == "0") { return; }
        var application = _applicationSession ?? throw new ApiException(401, "navigation_login_required", "Zaloguj się do aplikacji.");
        var table = item.Table ?? throw new ApiException(422, "form_navigation_origin", "Źródłowa lista nie udostępnia tabeli.");
        var tables = await ReadChildCatalogAsync(c, tx, info.Database, item.Conditions, [table], ct);
        var permissions = await ReadNavigationPermissionContextAsync(c, tx, info.Database, tables, application.User.Id, ct, item.Conditions, table);
        // When a license service is present, its fresh status replaces the license that was passed
        // in.
        var effectiveLicense = _licenses is null ? license : await _licenses.StatusAsync(ct, false);
        _programs?.RequireBookmark(item.Bookmark, effectiveLicense);
        var conditionRejection = NavigationConditions.Rejection(item.Conditions, effectiveLicense, permissions with { CurrentTable = table });
        // A null license counts as unusable. A missing programs service does not reject, because
        // only an explicit false fails the module or table check.
        if (effectiveLicense?.CanUse != true || conditionRejection is not null ||
            _programs?.AllowsModule(item.Module, effectiveLicense, true) == false ||
            _programs?.AllowsTable(table, effectiveLicense) == false) {
            throw new ApiException(403, "form_navigation_conditions", conditionRejection ?? "Źródłowa lista nie jest dostępna w bieżącym programie.");
        }
        // The table is checked with verified set, and then read access is required.
        await RequireTableAllowedAsync(table, ct, verified: true);
        RequireTableReadAccess(table);
        var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, table, ct); RequireLegacyNavigationOwner(schema);
        if (!schema.ContainsKey("id")) { throw new ApiException(422, "form_navigation_identity", "Źródłowa lista nie ma klucza ID."); }
        // Branch-limited profiles need a current branch, and they reject invoice lists and raw
        // native projections.
        if (permissions.BranchLimitedProfile) {
            await RequireCurrentNavigationBranchAsync(c, tx, info.Database, application, ct);
            if (item.InvoiceList is not null || item.SourceProjection?.NativeIdentity?.RawProjection is not null) { throw SourceBranchFilter.Invalid(); }
        }
        // Branch-limited profiles and flat navigation need the full list predicate, which also
        // reads the database. Other lists compile their filter from the item alone.
        var preparedParameters = permissions.BranchLimitedProfile || item.SourceProjection?.FlatNavigation is not null
            ? await SourceListPredicateAsync(c, tx, info, item, application.User.Id, DateTime.Now, [.. schema.Keys], ct, permissions)
            : NavigationSourceParameters.Compile(item, application.User.Id, DateTime.Now, [.. schema.Keys]);
        var sql = "SELECT 1 FROM " + Qualified(info.Database, table) + " AS " + Identifier(table) +
            " WHERE " + Identifier(table) + ".`id`=@originId" + (preparedParameters.Sql.Length == 0 ? "" : " AND (" + preparedParameters.Sql + ")") + " LIMIT 1";
        await using var command = Command(c, tx, sql);
        BusinessDb.AddWithValue(command.Parameters, "@originId", id);
        foreach (var parameter in preparedParameters.Parameters) { BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value); }
        // A null scalar means no matching row. A missing record and one outside the list filter
        // give the same 404.
        if (await command.ExecuteScalarAsync(ct) is null) { throw new ApiException(404, "form_navigation_record", "Rekord nie istnieje lub nie należy do wybranej źródłowej listy."); }
    }
    /// <summary>
    /// Opens a read and delegates to the overload below.
    /// </summary>
    internal Task<string> NavigationVariantAsync(
        NavigationItem item, string id, LicenseStatus? license, CancellationToken ct) =>
        ReadAsync((c, tx, info, token) => NavigationVariantAsync(c, tx, info, item, id, license, token), ct);
    /// <summary>
    /// Returns the form variant for a record by reading the selector field, either from the list
    /// table or from one joined table. It runs the same catalog, bookmark and condition checks as
    /// RequireNavigationRecordAsync, but without the CanUse, module and table license checks. For
    /// id "0" it resolves a default after those checks and reads no row.
    /// </summary>
    internal async Task<string> NavigationVariantAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, NavigationItem item, string id, LicenseStatus? license,
        CancellationToken token) {
        var application = _applicationSession ?? throw new ApiException(401, "navigation_login_required", "Zaloguj się do aplikacji.");
        var tables = await ReadChildCatalogAsync(c, tx, info.Database, item.Conditions, [item.Table], token);
        var permissions = await ReadNavigationPermissionContextAsync(
            c, tx, info.Database, tables, application.User.Id, token, item.Conditions, item.Table);
        var effectiveLicense = _licenses is null ? license : await _licenses.StatusAsync(token, false);
        _programs?.RequireBookmark(item.Bookmark, effectiveLicense);
        var conditionRejection = NavigationConditions.Rejection(item.Conditions, effectiveLicense, permissions);
        if (conditionRejection is not null) {
            throw new ApiException(403, "form_navigation_conditions", conditionRejection);
        }
        await RequireTableAllowedAsync(item.Table, token, verified: true);
        RequireTableReadAccess(item.Table);
        var selector = item.VariantSelector;
        if (id == "0") { return selector.Resolve(null, true); }
        var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, item.Table, token);
        var parts = selector.Field.Split('.');
        // A two-part field "x.y" names table x and column y. Any other form uses the list table
        // and the last segment.
        var selectorTable = parts.Length == 2 ? parts[0] : item.Table;
        var selectorColumn = parts[^1];
        string? joined = null;
        var join = "";
        // A join is needed when the selector points at another table or when its column is missing
        // from the list table.
        if (selectorTable != item.Table || !schema.ContainsKey(selectorColumn)) {
            // VariantJoin must read "joined#left.col = right.col", for example "t2#t1.a = t2.b",
            // with simple identifiers only.
            var joinMatch = System.Text.RegularExpressions.Regex.Match(item.VariantJoin,
                @"^([A-Za-z_][A-Za-z0-9_]*)#([A-Za-z_][A-Za-z0-9_]*)\.([A-Za-z_][A-Za-z0-9_]*)\s*=\s*([A-Za-z_][A-Za-z0-9_]*)\.([A-Za-z_][A-Za-z0-9_]*)$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!joinMatch.Success) { throw new ApiException(422, "form_variant_field", "Lista nie udostępnia jednoznacznego pola wyboru formularza."); }
            joined = joinMatch.Groups[1].Value;
            // The joined table must differ from the list table. A qualified selector must name
            // that same joined table.
            if (joined == item.Table || (parts.Length == 2 && selectorTable != joined)) {
                throw new ApiException(422, "form_variant_join", "Niejednoznaczne źródło wariantu formularza.");
            }
            // The joined table is checked without being remembered for the check before commit, unlike the list table itself.
            await RequireTableAllowedAsync(joined, token, verified: false);
            var other = await ReadUtilityColumnsAsync(c, tx, info.Database, joined, token);
            var leftTable = joinMatch.Groups[2].Value; var leftColumn = joinMatch.Groups[3].Value;
            var rightTable = joinMatch.Groups[4].Value; var rightColumn = joinMatch.Groups[5].Value;
            // A column is valid only if it exists in the schema of the table it names, and only
            // the list table or the joined table can be named.
            bool Valid(string table, string name) => table == item.Table ? schema.ContainsKey(name) : table == joined && other.ContainsKey(name);
            // The two join sides must name different tables, and the selector column must exist in
            // the joined table.
            if (leftTable == rightTable || !Valid(leftTable, leftColumn) || !Valid(rightTable, rightColumn) || !other.ContainsKey(selectorColumn)) {
                throw new ApiException(422, "form_variant_join", "Brak pól źródłowego powiązania wariantu formularza.");
            }
            selectorTable = joined;
            // With a LEFT JOIN the list row is still found when nothing matches, and the selector
            // then reads as null.
            join = $" LEFT JOIN {Qualified(info.Database, joined)} AS {Identifier(joined)} ON " +
                   $"{Identifier(leftTable)}.{Identifier(leftColumn)}={Identifier(rightTable)}.{Identifier(rightColumn)}";
        }
        // The filter is always compiled from the item here, without the branch or flat-navigation
        // predicate used for origin records.
        var preparedParameters = NavigationSourceParameters.Compile(item, application.User.Id, DateTime.Now, [.. schema.Keys]);
        // Two rows are fetched, so that a join matching more than one row can be detected below.
        var sql = $"SELECT {Identifier(selectorTable)}.{Identifier(selectorColumn)} FROM {Qualified(info.Database, item.Table)} AS {Identifier(item.Table)}{join} " +
            $"WHERE {Identifier(item.Table)}.id=@variantId" +
            (preparedParameters.Sql.Length == 0 ? "" : " AND (" + preparedParameters.Sql + ")") + " LIMIT 2";
        await using var command = Command(c, tx, sql);
        BusinessDb.AddWithValue(command.Parameters, "@variantId", id);
        foreach (var parameter in preparedParameters.Parameters) { BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value); }
        await using var complete = await MySqlReadLease.OpenAsync(command, token, "MariaDB/MySQL");
        var reader = complete.Reader;
        if (!await reader.ReadAsync(token)) { throw new ApiException(404, "form_variant_record", "Rekord nie istnieje lub nie należy do źródłowej listy."); }
        // A database null becomes a null value. It is then resolved as a non-default lookup.
        var value = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
        if (await reader.ReadAsync(token)) { throw new ApiException(422, "form_variant_join", "Powiązanie wskazuje więcej niż jeden wariant rekordu."); }
        return selector.Resolve(value, false);
    }
}
