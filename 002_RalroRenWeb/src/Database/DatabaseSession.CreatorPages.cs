/*
 * Reads classic creator designs from dk_creator and their field rows from dk_creator_field. It
 * lists the current user's designs, describes a design's top-level pages, and appends a new page
 * together with its wrapper container. Every entry point first passes RequireLegacyCreatorOwner,
 * which also requires administrator rights. ReadOwnedCreatorDesign then loads the design header
 * and calls ReadLegacyCreatorFields to fill its Fields list, and DescribeCreatorPages turns that
 * list into the page view plus a revision hash. Writes lock the design row, compare the caller's
 * revision with the current one, insert two rows, and reload the fields so the returned revision
 * matches the new state.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Creator;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using System.Text.Json;
using System.Xml;
using System.Threading;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task ReadLegacyCreatorFields(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, IReadOnlyDictionary<string, LegacyCreatorTable> headers, CancellationToken token)
    {
        // Fills each design's Fields list with rows whose idr matches one of the dictionary keys,
        // so callers must pass designs with empty Fields lists. The schema is read first because
        // optional columns decide both the select list and the ORDER BY.
        await RequireTableAllowedAsync("dk_creator_field", token, true); RequireTableReadAccess("dk_creator_field"); var fieldsSchema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_creator_field", token);
        RequireLegacyColumns(fieldsSchema, LegacyFieldColumns, "dk_creator_field");
        // Builds one placeholder per design key (@id0, @id1, …), so ids reach SQL only as
        // parameters.
        var idNames = headers.Keys.Select((_, index) => "@id" + index).ToArray(); var from = Qualified(info.Database, "dk_creator_field");
        // Each text column is cut to one character over the limit that LegacyText later applies,
        // for example 1025 against 1024. Oversized text is still detected without reading the
        // whole value. Missing optional columns are replaced by constants: own_show_on_list
        // becomes 1, so the field counts as shown on the list, and the others become NULL.
        var fields = "idr,own_table,own_name,own_parent,own_kind,own_caption," + $"LEFT({Uzp("own_def", "NULL")},1025),LEFT({Uzp("own_help", "NULL")},4097),LEFT({Uzp("own_option_list", "NULL")},8193),{Uzp("own_show_on_list", "1")},{Uzp("own_same_line", "NULL")},{Uzp("own_width", "NULL")},{Uzp("own_height", "NULL")}";
        // Ordering by idr, then own_order when it exists, then id gives a stable field order
        // within each design, and that order feeds the revision hash.
        await using var command = CreateCommand(connection, transaction, $"SELECT {fields} FROM {from} " + "WHERE idr IN (" + string.Join(',', idNames) + ") ORDER BY idr," + (fieldsSchema.ContainsKey("own_order") ? "own_order," : "") + $"id LIMIT {MaximumTextLength + 1}");
        foreach (var (value, index) in headers.Keys.Select((value, index) => (value, index))) BusinessDb.AddWithValue(command.Parameters, idNames[index], value);
        await using var reader = await command.ExecuteReaderAsync(token);
        var total = 0; var textSize = 0;
        while (await reader.ReadAsync(token))
        {
            // This project-wide cap of 16384 rows applies across all requested designs together,
            // before any per-row work.
            if (++total > 16384) throw new ApiException(422, "creator_legacy_limit", "Projekt przekracza limit pól.");
            var key = LoginText(reader.GetValue(0));
            // A row is rejected unless its idr names a requested design and its own_table equals
            // that design's table name.
            if (!headers.TryGetValue(key, out var design) || design.Name != LoginText(reader.GetValue(1))) throw new ApiException(422, "creator_legacy_xml", "Definicja pola wskazuje tabelę innego projektu.");
            // The check runs before the add, so a design may hold exactly 512 fields, and reading
            // a 513th row throws.
            var fieldsInDesign = design.Fields; if (fieldsInDesign.Count == 512) throw new ApiException(422, "creator_legacy_limit", "Tabela przekracza limit 512 pól.");
            // Kind is lower-cased here, which is why DescribeCreatorPages and CanPublish compare
            // kinds exactly.
            var field = new LegacyCreatorField(LegacyText(reader, 2, 64), LegacyText(reader, 3, 64), LegacyText(reader, 4, 64).ToLowerInvariant(), LegacyText(reader, 5, 255), LegacyText(reader, 6, 1024), LegacyText(reader, 7, 4096), LegacyText(reader, 8, 8192), Number(9) == 1, Number(10) == 1, Number(11), Number(12));
            // The running total covers caption, default, help and options of every field read by
            // this call, across all designs.
            textSize += field.Caption.Length + field.Default.Length + field.Help.Length + field.Options.Length; if (textSize > 2_000_000) throw new ApiException(422, "creator_legacy_limit", "Projekt przekracza 2 miliony znaków definicji.");
            fieldsInDesign.Add(field);
        }

        // Returns the column name when the column exists, otherwise the SQL fallback expression.
        string Uzp(string column, string fallback) => fieldsSchema.ContainsKey(column) ? column : fallback;

        // NULL numeric columns read as 0, so a missing width or a NULL flag means 0 or false.
        int Number(int ordinal) => reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    private static long ParseLegacyCreatorId(string id)
    {
        // NumberStyles.None rejects signs, spaces and separators. For example, "42" gives 42,
        // while "-5", " 7" and "0" all give a 400 error. Leading zeros are accepted, so "007"
        // gives 7.
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0) throw new ApiException(400, "creator_legacy_id", "Wybierz zapisany projekt z listy.");
        return value;
    }

    private async Task<CreatorIdentity> RequireLegacyCreatorAccess(DbConnection c, DbTransaction? tx, ConnectionInfo info, string? scope, CancellationToken ct)
    {
        // The identity is resolved first, and then the module and the read right on dk_creator are
        // checked.
        var identity = await CreatorIdentityAsync(c, tx, info, scope, ct);
        CheckModuleName("99_creator"); RequireTableReadAccess("dk_creator");
        return identity;
    }

    private async Task<CreatorIdentity> RequireLegacyCreatorOwner(DbConnection c, DbTransaction? tx, ConnectionInfo info, string? scope, CancellationToken ct)
    {
        var identity = await RequireLegacyCreatorAccess(c, tx, info, scope, ct);
        // Only administrators pass, even for read-only listing and viewing.
        if (!identity.Administrator) throw new ApiException(403, "creator_permission", "Eksport klasycznej definicji wymaga uprawnienia administratora.");
        return identity;
    }

    private static void RequireLegacyColumns(IReadOnlyDictionary<string, UtilityColumn> schema, IEnumerable<string> required, string table)
    {
        // Every required column must be present; one missing column rejects the whole table with
        // 422.
        if (!required.All(schema.ContainsKey)) throw new ApiException(422, "creator_legacy_schema", $"Brakuje pól klasycznego projektu w tabeli {table}.");
    }

    private static string LegacyText(DbDataReader reader, int ordinal, int limit)
    {
        // Runs the length check first and then the XML character check. The result is text that
        // can be placed into the XML definition as it is.
        var value = LoginText(reader.GetValue(ordinal));
        if (value.Length > limit) throw new ApiException(422, "creator_legacy_limit", "Tekst w definicji klasycznego projektu przekracza dozwolony rozmiar.");
        try { return XmlConvert.VerifyXmlChars(value); }
        catch (XmlException) { throw new ApiException(422, "creator_legacy_xml", "Definicja klasycznego projektu zawiera niedozwolony znak XML."); }
    }

    internal Task<IReadOnlyList<LegacyCreatorList>> LegacyCreatorDesignsAsync(string? scope, CancellationToken ct)
        => QueryAsync<IReadOnlyList<LegacyCreatorList>>(async (c, tx, info, token) =>
        {
            var identity = await RequireLegacyCreatorOwner(c, tx, info, scope, token);
            var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_creator", token);
            // When dk_creator reports no columns, the listing returns empty instead of failing the
            // schema check.
            if (schema.Count == 0) return Array.Empty<LegacyCreatorList>();
            RequireLegacyColumns(schema, LegacyDesignColumns, "dk_creator");
            var table = Qualified(info.Database, "dk_creator");
            // LIMIT 501 fetches one row past the 500 cap, so an overflow is detected instead of
            // silently cut off.
            await using var command = Command(c, tx, "SELECT id,own_module_name,own_table_capt,own_table FROM " + table + " WHERE add_id_users=@owner ORDER BY id LIMIT 501");
            BusinessDb.AddWithValue(command.Parameters, "@owner", identity.UserId);
            var designs = new List<LegacyCreatorList>();
            await using var reader = await command.ExecuteReaderAsync(token);
            var count = 0;
            while (await reader.ReadAsync(token))
            {
                if (++count > 500) throw new ApiException(422, "creator_legacy_limit", "Liczba klasycznych projektów przekracza 500.");
                var module = LoginText(reader.GetValue(1)); var desktopTable = LoginText(reader.GetValue(3));
                // Rows with an invalid module or table name are skipped, not reported, so the list
                // can be shorter than the row count.
                if (LegacyCreatorXml.ValidModule(module) && LegacyCreatorXml.ValidTable(desktopTable)) designs.Add(new(LoginText(reader.GetValue(0)), module, LegacyText(reader, 2, 250)));
            }
            return designs;
        }, ct);

    internal Task<LegacyCreatorPages> LegacyCreatorPagesAsync(string? scope, string id, CancellationToken ct)
        => QueryAsync<LegacyCreatorPages>(async (c, tx, info, token) =>
        {
            var identity = await RequireLegacyCreatorOwner(c, tx, info, scope, token);
            // The read is unlocked (forUpdate false), because nothing is written here.
            var design = await ReadOwnedCreatorDesign(c, tx, info, identity, id, false, token);
            return DescribeCreatorPages(design);
        }, ct);

    internal Task<LegacyCreatorPages> AddLegacyCreatorPageAsync(Microsoft.Extensions.Configuration.IConfiguration configuration, string id, LegacyCreatorPageRequest request, CancellationToken ct)
    {
        // A blank scope is treated as a stale session and rejected before any database work.
        if (string.IsNullOrWhiteSpace(request.Scope)) throw new ApiException(409, "creator_session", "Sesja zmieniła się. Otwórz kreator ponownie.");
        return MutateAsync<LegacyCreatorPages>(configuration, (c, tx, info, token) => WriteLegacyCreatorPage(c, tx, info, id, request.Revision, request.Caption, token, request.Scope), true, ct, IsolationLevel.ReadCommitted);
    }

    internal async Task<LegacyCreatorPages> ReadLegacyCreatorFormPages(DbConnection c, DbTransaction? tx, ConnectionInfo info, string id, CancellationToken ct, string? compileModule = null)
    {
        var identity = await RequireLegacyCreatorOwner(c, tx, info, null, ct);
        var design = await ReadOwnedCreatorDesign(c, tx, info, identity, id, false, ct, compileModule);
        // With a compile module given, the design must belong to that module and must also pass
        // draft validation.
        if (compileModule != null) LegacyCreatorXml.ValidateDraft(design);
        return DescribeCreatorPages(design);
    }

    internal async Task<LegacyCreatorPages> WriteLegacyCreatorPage(DbConnection c, DbTransaction tx, ConnectionInfo info, string id, string? revision, string? title, CancellationToken token, string? scope = null)
    {
        // The caption is validated before any database access, so invalid input fails without
        // touching the transaction.
        var caption = LegacyCreatorPageCaption(title);
        var identity = await RequireLegacyCreatorOwner(c, tx, info, scope, token);
        await FormService.RequireTransactionalTable(c, tx, info.Database, "dk_creator", token); await FormService.RequireTransactionalTable(c, tx, info.Database, "dk_creator_field", token);
        // The design row is read FOR UPDATE, so concurrent page additions on the same design run
        // one after another inside this transaction.
        var design = await ReadOwnedCreatorDesign(c, tx, info, identity, id, true, token);
        if (!await CheckPascalPermissionAsync(c, tx, info, 2, "dk_creator", design.Id, token) || !await CheckPascalPermissionAsync(c, tx, info, 1, "dk_creator_field", "0", token)) throw new ApiException(403, "creator_permission", "Brak prawa dodawania zakładek w tym projekcie.");
        // Optimistic check: the caller's revision must equal the hash of the design as just read
        // under the lock. Any edit since the caller loaded the pages gives 409.
        if (DescribeCreatorPages(design).Revision != revision) throw new ApiException(409, "creator_page_changed", "Projekt zmienił się. Odśwież zakładki i ponów zapis.");
        // Two rows are added, the page and its wrapper, so at most 510 existing fields keep the
        // total within 512.
        if (design.Fields.Count > 510) throw new ApiException(422, "creator_legacy_limit", "Brakuje miejsca na zakładkę i jej kontener w limicie 512 pól.");

        // Taken names start with the physical table's column names and are compared
        // case-insensitively, so a new name cannot collide with a real column in any letter case.
        var table = Qualified(info.Database, "dk_creator_field"); var names = new HashSet<string>((await ReadUtilityColumnsAsync(c, tx, info.Database, design.Name, token)).Keys, StringComparer.OrdinalIgnoreCase);
        await using (var read = Command(c, tx, "SELECT own_name FROM " + table + " WHERE own_table=@table LIMIT 513"))
        {
            BusinessDb.AddWithValue(read.Parameters, "@table", design.Name);
            await using var reader = await read.ExecuteReaderAsync(token);
            var count = 0;
            // The names of all definition rows for this table are added as well, whatever their
            // idr, up to the same 512 limit.
            while (await reader.ReadAsync(token)) { if (++count > 512) throw new ApiException(422, "creator_legacy_limit", "Definicje tej tabeli przekraczają limit 512 pól."); names.Add(LoginText(reader.GetValue(0))); }
        }

        // The page and wrapper names are drawn from the same set, so they never clash with each
        // other.
        var page = NewName("p_");
        var wrapper = NewName("w_");
        var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_creator_field", token);
        var order = schema.ContainsKey("own_order") ? ",own_order" : "";
        var onList = schema.ContainsKey("own_show_on_list") ? ",own_show_on_list" : "";
        // Audit columns are written only when the table has them. Timestamps come from the
        // database clock and both user columns get the current user.
        var auditFields = new[] { ("add_time", "CURRENT_TIMESTAMP"), ("modyf_time", "CURRENT_TIMESTAMP"), ("add_id_users", "@owner"), ("modyf_id_users", "@owner") }.Where(field => schema.ContainsKey(field.Item1)).ToArray();
        var auditColumns = string.Concat(auditFields.Select(field => "," + field.Item1));
        var auditValues = string.Concat(auditFields.Select(field => "," + field.Item2));
        var pageOrder = "";
        if (order.Length > 0)
        {
            // The next page position is the highest own_order among this design's top-level pages.
            // COALESCE makes it 0 when there are none.
            await using var read = Command(c, tx, "SELECT COALESCE(MAX(own_order),0) FROM " + table + " WHERE idr=@id AND own_parent='main' AND own_kind='page'");
            BusinessDb.AddWithValue(read.Parameters, "@id", design.Id);
            var current = Convert.ToInt32(await read.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
            // Stopping at int.MaxValue prevents an overflow in the +1 below.
            if (current == int.MaxValue) throw new ApiException(422, "creator_legacy_limit", "Kolejność zakładek przekracza dozwolony zakres.");
            // Negative maxima are raised to 0 first. For example, a maximum of 3 gives 4, no pages
            // gives 1, and a maximum of -2 also gives 1.
            pageOrder = "," + (Math.Max(current, 0) + 1).ToString(CultureInfo.InvariantCulture);
        }
        // Both new rows are stored as not shown on the list when that column exists.
        var ownerOnList = onList.Length == 0 ? "" : ",0";
        // A single statement inserts the page under 'main' and the wrapper under the new page. The
        // wrapper gets order 0 and an empty caption. Optional columns and values are added in the
        // same order to both row tuples.
        await using var insert = Command(c, tx, $"INSERT INTO {table} (idr,own_table,own_name,own_parent,own_kind,own_caption{order}{onList}{auditColumns}) VALUES " + $"(@id,@table,@page,'main','page',@caption{pageOrder}{ownerOnList}{auditValues})," + $"(@id,@table,@wrapper,@page,'wrapper',''{(order.Length == 0 ? "" : ",0")}{ownerOnList}{auditValues})");
        BusinessDb.AddWithValue(insert.Parameters, "@id", design.Id); BusinessDb.AddWithValue(insert.Parameters, "@table", design.Name); BusinessDb.AddWithValue(insert.Parameters, "@page", page); BusinessDb.AddWithValue(insert.Parameters, "@wrapper", wrapper); BusinessDb.AddWithValue(insert.Parameters, "@caption", caption); BusinessDb.AddWithValue(insert.Parameters, "@owner", identity.UserId);
        // Anything other than exactly two affected rows is reported as a conflict.
        if (await insert.ExecuteNonQueryAsync(token) != 2) throw new ApiException(409, "creator_page_changed", "Nie potwierdzono zapisu zakładki i jej kontenera.");
        // The fields are reloaded from the database so the returned revision reflects the stored
        // rows, including audit values.
        design.Fields.Clear(); await ReadLegacyCreatorFields(c, tx, info, new Dictionary<string, LegacyCreatorTable> { [design.Id] = design }, token);
        return DescribeCreatorPages(design);

        string NewName(string prefix)
        {
            // Returns the first free prefix plus number. For example, if p_1 exists in any letter
            // case, the result is p_2. The new name is reserved in the set.
            for (var index = 1; ; index++)
            {
                var name = prefix + index.ToString(CultureInfo.InvariantCulture);
                if (names.Add(name)) return name;
            }
        }
    }

    internal static string LegacyCreatorPageCaption(string? title)
    {
        var caption = title?.Trim() ?? "";
        // Trimmed length must be 1 to 255 with no control characters. IsValidation marks these
        // errors as input validation.
        if (caption.Length is 0 or > 255 || caption.Any(char.IsControl)) throw new ApiException(422, "creator_page_caption", "Podaj nazwę zakładki o długości od 1 do 255 znaków.") { IsValidation = true };
        try { return XmlConvert.VerifyXmlChars(caption); } catch (XmlException) { throw new ApiException(422, "creator_page_caption", "Nazwa zakładki zawiera znak niedozwolony w XML.") { IsValidation = true }; }
    }

    /// <summary>
    /// Zawsze czyta wskazany projekt XML z definicji za pomocą parametrów SQL.
    /// </summary>
    private async Task<LegacyCreatorTable> ReadOwnedCreatorDesign(DbConnection c, DbTransaction? tx, ConnectionInfo info, CreatorIdentity identity, string id, bool forUpdate, CancellationToken ct, string? expectedModule = null)
    {
        // The id is parsed before any query, and the database value is used from then on.
        var selected = ParseLegacyCreatorId(id);
        var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_creator", ct);
        RequireLegacyColumns(schema, LegacyDesignColumns, "dk_creator");
        // own_description is optional; it is cut to 8193 characters so that the 8192 limit below
        // can detect overflow.
        var table = Qualified(info.Database, "dk_creator"); var column = schema.ContainsKey("own_description") ? "LEFT(own_description,8193)" : "NULL";
        LegacyCreatorTable design;
        // Filtering by owner means another user's design gives the same 404 as a missing one.
        await using (var command = Command(c, tx, $"SELECT own_module_name,own_table,own_table_capt,{column} FROM {table} WHERE id=@id AND add_id_users=@owner" + (forUpdate ? " FOR UPDATE" : "")))
        {
            BusinessDb.AddWithValue(command.Parameters, "@id", selected); BusinessDb.AddWithValue(command.Parameters, "@owner", identity.UserId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct)) throw new ApiException(404, "creator_legacy_missing", "Projekt jest niedostępny do edycji w bieżącej sesji.");
            var desktopTable = LoginText(reader.GetValue(1)); var module = LoginText(reader.GetValue(0));
            // The module scope is checked before the name check, so a design from another module
            // gets 403, not 422.
            if (expectedModule != null && module != expectedModule) throw new ApiException(403, "creator_legacy_scope", "Skrypt nie może generować definicji innego modułu.");
            if (!LegacyCreatorXml.ValidModule(module) || !LegacyCreatorXml.ValidTable(desktopTable)) throw new ApiException(422, "creator_legacy_xml", "Projekt ma niepoprawną nazwę modułu lub tabeli.");
            // The id is stored in canonical form, for example "007" becomes "7", and that string
            // is the key used when reading fields.
            design = new(selected.ToString(CultureInfo.InvariantCulture), desktopTable, LegacyText(reader, 2, 250), LegacyText(reader, 3, 8192), new());
        }
        // Any other design pointing at the same table, whatever its owner or letter case, makes
        // the design ambiguous.
        await using (var command = Command(c, tx, "SELECT 1 FROM " + table + " WHERE LOWER(own_table)=LOWER(@name) AND id<>@id LIMIT 1"))
        {
            BusinessDb.AddWithValue(command.Parameters, "@name", design.Name); BusinessDb.AddWithValue(command.Parameters, "@id", selected);
            if (await command.ExecuteScalarAsync(ct) != null) throw new ApiException(409, "creator_legacy_ambiguous", "Kilka projektów wskazuje tę samą tabelę.");
        }
        await ReadLegacyCreatorFields(c, tx, info, new Dictionary<string, LegacyCreatorTable> { [design.Id] = design }, ct);
        return design;
    }

    private static LegacyCreatorPages DescribeCreatorPages(LegacyCreatorTable design)
    {
        // A page is a field of kind page whose parent is 'main' in any case. Nested pages are not
        // listed.
        var pages = design.Fields.Where(field => field.Kind == "page" && field.Parent.Equals("main", StringComparison.OrdinalIgnoreCase)).Select(field => new LegacyCreatorPage(field.Name, field.Caption)).ToArray();
        // The revision is the SHA-256 hex of the whole design serialised as JSON. Any change to
        // the header or to any field changes it, and so does a change in field order.
        var revision = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(design)));
        // The suggested caption for the next page is "Podstawowe" when there are no pages,
        // otherwise the page count plus one, so two pages give "Nowa zakładka 3". Publishing needs
        // at least one field that is not a page, wrapper or wrapperpanel.
        return new(design.Id, design.Caption, revision, pages.Length == 0 ? "Podstawowe" : "Nowa zakładka " + (pages.Length + 1).ToString(CultureInfo.InvariantCulture), pages) { CanPublish = design.Fields.Any(field => field.Kind is not ("page" or "wrapper" or "wrapperpanel")) };
    }
}
