/*
 * Reads attachment rows for the attachment viewer and loads attachment settings from dk_configs.
 * It also checks a table's storage engine, loads a preview of legacy child rows for one parent
 * record, rechecks multi-row button selections, and reads shared calendar grid settings. Public
 * entry points hand a callback to QueryAsync, which supplies the connection, transaction and
 * connection info that every helper query then shares. AttachmentQuery and AttachmentRow depend on
 * one fixed column order: the row reader finds optional detail columns by counting fields and
 * always reads the folder from the last column.
 */
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using Microsoft.Extensions.Configuration;
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>Reads a capped attachment-viewer model inside one database/tenant read context.</summary>
    public Task<AttachmentViewMetadata> ReadAttachmentViewAsync(FormCatalog catalog, string id,
        AttachmentViewRequest request, CancellationToken ct = default)
    {
        // Called for its checks on the identifier before any database work starts; its return
        // value is not used.
        AttachmentId(id);
        // A target whose form cannot be resolved is rejected with 400 before a query context is
        // opened.
        var form = AttachmentForm(catalog, request.Target) ?? throw new ApiException(400, "attachment_target",
            "Wybierz zapisany rekord właściciela załącznika.");
        // Every check below runs on the same connection and transaction that QueryAsync provides,
        // so they all see one consistent read.
        return QueryAsync(async (c, tx, info, token) =>
        {
            var scope = await AttachmentContext(c, tx, info, request.Scope, token);
            var media = await MediaObjectAccess(c, tx, info, catalog, request.Target, "attachment", false, token);
            await AttachmentOwner(c, tx, info, form, request.Target.RecordId, false, token);
            // The media object is replaced by its scope-bound form. When that form carries a
            // ReadScope, AttachmentQuery filters by the scope subquery instead of owner and
            // folder.
            media = await BindAttachmentReadScope(c, tx, info, media, form, request.Target, token);
            // details stays null, so the query returns nine columns and AttachmentRow leaves
            // downloads, times and the public flag empty.
            await using var query = AttachmentQuery(c, tx, info, request.Target, form, id, false, media, publicMetadata: true);
            AttachmentItem item;
            await using (var reader = await query.ExecuteReaderAsync(token))
            {
                // Only the first matching row is used; no row at all raises the missing-attachment
                // error.
                if (!await reader.ReadAsync(token)) throw AttachmentMissing();
                item = AttachmentRow(reader);
            }
            // The table check uses the owning table read from the row, so it can run only after
            // the reader block has closed.
            await RequireTableAllowedAsync(item.Table, token, verified: true);
            return new AttachmentViewMetadata(scope, item);
        }, ct);
    }

    private async Task<Dictionary<string, string>> AttachmentConfigs(DbConnection c, DbTransaction tx,
        ConnectionInfo info, bool locked, CancellationToken ct)
    {
        await using var query = Command(c, tx,
            "SELECT nazwa,wartosc FROM " + Qualified(info.Database, "dk_configs") + " WHERE nazwa IN (" +
            string.Join(',', AttachmentConfigNames.Select((_, i) => "@c" + i)) + ")" + (locked ? " FOR UPDATE" : ""));
        for (var i = 0; i < AttachmentConfigNames.Length; i++)
            BusinessDb.AddWithValue(query.Parameters, "@c" + i, AttachmentConfigNames[i]);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var reader = await query.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var name = SqlTextValue.Read(reader, 0);
            var value = reader.IsDBNull(1) ? "" : SqlTextValue.Read(reader, 1);
            // Any single value longer than 8192 characters stops the operation with 422 rather
            // than being truncated.
            if (value.Length > 8192)
                throw new ApiException(422, "attachment_config_length", "Ustawienie załączników „" + name +
                    "” przekracza 8192 znaki. Popraw je przed dodaniem pliku.");
            // Repeated names are allowed only when every copy holds the same ordinal text;
            // differing copies raise a conflict.
            if (!values.TryAdd(name, value) && !StringComparer.Ordinal.Equals(values[name], value))
                throw new ApiException(422, "attachment_config_conflict", "Ustawienie załączników „" + name +
                    "” ma różne wartości w powtórzonych wpisach. Ujednolić je przed dodaniem pliku.");
        }
        return values;
    }

    private async Task AttachmentEngine(DbConnection c, DbTransaction tx, ConnectionInfo info, string table, CancellationToken ct)
    {
        await using var query = Command(c, tx, "SELECT ENGINE FROM information_schema.tables WHERE table_schema=@db AND table_name=@table");
        BusinessDb.AddWithValue(query.Parameters, "@db", info.Database);
        BusinessDb.AddWithValue(query.Parameters, "@table", table);
        // A missing table makes ExecuteScalarAsync return null, which Convert.ToString turns into
        // "". The transactional test then decides on that empty engine name.
        if (!BusinessDb.IsTransactionalTable(Convert.ToString(await query.ExecuteScalarAsync(ct))))
            throw new ApiException(422, "attachment_engine", "Zapis załączników wymaga transakcyjnych tabel InnoDB.");
    }

    /// <summary>
    /// Column order is id, nazwa, adres, wielkosc, kategoria, opis, rel_type, owner id, then five
    /// optional detail columns, and folder last. categoriesOnly instead returns a single DISTINCT
    /// category column. The text column caps match the caps AttachmentRow applies.
    /// </summary>
    private static DbCommand AttachmentQuery(DbConnection c, DbTransaction tx, ConnectionInfo info,
        AttachmentTarget? target, XmlForm form, string? id, bool locked, LegacyMediaObject? media = null,
        bool? details = null, bool categoriesOnly = false, bool publicMetadata = true)
    {
        string Prefix(string field, int count)
            => RalroRen.Web.Database.Providers.BusinessDb.TextPrefix(c, "dk_attachments", field, count);
        // With details null, no detail columns are added. With false or publicMetadata false, NULL
        // placeholders keep the column positions, so a detailed row always has 14 columns.
        var detailSelect = details is null ? "" : "," + (details == true ? "pobran" : "NULL") + ",modyf_time,modyf_id_users,add_time," + (publicMetadata ? "publiczny" : "NULL");
        var select = categoriesOnly
            ? "DISTINCT " + Prefix("kategoria", 200)
            : "id," + Prefix("nazwa", 241) + "," + Prefix("adres", 241) + ",wielkosc," + Prefix("kategoria", 201) + "," + Prefix("opis", 8000) +
                ",rel_type,CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END" + detailSelect + ",IFNULL(podkatalog,0)";
        var query = Command(c, tx,
            "SELECT " + select +
            " FROM " + Qualified(info.Database, "dk_attachments") + " WHERE deleted_time IS NULL");
        // A locked query always ignores a ReadScope and falls back to owner and folder filters.
        // The ReadScope subquery is used only for unlocked reads.
        if (locked || media?.ReadScope is not { } readScope)
        {
            if (target is not null)
            {
                query.CommandText += " AND rel_type=@table AND (CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END)=@owner";
                // A native editor's table takes precedence over the form's table when matching
                // rel_type.
                RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(query.Parameters, "@table", target.NativeEditor?.Editor.Table ?? form.Table);
                RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(query.Parameters, "@owner", target.RecordId);
            }
            if (media is not null)
            {
                // A NULL podkatalog is compared as folder 0.
                query.CommandText += " AND IFNULL(podkatalog,0)=@folder";
                RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(query.Parameters, "@folder", media.Folder);
            }
        }
        else
        {
            // The scope SQL is wrapped as a derived table and must expose an id column. Its own
            // parameters are copied onto this command.
            query.CommandText += " AND id IN (SELECT g5_media_scope.id FROM (" + readScope.Sql + ") AS g5_media_scope)";
            foreach (var parameter in readScope.Parameters)
                RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(query.Parameters, parameter.Item1, parameter.Item2);
        }
        if (id is not null)
        {
            query.CommandText += " AND id=@id";
            RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(query.Parameters, "@id", id);
        }
        // FOR UPDATE is appended only after every WHERE condition has been added.
        if (locked) query.CommandText += " FOR UPDATE";
        return query;
    }

    /// <summary>
    /// Returns at most maximum Unicode scalar values. Byte values are decoded rune by rune as
    /// UTF-8, e.g. "zażółć" with maximum 3 stops after "ż" at byte 4. Any invalid sequence within
    /// the scanned prefix falls back to SqlTextValue.Read of the whole value, without the cap.
    /// </summary>
    private static string AttachmentTextValue(DbDataReader reader, int index, int maximum = int.MaxValue)
    {
        if (reader.IsDBNull(index)) return "";
        var value = reader.GetValue(index);
        if (value is byte[] bytes)
        {
            var end = 0;
            for (var characters = 0; end < bytes.Length && characters < maximum; characters++)
            {
                if (Rune.DecodeFromUtf8(bytes.AsSpan(end), out _, out var size) != OperationStatus.Done)
                    return SqlTextValue.Read(reader, index);
                end += size;
            }
            return Encoding.UTF8.GetString(bytes, 0, end);
        }
        // Values that are neither bytes nor strings are converted with the invariant culture and
        // are not capped.
        if (value is not string text) return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        if (text.Length <= maximum) return text;
        var length = 0;
        var seen = 0;
        // Counts runes, not UTF-16 units, so a surrogate pair is never split when the string is
        // cut.
        foreach (var rune in text.EnumerateRunes())
        {
            if (seen++ >= maximum) break;
            length += rune.Utf16SequenceLength;
        }
        return text[..length];
    }

    /// <summary>
    /// Maps the columns from AttachmentQuery by position. A field count above 9 signals the detail
    /// columns: downloads 8, modified time 9, modified by 10, created 11, public 12. The folder is
    /// always the last column.
    /// </summary>
    private static AttachmentItem AttachmentRow(DbDataReader reader)
    {
        // These caps repeat the Prefix lengths for nazwa, adres, kategoria and opis, so text the
        // provider did not shorten is cut to the same length here.
        string Text(int index) => AttachmentTextValue(reader, index, index switch
        {
            1 or 2 => 241,
            4 => 201,
            5 => 8000,
            _ => int.MaxValue
        });
        DateTimeOffset? Time(int index)
        {
            if (reader.IsDBNull(index)) return null;
            var value = reader.GetValue(index);
            // A DateTime is labelled UTC without any conversion of its value.
            if (value is DateTime date) return new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc));
            // Other values are parsed as Unix seconds. Zero, negative and non-numeric values give
            // null. The upper bound is the largest value FromUnixTimeSeconds accepts, so larger
            // numbers give null instead of throwing.
            return long.TryParse(Text(index), out var seconds) && seconds is > 0 and <= 253402300799
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
        }

        // A NULL wielkosc is reported as size -1.
        return new AttachmentItem(Text(0), Text(1), Text(2), reader.IsDBNull(3)
            ? -1 : Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture), Text(4), Text(5), Text(6), Text(7))
        {
            Downloads = reader.FieldCount > 9 && !reader.IsDBNull(8)
                ? Convert.ToInt64(reader.GetValue(8), CultureInfo.InvariantCulture) : null,
            ModifiedAt = reader.FieldCount > 9 ? Time(9) : null,
            ModifiedBy = reader.FieldCount > 9 ? Text(10) : "",
            CreatedAt = reader.FieldCount > 9 ? Time(11) : null,
            Public = reader.FieldCount > 13 && !reader.IsDBNull(12)
                ? Convert.ToInt64(reader.GetValue(12), CultureInfo.InvariantCulture) != 0 : null,
            Folder = Text(reader.FieldCount - 1)
        };
    }

    /// <summary>The last completed backup recorded on this computer for the open database.</summary>
    public Task<DatabaseBackupStatus> GetBackupStatusAsync(DatabaseBackupHistory history, CancellationToken ct = default)
        => history.GetAsync(_connectionInfo ?? throw new ApiException(401, "not_connected", "Najpierw połącz się z bazą danych."), ct);

    /// <summary>
    /// Reads the legacy child rows of one parent record through its joined relation.
    /// </summary>
    internal async Task<LegacyChildSnapshot> ReadExactChildPreviewAsync(DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, LegacyFormShowTable source, LegacyParentLink link,
        long parentId, int limit, int offset, string? module, string? key, LicenseStatus license,
        string? search, SourceChildSearchOptions? searchOptions, IReadOnlyList<string>? selectedIds,
        CancellationToken ct, IReadOnlySet<string>? readColumns = null)
    {
        // The diagnostic context stays bound until the method returns, covering every query below.
        using var xmlContext = XmlDiagnosticContext.Bind(source.Source, module, null, source.Name, source.Caption, link.ChildTable);
        RequireTableReadAccess(link.ParentTable);
        RequireTableReadAccess(link.ChildTable);
        // Only conditions whose names start with "if" (case-sensitive) are kept, from both the
        // parsed conditions and the raw query attributes.
        var conditions = source.Conditions.Where(condition => condition.Attribute.StartsWith("if", StringComparison.Ordinal))
            .Select(condition => new NavigationCondition(condition.Attribute, condition.Value))
            .Concat(source.QueryAttributes.Where(pair => pair.Key.StartsWith("if", StringComparison.Ordinal))
                .Select(pair => new NavigationCondition(pair.Key, pair.Value)))
            .ToArray();
        var attributes = source.QueryAttributes;
        // The branch filter is added only when the child table is restricted, the attributes do
        // not suppress it, and either an explicit mapping exists or the table has a branch column.
        // An explicit mapping skips the column lookup.
        if (RestrictsCurrentBranch(transaction, link.ChildTable)
            && !SourceBranchFilter.Suppressed(attributes)
            && (SourceBranchFilter.ExplicitMapping(attributes)
                || await HasBranchColumnAsync(connection, transaction, info, link.ChildTable, ct)))
        {
            attributes = SourceBranchFilter.Apply(attributes, attributes.GetValueOrDefault("where") ?? "");
        }
        var parsed = SourceJoinedRelation.Create(link.ParentTable, attributes);
        var query = parsed.Query;
        // Callers passing readColumns need exactly one parent link, through the child table's
        // id_dokumentu; any other shape is rejected with 422.
        if (readColumns is not null && !query.ParentFields.SequenceEqual([(link.ChildTable, "id_dokumentu")]))
            throw new ApiException(422, "assistant_document_items",
                "Tabela pozycji nie ma jednoznacznego powiązania z dokumentem.");
        // A child counts as independent only when the relation has no parent parameters. Otherwise
        // at least one parent field is required.
        var independentChild = !query.HasParentParameters && SourceBranchFilter.IndependentChild(attributes);
        if (!independentChild && query.ParentFields.Count == 0)
            throw SourceBranchFilter.Invalid();
        foreach (var table in query.Tables) RequireTableReadAccess(table);
        // Projections that contain a SELECT keyword are validated as subqueries. If any table they
        // read is branch-restricted and has a branch column, the relation is rejected.
        foreach (var selectTable in query.Projections
            .Where(projection => Regex.IsMatch(projection.Sql, @"\bSELECT\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .SelectMany(projection => RalroRen.Web.Forms.SourceSummarySql.Validate(
                "SELECT " + projection.Sql, null, query.FromScopes.Keys.ToArray(), true).ReadTables)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (RestrictsCurrentBranch(transaction, selectTable) && await HasBranchColumnAsync(connection, transaction, info, selectTable, ct))
                throw SourceBranchFilter.Invalid();
        }
        // The parent id is bound as invariant text, e.g. 1234 gives "1234".
        query = await BindJoinedRelationAsync(connection, transaction, info, query,
            link.ParentTable, parentId.ToString(CultureInfo.InvariantCulture), ct);
        // The link is copied with the bound query, so the caller's link object is left unchanged.
        return await ReadJoinedChildrenAsync(connection, transaction, info, source,
            link with { Query = query }, parentId, limit, offset, ct, conditions, license, module,
            key, selectedIds, searchText: search, searchOptions: searchOptions, readColumns: readColumns);
    }

    /// <summary>
    /// Rechecks a complete multiple-selection list. Only rows still permitted by the child
    /// relation are accepted, so stale or out-of-scope identifiers fail the transaction.
    /// </summary>
    internal async Task RequireButtonSelectedRowsAsync(DbConnection c, DbTransaction tx, ConnectionInfo info,
        LegacyFormShowTable source, string parentId, IReadOnlyDictionary<string, string> parent,
        IReadOnlyList<string> ids, CancellationToken ct, string? nativeParentId = null)
    {
        // An empty selection needs no checks and takes no locks.
        if (ids.Count == 0) return;
        var link = source.ParentLink!;
        var table = link.ChildTable;
        // One parameter per identifier. The same names are reused by every command built in this
        // method.
        var names = ids.Select((_, index) => "@buttonSelected" + index).ToArray();
        var clause = Identifier(table) + ".id IN (" + string.Join(',', names) + ")";
        // The existence check locks the selected rows in id order for the rest of the transaction.
        await using var existing = Command(c, tx,
            "SELECT id FROM " + Qualified(info.Database, table) + " WHERE " + clause + " ORDER BY id FOR UPDATE");
        for (var index = 0; index < ids.Count; index++) BusinessDb.AddWithValue(existing.Parameters, names[index], ids[index]);
        var rows = new HashSet<string>(StringComparer.Ordinal);
        await using (var reader = await existing.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) rows.Add(SqlTextValue.Read(reader, 0));
        // Comparison is a set comparison on ordinal text, so repeated identifiers collapse, e.g.
        // ["5","5"] matches a single row "5".
        if (!rows.SetEquals(ids)) throw new ApiException(404, "button_selection_scope",
            "Wybrane rekordy już nie istnieją lub nie należą do tej tabeli.");

        // A joined relation is checked through its bound joins and predicate. Without one, the
        // source's where attribute is compiled against the child table.
        var relation = link.Query;
        if (relation is not null)
        {
            relation = await BindJoinedRelationAsync(c, tx, info, relation, link.ParentTable, parentId,
                ct, parent, nativeParentId: nativeParentId);
            relation = await RequireJoinedSchemaAsync(c, tx, info, relation, ct);
            var sql = "SELECT DISTINCT " + Identifier(relation.Table) + ".id FROM " +
                Qualified(info.Database, relation.Table) + relation.Joins + " WHERE (" + relation.Predicate + ") AND " + clause;
            // @parent carries the native parent id when given, otherwise parentId, alongside the
            // relation's own parameters.
            var parameters = relation.Parameters.Concat([("@parent", nativeParentId ?? parentId)]);
            var authorized = await RowIdentitySet(sql, parameters);
            if (!authorized.SetEquals(ids)) throw new ApiException(404, "button_selection_scope",
                "Zaznaczenie zawiera rekord spoza bieżącego dokumentu lub warunku XML.");
            return;
        }

        var utilityColumns = await ReadUtilityColumnsAsync(c, tx, info.Database, table, ct);
        // Utility column names and the parent's values are passed to the compiler so that the
        // predicate can refer to them.
        var predicate = NavigationPredicate.Compile(source.QueryAttributes.GetValueOrDefault("where", ""),
            table, utilityColumns.Keys.ToArray(), SourceContextRelation.Values(nativeParentId ?? parentId, parent));
        var localSql = "SELECT " + Identifier(table) + ".id FROM " + Qualified(info.Database, table) +
            " WHERE (" + predicate.Sql + ") AND " + clause;
        var localParameters = predicate.Parameters.Select(pair => (pair.Name, (object?)pair.Value));
        var matched = await RowIdentitySet(localSql, localParameters);
        if (!matched.SetEquals(ids)) throw new ApiException(404, "button_selection_scope",
            "Zaznaczenie zawiera rekord spoza bieżącego dokumentu lub warunku XML.");

        // Each command has its own parameter collection, so the id parameters are added again for
        // every query.
        async Task<HashSet<string>> RowIdentitySet(string sql, IEnumerable<(string Name, object? Value)> values)
        {
            await using var command = Command(c, tx, sql);
            for (var index = 0; index < ids.Count; index++) BusinessDb.AddWithValue(command.Parameters, names[index], ids[index]);
            foreach (var (name, value) in values) BusinessDb.AddWithValue(command.Parameters, name, value);
            var found = new HashSet<string>(StringComparer.Ordinal);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) found.Add(SqlTextValue.Read(reader, 0));
            return found;
        }
    }

    /// <summary>The shared calendar grid settings, in the order of CalendarGrid's fields.</summary>
    private static readonly string[] CalendarKeys =
        ["slot", "workh_from", "workh_to", "hide_saturday", "hide_sunday", "hide_status", "standard_view"];

    /// <summary>
    /// E.g. "slot" maps to "calendar_config_slot_dk_planner".
    /// </summary>
    private static string CalendarName(string key)
        => "calendar_config_" + key + "_dk_planner";

    /// <summary>
    /// Hashes the raw stored values, nulls included, in key order. Changing any stored grid setting
    /// changes the 64-character uppercase hex revision.
    /// </summary>
    private static string CalendarRevision(IEnumerable<string?> values)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(values))));

    /// <summary>
    /// Reads the first row for the name and trims its value. Returns null when no row exists.
    /// </summary>
    private static async Task<(long Id, string Value)?> CalendarRow(DbConnection c, DbTransaction tx,
        ConnectionInfo info, string name, CancellationToken ct)
    {
        await using var query = Command(c, tx,
            "SELECT id,wartosc FROM " + Qualified(info.Database, "dk_configs") + " WHERE nazwa=@name");
        BusinessDb.AddWithValue(query.Parameters, "@name", name);
        await using var reader = await query.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct)
            ? (Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture), SqlTextValue.Read(reader, 1).Trim())
            : null;
    }

    private async Task<CalendarPreferences> ReadCalendarPreferences(DbConnection c, DbTransaction tx,
        ConnectionInfo info, string scope, CancellationToken ct)
    {
        var (identity, role) = await WorkspaceIdentity(c, tx, info, scope, ct);
        await WorkspaceSchema(c, tx, info, "dk_planner", ["id"], ct);
        await WorkspaceSchema(c, tx, info, "dk_configs", ["id", "nazwa", "wartosc"], ct);
        var values = new List<string?>();
        // One lookup per key in CalendarKeys order, so values[index] lines up with the indexes
        // passed to Setting.
        foreach (var key in CalendarKeys)
            values.Add((await CalendarRow(c, tx, info, CalendarName(key), ct))?.Value);
        var dayRows = Setting(1, 6, 0, 23);
        // Indexes 1 and 2 are workh_from and workh_to. Both accept 0 to 23 and fall back to 6 and
        // GlobalSearchPerTable.
        var monthRows = Setting(2, GlobalSearchPerTable, 0, 23);
        // A range that is empty or reversed resets both ends, e.g. stored 9 and 9 become 6 and
        // GlobalSearchPerTable.
        if (dayRows >= monthRows) (dayRows, monthRows) = (6, GlobalSearchPerTable);
        // Slot length must be 1 to 60 and defaults to 15. Each flag is true only for a stored 1;
        // any other value falls back to false.
        var grid = new CalendarGrid(
            Setting(0, 15, 1, 60),
            dayRows,
            monthRows,
            Setting(3, 0, 0, 1) == 1,
            Setting(4, 0, 0, 1) == 1,
            Setting(5, 0, 0, 1) == 1,
            Setting(6, 0, 0, 1) == 1);
        // The default view is stored per user and is not part of the revision hash.
        var defaultView = (await CalendarRow(c, tx, info, "calendar_agenda_dk_planner_" + identity.User.Id, ct))?.Value;
        defaultView ??= "agendaWeek";
        // Writing needs role 0 and a passing write-permission check. A failed check lowers
        // writable instead of failing the read.
        var writable = role == 0;
        try
        {
            RequireWritePermission(_schemaConfiguration, info, true);
        }
        catch (ApiException)
        {
            writable = false;
        }
        return new CalendarPreferences(grid, defaultView, CalendarRevision(values), writable, writable);

        // Parses invariant integers. Null, unparsable or out-of-range values all give the
        // fallback.
        int Setting(int index, int fallback, int minimum, int maximum)
            => int.TryParse(values[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                && value >= minimum && value <= maximum ? value : fallback;
    }

    /// <summary>
    /// Runs the preference read inside QueryAsync's connection and transaction.
    /// </summary>
    public Task<CalendarPreferences> WorkspaceCalendarPreferencesAsync(string scope, CancellationToken ct)
        => QueryAsync((connection, transaction, info, token)
            => ReadCalendarPreferences(connection, transaction, info, scope, token), ct);
}
