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
    /// Integer columns store Unix seconds, and every other column type gets an invariant
    /// "yyyy-MM-dd HH:mm:ss" string. The local time is relabelled as UTC without conversion, so the
    /// seconds value carries the local wall-clock time.
    /// </summary>
    internal static object RecordTimestamp(string columnType, DateTime now) =>
        columnType.Contains("int", StringComparison.OrdinalIgnoreCase)
            ? new DateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Utc)).ToUnixTimeSeconds()
            : now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fills audit columns for fields with a managed editor. A posted value of 0, or one that
    /// cannot be parsed, means "stamp it now or use the session user". Any other number is kept as
    /// sent.
    /// </summary>
    private static void AddManagedValues(Dictionary<string, object?> writes, XmlForm form,
        IReadOnlyList<Column> columns, IReadOnlyDictionary<string, string?> values,
        FormSessionScope scope, bool insert, bool assistantCreation = false)
    {
        var now = DateTime.Now;
        foreach (var field in form.Fields.Where(f => f.Persist && ManagedEditor(f.Editor)))
        {
            var column = columns.FirstOrDefault(c => c.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            // Each managed field needs a matching column. The missing table and column are
            // attached so the caller can report them.
            if (column is null) throw new ApiException(422, "missing_column",
                "Brakuje źródłowej kolumny metadanych: " + field.Name)
            { MissingColumn = (form.Table, field.Name) };
            // Creation fields stay fixed after insert, so updates skip them.
            if (!insert && (field.Editor is "add_time" or "add_idusers" or "add_idoddzial")) continue;
            var raw = values.GetValueOrDefault(field.Name) ?? "";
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
        // Assistant-created records always get an explicit creation time and author. Note that
        // these columns are add_time and add_id_users, not the add_idusers editor name.
        if (insert && assistantCreation)
        {
            var created = RequireCreationColumn("add_time");
            var createdBy = RequireCreationColumn("add_id_users");
            writes[created.Name] = RecordTimestamp(created.Type, now);
            writes[createdBy.Name] = long.Parse(scope.UserId, CultureInfo.InvariantCulture);
        }
        // modyf_time, when the column exists, is always overwritten with the current time after
        // the field loop, on both insert and update.
        var modified = columns.FirstOrDefault(c => c.Name.Equals("modyf_time", StringComparison.OrdinalIgnoreCase));
        Column RequireCreationColumn(string name) => columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiException(422, "missing_column",
                $"Brakuje kolumny {form.Table}.{name} wymaganej do zapisania daty i autora rekordu.")
            { MissingColumn = (form.Table, name) };
        if (modified is not null) writes[modified.Name] = RecordTimestamp(modified.Type, now);
    }

    /// <summary>
    /// Rejects a write target that is a missing table, a view or a non-transactional engine. A
    /// missing table and a view both return an empty engine, which gives the first message.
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

    private static async Task<IReadOnlyList<Column>> Columns(DbConnection c, DbTransaction tx, string db, string table,
        CancellationToken ct, string? relatedTable = null)
    {
        var result = new List<Column>();
        // A cached form schema, when available, replaces the information_schema query.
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
        // An empty column list means the table or view does not exist.
        if (result.Count == 0) {
            throw new ApiException(422, "missing_table", "W bazie brakuje tabeli lub widoku „" + table + "”. Sprawdź strukturę bazy dla tego modułu.");
        }
        return result;
    }

    internal static Task<Dictionary<string, string?>> ReadRecord(DbConnection c, DbTransaction tx, string db,
        string table, string id, bool forUpdate, CancellationToken ct) => ReadRecord(c, tx, db, table, id, forUpdate, ct, "id");

    internal static async Task<Dictionary<string, string?>> ReadRecord(DbConnection c, DbTransaction tx, string db,
        string table, string id, bool forUpdate = false, CancellationToken token = default, string? physicalKeyName = null)
    {
        string primaryKey = physicalKeyName ?? "id";
        var ct = token;
        // The identifiers come from the caller and are quoted by Identifier; only the id is bound
        // as a parameter. FOR UPDATE locks the row for the rest of the transaction.
        await using var cmd = DatabaseSession.Command(c, tx, $"SELECT * FROM {DatabaseSession.Identifier(db)}.{DatabaseSession.Identifier(table)} WHERE {DatabaseSession.Identifier(primaryKey)}=@id{(forUpdate ? " FOR UPDATE" : "")}");
        BusinessDb.AddWithValue(cmd.Parameters, "@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new ApiException(404, "record_not_found", "Nie znaleziono wybranego rekordu.");
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < r.FieldCount; i++) result[r.GetName(i)] =
            r.IsDBNull(i) ? null
            : r.GetFieldType(i) == typeof(decimal) ? BusinessDb.DecimalText(r, i)
            : Convert.ToString(FormatRaw(r.GetValue(i)), CultureInfo.InvariantCulture);
        // The company record with id 1 must be unique. A second row read from the same query is
        // treated as an error instead of silently using the first.
        if (table.Equals("dk_company", StringComparison.OrdinalIgnoreCase)
            && id == "1" && primaryKey.Equals("id", StringComparison.OrdinalIgnoreCase)
            && await r.ReadAsync(ct)) throw AmbiguousCompanyRecord();
        return result;
    }

    internal static string? StoredValue(DbDataReader reader, int index) =>
        reader.IsDBNull(index)
            ? null
            : reader.GetFieldType(index) == typeof(decimal)
                ? BusinessDb.DecimalText(reader, index)
                : Convert.ToString(FormatRaw(reader.GetValue(index)), CultureInfo.InvariantCulture);

    /// <summary>
    /// Dates become invariant text. Invalid MySQL dates, such as zero dates, are written out field
    /// by field, so "0000-00-00 00:00:00" keeps its shape. Binary values become Base64 text.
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
    /// The hash is taken over JSON of the pairs sorted by ordinal key, so column order does not
    /// change the version. Keys that differ only by case collapse in the case-insensitive record
    /// dictionary before this step.
    /// </summary>
    private static string Version(Dictionary<string, string?> values) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(values.OrderBy(p => p.Key, StringComparer.Ordinal)))));

    internal static string StoredVersion(Dictionary<string, string?> values) => Version(values);

    public async Task<object> DataTemplateAsync(string module, string key, string id, string operation,
        FormDataTemplateRequest request, CancellationToken ct)
    {
        RequireDataTemplateDeveloperAccess();
        // Offset must lie between 0 and CallCenterStepLimit, inclusive at both ends. Unknown
        // operations are rejected before any licence or session work is done.
        if (operation is not ("list" or "save" or "delete" or "apply" or "rename") || request.Offset is < 0 or > CallCenterStepLimit)
            throw new ApiException(400, "data_template_request", "Niepoprawna operacja szablonu.");
        // A template id, when given, must be a 32-digit hex Guid with no hyphens, the "N" format.
        // This is the same format parsed again for @template.
        if (request.TemplateId is not null && !Guid.TryParseExact(request.TemplateId, "N", out _))
            throw new ApiException(400, "data_template_id", "Wybierz poprawny szablon.");
        ValidateId(id, true);
        var license = await RequireLicense(ct);
        // The session lease is held for the whole query, and the modal-flow check runs against
        // that lease's id.
        using var lease = await _sessions.AcquireAsync(request.SessionId, FormSessionScope.From(await rao.GetStatusAsync(ct), module, key, id), ct);
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form, license);
        return await rao.QueryAsync(async (c, tx, info, token) =>
        {
            // Templates need the info_szablon_skrypt table. Without it the call returns 503
            // instead of failing inside the larger query.
            await using var check = DatabaseSession.Command(c, tx, """
                SELECT COUNT(*) FROM information_schema.TABLES
                WHERE TABLE_SCHEMA=@db AND TABLE_NAME='info_szablon_skrypt'
            """);
            check.Parameters.Add(DatabaseSession.Parameter(check, "@db", info.Database));
            if (Convert.ToInt32(await check.ExecuteScalarAsync(token), CultureInfo.InvariantCulture) == 0)
                throw new ApiException(503, "data_templates_unavailable", "Brakuje tabeli szablonów danych formularza.");
            var scope = await rao.RequireFormScopeAsync(c, tx, info, module, key, id, lease.Scope, token);
            var navigation = await rao.GetNavigationPermissionContextAsync(c, tx, info, token);
            // Every form-access condition and plan condition must pass. The first rejection
            // message is returned as a 403.
            foreach (var condition in NavigationConditions.FormAccess(lease.Current.Conditions, license).Concat(lease.Plan.AccessConditions))
            {
                var rejection = condition.AllowsFormAccess(license, navigation);
                if (rejection is not null) throw new ApiException(403, "data_template_access", rejection);
            }
            var tableAccess = await BusinessDb.RecordsTableAccessAsync(rap, c, tx, info, lease.Plan.Form.Table, token);
            if (!tableAccess.Allowed) throw new ApiException(
                403, "data_template_access", tableAccess.Reason ?? "Szablony danych nie są dostępne w aktualnej konfiguracji.");
            const string select = """
                SELECT s.id, s.nazwa, CONCAT(IFNULL(u.imie,''),' ',IFNULL(u.nazwisko,'')) AS autor,
                       s.data_utworzenia_ts<s.data_modyfikacji_ts,
                       u.uzytkownik=@user AND s.data_utworzenia_ts=FROM_UNIXTIME(@user_created).UNIX_TIMESTAMP(),
                       u.id=@stored_owner AND (m.nazwa=@module OR (m.nazwa IS NULL AND @current_owner)),
                       s.id_oddzialy=@branch,
                       UNIX_TIMESTAMP(s.data_modyfikacji_ts), UNIX_TIMESTAMP(s.data_utworzenia_ts)
                FROM info_szablon_skrypt s JOIN info_uzytkownicy u ON u.id=s.id_uzytkownicy
                LEFT JOIN dk_moduly m ON m.id=s.id_dk_moduly
                WHERE s.identyfikator_formy=@form AND s.obiekt_z_katalogu=@object
                  AND COALESCE(s.indeks_dk_users,s.akt_user)=@user AND s.id_oddzialy=@branch
                """;
            var command = DatabaseSession.Command(c, tx, select);
            var idKey = XmlForm.Key(lease.Plan.Form.Name);
            var objectCatalog = await BusinessDb.RequiredCatalogFormTableIdsAsync(
                c, tx, rap, info, tableAccess.Prefix, token, lease.Plan.Form.Table);
            // Each catalog part adds a "SELECT @tableN, @tableN_tid" row to the main command;
            // every part after the first is joined with UNION ALL. The scratch tableRow command
            // only builds that text, and its parameters are bound again on the main command.
            foreach (var part in objectCatalog.Parts.Select((value, index) => (value, index))) {
                var tableRow = DatabaseSession.Command(c, tx, (part.index == 0 ? "" : " UNION ALL ")
                    + $"SELECT @table{part.index} COLLATE utf8mb4_bin, @table{part.index}_tid");
                tableRow.Parameters.Add(DatabaseSession.Parameter(tableRow, $"@table{part.index}", part.value.Name));
                tableRow.Parameters.Add(DatabaseSession.Parameter(tableRow, $"@table{part.index}_tid", part.value.Id));
                command.Parameters.Add(DatabaseSession.Parameter(command, $"@table{part.index}", part.value.Name));
                command.Parameters.Add(DatabaseSession.Parameter(command, $"@table{part.index}_tid", part.value.Id));
                command.CommandText = command.CommandText
                    + tableRow.CommandText[(part.index == 0 ? 0 : " UNION ALL ".Length)..];
            }
            // Matches a template to catalog objects by a two-digit hex table id derived from
            // obiekt_wartosc shifted left by one bit. For example, a value of 5 shifts to 10,
            // which is hex "A" and padded to "0A".
            var objectWhere = """
                ON orig.table_id=RIGHT(CONCAT('0',HEX(s.obiekt_wartosc<<1)),2) COLLATE utf8mb4_bin
                JOIN tables v ON v.table_name=orig.table_name
                WHERE orig.form_id COLLATE utf8mb4_bin=s.identyfikator_formy AND orig.call_source=CAST(s.obiekt_z_katalogu AS UNSIGNED)
                  AND v.table_id=s.id_kod AND s.identyfikator_formy=@form AND s.obiekt_z_katalogu=@object
                """;
            // The first character of obiekt_pole is the table id and the rest is the field id.
            // Binary collation keeps these matches case-sensitive.
            var fieldWhere = $"""
                ON orig.form_id COLLATE utf8mb4_bin=s.identyfikator_formy COLLATE utf8mb4_bin
                AND orig.call_source COLLATE utf8mb4_bin=s.obiekt_z_katalogu COLLATE utf8mb4_bin
                AND orig.table_id=SUBSTRING(s.obiekt_pole,1,1) COLLATE utf8mb4_bin
                AND orig.field_id=SUBSTRING(s.obiekt_pole,2) COLLATE utf8mb4_bin
                LEFT JOIN tables v ON v.table_id=SUBSTRING(s.obiekt_pole,1,1) COLLATE utf8mb4_bin
                  AND v.table_name=orig.table_name COLLATE utf8mb4_bin
                LEFT JOIN fields f ON f.table_id=SUBSTRING(s.obiekt_pole,1,1) COLLATE utf8mb4_bin
                  AND f.position=CAST(SUBSTRING(s.obiekt_pole,2) AS UNSIGNED)
                WHERE s.identyfikator_formy=@form AND s.obiekt_z_katalogu=@object
                """;
            // Without a template id, the filter depends on the operation. Save, delete and rename
            // only see templates the user created. List sees templates owned by or indexed to the
            // user and limited to the current module. Apply picks the newest match.
            if (request.TemplateId is null)
            {
                if (operation == "apply")
                {
                    command.CommandText += " AND s.id_oddzialy=@branch AND ("
                        + "(s.obiekt_z_katalogu=@kind AND (r.rep_obj IS NULL OR r.rep_obj='' OR s.obiekt_tabela=CAST(r.tables_id AS CHAR))) OR "
                        + $"(s.obiekt_z_katalogu={XmlForm.FormStandardDataObject} AND DK_getTable_id(s.obiekt_tabela)=r.tables_id)) ORDER BY (s.data_modyfikacji_ts>=r.cross_date) DESC LIMIT 1";
                    command.Parameters.Add(DatabaseSession.Parameter(command, "@kind", request.SourceKind is "relation" or "relation_detail"
                        ? XmlForm.FormRelationDataObject : XmlForm.FormProductDataObject));
                    command.Parameters.Add(DatabaseSession.Parameter(command, "@branch", scope.BranchId));
                    command.Parameters.Add(DatabaseSession.Parameter(command, "@form", lease.Plan.Form.Name));
                    command.Parameters.Add(DatabaseSession.Parameter(command, "@object", request.SourceKind is "relation" or "relation_detail" ? request.Relation!.Id : lease.Plan.Form.Id));
                }
                else command.CommandText += " AND s.id_oddzialy=@branch AND "
                    + (operation is "save" or "delete" or "rename" ? "s.akt_user=@user AND s.data_utworzenia_ts=FROM_UNIXTIME(@user_created).UNIX_TIMESTAMP()"
                        : "(s.akt_user=@user OR s.indeks_dk_users=@user) AND (s.id_moduly IS NULL OR s.id_moduly=@module_id)");
                if (operation is not ("apply" or "delete"))
                {
                    command.CommandText += " ORDER BY s.b1 DESC,s.data_modyfikacji_ts DESC";
                    command.CommandText += " LIMIT @limit OFFSET @offset";
                }
                command.Parameters.Add(DatabaseSession.Parameter(command, "@form", lease.Plan.Form.Name));
                command.Parameters.Add(DatabaseSession.Parameter(command, "@object", lease.Plan.Form.Id));
                if (operation is not ("delete" or "apply"))
                {
                // One more row than the page size lets the caller tell whether a further page
                // exists without a separate count query.
                command.Parameters.Add(DatabaseSession.Parameter(command, "@limit", request.Limit! + 1));
                command.Parameters.Add(DatabaseSession.Parameter(command, "@offset", request.Offset));
                }
                if (operation is not ("save" or "delete" or "rename" or "apply"))
                {
                    command.Parameters.Add(DatabaseSession.Parameter(command, "@module_id", (object?)scope.ModuleId ?? DBNull.Value));
                }
                if (operation is "save" or "delete" or "rename")
                {
                    command.Parameters.Add(DatabaseSession.Parameter(command, "@user_created", scope.UserCreated ?? 0L));
                }
            }
            else
            {
                // Operations starting with "cross_" skip the owner filter. None of the operations
                // accepted above starts with that prefix, so the filter is always added here.
                if (!operation.StartsWith("cross_", StringComparison.Ordinal)) command.CommandText += " AND (s.akt_user=@user OR s.indeks_dk_users=@user)";
                command.CommandText += " AND s.id=@template";
                command.Parameters.Add(DatabaseSession.Parameter(command, "@form", lease.Plan.Form.Name));
                command.Parameters.Add(DatabaseSession.Parameter(command, "@object", lease.Plan.Form.Id));
                command.Parameters.Add(DatabaseSession.Parameter(command, "@template", Guid.ParseExact(request.TemplateId, "N")));
            }
            // This second branch only returns rows when @load_dependents is true, that is, for
            // current, relation and relation_detail sources. It lists full-list templates whose
            // object and field no longer match the catalog.
            command.CommandText += """
                
                UNION ALL
                SELECT s.id, s.nazwa, CONCAT(IFNULL(u.imie,''),' ',IFNULL(u.nazwisko,'')) AS autor,
                       s.data_utworzenia_ts<s.data_modyfikacji_ts,
                       u.uzytkownik=@user AND s.data_utworzenia_ts=FROM_UNIXTIME(@user_created).UNIX_TIMESTAMP(),
                       u.id=@stored_owner,
                       0,
                       UNIX_TIMESTAMP(s.data_modyfikacji_ts), UNIX_TIMESTAMP(s.data_utworzenia_ts)
                FROM info_szablon_skrypt s JOIN info_uzytkownicy u ON u.id=s.id_uzytkownicy
                WHERE @load_dependents AND NOT EXISTS (
                    SELECT 1 FROM (%OBJECTS%) orig %OBJECTWHERE
                ) AND (
                    s.obiekt_z_katalogu="tabela_lista_pelna"
                    AND NOT EXISTS (
                        SELECT 1 FROM (%FIELDS%) orig %FIELDWHERE
                    )
                )
                """;
            // Every operation other than list, save, delete and rename, which here means apply,
            // ends with LIMIT 1.
            command.CommandText += operation switch
            {
                "list" or "save" => " ORDER BY CASE WHEN nazwa=@directory THEN 0 ELSE 1 END,dataModyfikacji DESC LIMIT @page_limit OFFSET @page_offset",
                "delete" => " ORDER BY CASE WHEN nazwa=@directory THEN 0 ELSE 1 END,dataModyfikacji DESC LIMIT 1",
                "rename" => " ORDER BY CASE WHEN nazwa=@directory THEN 0 ELSE 1 END,dataModyfikacji DESC LIMIT @page_limit OFFSET @page_offset",
                _ => " ORDER BY cross_modify DESC LIMIT 1" };
            command.Parameters.Add(DatabaseSession.Parameter(command, "@module", module));
            command.Parameters.Add(DatabaseSession.Parameter(command, "@user", long.Parse(lease.Scope.UserId, CultureInfo.InvariantCulture)));
            command.Parameters.Add(DatabaseSession.Parameter(command, "@branch", scope.BranchId));
            command.Parameters.Add(DatabaseSession.Parameter(command, "@stored_owner", scope.StoredUserId is null ? DBNull.Value : long.Parse(scope.StoredUserId, CultureInfo.InvariantCulture)));
            if (operation is "save" or "delete" or "rename") {
                command.Parameters.Add(DatabaseSession.Parameter(command, "@directory", request.Directory ?? ""));
            }
            if (operation is "save" or "delete" or "rename")
            {
                command.Parameters.Add(DatabaseSession.Parameter(command, "@user_created", scope.UserCreated ?? 0L));
            }
            // The placeholders are filled only after all clauses are appended. %OBJECTS% becomes a
            // UNION of one row per catalog part, and only the first row names its columns, so
            // orig.table_name and orig.table_id resolve.
            command.CommandText = command.CommandText.Replace("%OBJECTS%", string.Join(" UNION ", objectCatalog.Parts.Select((_, i) => i == 0 ?
                $"SELECT @table{i} COLLATE utf8mb4_bin table_name,@table{i}_tid table_id" :
                $"SELECT @table{i} COLLATE utf8mb4_bin,@table{i}_tid")), StringComparison.Ordinal)
                .Replace("%OBJECTWHERE", objectWhere, StringComparison.Ordinal)
                .Replace("%FIELDS%", """
                SELECT t.table_name,LPAD(CONV(f.position,10,16),2,'0') field_id,0 call_source_id,t.table_id
                FROM info_forms_origelements e JOIN info_tables t ON e.table_id COLLATE utf8mb4_bin=t.table_id
                    AND COALESCE(e.call_source,'') COLLATE utf8mb4_bin=COALESCE(t.table_extraname,'') COLLATE utf8mb4_bin
                JOIN info_fields f ON f.table_id=e.table_id AND f.name=e.field_name AND f.field_id=e.field_id
                WHERE e.form_id=@id_form AND COALESCE(e.call_source,'')=@id_extratable
                """, StringComparison.Ordinal).Replace("%FIELDWHERE", fieldWhere, StringComparison.Ordinal);
            command.Parameters.Add(DatabaseSession.Parameter(command, "@id_form", idKey));
            command.Parameters.Add(DatabaseSession.Parameter(command, "@id_extratable",
                request.SourceKind is "relation" or "relation_detail" ? request.Relation!.Id :
                    XmlForm.CatalogSourceObjectKind(lease.Plan.Form.Table)?.Value ?? lease.Plan.Form.Id));
            command.Parameters.Add(DatabaseSession.Parameter(command, "@load_dependents",
                request.SourceKind is "current" or "relation" or "relation_detail"));
            if (request.SourceKind is "relation_detail") command.Parameters.Add(DatabaseSession.Parameter(command, "@xml_id", request.RelationKey!));
            if (request.SourceKind == "relation")
            {
                command.Parameters.Add(DatabaseSession.Parameter(command, "@record_id", long.Parse(id, CultureInfo.InvariantCulture)));
                command.Parameters.Add(DatabaseSession.Parameter(command, "@parent_prefix", rap["DK_database_prefix"] ?? ""));
                // A relation source needs the parent table name and its extra name. These come
                // from the module row, with a file-object fallback, and the row that has tables_id
                // is preferred.
                var parentTable = DatabaseSession.Command(c, tx, """
                        SELECT DK_getTable_name(tables_id),DK_getTable_extraname(tables_id) FROM
                        (SELECT tables_id FROM DK_moduly WHERE nazwa=@module UNION SELECT @module WHERE @module='Indeks') modules
                        LEFT JOIN DK_file_objects o ON o.menu_category_name=@top AND o.menu_item_name=@leaf AND closed=0 AND appstatus=1
                        WHERE tables_id IS NOT NULL OR o.id IS NOT NULL
                        ORDER BY tables_id IS NULL LIMIT 1
                        """);
                parentTable.Parameters.Add(DatabaseSession.Parameter(parentTable, "@module", module));
                parentTable.Parameters.Add(DatabaseSession.Parameter(parentTable, "@top", lease.Plan.Form.Category));
                parentTable.Parameters.Add(DatabaseSession.Parameter(parentTable, "@leaf", lease.Plan.Form.Form));
                await using var parentReader = await parentTable.ExecuteReaderAsync(token);
                // If no row is found, or the parent table name is NULL, the call fails with 409
                // instead of binding an empty parent.
                if (!await parentReader.ReadAsync(token) || await parentReader.IsDBNullAsync(0)) throw new ApiException(409, "data_template_parent_unavailable", "Nie można ustalić tabeli rodzica dla szablonów podrzędnych.");
                command.Parameters.Add(DatabaseSession.Parameter(command, "@parent_table", parentReader.GetString(0)));
                command.Parameters.Add(DatabaseSession.Parameter(command, "@parent_extratable",
                    await parentReader.IsDBNullAsync(1) ? "" : parentReader.GetString(1)));
            }
            await using var reader = await command.ExecuteReaderAsync(token);
            var templates = new List<FormDataTemplateSummary>();
            // Reads one row past the requested page size, so the extra row only signals that more
            // results exist; @limit is bound to Limit + 1 for the same reason.
            while (templates.Count <= (request.Limit ?? int.MaxValue) && await reader.ReadAsync(token))
                templates.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetInt64(3) == 1, reader.GetInt64(4) == 1, reader.GetInt64(5) == 1,
                    reader.GetInt64(6) == 1, reader.GetInt64(7), reader.GetInt64(8), reader.GetInt64(9), reader.GetInt64(10)));
            // Delete matches by name, so two visible rows mean the target is ambiguous and nothing
            // is removed.
            if (operation == "delete" && templates.Count > 1) throw new ApiException(409, "data_template_name_conflict",
                "Widoczne są dwa szablony o tej samej nazwie. Zostaw widoczny tylko właściwy szablon.");
            // Rename needs exactly one source row; zero or several rows are rejected.
            if (operation == "rename" && templates.Count != 1) throw new ApiException(
                409, "data_template_rename_source", "Zmiana nazwy wymaga dokładnie jednego widocznego szablonu.");
            // Apply returns no rows, only the more-results flag and the author name; other
            // operations trim the extra look-ahead row here, so they need Limit to be set.
            var page = operation != "apply" ? templates.Take(request.Limit!.Value).ToArray() : Array.Empty<FormDataTemplateSummary>();
            return (object)new FormDataTemplatePage(page, templates.Count > page.Length,
                await reader.NextResultAsync(token) && await reader.ReadAsync(token) ? reader.GetString(0) : scope.UserName);
        }, ct);
    }

    private void RequireDataTemplateDeveloperAccess()
    {
        if (rar?.DeveloperEnabled != true)
            throw new ApiException(403, "data_templates_developer_only", "Szablony 2 (dev) są dostępne tylko w trybie developera.");
    }

    public async Task<DirectoryImportResult> ImportDirectoriesAsync(string module, string menu,
        string item, Func<CancellationToken, Task<string?>> pickDirectory, CancellationToken ct)
    {
        var license = await DirectoryImportLicense(ct);
        await RequireImportAccessAsync(license, ct);
        var list = ras?.GetCurrent(module, menu, item) ?? throw MissingDirectoryImport();
        var definition = SourceDirectoryImport.Read(list) ?? throw MissingDirectoryImport();
        rau?.RequireBookmark(list.Bookmark, license);
        var table = list.Table;
        SourceFormProgramAccess.Require(rap, rau, license, module, [table]);
        var key = menu + "/" + item;
        var expected = FormSessionScope.From(await rao.GetStatusAsync(ct), module, key, "List");
        // The directory is picked before the transaction opens, and a cancelled pick returns
        // without touching the database.
        var directory = await pickDirectory(ct);
        if (directory is null) return new(true, 0);
        var rows = definition.ReadChildren(directory, ct);
        return await rao.MutateAsync(rap, async (connection, tx, info, token) =>
        {
            var scope = await rao.RequireFormScopeAsync(connection, tx, info, module, key, "List", expected, token);
            var current = ras.GetCurrent(module, menu, item)
                ?? throw new ApiException(409, "directory_import_changed", "Definicja importu zmieniła się. Otwórz listę ponownie.");
            // Inside the transaction, the list definition, table and licence are checked again. A
            // change between the first read and this point aborts with 409.
            if (current.Table != table || current.SourceFingerprint != list.SourceFingerprint
                || SourceDirectoryImport.Read(current) is not { } currentDefinition || currentDefinition != definition)
                throw new ApiException(409, "directory_import_changed", "Definicja importu zmieniła się. Otwórz listę ponownie.");
            var liveLicense = await DirectoryImportLicense(token);
            rau?.RequireBookmark(current.Bookmark, liveLicense);
            SourceFormProgramAccess.Require(rap, rau, liveLicense, module, [table]);
            var context = await rao.GetNavigationPermissionContextAsync(
                connection, tx, info, token, current.Conditions, table);
            var rejection = NavigationConditions.Rejection(current.Conditions, liveLicense, context);
            if (rejection is not null) throw new ApiException(403, "directory_import_access", rejection);
            await rao.RequireTableAllowedAsync(table, token, true);
            var actor = rao.AdministrationUser
                ?? throw new ApiException(403, "directory_import_access", "Import katalogów wymaga administratora.");
            var fields = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Both path and title columns must be text columns in an InnoDB table with an
            // auto-increment primary key id. Their maximum lengths bound the imported values.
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
            // Lengths are counted in Unicode scalar values, so characters outside the basic plane
            // count as one, as in MySQL character lengths.
            if (rows.Any(row => row.Path.EnumerateRunes().Count() > pathLength || row.Title.EnumerateRunes().Count() > titleLength))
                throw new ApiException(422, "directory_import_length", "Ścieżka lub tytuł folderu jest za długi dla kolumny źródłowej.");
            if (rows.Count == 0) return new DirectoryImportResult(false, 0);
            var target = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
            var pathColumn = DatabaseSession.Identifier(definition.PathField);
            var titleColumn = DatabaseSession.Identifier(definition.TitleField);
            var audit = await LegacyRecordAudit.CaptureAsync(connection, tx, info.Database, true, token);
            // Inserts a row only if no row has the same path yet, so rerunning the import skips
            // folders already present. A result of 0 rows means the row was skipped, with no audit
            // entry.
            await using var insert = DatabaseSession.Command(connection, tx, $"INSERT INTO {target} ({pathColumn},{titleColumn}) " +
                $"SELECT @path,@title WHERE NOT EXISTS (SELECT 1 FROM {target} WHERE {pathColumn}=@path)");
            var pathValue = BusinessDb.AddWithValue(insert.Parameters, "@path", "");
            var titleValue = BusinessDb.AddWithValue(insert.Parameters, "@title", "");
            var count = 0;
            foreach (var row in rows)
            {
                pathValue.Value = row.Path; titleValue.Value = row.Title;
                if (await insert.ExecuteNonQueryAsync(token) == 0) continue;
                count++;
                await LegacyRecordAudit.RecordAsync(connection, tx, info.Database, audit, actor,
                    scope.BranchId, table, BusinessDb.InsertedId(insert).ToString(CultureInfo.InvariantCulture),
                    current.Variant, true, true, token);
            }
            // Row-count limits are checked only after something was inserted, and inside the same
            // serializable transaction, so going over the limit rolls back the whole import.
            if (count > 0) await LegacyTableLimits.RequireStoredCountAsync(connection, tx, info.Database,
                table, rau?.Restrictions ?? LegacyRestrictions.ForConfiguration(rap, liveLicense.Product, null), liveLicense, token);
            return new DirectoryImportResult(false, count);
        }, true, ct, IsolationLevel.Serializable);
    }
    private async Task<LicenseStatus> DirectoryImportLicense(CancellationToken ct)
    {
        if (await RequireLicense(ct) is not { } license || !SourceDirectoryImport.Allowed(license))
            throw new ApiException(403, "directory_import_license", "Import katalogów wymaga licencji MAX, ULTRA lub aktywnej wersji próbnej.");
        return license;
    }
    private static ApiException MissingDirectoryImport() => new(422, "directory_import_source",
        "Ta lista nie ma poprawnej definicji importu katalogów w XML.");

    public async Task<DirectoryPreviewPage> DirectoryPreviewAsync(string module, string key, string id,
        DirectoryPreviewRequest request, CancellationToken ct)
    {
        ValidateId(id, false);
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await rao.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        // The modal check uses the request's session id, which may differ from the lease id used
        // in DataTemplateAsync.
        _modalFlows.RequireIdle(request.SessionId);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        var payload = await rao.QueryAsync(async (connection, tx, info, token) =>
        {
            _ = await rao.RequireFormScopeAsync(connection, tx, info, module, key, id, scope, token);
            var context = await rao.GetNavigationPermissionContextAsync(connection, tx, info, token);
            var rejection = NavigationConditions.Rejection(lease.Current.Conditions, license, context);
            if (rejection is not null) throw new ApiException(403, "directory_access", rejection);
            var field = lease.Plan.Form.Fields.FirstOrDefault(candidate =>
                candidate.Name.Equals(request.Relation!.DirectoryField, StringComparison.OrdinalIgnoreCase)
                && candidate.Editor == "extdir")
                ?? throw SourceDirectoryPreview.Unavailable();
            var properties = field.ElementAttributes.Concat(field.Properties)
                .Where(pair => pair.Key.Equals("table", StringComparison.OrdinalIgnoreCase)
                    || pair.Key.Equals("description", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            var tableName = FormEditorCatalog.Value(properties, "table")
                ?? throw new ApiException(422, "directory_table", "Pole katalogu nie wskazuje tabeli w XML.");
            var descriptionField = FormEditorCatalog.Value(properties, "description")
                ?? throw new ApiException(422, "directory_description_field",
                    "Pole katalogu nie wskazuje kolumny tytułu w XML.");
            var rawTable = await SourceDirectoryPreview.ResolveTableAsync(
                tableName, rap, tableName => rao.RequireTableAllowedAsync(tableName, token),
                table => LegacyTable.PermissionAsync(rap, connection, tx, info, table, context.Permissions, token));
            var page = await SourceDirectoryPreview.ReadAsync(
                connection, tx, info.Database, rawTable, descriptionField, request, token);
            // The form scope is read again after the preview query, and again after the
            // transaction. A scope change at either point discards the page instead of returning
            // data read under an old scope.
            var currentScope = await rao.RequireFormScopeAsync(
                connection, tx, info, module, key, id, scope, token);
            if (currentScope != scope) throw SourceDirectoryPreview.Unavailable();
            return page;
        }, ct);
        var pageResult = SourceDirectoryPreview.Read(payload, request, ct);
        if (FormSessionScope.From(await rao.GetStatusAsync(ct), module, key, id) != scope)
            throw SourceDirectoryPreview.Unavailable();
        return pageResult;
    }
}
