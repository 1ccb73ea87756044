/*
 * Holds the fiscal-receipt helpers of the database session and the code that reads form field
 * option lists. The fiscal helpers look up a document's earlier print attempt, creating its table
 * on first use, and turn source text into amounts, dates, payment codes and checked fiscal
 * numbers, or into 409/422 errors. Option reads run inside ReadAsync: they resolve a navigation
 * permission context, check each field's conditions against the licence, then build a year list, a
 * table-name catalog, a category tree, or constants followed by source rows, cut to a limit.
 * Catalog and category reads check form scope and table read access before they query.
 */
using System.Globalization;
using System.Data;
using System.Data.Common;
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using MySqlConnector;
using RalroRen.Web.Navigation;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Returns the stored attempt for the document id, with FiscalNumber null while the attempt is
    /// still unconfirmed, or four nulls when there is none. If the table does not exist yet (MySQL
    /// error 1146), it is created and the method also returns four nulls.
    /// </summary>
    private static async Task<(string? Marker, string? Fingerprint, string? FiscalNumber, string? PrinterKey)>
        ReadFiscalAttemptAsync(DbConnection journal, long origin, CancellationToken ct)
    {
        try
        {
            // The document id is bound as a parameter, not joined into the SQL text.
            await using var existing = FiscalCommand(journal, null,
                "SELECT marker,fingerprint,fiscal_number,printer_key FROM dk_meteoryt_fiscal_sale WHERE document_id=@id",
                ("@id", origin));
            await using var rows = await existing.ExecuteReaderAsync(ct);
            if (await rows.ReadAsync(ct))
                return (rows.GetString(0), rows.GetString(1),
                    rows.IsDBNull(2) ? null : rows.GetString(2), rows.GetString(3));
        }
        catch (MySqlException e) when (e.Number == 1146)
        {
            // IF NOT EXISTS lets this succeed when another request has just created the table. The
            // extra key indexes rows by printer key and fiscal number.
            await using var create = Command(journal, null,
                "CREATE TABLE IF NOT EXISTS dk_meteoryt_fiscal_sale (\n" +
                "    document_id BIGINT NOT NULL PRIMARY KEY,\n" +
                "    fingerprint CHAR(64) CHARACTER SET ascii NOT NULL,\n" +
                "    marker VARCHAR(24) CHARACTER SET ascii NOT NULL,\n" +
                "    printer_key VARCHAR(64) CHARACTER SET ascii NOT NULL,\n" +
                "    fiscal_number VARCHAR(40) CHARACTER SET ascii NULL,\n" +
                "    KEY fiscal_printer_pending (printer_key, fiscal_number)\n" +
                ") ENGINE=InnoDB");
            await create.ExecuteNonQueryAsync(ct);
        }
        // Reached when no row matched or after the table was created.
        return (null, null, null, null);
    }

    /// <summary>
    /// Adds each name/value pair as a command parameter, in the given order, with the value exactly
    /// as passed.
    /// </summary>
    private static DbCommand FiscalCommand(DbConnection connection, DbTransaction? transaction, string sql,
        params (string Name, object Value)[] args)
    {
        var command = Command(connection, transaction, sql);
        foreach (var (name, value) in args)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
        return command;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, and ids must be above zero. For
    /// example "42" passes, while "+42", " 42" and "0" fail.
    /// </summary>
    private static bool FiscalId(string value, out long id) =>
        long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;

    /// <summary>
    /// Reads the column by name through SqlTextValue and trims surrounding whitespace.
    /// </summary>
    private static string FiscalText(DbDataReader reader, string name) =>
        SqlTextValue.Value(reader[name], name, "database_text_encoding").Trim();

    /// <summary>
    /// Commas become dots, so "12,50" parses as 12.50. Only a leading sign and one decimal point
    /// are allowed, so "1.234,5" turns into "1.234.5", fails, and raises a 422.
    /// </summary>
    private static decimal FiscalDecimal(string value)
    {
        if (!decimal.TryParse(value.Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var amount))
            throw new ApiException(422, "source_fiscal_amount",
                "Dokument zawiera pozycję z niepoprawną kwotą, ilością lub stawką VAT.");
        return amount;
    }

    /// <summary>
    /// An empty value or a zero date gives "". Otherwise one of three input formats must match
    /// exactly, and the result is written as dd-MM-yyyy. Any other form raises a 422.
    /// </summary>
    private static string FiscalDate(string value)
    {
        if (value.Length == 0 || value.StartsWith("0000-00-00", StringComparison.Ordinal))
            return "";
        if (!DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "dd.MM.yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new ApiException(422, "source_fiscal_date",
                "Popraw datę sprzedaży lub płatności na fakturze.");
        return date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lowercases the value with FiscalCulture and maps known Polish payment names to fixed codes.
    /// No trimming is done here, so a name with a trailing space does not match and raises a 422.
    /// </summary>
    private static string FiscalPayment(string value) => value.ToLower(FiscalCulture) switch
    {
        "gotówka" or "gotowka" or "gotówkowa" => "cash",
        "karta" or "kartą" or "karta płatnicza" or "karta kredytowa" or "płatność online" => "card",
        "przelew" or "przelew bankowy" => "transfer",
        "czek" => "cheque",
        "bon" or "bon/voucher" => "voucher",
        "kredyt" => "credit",
        "mobilna" or "blik" or "płatność mobilna" => "mobile",
        _ => throw new ApiException(422, "source_fiscal_payment",
            "Wybierz obsługiwaną formę płatności zapisaną w dokumencie przed wydrukiem paragonu."),
    };

    /// <summary>
    /// The number must have four slash-separated groups: 1–10 digits with no leading zero, then two
    /// groups of 1–2 digits, then exactly four digits. \A and \z anchor the whole string, so a
    /// trailing newline fails. "1/2/3/4567" matches and "01/2/3/4567" does not.
    /// </summary>
    private static bool ValidFiscalNumber(string number) =>
        Regex.IsMatch(number, @"\A[1-9][0-9]{0,9}/[0-9]{1,2}/[0-9]{1,2}/[0-9]{4}\z");

    /// <summary>
    /// This 409 can wrap the exception that left the outcome unknown.
    /// </summary>
    private static ApiException FiscalSaleUnconfirmed(Exception? inner = null) =>
        new(409, "source_fiscal_unconfirmed",
            "Wynik fiskalizacji wymaga sprawdzenia. Kolejna próba tego dokumentu sprawdzi potwierdzenie drukarki przed jakimkolwiek wydrukiem.",
            inner);

    private static ApiException AlreadyFiscal() =>
        new(409, "source_fiscal_already_printed",
            "Dla tego dokumentu fiskalizacja została już zapisana lub oczekuje w kolejce.");

    /// <summary>
    /// Takes a snapshot of the connection info and the session, and builds the form scope from
    /// them. It cancels only when a second read shows both fields unchanged, so a scope built from
    /// a session replaced in the meantime is never used. It returns without doing anything when
    /// there is no connection or no login.
    /// </summary>
    internal void CancelOwnedFormSource(FormSessions sessions, string sessionId, string module,
        string key, string id)
    {
        var info = Volatile.Read(ref _connectionInfo);
        var session = Volatile.Read(ref _applicationSession);
        if (info is null || session is null) return;
        var scope = new FormSessionScope(info.ConnectedAt, session.User.Id, session.Branch?.Id,
            session.LoggedInAt, module, key, id);
        if (ReferenceEquals(info, Volatile.Read(ref _connectionInfo)) &&
            ReferenceEquals(session, Volatile.Read(ref _applicationSession)))
            sessions.CancelSourceContinuations(sessionId, scope);
    }

    /// <summary>
    /// True only for role 9, and false when nobody is logged in.
    /// </summary>
    internal bool ReadOnlyFormPreview => _applicationSession?.User.Role is 9;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true when the session limits navigation to
    /// a branch, or when the transaction has a read authorization with branch access.
    /// </summary>
    internal bool IsBranchLimitedRead(DbTransaction transaction) =>
        (_applicationSession?.BranchLimitedNavigation ?? false) ||
        ReadAuthorizations.TryGetValue(transaction, out var authorization) &&
        authorization.BranchAccess is not null;

    /// <summary>
    /// Needs a logged-in session or fails with 401. The scope module is the FormKey text before the
    /// first ':'; for "orders:edit" it is "orders". Conditions are checked only when both
    /// conditions and a licence are given, and a rejection becomes a 422. Full lists are read,
    /// since no requested values are passed.
    /// </summary>
    internal Task<LegacyFieldOptionSnapshot> ReadLegacyFieldOptionsAsync(
        LegacyFieldOptionsDefinition definition, int limit, CancellationToken ct,
        IReadOnlyList<NavigationCondition>? conditions = null, LicenseStatus? license = null) =>
        ReadAsync(async (connection, transaction, info, token) =>
        {
            var session = _applicationSession
                ?? throw new ApiException(401, "field_options_login_required",
                    "Zaloguj się do aplikacji, aby odczytać słownik formularza.");
            var conditionsSnapshot = conditions ?? Array.Empty<NavigationCondition>();
            var scopeModule = definition.FormKey.Split(':', 2)[0];
            var permissions = await GetNavigationPermissionContextAsync(
                connection, transaction, info, token, conditionsSnapshot, scopeModule);
            if (conditions is not null && license is not null)
            {
                var rejection = NavigationConditions.Rejection(conditionsSnapshot, license, permissions);
                if (rejection is not null)
                    throw new ApiException(422, "field_options_conditions", rejection);
            }
            return await MaterializeLegacyFieldOptionsAsync(
                connection, transaction, info, definition, limit, token,
                requestedValues: null, permissions: permissions);
        }, ct);

    internal Task<IReadOnlyDictionary<string, LegacyFieldOptionReadResult>> ReadLegacyFieldOptionsBatchAsync(
        IReadOnlyList<LegacyFieldOptionRead> definitions, string? currentTable, LicenseStatus license,
        int limit, CancellationToken ct) =>
        ReadAsync(async (connection, transaction, info, token) =>
        {
            // All fields' conditions are combined and deduplicated so one permission context
            // serves the whole batch.
            var conditions = definitions.SelectMany(d => d.Conditions).Distinct().ToArray();
            var permissions = await GetNavigationPermissionContextAsync(
                connection, transaction, info, token, conditions, currentTable);
            // Results are keyed by field name, and a repeated field overwrites the earlier entry.
            var result = new Dictionary<string, LegacyFieldOptionReadResult>(StringComparer.Ordinal);
            foreach (var (definition, definitionConditions) in definitions)
            {
                // A field whose conditions fail, or whose read throws a 422, gets its message with
                // null options, and the other fields still load. Any other error ends the whole
                // batch.
                var rejection = NavigationConditions.Rejection(definitionConditions, license, permissions);
                if (rejection is not null) result[definition.Field] = new(null, rejection);
                else try
                {
                    result[definition.Field] = new(
                        await MaterializeLegacyFieldOptionsAsync(
                            connection, transaction, info, definition, limit, token, permissions: permissions),
                        null);
                }
                catch (ApiException e) when (e.StatusCode == 422) { result[definition.Field] = new(null, e.Message); }
            }
            return (IReadOnlyDictionary<string, LegacyFieldOptionReadResult>)result;
        }, ct);

    /// <summary>
    /// Builds the choices of one field: a year list, a native catalog or category tree, or the
    /// constants followed by each source's rows. Constants and sources whose conditions fail are
    /// left out, and the list stops at limit with HasMore set.
    /// </summary>
    internal async Task<LegacyFieldOptionSnapshot> MaterializeLegacyFieldOptionsAsync(
        DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        LegacyFieldOptionsDefinition definition, int limit, CancellationToken token,
        bool validateOnly = false, PascalExecutionContext? context = null,
        IReadOnlyList<string>? requestedValues = null, NavigationPermissionContext? permissions = null,
        LicenseStatus? license = null, bool includeBlank = true, string[]? filterParentValues = null)
    {
        // A list-loader field reads only the choices of its parent values; both callers' names for
        // them mean the same list.
        requestedValues ??= filterParentValues;
        // The special kinds below are tried in a fixed order, so a definition with several set
        // uses the first one.
        if (!definition.Supported)
            throw new ApiException(422, "field_options_unsupported", "Słownik tego pola wymaga osobnego adaptera.");
        // The years are computed from the server's current local year.
        if (definition.AutoYears is { } years)
            return new(years.Choices(DateTime.Now.Year), false);
        if (definition.NativeCatalog is not null)
            return await MaterializeNativeTableNamesAsync(connection, transaction, info, definition, token);
        if (definition.NativeCatalogTable is not null)
            return await MaterializeNativeCategoriesAsync(connection, transaction, info, definition, token);
        if (definition.DynamicCategoryTree)
            return await MaterializeDynamicCategoriesAsync(connection, transaction, info, definition, token);
        // A licence is fetched only when a permission context exists and a licence provider is
        // configured. Otherwise it stays null and Allowed drops every conditional entry.
        license ??= permissions is null || _licenses is null ? null : await _licenses.StatusAsync(token);
        // A conditional constant or source needs a licence and a permission context to pass.
        bool Allowed(IReadOnlyList<NavigationCondition> conditions) => conditions.Count == 0
            || license is not null && NavigationConditions.Matches(conditions, license, permissions!);
        var choices = definition.Constants.Where(choice => Allowed(choice.Conditions)).ToList();
        // If the constants alone exceed the limit, more is already true. With limit 10 and 12
        // allowed constants, no source is read and the final Take keeps 10.
        var more = choices.Count > limit;
        foreach (var source in definition.Sources)
        {
            if (choices.Count >= limit) { more = true; break; }
            if (!Allowed(source.Conditions)) continue;
            // Each source is asked only for the room that is left. With limit 50 and 20 constants,
            // it may return up to 30.
            var read = await ReadSourceFieldOptionsAsync(connection, transaction, info, definition, source,
                limit - choices.Count, validateOnly, token, context, requestedValues);
            choices.AddRange(read.Options);
            more |= read.HasMore;
        }
        // Without includeBlank the empty choice is left out.
        return new(choices.Where(choice => includeBlank || choice.Value.Length > 0).Take(limit).ToArray(), more);
    }

    /// <summary>
    /// Only supported definitions qualify: no category tree, year list or table-name catalog, and
    /// no conditional constants or sources.
    /// </summary>
    internal static bool CanShareFormOptionCatalog(
        LegacyFieldOptionsDefinition definition) =>
        definition.Supported && !definition.DynamicCategoryTree &&
            definition.AutoYears is null && definition.NativeCatalog is null &&
            definition.Constants.All(choice => choice.Conditions.Count == 0) &&
            definition.Sources.All(source => source.Conditions.Count == 0);

    internal static Task<IReadOnlyList<TableInfo>> ReadFormOptionCatalogAsync(
        DbConnection connection, DbTransaction transaction, string database,
        IEnumerable<LegacyFieldOptionsDefinition> definitions, CancellationToken ct)
    {
        // Collects the tables of sources that have no custom ReadQuery, deduplicated without
        // regard to case. With no tables, an empty result is returned without a query.
        var tables = definitions.SelectMany(definition => definition.Sources)
            .Where(source => source.ReadQuery is null)
            .Select(source => source.Table)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return tables.Length == 0
            ? Task.FromResult<IReadOnlyList<TableInfo>>(Array.Empty<TableInfo>())
            : ReadChildCatalogAsync(connection, transaction, database,
                Array.Empty<NavigationCondition>(), tables, ct);
    }

    /// <summary>
    /// Accepts only the "main-tables" and "table-names" catalogs; "main-tables" passes true to
    /// SourceTables. Modules that are hidden or that the licensed programs do not allow are
    /// dropped; when there is no program filter, every module passes.
    /// </summary>
    private async Task<LegacyFieldOptionSnapshot> MaterializeNativeTableNamesAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
        LegacyFieldOptionsDefinition definition, CancellationToken token)
    {
        if (_moduleAccessCatalog is null || _licenses is null ||
            definition.NativeCatalog is not ("main-tables" or "table-names"))
            throw new ApiException(422, "field_options_catalog",
                "Brakuje kontekstu katalogu tabel formularza.");
        await RequireFormScopeAsync(connection, transaction, info, definition.Module,
            definition.FormKey, "0", null, token);
        var license = await _licenses.StatusAsync(token);
        // The licence is checked after form scope, so a user without scope gets that error first.
        if (!license.CanUse) throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        var candidates = _moduleAccessCatalog.SourceTables(definition.NativeCatalog == "main-tables",
                module => !_moduleAccess.HiddenModules.Contains(module) &&
                    (_programs?.AllowsModule(module, license) ?? true));
        var allowed = new List<SourceTableChoice>();
        foreach (var table in candidates)
        {
            if (_programs is not null && !_programs.AllowsTable(table.Name, license)) continue;
            // A table that fails the module or read-access check with 403 is skipped instead of
            // failing the list. Other errors still go up to the caller.
            try
            {
                CheckModuleTable(table.Name);
                RequireTableReadAccess(table.Name);
            }
            catch (ApiException e) when (e.StatusCode == 403)
            {
                continue;
            }
            allowed.Add(table);
        }
        // Duplicate names without regard to case keep their first entry, and the list is sorted
        // ordinally by name.
        var declared = allowed
            .DistinctBy(table => table.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(table => table.Name, StringComparer.Ordinal).ToArray();
        // More than 1000 tables raises an error instead of cutting the list.
        if (declared.Length > 1000)
            throw new ApiException(422, "field_options_catalog_limit", "Katalog tabel przekracza limit 1000 opcji.");
        if (declared.Length == 0)
            return new([], false);
        // Only declared tables that the catalog read returns are kept, labelled "name — caption".
        var tables = await ReadChildCatalogAsync(connection, transaction, info.Database,
            [], declared.Select(table => table.Name), token);
        var names = tables.Select(table => table.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new(declared.Where(table => names.Contains(table.Name)).Select(table =>
            new LegacyFieldChoice(table.Name, table.Name + " — " + table.Caption)).ToArray(), false);
    }

    /// <summary>
    /// The table name must be a valid identifier and a schema configuration and licence provider
    /// must exist, or a 422 is raised. Scope, module, read and program access are checked before
    /// the schema is read.
    /// </summary>
    private async Task<LegacyFieldOptionSnapshot> MaterializeNativeCategoriesAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
        LegacyFieldOptionsDefinition definition, CancellationToken token)
    {
        var table = definition.NativeCatalogTable;
        if (table is null || !FormCatalog.ValidIdentifier(table) || _schemaConfiguration is null ||
            _licenses is null)
            throw new ApiException(422, "field_options_category",
                "Brakuje kontekstu źródłowego katalogu kategorii.");
        await RequireFormScopeAsync(connection, transaction, info, definition.Module,
            definition.FormKey, "0", null, token);
        CheckModuleTable(table);
        RequireTableReadAccess(table);
        SourceFormProgramAccess.Require(_schemaConfiguration, _programs,
            await _licenses.StatusAsync(token), definition.Module, [table]);
        var fields = await ReadUtilityColumnsAsync(connection, transaction, info.Database, table, token);
        // The columns are found by name and their types are checked. The query then uses the exact
        // column names that the schema read returned.
        if (!fields.TryGetValue("cat_id", out var id) || !IntegerType(id.Type) ||
            !fields.TryGetValue("cat_parent", out var parent) || !IntegerType(parent.Type) ||
            !fields.TryGetValue("cat_name", out var name) || !TextType(name.Type))
            throw new ApiException(422, "field_options_schema",
                "Katalog wymaga kolumn cat_id, cat_parent i cat_name; struktury nie zmieniono.");
        var nodes = new List<SourceCategoryOptions.Node>();
        await using var command = Command(connection, transaction,
            "SELECT " + QuoteIdentifier(id.Name) + "," + QuoteIdentifier(parent.Name) + "," +
            QuoteIdentifier(name.Name) + " FROM " + Qualified(info.Database, table) + " ORDER BY " +
            QuoteIdentifier(id.Name) + " LIMIT 5001");
        await using var reader = await command.ExecuteReaderAsync(token);
        // A null parent becomes "0" and a null name becomes "".
        while (await reader.ReadAsync(token))
            nodes.Add(new(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "",
                reader.IsDBNull(1) ? "0" : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? "0",
                reader.IsDBNull(2) ? "" : reader.GetString(2)));
        return new(SourceCategoryOptions.Build(nodes, false), false);
    }

    /// <summary>
    /// The category key is the FormKey text before the first ':', matched against dk_groups.tabela.
    /// Names may be stored as text or blob columns and are read through SqlTextValue.
    /// </summary>
    private async Task<LegacyFieldOptionSnapshot> MaterializeDynamicCategoriesAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
        LegacyFieldOptionsDefinition definition, CancellationToken token)
    {
        var table = definition.FormKey.Split(':')[0];
        await RequireFormScopeAsync(connection, transaction, info, definition.Module,
            definition.FormKey, "0", null, token);
        CheckModuleTable("dk_groups");
        var fields = await ReadUtilityColumnsAsync(connection, transaction, info.Database,
            "dk_groups", token);
        if (!fields.TryGetValue("id", out var id) || !IntegerType(id.Type) ||
            !fields.TryGetValue("idr", out var parent) || !IntegerType(parent.Type) ||
            !fields.TryGetValue("tabela", out var tableName) || !TextType(tableName.Type) ||
            !fields.TryGetValue("nazwa", out var name) || (!TextType(name.Type) &&
            name.Type is not "tinyblob" and not "blob" and not "mediumblob" and not "longblob"))
            throw new ApiException(422, "field_options_schema",
                "Dynamiczny katalog wymaga pól dk_groups.id, idr, tabela i nazwa.");
        // When dk_groups has an id_rec column, only rows with id_rec 0 or NULL are read. COALESCE
        // counts NULL as 0.
        var deleted = fields.ContainsKey("id_rec") ? " AND COALESCE(id_rec,0)=0" : "";
        await using var command = Command(connection, transaction,
            "SELECT id,idr,nazwa FROM " + Qualified(info.Database, "dk_groups") +
            " WHERE tabela=@category AND idr>=0" + deleted + " ORDER BY id LIMIT 5001");
        BusinessDb.AddWithValue(command.Parameters, "@category", table);
        await using var reader = await command.ExecuteReaderAsync(token);
        var nodes = new List<SourceCategoryOptions.Node>();
        // Convert.ToString turns a DBNull id or parent into "".
        while (await reader.ReadAsync(token))
            nodes.Add(new(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "",
                Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? "",
                reader.IsDBNull(2) ? "" : SqlTextValue.Read(reader, 2)));
        return new(SourceCategoryOptions.Build(nodes, true), false);
    }
}
