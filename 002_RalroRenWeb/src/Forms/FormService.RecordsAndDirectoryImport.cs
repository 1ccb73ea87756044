/*
 * Supports record writes and reads for forms, plus entry points for data templates, directory
 * import and directory preview. Writes get audit columns stamped from the session scope and the
 * current time, and writable tables must be InnoDB. Records are read into case-insensitive string
 * dictionaries with a fixed text format, which can be hashed into a version string. Directory
 * import checks license, navigation and program access, reads the picked folder, and then
 * re-checks everything inside one serializable mutation. It inserts only paths not yet stored,
 * audits each insert and checks table limits last.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Security.Claims;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using MySqlConnector;
using RalroRen.Web.Licensing;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;


public sealed partial class FormService
{
    /// <summary>
    /// Any column type containing "int" (for example bigint) gets Unix seconds, with now relabelled
    /// as UTC by SpecifyKind rather than converted. Other types, such as datetime, get invariant
    /// "yyyy-MM-dd HH:mm:ss" text.
    /// </summary>
    internal static object RecordTimestamp(string columnType, DateTime now) =>
        columnType.Contains("int", StringComparison.OrdinalIgnoreCase)
            ? new DateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Utc)).ToUnixTimeSeconds()
            : now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fills writes for persisted fields with managed editors, using submitted values or the
    /// session scope. It then applies creation stamps for assistant inserts and the modyf_time
    /// stamp, in that order, so later steps overwrite earlier ones.
    /// </summary>
    private static void AddManagedValues(Dictionary<string, object?> writes, XmlForm form,
        IReadOnlyList<Column> columns, IReadOnlyDictionary<string, string?> values,
        FormSessionScope scope, bool insert, bool assistantCreation = false)
    {
        // Taken once, so every timestamp written by this call carries the same moment.
        var now = DateTime.Now;
        foreach (var field in form.Fields.Where(f => f.Persist && ManagedEditor(f.Editor)))
        {
            // Each managed field needs a real column; otherwise a 422 names the table and field
            // through MissingColumn.
            var column = columns.FirstOrDefault(c => c.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (column is null) throw new ApiException(422, "missing_column",
                "Brakuje źródłowej kolumny metadanych: " + field.Name)
            { MissingColumn = (form.Table, field.Name) };
            // On update the creation-side editors are skipped, so the stored creation time,
            // creator and branch stay untouched.
            if (!insert && (field.Editor is "add_time" or "add_idusers" or "add_idoddzial")) continue;
            var raw = values.GetValueOrDefault(field.Name) ?? "";
            // Empty or non-integer input becomes 0, which selects the automatic arm below. Date
            // text such as "2020-01-01 10:00:00" does not parse, so add_time or modyf_time is
            // restamped with now. Raw "17" for add_idusers is kept as 17L.
            var number = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            writes[field.Name] = field.Editor switch
            {
                "add_time" or "modyf_time" when number == 0 => RecordTimestamp(column.Type, now),
                "add_time" or "modyf_time" => ConvertValue(field, raw),
                "modyf_idusers" when !insert => long.Parse(scope.UserId, CultureInfo.InvariantCulture),
                "modyf_idusers" or "add_idusers" when number == 0 => long.Parse(scope.UserId, CultureInfo.InvariantCulture),
                "modyf_idusers" or "add_idusers" => (long)number,
                "add_idoddzial" when number == 0 => long.Parse(scope.BranchId ?? "0", CultureInfo.InvariantCulture),
                "add_idoddzial" => (long)number,
                _ => throw new InvalidOperationException("Unknown managed editor")
            };
        }
        // Assistant-created inserts always overwrite add_time and add_id_users with now and the
        // current user, and require both columns to exist (422 otherwise).
        if (insert && assistantCreation)
        {
            var created = RequireCreationColumn("add_time");
            var createdBy = RequireCreationColumn("add_id_users");
            writes[created.Name] = RecordTimestamp(created.Type, now);
            writes[createdBy.Name] = long.Parse(scope.UserId, CultureInfo.InvariantCulture);
        }
        // Any modyf_time column is found here even when no form field maps to it.
        var modified = columns.FirstOrDefault(c => c.Name.Equals("modyf_time", StringComparison.OrdinalIgnoreCase));
        // Looks a column up case-insensitively and throws a 422 with MissingColumn when absent.
        Column RequireCreationColumn(string name) => columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiException(422, "missing_column",
                $"Brakuje kolumny {form.Table}.{name} wymaganej do zapisania daty i autora rekordu.")
            { MissingColumn = (form.Table, name) };
        // Runs on insert and update alike, replacing any modyf_time value set in the loop.
        if (modified is not null) writes[modified.Name] = RecordTimestamp(modified.Type, now);
    }

    /// <summary>
    /// Looks up the engine of a base table matched case-sensitively through BINARY. A view or a
    /// missing table yields no row, which Convert.ToString turns into an empty string and the
    /// missing-or-view message. Otherwise any engine that BusinessDb.IsTransactionalTable rejects
    /// is named in the message. Both are marked IsUserNotice.
    /// </summary>
    internal static async Task RequireTransactionalTable(DbConnection c, DbTransaction tx, string db,
        string table, CancellationToken ct)
    {
        using var trace = OperationTrace.Measure("database.write-table-engine");
        await using var command = DatabaseSession.Command(c, tx, """
            SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table
                AND BINARY TABLE_SCHEMA=BINARY @db AND BINARY TABLE_NAME=BINARY @table AND TABLE_TYPE='BASE TABLE'
            """);
        BusinessDb.AddWithValue(command.Parameters, "@db", db);
        BusinessDb.AddWithValue(command.Parameters, "@table", table);
        var engine = Convert.ToString(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        if (!BusinessDb.IsTransactionalTable(engine))
            throw new ApiException(422, "transaction_required", string.IsNullOrWhiteSpace(engine)
                ? "W bazie brakuje tabeli zapisu „" + table + "” albo jest dostępna jako widok. Poproś administratora o sprawdzenie struktury modułu."
                : $"Tabela „{table}” używa silnika {engine}. Bezpieczny zapis wymaga tabeli InnoDB. Poproś administratora o sprawdzenie struktury modułu.")
            { IsUserNotice = true };
    }

    /// <summary>
    /// Prefers the schema from DatabaseSession.ReadFormSchemaAsync, passing relatedTable through.
    /// Only when that returns null does it query INFORMATION_SCHEMA in ordinal order. An empty
    /// result from either source raises a 422 missing_table.
    /// </summary>
    private static async Task<IReadOnlyList<Column>> Columns(DbConnection c, DbTransaction tx, string db, string table,
        CancellationToken ct, string? relatedTable = null)
    {
        var result = new List<Column>();
        var schema = await DatabaseSession.ReadFormSchemaAsync(c, tx, db, table, ct, relatedTable);
        if (schema is not null)
        {
            result.AddRange(schema.Select(column => new Column(column.Name, column.Key, column.Type, column.Extra)));
        }
        else
        {
            await using var cmd = DatabaseSession.Command(c, tx, """
                SELECT COLUMN_NAME,COLUMN_KEY,DATA_TYPE,EXTRA FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND BINARY TABLE_SCHEMA=BINARY @db AND BINARY TABLE_NAME=BINARY @table ORDER BY ORDINAL_POSITION
                """);
            BusinessDb.AddWithValue(cmd.Parameters, "@db", db); BusinessDb.AddWithValue(cmd.Parameters, "@table", table);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) result.Add(new Column(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        }
        if (result.Count == 0) {
            throw new ApiException(422, "missing_table", "W bazie brakuje tabeli lub widoku „" + table + "”. Sprawdź strukturę bazy dla tego modułu.");
        }
        return result;
    }

    internal static Task<Dictionary<string, string?>> ReadRecord(DbConnection c, DbTransaction tx, string db,
        string table, string id, bool forUpdate, CancellationToken ct) => ReadRecord(c, tx, db, table, id, forUpdate, ct, "id");

    /// <summary>
    /// Identifiers are quoted by DatabaseSession.Identifier while id stays a bound parameter. With
    /// forUpdate the row lock lasts until tx ends. No row gives a 404. Values are null for SQL
    /// NULL, DecimalText for decimals, and FormatRaw text otherwise, so they match StoredValue.
    /// </summary>
    internal static async Task<Dictionary<string, string?>> ReadRecord(DbConnection c, DbTransaction tx, string db,
        string table, string id, bool forUpdate = false, CancellationToken token = default, string? physicalKeyName = null)
    {
        // A null physicalKeyName falls back to the id column.
        string primaryKey = physicalKeyName ?? "id";
        var ct = token;
        await using var cmd = DatabaseSession.Command(c, tx, $"SELECT * FROM {DatabaseSession.Identifier(db)}.{DatabaseSession.Identifier(table)} WHERE {DatabaseSession.Identifier(primaryKey)}=@id{(forUpdate ? " FOR UPDATE" : "")}");
        BusinessDb.AddWithValue(cmd.Parameters, "@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new ApiException(404, "record_not_found", "Nie znaleziono wybranego rekordu.");
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < r.FieldCount; i++) result[r.GetName(i)] =
            r.IsDBNull(i) ? null
            : r.GetFieldType(i) == typeof(decimal) ? BusinessDb.DecimalText(r, i)
            : Convert.ToString(FormatRaw(r.GetValue(i)), CultureInfo.InvariantCulture);
        // Only the first row is normally read. For dk_company with id "1" on the id key, a second
        // matching row means the key is not unique, and the call throws instead of returning
        // either row.
        if (table.Equals("dk_company", StringComparison.OrdinalIgnoreCase)
            && id == "1" && primaryKey.Equals("id", StringComparison.OrdinalIgnoreCase)
            && await r.ReadAsync(ct)) throw AmbiguousCompanyRecord();
        return result;
    }

    /// <summary>
    /// Same per-column conversion as ReadRecord, so values from other readers compare equal to
    /// record values.
    /// </summary>
    internal static string? StoredValue(DbDataReader reader, int index) =>
        reader.IsDBNull(index)
            ? null
            : reader.GetFieldType(index) == typeof(decimal)
                ? BusinessDb.DecimalText(reader, index)
                : Convert.ToString(FormatRaw(reader.GetValue(index)), CultureInfo.InvariantCulture);

    /// <summary>
    /// Invalid MySqlDateTime values, such as zero dates, are printed field by field, so 0000-00-00
    /// 00:00:00 survives as text. Byte arrays become Base64. Anything else passes through
    /// unchanged.
    /// </summary>
    private static object? FormatRaw(object? value) => value switch
    {
        MySqlDateTime d => d.IsValidDateTime ? d.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : $"{d.Year:D4}-{d.Month:D2}-{d.Day:D2} {d.Hour:D2}:{d.Minute:D2}:{d.Second:D2}",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        byte[] binary => Convert.ToBase64String(binary),
        _ => value
    };

    /// <summary>
    /// Pairs are sorted by ordinal key before JSON serialization, so dictionary order does not
    /// affect the SHA-256. The result is 64 uppercase hex characters and changes if any name or
    /// value changes.
    /// </summary>
    private static string Version(Dictionary<string, string?> values) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(values.OrderBy(p => p.Key, StringComparer.Ordinal)))));

    internal static string StoredVersion(Dictionary<string, string?> values) => Version(values);

    /// <summary>
    /// Checks run in order: developer mode, request shape, id, license, then session lease. After
    /// that come idle modal flow and program access. Only then does the template operation run
    /// inside a database query.
    /// </summary>
    public async Task<object> DataTemplateAsync(string module, string key, string id, string operation,
        FormDataTemplateRequest request, CancellationToken ct)
    {
        RequireDataTemplateDeveloperAccess();
        // Only the five named operations are accepted, with Offset between 0 and
        // CallCenterStepLimit inclusive.
        if (operation is not ("list" or "save" or "delete" or "apply" or "rename") || request.Offset is < 0 or > CallCenterStepLimit)
            throw new ApiException(400, "data_template_request", "Niepoprawna operacja szablonu.");
        // A template id must be a Guid in "N" form, 32 hex digits with no hyphens.
        if (request.TemplateId is not null && !Guid.TryParseExact(request.TemplateId, "N", out _))
            throw new ApiException(400, "data_template_id", "Wybierz poprawny szablon.");
        ValidateId(id, true);
        var license = await RequireLicense(ct);
        using var lease = await _sessions.AcquireAsync(request.SessionId, FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id), ct);
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form, license);
        // The templates live in the form template store (FormService.DataTemplates), scoped to the user,
        // branch and form; the query only checks the form scope and the user's write rights.
        return await _database.QueryAsync((c, tx, info, token) => DataTemplate(
            c, tx, info, module, key, id, operation, request, lease, license, token), ct);
    }

    private void RequireDataTemplateDeveloperAccess()
    {
        // A null _licenses counts as developer mode off.
        if (_licenses?.DeveloperEnabled != true)
            throw new ApiException(403, "data_templates_developer_only", "Szablony 2 (dev) są dostępne tylko w trybie developera.");
    }

    /// <summary>
    /// Work done before pickDirectory, and the folder read itself, happen outside the transaction.
    /// The mutation then re-validates definition, license, conditions and schema before inserting.
    /// </summary>
    public async Task<DirectoryImportResult> ImportDirectoriesAsync(string module, string menu,
        string item, Func<CancellationToken, Task<string?>> pickDirectory, CancellationToken ct)
    {
        var license = await DirectoryImportLicense(ct);
        await RequireImportAccessAsync(license, ct);
        // A missing navigation entry and an unreadable import definition raise the same 422.
        var list = _navigation?.GetCurrent(module, menu, item) ?? throw MissingDirectoryImport();
        var definition = SourceDirectoryImport.Read(list) ?? throw MissingDirectoryImport();
        _programs?.RequireBookmark(list.Bookmark, license);
        var table = list.Table;
        SourceFormProgramAccess.Require(_configuration, _programs, license, module, [table]);
        var key = menu + "/" + item;
        // The scope is captured before the picker opens, so RequireFormScopeAsync can reject the
        // import if the form status changed meanwhile.
        var expected = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, "List");
        var directory = await pickDirectory(ct);
        // A cancelled picker returns new(true, 0), unlike the (false, 0) returned later when the
        // folder has no rows.
        if (directory is null) return new(true, 0);
        // The child rows are read before the mutation starts.
        var rows = definition.ReadChildren(directory, ct);
        return await _database.MutateAsync(_configuration, async (connection, tx, info, token) =>
        {
            var scope = await _database.RequireFormScopeAsync(connection, tx, info, module, key, "List", expected, token);
            var current = _navigation.GetCurrent(module, menu, item)
                ?? throw new ApiException(409, "directory_import_changed", "Definicja importu zmieniła się. Otwórz listę ponownie.");
            // Table, source fingerprint and parsed definition must all equal what was read before
            // the picker; any change gives a 409.
            if (current.Table != table || current.SourceFingerprint != list.SourceFingerprint
                || SourceDirectoryImport.Read(current) is not { } currentDefinition || currentDefinition != definition)
                throw new ApiException(409, "directory_import_changed", "Definicja importu zmieniła się. Otwórz listę ponownie.");
            // The license is fetched again inside the transaction, and bookmark and program access
            // are re-checked against it.
            var liveLicense = await DirectoryImportLicense(token);
            _programs?.RequireBookmark(current.Bookmark, liveLicense);
            SourceFormProgramAccess.Require(_configuration, _programs, liveLicense, module, [table]);
            var context = await _database.GetNavigationPermissionContextAsync(
                connection, tx, info, token, current.Conditions, table);
            // Navigation conditions are evaluated against live permission data; the rejection text
            // becomes the 403 message.
            var rejection = NavigationConditions.Rejection(current.Conditions, liveLicense, context);
            if (rejection is not null) throw new ApiException(403, "directory_import_access", rejection);
            await _database.RequireTableAllowedAsync(table, token, true);
            // The administration user is required and becomes the audit actor for each insert.
            var actor = _database.AdministrationUser
                ?? throw new ApiException(403, "directory_import_access", "Import katalogów wymaga administratora.");
            var fields = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // A column comes back only if it is text-typed, its table is InnoDB, and the table has
            // an auto-increment primary key named id. Otherwise the path or title entry is missing
            // and the 422 below follows.
            await using var schema = DatabaseSession.Command(connection, tx, """
                SELECT c.COLUMN_NAME,c.CHARACTER_MAXIMUM_LENGTH
                FROM information_schema.COLUMNS c JOIN information_schema.TABLES t
                  ON c.TABLE_SCHEMA=t.TABLE_SCHEMA AND c.TABLE_NAME=t.TABLE_NAME
                WHERE c.TABLE_SCHEMA=@db AND c.TABLE_NAME=@table AND t.ENGINE='InnoDB'
                  AND c.COLUMN_NAME IN (@path,@title) AND c.DATA_TYPE IN ('char','varchar','tinytext','text','mediumtext','longtext')
                  AND EXISTS (SELECT 1 FROM information_schema.COLUMNS pk WHERE pk.TABLE_SCHEMA=c.TABLE_SCHEMA
                    AND pk.TABLE_NAME=c.TABLE_NAME AND pk.COLUMN_NAME='id' AND pk.COLUMN_KEY='PRI' AND pk.EXTRA LIKE '%auto_increment%')
                """);
            BusinessDb.AddWithValue(schema.Parameters, "@db", info.Database);
            BusinessDb.AddWithValue(schema.Parameters, "@table", table);
            BusinessDb.AddWithValue(schema.Parameters, "@path", definition.PathField);
            BusinessDb.AddWithValue(schema.Parameters, "@title", definition.TitleField);
            await using (var r = await schema.ExecuteReaderAsync(token)) while (await r.ReadAsync(token))
                fields.Add(r.GetString(0), Convert.ToInt64(r.GetValue(1), CultureInfo.InvariantCulture));
            if (!fields.TryGetValue(definition.PathField, out var pathLength)
                || !fields.TryGetValue(definition.TitleField, out var titleLength))
                throw new ApiException(422, "directory_import_schema", "Import wymaga dwóch wskazanych w XML pól tekstowych w tabeli InnoDB.");
            // Lengths are counted in Unicode scalar values, like MySQL character lengths. For
            // example, a 300-character path against varchar(255) rejects the whole batch before
            // any insert.
            if (rows.Any(row => row.Path.EnumerateRunes().Count() > pathLength || row.VisibleTitle.EnumerateRunes().Count() > titleLength))
                throw new ApiException(422, "directory_import_length", "Ścieżka lub tytuł folderu jest za długi dla kolumny źródłowej.");
            if (rows.Count == 0) return new DirectoryImportResult(false, 0);
            var target = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
            var pathColumn = DatabaseSession.Identifier(definition.PathField);
            var titleColumn = DatabaseSession.Identifier(definition.TitleField);
            var audit = await LegacyRecordAudit.CaptureAsync(connection, tx, info.Database, true, token);
            // The WHERE NOT EXISTS skips paths already stored. The command is built once and its
            // two parameters are reassigned per row.
            await using var insert = DatabaseSession.Command(connection, tx, $"INSERT INTO {target} ({pathColumn},{titleColumn}) " +
                $"SELECT @path,@title WHERE NOT EXISTS (SELECT 1 FROM {target} WHERE {pathColumn}=@path)");
            var pathValue = BusinessDb.AddWithValue(insert.Parameters, "@path", "");
            var titleValue = BusinessDb.AddWithValue(insert.Parameters, "@title", "");
            var count = 0;
            foreach (var row in rows)
            {
                pathValue.Value = row.Path; titleValue.Value = row.VisibleTitle;
                // Zero affected rows means the path existed, so the row is neither counted nor
                // audited.
                if (await insert.ExecuteNonQueryAsync(token) == 0) continue;
                count++;
                // The audit entry uses the id generated by this insert and the scope's branch.
                await LegacyRecordAudit.RecordAsync(connection, tx, info.Database, audit, actor,
                    scope.BranchId, table, BusinessDb.InsertedId(insert).ToString(CultureInfo.InvariantCulture),
                    current.Variant, true, true, token);
            }
            // Checked once after all inserts, and only if any happened, so the stored count
            // includes them. Restrictions come from _programs or, when absent, from configuration
            // and the live license product.
            if (count > 0) await LegacyTableLimits.RequireStoredCountAsync(connection, tx, info.Database,
                table, _programs?.Restrictions ?? LegacyRestrictions.ForConfiguration(_configuration, liveLicense.Product, null), liveLicense, token);
            return new DirectoryImportResult(false, count);
        }, true, ct, IsolationLevel.Serializable);
    }
    /// <summary>
    /// Requires a license that SourceDirectoryImport.Allowed accepts; otherwise a 403.
    /// </summary>
    private async Task<LicenseStatus> DirectoryImportLicense(CancellationToken ct)
    {
        if (await RequireLicense(ct) is not { } license || !SourceDirectoryImport.Allowed(license))
            throw new ApiException(403, "directory_import_license", "Import katalogów wymaga licencji MAX, ULTRA lub aktywnej wersji próbnej.");
        return license;
    }
    private static ApiException MissingDirectoryImport() => new(422, "directory_import_source",
        "Ta lista nie ma poprawnej definicji importu katalogów w XML.");

    /// <summary>
    /// Reads the explorator field value inside a query while holding the session lease and the
    /// related parent lease. It then reads the folder page and discards it if the form scope
    /// changed during the read.
    /// </summary>
    public async Task<DirectoryPreviewPage> DirectoryPreviewAsync(string module, string key, string id,
        DirectoryPreviewRequest request, CancellationToken ct)
    {
        ValidateId(id, false);
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        _modalFlows.RequireIdle(request.SessionId);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        // The folder path comes from the record's explorator action; the folder itself is read
        // after the transaction.
        var payload = await _database.QueryAsync((connection, tx, info, token) => ReadFormFieldValueAsync(
            connection, tx, lease, license, module, key, id, scope, request.SourceIdentity,
            name => lease.Context.HostValues.GetValueOrDefault(name) is "false" or "0", info, token, parentLease), ct);
        var pageResult = SourceDirectoryPreview.Read(payload, request, ct);
        // The scope is rebuilt from fresh status after the folder read; any difference from the
        // starting scope throws Unavailable instead of returning the page.
        if (FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id) != scope)
            throw SourceDirectoryPreview.Unavailable();
        return pageResult;
    }
}
