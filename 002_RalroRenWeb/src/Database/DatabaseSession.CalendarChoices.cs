/*
 * Serves paged choice lists for a source-backed calendar (resource rows and owner rows from
 * `dk_users`), checks a chosen owner, turns failures into short source messages, tracks the schema
 * catalog revision, and guards table exports. The calendar entry points run inside ReadAsync,
 * which supplies the connection, transaction and connection info. Each one authorizes the request,
 * builds MySQL text with `LIMIT 101` so one extra row shows whether another page exists, and reads
 * the rows. Each then compares the origin revision again and throws 409 if the calendar definition
 * changed during the read. The export gate validates scope, conditions, tables and columns before
 * it calls the caller's delegate.
 */
using System.Collections.Frozen;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using Microsoft.Extensions.Caching.Memory;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using System.Runtime.CompilerServices;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns up to 100 resource choices for the calendar, each an id with its rendered template
    /// label, plus a flag saying whether more rows follow the requested offset.
    /// </summary>
    internal Task<SourceCalendarChoices> SourceCalendarChoicesAsync(
        Func<SourceCalendarOrigin> current, SourceCalendarChoicesRequest request, CancellationToken ct) =>
        ReadAsync(async (connection, transaction, info, token) =>
        {
            // Offsets from 0 to 1,000,000 and search text up to 200 characters are accepted;
            // anything else is rejected before authorization runs.
            if (request.Offset is < 0 or > 1_000_000 || request.Search.Length > 200)
                throw SourceCalendarDefinition.Bad("Niepoprawny zakres lub tekst wyszukiwania zasobów.");
            var access = await AuthorizeSourceCalendarAsync(
                connection, transaction, info, current, request.Scope, request.Fingerprint, token);
            var definition = access.Origin.Calendar;
            var resource = definition.Resource
                ?? throw SourceCalendarDefinition.Bad("To źródło nie udostępnia zasobów.");
            var bound = access.Resources.Bind("0", access.State);
            var fields = SourceCalendarTemplate.Fields(resource.Template);
            // With no template fields the search matches the id cast to text. Otherwise the
            // template fields are joined with spaces, and any field without a dot is prefixed with
            // the resource table. For example, fields `name` and `dept.code` on table `rooms`
            // become CONCAT_WS over rooms.name and dept.code, each part quoted by Identifier.
            var expression = fields.Count == 0
                ? $"CAST({Identifier(resource.Table)}.`id` AS CHAR)"
                : "CONCAT_WS(' '," + string.Join(',', fields.Select(field =>
                    string.Join('.', (field.Contains('.') ? field : resource.Table + "." + field)
                        .Split('.').Select(Identifier)))) + ")";
            // The search condition is added to the bound query's WHERE clause. Ordering by id
            // keeps pages stable between offsets.
            var sql = SourceReadTableQuery.AddWhere(
                bound.Sql, expression + " LIKE @calendarChoiceSearch")
                + $" ORDER BY {Identifier(resource.Table)}.`id` LIMIT 101 OFFSET @calendarChoiceOffset";
            var databaseCommand = CreateCommand(connection, transaction, sql);
            await using var command = databaseCommand;
            foreach (var (name, value) in bound.Parameters)
                BusinessDb.AddWithValue(command.Parameters, name, value ?? DBNull.Value);
            // Backslash is escaped first so the escapes added for `%` and `_` are not doubled. For
            // example, the search text `5%_a` becomes `%5\%\_a%`, which matches the text literally
            // anywhere in the label.
            BusinessDb.AddWithValue(command.Parameters, "@calendarChoiceSearch",
                "%" + request.Search.Replace("\\", "\\\\")
                    .Replace("%", "\\%").Replace("_", "\\_") + "%");
            BusinessDb.AddWithValue(command.Parameters, "@calendarChoiceOffset", request.Offset);
            await using var lease = await MySqlReadLease.OpenAsync(command, token);
            var reader = lease.Reader;
            var items = new List<SourceCalendarChoice>();
            while (await reader.ReadAsync(token))
            {
                // Column lookup ignores case. TryAdd keeps the first column when the result has
                // two columns with the same name.
                var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < reader.FieldCount; index++)
                    row.TryAdd(reader.GetName(index), reader.IsDBNull(index)
                        ? null : SourceCalendarQuery.Text(reader.GetValue(index)));
                items.Add(new SourceCalendarChoice(
                    SourceCalendarTemplate.Value(row, "id", resource.Table),
                    SourceCalendarTemplate.Render(resource.Template, row, resource.Table)));
            }
            // A definition that changed while rows were read could make the ids or labels stale,
            // so the request fails with 409 rather than returning a mixed result.
            if (current().Revision != access.Origin.Revision)
                throw new ApiException(409, "calendar_source_changed",
                    "Definicja kalendarza zmieniła się podczas pobierania zasobów.");
            // Only 100 rows are returned. The 101st row only sets the has-more flag.
            return new SourceCalendarChoices(
                items.Take(100).ToArray(), items.Count > 100);
        }, ct);

    /// <summary>
    /// NumberStyles.None permits digits only, so `-1`, `+5` and ` 5` fail to parse, and `0` fails
    /// the positive check.
    /// </summary>
    private static void CalendarOwnerId(string id)
    {
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0)
            throw SourceCalendarDefinition.Bad("Wybierz poprawnego opiekuna kalendarza.");
    }

    /// <summary>
    /// Lists active users who can be chosen as the calendar owner, under the same paging and
    /// 101-row probe as the resource list. When `selected` is set, the list narrows to that one id,
    /// which is how RequireCalendarOwnerAsync checks an owner.
    /// </summary>
    private async Task<SourceCalendarChoices> CalendarOwnersAsync(
        DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        AuthorizedCalendar access, int offset, string search, string? selected, CancellationToken ct)
    {
        var definition = access.Origin.Calendar;
        // Owner choice is only offered when the definition shows users and names an owner filter
        // field.
        if (!definition.ShowUsers || definition.FilterOwnerField.Length == 0)
            throw SourceCalendarDefinition.Bad("To źródło ukrywa wybór opiekuna.");
        access.Physical(definition.FilterOwnerField);
        if (offset is < 0 or > 1_000_000 || search.Length > 200)
            throw SourceCalendarDefinition.Bad("Niepoprawny zakres wyszukiwania opiekunów.");
        await RequireTableAllowedAsync("dk_users", ct);
        var schema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_users", ct);
        if (!schema.ContainsKey("id") || !schema.ContainsKey("login"))
            throw SourceCalendarDefinition.Bad("Brakuje źródłowego katalogu użytkowników kalendarza.");
        // `id` and `login` are required columns. The first-name and surname columns are used only
        // when the table has them.
        var fields = new[] { "id", "login", "imie", "nazwisko" }.Where(schema.ContainsKey).ToArray();
        var conditions = new List<string> { "1=1" };
        if (schema.ContainsKey("visdel")) conditions.Add("IFNULL(`visdel`,0)<1");
        // Users with `visdel` of 1 or more, or with a status outside 0 through 9, are excluded.
        if (schema.ContainsKey("status")) conditions.Add("`status`>=0 AND `status`<10");
        // When the user option `opc_tsr` is "1", the current account can only see itself.
        if (access.Permissions.UserOptions?.GetValueOrDefault("opc_tsr") == "1")
            conditions.Add("`id`=@calendarCurrentUser");
        if (selected is not null) { CalendarOwnerId(selected); conditions.Add("`id`=@selectedOwner"); }
        // Login is always present, so the search expression is never empty; the id is never
        // searched.
        var searchable = string.Join(',', fields.Where(field => field != "id").Select(Identifier));
        conditions.Add("CONCAT_WS(' '," + searchable + ") LIKE @ownerSearch");
        var sql = "SELECT "
            + string.Join(',', fields.Select(Identifier)) + " FROM " + Qualified(info.Database, "dk_users")
            + " WHERE " + string.Join(" AND ", conditions)
            + " ORDER BY `login`,`id` LIMIT 101 OFFSET @ownerOffset";
        var databaseCommand = CreateCommand(connection, transaction, sql);
        await using var command = databaseCommand;
        // The current-user parameter is always bound, even when no condition uses it.
        BusinessDb.AddWithValue(command.Parameters, "@calendarCurrentUser", access.Identity.User.Id);
        if (selected is not null) BusinessDb.AddWithValue(command.Parameters, "@selectedOwner", selected);
        BusinessDb.AddWithValue(command.Parameters, "@ownerSearch",
            "%" + search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        BusinessDb.AddWithValue(command.Parameters, "@ownerOffset", offset);
        await using var lease = await MySqlReadLease.OpenAsync(command, ct);
        var reader = lease.Reader;
        var choices = new List<SourceCalendarChoice>();
        while (await reader.ReadAsync(ct))
        {
            // Returns an empty string for a column the table lacks or a NULL value, so label
            // building never sees null.
            string Text(string field) => fields.Contains(field) && reader.GetOrdinal(field) is var ordinal && !reader.IsDBNull(ordinal)
                ? SourceCalendarQuery.Text(reader.GetValue(ordinal)) : "";
            var login = Text("login");
            // A user with first name A, surname B and login ab gets the label `A B (ab)`. A user
            // without either name gets just `ab`.
            var person = string.Join(' ', new[] { Text("imie"), Text("nazwisko") }.Where(value => value.Length > 0));
            choices.Add(new SourceCalendarChoice(
                Text("id"), person.Length == 0 ? login : person + (login.Length > 0 ? " (" + login + ")" : "")));
        }
        return new SourceCalendarChoices(choices.Take(100).ToArray(), choices.Count > 100);
    }

    /// <summary>
    /// Runs the owner query at offset 0 with an empty search, which matches every row because
    /// CONCAT_WS skips NULLs, and filters it to the given id. Exactly one row whose id text equals
    /// the input is required. For example, `007` passes the id check, but if its row's id comes
    /// back as `7` the comparison fails and a 422 is thrown.
    /// </summary>
    private async Task RequireCalendarOwnerAsync(DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, AuthorizedCalendar access, string owner, CancellationToken ct)
    {
        var options = await CalendarOwnersAsync(connection, transaction, info, access, 0, "", owner, ct);
        if (options.Items.Count != 1 || options.Items[0].Id != owner)
            throw new ApiException(422, "calendar_owner_missing",
                "Wybierz aktywnego opiekuna dostępnego dla bieżącego konta.");
    }

    /// <summary>
    /// The offset and search limits are enforced inside CalendarOwnersAsync, not here.
    /// </summary>
    internal Task<SourceCalendarChoices> SourceCalendarUsersAsync(
        Func<SourceCalendarOrigin> current, SourceCalendarChoicesRequest request, CancellationToken ct) =>
        ReadAsync(async (connection, transaction, info, token) =>
        {
            var access = await AuthorizeSourceCalendarAsync(
                connection, transaction, info, current, request.Scope, request.Fingerprint, token);
            var choices = await CalendarOwnersAsync(
                connection, transaction, info, access, request.Offset, request.Search, null, token);
            if (current().Revision != access.Origin.Revision)
                throw new ApiException(409, "calendar_source_changed",
                    "Definicja kalendarza zmieniła się podczas pobierania opiekunów.");
            return choices;
        }, ct);

    /// <summary>
    /// Yields an owner only when both the connection info and the application session are set;
    /// otherwise the result is null.
    /// </summary>
    internal ExceptionOwner? CaptureExceptionOwner() =>
        _connectionInfo is { } connection && _applicationSession is { } application
            ? new ExceptionOwner(connection, application, _programs?.SelectedId)
            : null;

    /// <summary>
    /// Every condition must hold. A missing `ModuleLifecycleEnabled` setting counts as enabled.
    /// </summary>
    private bool ExceptionTargetAllowed(ConnectionInfo info) =>
        _startup is not null
        && _licenses?.DeveloperEnabled is true
        && _schemaConfiguration is { } configuration
        && configuration.GetValue("ModuleLifecycleEnabled", true)
        && AdministrationWriteAllowed(configuration, info);

    /// <summary>
    /// Walks the exception chain from the outermost exception inward. API errors that are
    /// external-database, 401/403, validation or field errors produce no message. The first
    /// recognized missing-column or database error returns its own text. Otherwise the first Pascal
    /// location found is formatted, and with no location the result is null.
    /// </summary>
    private static string? SourceExceptionMessage(Exception failure)
    {
        PascalDiagnostic? location = null;
        for (var current = failure; current is not null; current = current.InnerException)
        {
            if (current is ApiException api)
            {
                if (api.Code.StartsWith("source_extdb", StringComparison.Ordinal)
                    || api.StatusCode is 401 or 403 || api.IsValidation
                    || api.FieldErrors is not null) return null;
                if (api.MissingColumn is { } missing
                    && FormCatalog.ValidIdentifier(missing.Table)
                    && FormCatalog.ValidIdentifier(missing.Column))
                    return $"Unknown column '{missing.Table}.{missing.Column}'";
                // `??=` keeps the outermost location when several exceptions in the chain carry
                // one.
                location ??= api.PascalLocation;
            }
            if (current is PascalRuntimeException runtime)
                location ??= runtime.Diagnostics.FirstOrDefault(d => d.Line > 0)
                    ?? runtime.Diagnostics.FirstOrDefault();
            if (current is MySqlException sql && sql.Number is 1054 or 1146 or 1356)
                return current.Message;
            if (current is OdbcException odbc)
            {
                // Among the ODBC errors, only 207 gets the "Invalid column" prefix. 208 and 4413
                // both get "Object not found".
                var error = odbc.Errors.Cast<OdbcError>()
                    .FirstOrDefault(e => e.NativeError is 207 or 208 or 4413);
                if (error is not null)
                    return (error.NativeError == 207 ? "Invalid column: " : "Object not found: ")
                        + error.Message;
            }
        }
        return location is null ? null
            : $"Error in unit '{location.UnitName}' on line {location.Line}: {location.Message}";
    }


    /// <summary>
    /// Clears the read schema cache and reloads table existence in a read-only ReadCommitted
    /// transaction. The transaction is rolled back, since it only read.
    /// </summary>
    private async Task ReloadSourceExistenceAsync(
        DbConnection connection, ConnectionInfo info, CancellationToken ct)
    {
        ClearReadSchemaCache();
        await using var transaction = await BusinessDb.BeginTransactionAsync(
            connection, System.Data.IsolationLevel.ReadCommitted, readOnly: true, ct);
        var tables = await SourceExistenceCache.LoadTablesAsync(
            connection, transaction, info.Database, ct);
        await transaction.RollbackAsync(ct);
        _sourceExistence.Initialize(tables, ct);
    }

    /// <summary>
    /// Interlocked keeps concurrent increments from being lost. Passing false keeps the existence
    /// cache and only clears the read schema cache.
    /// </summary>
    internal long AdvanceSchemaCatalogRevision(bool relationsChanged = true)
    {
        ClearReadSchemaCache();
        if (relationsChanged) _sourceExistence.Invalidate();
        return Interlocked.Increment(ref _catalogRevision);
    }

    /// <summary>
    /// Runs `run` only after every export check passes, inside the same transaction it validated
    /// in.
    /// </summary>
    internal Task<T> SourceExportOperationAsync<T>(
        SourceExportDefinition definition,
        SourceExportRequest request,
        LicenseStatus license,
        Func<DbConnection, DbTransaction, ConnectionInfo, CancellationToken, Task<T>> run,
        CancellationToken ct) =>
        QueryAsync(async (c, tx, info, token) =>
        {
            var application = _applicationSession
                ?? throw new ApiException(401, "export_login_required", "Zaloguj się przed eksportem.");
            var current = new DatabaseStatus(
                true, info, 0, application);
            // The scope is rebuilt from the current database and user. A mismatch means the export
            // page was opened against a different session.
            if (FormSessionScope.From(current, "exports", "export:default", "0") != request.Scope)
                throw new ApiException(409, "export_scope_changed",
                    "Baza lub użytkownik zmieniły się. Otwórz eksport ponownie.");
            await RequireApplicationExportAsync(c, tx, info, current, token);
            if (definition.Problem is not null)
                throw new ApiException(422, "export_source",
                    definition.Problem + " XML: " + definition.XmlFile);
            var permissionContext = await GetNavigationPermissionContextAsync(
                    c, tx, info, token, definition.Conditions);
            // With a null license the navigation condition check is skipped, but table filtering
            // by programs below then rejects every table when programs are enabled.
            if (license is not null)
            {
                var rejected = NavigationConditions.Rejection(
                    definition.Conditions, license, permissionContext);
                if (rejected is not null)
                    throw new ApiException(403, "export_condition",
                        rejected + " XML: " + definition.XmlFile);
            }
            // Between 1 and 2048 table names are allowed, unique without regard to case, and
            // exactly one when the export is not multi-select.
            if (request.Tables is not { Count: > 0 and <= 2048 }
                || request.Tables.Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != request.Tables.Count || (!definition.MultiSelect && request.Tables.Count != 1))
                throw new ApiException(400, "export_tables", "Wybierz tabele zgodnie z rodzajem eksportu.");
            var physical = await ReadCatalogAsync(c, tx, info.Database, token);
            foreach (var name in request.Tables)
            {
                // Each table must be a valid identifier and a visible physical table, must be
                // listed by the definition or covered by `*`, and must be allowed by programs when
                // they are enabled.
                if (!FormCatalog.ValidIdentifier(name) || !physical.Any(t =>
                    t.Name == name && SourceExportCatalog.TableVisible(t.Name, t.Kind))
                    || !definition.Tables.Any(t => t.Name == "*" || t.Name == name)
                    || (_programs?.Enabled == true
                        && (license is null || !_programs.AllowsTable(name, license))))
                    throw new ApiException(403, "export_table",
                        "Tabela nie jest dostępna w wybranym eksporcie: " + name);
                RequireTableReadAccess(name);
                await RequireTableAllowedAsync(name, token, verified: true);
            }
            // Required tables are matched case-sensitively, although duplicates were checked
            // without regard to case.
            var required = definition.Tables.Where(t => t.Name != "*")
                .Select(t => t.Name).ToArray();
            if (required.Any(n => !request.Tables.Contains(n, StringComparer.Ordinal)))
                throw new ApiException(400, "export_tables",
                    "Ten eksport wymaga tabel: " + string.Join(", ", required));
            // Column selections may only be keyed by tables in the request, with at most 2048
            // entries.
            if (request.Columns is not null && (request.Columns.Count > 2048
                || request.Columns.Keys.Any(n => !request.Tables.Contains(n, StringComparer.Ordinal))))
                throw new ApiException(400, "export_columns",
                    "Kolumny pochodzą z innej tabeli eksportu.");
            return await run(c, tx, info, token);
        }, ct);

    /// <summary>
    /// Resolves the columns to export for one table. The first definition entry that matches the
    /// table or `*` supplies the configured list, where `*` means all schema columns and anything
    /// else is split on commas or semicolons. The requested columns replace that list when present.
    /// </summary>
    private async Task<string[]> ExportColumns(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, SourceExportDefinition definition,
        SourceExportRequest request, string table, CancellationToken ct)
    {
        var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, table, ct);
        var configured = definition.Tables.First(t => t.Name == table || t.Name == "*").Columns;
        var available = configured == "*"
            ? schema.Keys.ToArray()
            : configured.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries);
        var columns = request.Columns?.GetValueOrDefault(table) ?? available;
        // Between 1 and 512 unique columns are allowed, and each must exist in the schema and in
        // the configured list.
        if (columns.Count is > 512 or 0 || columns.Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() != columns.Count || columns.Any(name =>
                !schema.ContainsKey(name) || !available.Contains(name, StringComparer.OrdinalIgnoreCase)))
            throw new ApiException(400, "export_columns", "Wybierz prawidłowe kolumny tabeli " + table + ".");
        return columns.ToArray();
    }
}
