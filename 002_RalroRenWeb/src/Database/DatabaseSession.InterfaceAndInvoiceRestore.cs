/*
 * Serves an import wizard, shared interface settings, invoice restore XML and joined child
 * relations. Legacy import schemes are listed and deleted from dk_schimport, guarded by a scope
 * compared with the client's copy and by a revision recomputed under a row lock. Shared interface
 * settings are read from and written to dk_configs, where a conditional UPDATE on the previous
 * JSON detects concurrent writers. Invoice restore XML is parsed into per-table field maps, and
 * each text is converted to a parameter value by column type. Joined relations are bound with
 * values from the parent row, overlaid by the caller's current values.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using AngleSharp.Html.Parser;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.StaticFiles;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Interface;
using MySqlConnector;

namespace RalroRen.Web.Database;
public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Recomputes the import scope on every call and compares it with the caller's copy, so a
    /// change of database or user since the wizard opened gives 409; a null expected scope skips
    /// that comparison.
    /// </summary>
    internal Task<T> ImportWizardOperationAsync<T>(FormSessionScope? expected,
        Func<DbConnection, DbTransaction, ConnectionInfo, FormSessionScope, CancellationToken, Task<T>> operation, CancellationToken ct) =>
        QueryAsync(async (c, tx, info, token) =>
        {
            await RequireAdministrationIdentityAsync(c, tx, info, token, false);
            // The scope combines connection info and the application session with fixed import
            // section keys, so equal scopes mean the same connection and user context.
            var scope = FormSessionScope.From(new(true, info, 0, _applicationSession), "imports", "import:default", "0");
            if (expected is not null && expected != scope) throw new ApiException(409, "import_scope_changed", "Baza lub użytkownik zmieniły się. Otwórz import ponownie.");
            return await operation(c, tx, info, scope, token);
        }, ct);

    /// <summary>
    /// Returns an empty list rather than failing when the table is absent or lacks any of id, nazwa
    /// or tresc.
    /// </summary>
    internal async Task<IReadOnlyList<ImportWizardScheme>> ReadLegacyImportSchemesAsync(DbConnection c, DbTransaction tx,
        ConnectionInfo info, CancellationToken ct)
    {
        var tables = await ReadCatalogAsync(c, tx, info.Database, ct);
        // Only a base table counts, so a view named dk_schimport gives an empty list.
        if (!tables.Any(t => t.Name == "dk_schimport" && t.Kind == "BASE TABLE")) return [];
        await RequireTableAllowedAsync("dk_schimport", ct);
        var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_schimport", ct);
        if (!new[] { "id", "nazwa", "tresc" }.All(columns.ContainsKey)) return [];
        // LIMIT 201 reads one row past the cap so that an oversized table can be detected without
        // reading all of it.
        await using var command = Command(c, tx, "SELECT id,nazwa,tresc FROM " + Qualified(info.Database, "dk_schimport") + " ORDER BY nazwa LIMIT 201");
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<ImportWizardScheme>();
        while (await reader.ReadAsync(ct))
        {
            // Exactly 200 rows are accepted: the check runs before adding, so it only fires when a
            // 201st row arrives with 200 already in the list.
            if (result.Count >= 200) throw new ApiException(422, "import_schemes_limit", "W bazie jest więcej niż 200 starszych schematów importu. Uporządkuj schematy przed otwarciem kreatora.");
            var id = SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding");
            var name = SqlTextValue.Value(reader.GetValue(1), "wartość tekstowa SQL", "database_text_encoding");
            var value = SqlTextValue.Value(reader.GetValue(2), "wartość tekstowa SQL", "database_text_encoding");
            // A single oversized tresc rejects the whole list, and the message names that scheme.
            if (value.Length > 128000) throw new ApiException(422, "import_scheme_size", "Schemat importu przekracza limit: " + name); result.Add(ImportWizardSchemes.Legacy(id, name, value));
        }
        return result;
    }

    /// <summary>
    /// Deletes under optimistic concurrency: the scope must match, the row is locked, its revision
    /// is recomputed and compared with the client's, and the delete must then affect exactly one
    /// row.
    /// </summary>
    internal Task<bool> DeleteLegacyImportSchemeAsync(FormSessionScope expected, string id, string revision,
        IConfiguration configuration, CancellationToken ct) =>
        MutateAsync(configuration, async (c, tx, info, token) =>
        {
            await RequireAdministrationIdentityAsync(c, tx, info, token, false);
            var scope = FormSessionScope.From(new(true, info, 0, _applicationSession), "imports", "import:default", "0");
            if (scope != expected) throw new ApiException(409, "import_scope_changed", "Zmieniono sesję importu.");
            // Texts such as "0", "-3" or "abc" are rejected with 400 before any query runs.
            if (!long.TryParse(id, out var number) || number <= 0) throw new ApiException(400, "import_scheme_id", "Wybierz poprawny schemat.");
            // Both table checks run before the row is read, so a refused table never reaches the
            // SELECT.
            await RequireTableAllowedAsync("dk_schimport", token);
            await FormService.RequireTransactionalTable(c, tx, info.Database, "dk_schimport", token);
            // FOR UPDATE keeps the row locked until the transaction ends, so it can't change
            // between the revision check and the DELETE.
            await using (var read = Command(c, tx, "SELECT nazwa,tresc FROM " + Qualified(info.Database, "dk_schimport") + " WHERE id=@id FOR UPDATE"))
            {
                BusinessDb.AddWithValue(read.Parameters, "@id", number);
                await using var reader = await read.ExecuteReaderAsync(token);
                if (!await reader.ReadAsync(token)) throw new ApiException(404, "import_scheme_missing", "Nie znaleziono schematu.");
                // The revision is built from the caller's id text together with the stored name
                // and content, so any edit to either column makes it differ.
                var actual = ImportWizardSchemes.Revision(id, SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"), SqlTextValue.Value(reader.GetValue(1), "wartość tekstowa SQL", "database_text_encoding"));
                if (actual != revision) throw new ApiException(409, "import_scheme_changed", "Schemat zmienił się. Wczytaj go ponownie.");
            }
            await using var delete = Command(c, tx, "DELETE FROM " + Qualified(info.Database, "dk_schimport") + " WHERE id=@id");
            BusinessDb.AddWithValue(delete.Parameters, "@id", number);
            // Any count other than one, for example zero after a concurrent delete, is reported as
            // a changed scheme.
            if (await delete.ExecuteNonQueryAsync(token) != 1) throw new ApiException(409, "import_scheme_changed", "Nie potwierdzono usunięcia schematu.");
            return true;
        }, true, ct, IsolationLevel.ReadCommitted);

    /// <summary>
    /// Runs the operation with the interface context of this connection: the personal scope of the
    /// database and user, the shared appearance, and whether the signed-in user may publish it.
    /// </summary>
    internal Task<T> WithInterfaceContextAsync<T>(IConfiguration configuration,
        Func<InterfaceContext, CancellationToken, Task<T>> operation, CancellationToken ct) =>
        ReadAsync(async (c, tx, info, token) =>
        {
            // With no application session the user is null; the scope then hashes an empty user id
            // and publishing is refused.
            var user = _applicationSession?.User;
            // Reads without a row lock, since this path only needs the current value.
            var (shared, _, _) = await ReadSharedInterfaceAsync(c, tx, info, false, token);
            // Personal settings belong to one user of one database on one server, across sign-ins.
            var scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join('\n', info.Host, info.Port.ToString(CultureInfo.InvariantCulture), info.Database, user?.Id ?? ""))));
            // Publishing requires both user role 0 and administrative writes being allowed for
            // this connection.
            return await operation(new(scope, ConnectionId(info), user?.Id,
                user?.Role == 0 && AdministrationWriteAllowed(configuration, info), shared!), token);
        }, ct);

    internal Task<SharedInterfaceValue> SaveSharedInterfaceAsync(IConfiguration configuration,
        GlobalInterfaceRequest request, CancellationToken ct) =>
        MutateAsync(configuration, (c, tx, info, token) => SaveSharedInterfaceAsync(c, tx!, info, request, token), true, ct);

    /// <summary>
    /// Inserts the row when none exists; otherwise updates only if id, name and the previously read
    /// JSON still match, so a concurrent writer leaves zero rows affected and the save fails with
    /// 409.
    /// </summary>
    private static async Task WriteSharedInterfaceRowAsync(DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, Dictionary<string, UtilityColumn> columns, SharedInterfaceRow? existing, string name, string json, string userId,
        CancellationToken token)
    {
        var setFields = new List<string> { "`wartosc`=@value" };
        if (columns.ContainsKey("modyf_time")) setFields.Add("`modyf_time`=NOW()");
        if (columns.ContainsKey("modyf_id_users")) setFields.Add("`modyf_id_users`=@uid");
        var insertColumns = new List<string> { "nazwa", "wartosc" };
        var insertValues = new List<string> { "@name", "@value" };
        // Audit columns are added only when present; for example a table with add_time and
        // modyf_id_users gives columns nazwa,wartosc,add_time,modyf_id_users and values
        // @name,@value,NOW(),@uid.
        foreach (var (column, value) in new[] { ("add_time", "NOW()"), ("modyf_time", "NOW()"), ("add_id_users", "@uid"), ("modyf_id_users", "@uid") })
            if (columns.ContainsKey(column)) { insertColumns.Add(column); insertValues.Add(value); }
        var sql = existing is null
            ? "INSERT INTO " + Qualified(info.Database, "dk_configs") + " (" + string.Join(',', insertColumns.Select(QuoteIdentifier)) + ") VALUES (" + string.Join(',', insertValues) + ")"
            : "UPDATE " + Qualified(info.Database, "dk_configs") + " SET " + string.Join(',', setFields) + " WHERE `id`=@id AND BINARY `nazwa`=BINARY @name AND BINARY `wartosc`=BINARY @previous";
        await using var command = Command(connection, transaction, sql);
        BusinessDb.AddWithValue(command.Parameters, "@name", name); BusinessDb.AddWithValue(command.Parameters, "@value", json);
        BusinessDb.AddWithValue(command.Parameters, "@uid", userId);
        if (existing is not null) { BusinessDb.AddWithValue(command.Parameters, "@id", existing.Id); BusinessDb.AddWithValue(command.Parameters, "@previous", existing.Json); }
        if (await command.ExecuteNonQueryAsync(token) != 1) throw new ApiException(409, "interface_global_changed", "Baza nie potwierdziła zapisu wspólnych ustawień interfejsu.");
    }
    /// <summary>
    /// Requires an integer id and text-typed nazwa and wartosc; the storage engine is checked only
    /// when writing, and the returned column map tells the writer which audit columns exist.
    /// </summary>
    private async Task<Dictionary<string, UtilityColumn>> RequireInterfaceSchemaAsync(DbConnection connection,
        DbTransaction? tx, ConnectionInfo info, CancellationToken ct, bool writable = true)
    {
        var columns = await ReadUtilityColumnsAsync(connection, tx, info.Database, "dk_configs", ct);
        if (!columns.TryGetValue("id", out var id) || !IntegerType(id.Type)
            || !columns.TryGetValue("nazwa", out var name) || !new[] { "text", "mediumtext", "longtext", "varchar" }.Contains(name.Type)
            || !columns.TryGetValue("wartosc", out var value) || !new[] { "text", "mediumtext", "longtext", "varchar" }.Contains(value.Type))
            throw new ApiException(422, "interface_config_schema", "dk_configs nie zawiera obsługiwanych pól id, nazwa i wartosc.");
        if (writable && !await InterfacePersistentEngineAsync(connection, tx, info, ct))
            throw new ApiException(422, "interface_config_engine", "Zapis wspólnego interfejsu wymaga tabeli dk_configs obsługiwanej przez InnoDB, MyISAM, Aria lub SQL Server.");
        return columns;
    }
    private static async Task<bool> InterfacePersistentEngineAsync(DbConnection connection, DbTransaction? tx,
        ConnectionInfo info, CancellationToken ct)
    {
        // The schema and table name are matched both normally and with BINARY, so a
        // case-insensitive collation can't match a differently cased schema or table.
        await using var engine = Command(connection, tx, "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_configs' AND BINARY TABLE_SCHEMA=BINARY @db AND BINARY TABLE_NAME=BINARY 'dk_configs'");
        BusinessDb.AddWithValue(engine.Parameters, "@db", info.Database);
        // A missing row or NULL engine matches none of the listed names, so the result is false.
        var value = Convert.ToString(await engine.ExecuteScalarAsync(ct));
        return new[] { "InnoDB", "MyISAM", "Aria", "SQL Server" }.Contains(value, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns the parsed value together with both raw rows, whose ids and stored JSON let a save
    /// target the same rows and detect changes.
    /// </summary>
    private static async Task<(SharedInterfaceValue? Value, SharedInterfaceRow? Row, SharedInterfaceRow? TypographyRow)> ReadSharedInterfaceAsync(DbConnection connection,
        DbTransaction? tx, ConnectionInfo info, bool locked, CancellationToken ct)
    {
        // When several rows share a name, the lowest id wins; FOR UPDATE is added only on the
        // save path.
        await using var command = Command(connection, tx, "SELECT id,nazwa,wartosc FROM " + Qualified(info.Database, "dk_configs") + " WHERE nazwa IN (@value,@typography) ORDER BY id" + (locked ? " FOR UPDATE" : ""));
        BusinessDb.AddWithValue(command.Parameters, "@value", SharedInterfaceValue.ConfigName);
        BusinessDb.AddWithValue(command.Parameters, "@typography", SharedInterfaceValue.TypographyConfigName);
        SharedInterfaceRow? row = null, typography = null;
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                var name = SqlTextValue.Value(reader.GetValue(1), "dk_configs.nazwa", "database_text_encoding");
                var read = new SharedInterfaceRow(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
                    SqlTextValue.Value(reader.GetValue(2), "dk_configs.wartosc", "database_text_encoding"));
                if (name == SharedInterfaceValue.ConfigName) row ??= read;
                else if (name == SharedInterfaceValue.TypographyConfigName) typography ??= read;
            }
        // With no stored row there is no shared value and no revision: the built-in colours apply.
        if (row is null) return (null, null, typography);
        var value = SharedInterfaceValue.Parse(row.Json);
        // The typography row holds the entry of the current revision first and the replaced one
        // after it; only the entry saved under the current revision applies.
        SharedTypography[]? fonts = null;
        // A missing typography row leaves fonts null; malformed JSON becomes a 422 instead of an
        // unhandled serializer error.
        try { fonts = typography is null ? null : System.Text.Json.JsonSerializer.Deserialize<SharedTypography[]>(typography.Json, SharedInterfaceValue.Json); }
        catch (System.Text.Json.JsonException exception)
        {
            throw new ApiException(422, "interface_global_invalid", "Nieprawidłowa konfiguracja interfejs_dekstop_typografia w dk_configs.", exception);
        }
        // With entries for revisions A and B and a current revision of A, entry A is used; when no
        // entry matches, typography is null, and null entries in the array are skipped.
        var font = fonts?.FirstOrDefault(entry => entry?.Revision == value.Revision)?.Value;
        // Only the chosen entry is validated; entries for other revisions are never checked.
        font?.Validate();
        return (value with { Typography = font }, row, typography);
    }
    /// <summary>
    /// Expects root children of the form table name="dk_faktury" or "dk_faktury_pr", each at most
    /// once, containing row elements of field name="..." elements; the result maps each table to
    /// its rows in file order.
    /// </summary>
    private static IReadOnlyDictionary<string, List<Dictionary<string, string>>> ReadInvoiceRestore(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // A DOCTYPE raises XmlException because DTDs are prohibited; input over eight million
            // characters also fails to load.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8 * 1024 * 1024 });
            var root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root ?? throw InvalidInvoiceRestore("Plik nie zawiera dokumentu XML.");
            Dictionary<string, List<Dictionary<string, string>>> result = new(StringComparer.Ordinal);
            var rows = 0;
            foreach (var element in root.Elements())
            {
                var table = (string?)element.Attribute("name");
                // TryAdd both registers the table and detects a second element with the same name.
                if (element.Name != "table" || table is not ("dk_faktury" or "dk_faktury_pr") || !result.TryAdd(table!, []))
                    throw InvalidInvoiceRestore("Import faktur przyjmuje tylko tabele dk_faktury i dk_faktury_pr, każdą jeden raz.");
                var ids = new HashSet<long>();
                var cellsElements = element.Elements().ToArray();
                // Rows may sit directly under the table or inside exactly one rows wrapper; a
                // wrapper with siblings isn't unwrapped, and the wrapper element then fails the
                // row-name check.
                if (cellsElements is [{ } wrapper] && wrapper.Name == "rows") cellsElements = wrapper.Elements().ToArray();
                foreach (var row in cellsElements)
                {
                    // The counter spans both tables, so 3000 invoice rows plus 2001 item rows
                    // fail; the 5000th row overall is accepted and the 5001st is not.
                    if (row.Name != "row" || ++rows > 5_000) throw InvalidInvoiceRestore("Plik może zawierać najwyżej 5000 wierszy XML.");
                    // Field names compare case-insensitively, so "ID" and "id" in one row count as
                    // a repeat.
                    Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
                    foreach (var field in row.Elements())
                    {
                        // A field with child elements is rejected, and a 513th field fails because
                        // the count is checked before adding; field text keeps its whitespace
                        // because the document was loaded with PreserveWhitespace.
                        var name = (string?)field.Attribute("name"); if (field.Name != "field" || !FormCatalog.ValidIdentifier(name) || field.HasElements || values.Count >= 512 || !values.TryAdd(name!, field.Value)) throw InvalidInvoiceRestore("Wiersz zawiera powtórzone lub niepoprawne pole XML.");
                    }
                    // Every row needs a positive id that is unique within its table; the same id
                    // may still appear once in each table.
                    if (!ids.Add(InvoiceRestoreId(values, "id"))) throw InvalidInvoiceRestore("Powtórzony identyfikator w tabeli " + table + ".");
                    result[table!].Add(values);
                }
            }
            return result;
        }
        catch (XmlException)
        {
            throw InvalidInvoiceRestore("Plik nie zawiera poprawnego XML (Asystent 1:1).");
        }
    }
    private static long InvoiceRestoreId(IReadOnlyDictionary<string, string> row, string field)
    {
        // NumberStyles.None accepts only plain digits: "12" passes, while " 12", "+12" and "1,000"
        // fail, as do a missing field and "0".
        if (!long.TryParse(row.GetValueOrDefault(field), NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0) throw InvalidInvoiceRestore("Wymagany dodatni identyfikator " + field + ".");
        return id;
    }
    /// <summary>
    /// Blob columns receive the UTF-8 bytes of the text, other binary types are refused, and every
    /// type not handled below is passed through as text.
    /// </summary>
    private static object InvoiceRestoreValue(UtilityColumn column, string? text)
    {
        if ((column.Type is "tinyblob" or "blob" or "mediumblob" or "longblob")) return Encoding.UTF8.GetBytes(text ?? "");
        if ((column.Type is "binary" or "varbinary" or "geometry")) throw InvalidInvoiceRestore("Brak tekstowej reprezentacji pola " + column.Name + ".");
        // An empty value in a numeric or date column becomes NULL when the column allows it and
        // fails otherwise; non-empty date text is passed on unchanged.
        if ((text ?? "").Length == 0 && (IntegerType(column.Type) || column.Type is "decimal" or "float" or "double" or "date" or "time" or "datetime" or "timestamp"))
        {
            if (!column.Nullable) throw InvalidInvoiceRestore("Puste wymagane pole " + column.Name + ".");
            return DBNull.Value;
        }
        if (IntegerType(column.Type))
        {
            // Values above long.MaxValue, such as 18446744073709551615, still fit as ulong.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var signed)) return signed;
            if (ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unsigned)) return unsigned;
            throw InvalidInvoiceRestore("Niepoprawna liczba całkowita w polu " + column.Name + ".");
        }
        if (column.Type is "decimal" or "float" or "double")
        {
            // A comma is read as the decimal separator, so "12,50" becomes 12.50, but "1,234.5"
            // becomes "1.234.5" and fails.
            var number = (text ?? "").Replace(',', '.');
            if (column.Type == "decimal" && decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var exact)) return exact;
            // Text that parses to infinity or NaN, including overflow such as "1e400", is rejected
            // by the IsFinite check.
            if (column.Type != "decimal" && double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var approx) && double.IsFinite(approx)) return approx;
            throw InvalidInvoiceRestore("Niepoprawna liczba w polu " + column.Name + ".");
        }
        return text ?? "";
    }
    /// <summary>
    /// Every restore error shares status 422 and code invoice_xml_import, and only the message
    /// differs.
    /// </summary>
    private static ApiException InvalidInvoiceRestore(string message) => new(422, "invoice_xml_import", message);
    /// <summary>
    /// Builds the relation's bound parameters from the parent row, the caller's current values and
    /// the user and branch, and returns a copy whose ContextParameters list is empty.
    /// </summary>
    private async Task<SourceJoinedRelation> BindJoinedRelationAsync(DbConnection c, DbTransaction tx,
        ConnectionInfo info, SourceJoinedRelation query, string parentTable, string parentId, CancellationToken ct,
        IReadOnlyDictionary<string, string?>? current = null, long? privateDraftRelation = null, string? nativeParentId = null)
    {
        Dictionary<string, string?> values = new(StringComparer.OrdinalIgnoreCase);
        // A parent id of "0" means there is no stored parent, so only the caller's current values
        // are used.
        if (query.ContextParameters.Count > 0 && parentId != "0")
        {
            await RequireTableAllowedAsync(parentTable, ct);
            await using var command = Command(c, tx, "SELECT * FROM " + Qualified(info.Database, parentTable) + " WHERE `id`=@parent LIMIT 1");
            BusinessDb.AddWithValue(command.Parameters, "@parent", parentId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct)) throw new ApiException(404, "child_parent_missing", "Rekord rodzica już nie istnieje.");
            // Columns read as byte arrays are skipped, so blob data never enters the values used
            // for binding.
            for (var i = 0; i < reader.FieldCount; i++) if (reader.GetFieldType(i) != typeof(byte[])) values[reader.GetName(i)] = FormService.StoredValue(reader, i);
        }
        // Current values replace stored ones with the same name, ignoring case, so the caller's
        // edits win over the database row.
        if (current is not null) foreach (var pair in current) values[pair.Key] = pair.Value;
        var nullableNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only fields the query reports as empty numbers trigger a column lookup, and the parent
        // table's schema is read only when there is at least one.
        var emptyFields = query.EmptyNumericFields(values);
        if (emptyFields.Count > 0)
        {
            await RequireTableAllowedAsync(parentTable, ct);
            var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, parentTable, ct);
            foreach (var field in emptyFields)
                if (columns.TryGetValue(field, out var column) && column.Nullable && ChildRelationNumberType(column.Type)) nullableNumbers.Add(field);
        }
        // The native parent id takes precedence over parentId when one is given.
        return query with { Parameters = query.Bind(nativeParentId ?? parentId, values, _applicationSession?.User.Id, _applicationSession?.Branch?.Id, nullableNumbers, privateDraftRelation), ContextParameters = [] };
    }
}
