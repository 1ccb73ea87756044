/*
 * Checks XML-defined joined relations and invoice product rows against the live MariaDB/MySQL
 * schema and data, and manages the KSeF XML attachment and invoice-status refresh paths.
 * RequireJoinedSchemaAsync is the shared gate: the relation and invoice-row checks first bind the
 * relation with BindJoinedRelationAsync, then pass it here so missing tables, missing or ambiguous
 * fields and unsupported parent-key types fail with a 422 before any data query runs. Every method
 * works inside the caller's connection and transaction, and the FOR UPDATE reads keep the checked
 * rows locked until that transaction ends.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Collections.Concurrent;
using Base = RalroRen.Web.Database.Providers.BusinessDb;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Licensing;
using Microsoft.Extensions.Configuration;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
/// <summary>
/// Returns a possibly rewritten copy of the query, never the input mutated; the Predicate and
/// Parameters are the only members it changes.
/// </summary>
internal async Task<SourceJoinedRelation> RequireJoinedSchemaAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, SourceJoinedRelation query, CancellationToken ct)
{var (schemas, missing) = (new Dictionary<string, Dictionary<string, UtilityColumn>>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.Ordinal));
    // Only the relation's own Table is checked as the primary table; the other joined tables are
    // checked as secondary. Priming loads all tables' columns before the per-table reads below.
    foreach (var table in query.Tables) await RequireTableAllowedAsync(table, ct, table.Equals(query.Table, StringComparison.OrdinalIgnoreCase)); await PrimeSourceColumnsAsync(c, tx, info.Database, query.Tables, ct);
    foreach (var table in query.Tables)
    {
        // A table with no columns is treated as missing, so an absent table and absent fields both
        // surface as the same 422 code with different messages.
        var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, table, ct); schemas[table] = columns; var referenced = query.Fields.Where(f => f.Item1 == table && !columns.ContainsKey(f.Item2)).Select(f => f.Item2).Distinct().ToArray();
        if (columns.Count == 0 || referenced.Length > 0) throw new ApiException(422, "child_schema_unsupported", columns.Count == 0 ? "Brakuje tabeli wymaganej przez powiązanie XML: " + table : "Brakuje pól wymaganych przez powiązanie XML: " + string.Join(", ", referenced.Select(f => table + "." + f)));
        foreach (var link in query.ParentComparisons.Where(f => f.Table == table))
        {
            var type = columns[link.Field].Type;
            // Numeric parent keys need no extra handling and keep their original comparison.
            if (ChildRelationNumberType(type)) continue;
            if (link.TextParameter is not null && type is "varchar" or "char")
            {
                // For text keys, the plain equality is kept and a byte-wise comparison is added,
                // so the match becomes case- and collation-exact. The replace only fires when the
                // predicate contains exactly "(col = param)"; otherwise the predicate is left as
                // it was, but the parameter is still recorded for conversion.
                missing.Add(link.TextParameter); var exact = link.ColumnSql + " = " + link.TextParameter;
                query = query with { Predicate = query.Predicate.Replace("(" + exact + ")", $"({exact} AND CAST(CONVERT({link.ColumnSql} USING utf8mb4) AS BINARY) = CAST({link.TextParameter} AS BINARY))", StringComparison.Ordinal) }; continue;
            }
            // The partial FROM/WHERE text is recorded for error diagnostics before throwing,
            // because the projection is not built yet.
            ErrorSqlCapture.Plan("MariaDB/MySQL", $"FROM {Qualified(info.Database, query.Table)}{query.Joins} WHERE ({query.Predicate})", $"Nie wykonano zapytania relacji XML: pole {table}.{link.Field} ma nieobsługiwany typ {type}. Fragment FROM/WHERE; projekcja i dalsze filtry nie zostały jeszcze przygotowane.");
            throw new ApiException(422, "child_schema_unsupported", $"Powiązanie :id: wskazuje pole {table}.{link.Field} o typie {type}; wymagany jest typ liczbowy albo jawne porównanie tekstowego identyfikatora w XML. Zmiana typu kolumny wymaga osobnej migracji.");
        }
    }
    // Fields written without a table prefix must resolve to exactly one scope. FromScopes maps a
    // scope key to its table name, and that key is what the ambiguity message lists.
    foreach (var field in query.UnqualifiedFields)
    {
        var owners = query.FromScopes.Where(scope => schemas[scope.Value].ContainsKey(field)).Select(scope => scope.Key).ToArray(); if (owners.Length == 0) throw new ApiException(422, "child_schema_unsupported", "Brakuje pola w tabelach zapytania XML: " + field);
        if (owners.Length > 1) throw new ApiException(422, "child_field_ambiguous", "Pole zapytania XML wymaga prefiksu tabeli: " + field + " (" + string.Join(", ", owners) + ").");
    }
    // Parameters used in the added binary comparisons are turned into invariant strings when they
    // hold formattable values; for example, the integer 42 becomes "42" so CAST(... AS BINARY)
    // compares text bytes. Other parameters pass through unchanged.
    return missing.Count == 0 ? query : query with { Parameters = query.Parameters.Select(parameter => !missing.Contains(parameter.Name) || parameter.Value is not IFormattable text ? parameter : (parameter.Name, (object)text.ToString(null, CultureInfo.InvariantCulture))).ToArray() };
}

/// <summary>
/// Throws when childId is not reachable from the parent through the full XML relation predicate; it
/// returns nothing on success.
/// </summary>
internal async Task RequireJoinedChildAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, SourceJoinedRelation query, string parentId, string childId, CancellationToken ct, string? parentTable = null, IReadOnlyDictionary<string, string>? parentValues = null, string? nativeParentId = null, long? privateDraftRelation = null, string? invoicePosition = null)
{
    query = await BindJoinedRelationAsync(c, tx, info, query, parentTable ?? query.Table, parentId, ct, parentValues, privateDraftRelation, nativeParentId);
    query = await RequireJoinedSchemaAsync(c, tx, info, query, ct);
    // invoicePosition has three cases: null means no position filter, an empty string requires
    // that no dk_faktury_pr row joins, and any other value must equal that position's id.
    string invoiceScope = invoicePosition is null ? "" : invoicePosition.Length == 0 ? " AND `dk_faktury_pr`.`id` IS NULL" : " AND `dk_faktury_pr`.`id`=@invoicePosition";
    await using var command = Command(c, tx, $"SELECT {Identifier(query.Table)}.`id` FROM {Qualified(info.Database, query.Table)}{query.Joins} WHERE ({query.Predicate}) AND {Identifier(query.Table)}.`id`=@child{invoiceScope} LIMIT 1");
    // @parent takes the first value present: the private draft relation formatted invariantly,
    // then nativeParentId, then parentId.
    command.Parameters.AddWithValue("@parent", privateDraftRelation?.ToString(CultureInfo.InvariantCulture) ?? nativeParentId ?? parentId); command.Parameters.AddWithValue("@child", childId); if (invoicePosition is { Length: > 0 }) command.Parameters.AddWithValue("@invoicePosition", invoicePosition); foreach (var (name, value) in query.Parameters) command.Parameters.AddWithValue(name, value);
    // A failure with a position filter is reported through SourceInvoiceProductRows.Invalid()
    // instead of the generic 404.
    if (await command.ExecuteScalarAsync(ct) is null) throw invoicePosition is null ? new ApiException(404, "child_record_scope", "Rekord nie należy do wybranego dokumentu według pełnego warunku XML.") : SourceInvoiceProductRows.Invalid();
}

/// <summary>
/// Every given (invoice, position) pair must fall inside the bound relation, and the matching rows
/// stay locked for the rest of the transaction.
/// </summary>
internal async Task RequireInvoiceProductRowsAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, LegacyParentLink link, string parentId, IReadOnlyDictionary<string, string>? parentValues, string? nativeParentId, IReadOnlyList<SourceListRow> rows, CancellationToken ct)
{
    var query = await BindJoinedRelationAsync(connection, transaction, info, link.Query, link.ParentTable, parentId, ct, parentValues, nativeParentId: nativeParentId); query = await RequireJoinedSchemaAsync(connection, transaction, info, query, ct);
    // For two rows this builds "(@invoice0,@position0),(@invoice1,@position1)", a row-value IN
    // list matched against the joined ids.
    var valuePairs = string.Join(',', rows.Select((_, index) => $"(@invoice{index},@position{index})"));
    // Ordering by position id makes the FOR UPDATE locks be taken in a fixed order.
    await using var command = Command(connection, transaction, $"SELECT `dk_faktury`.`id`,`dk_faktury_pr`.`id` FROM {Qualified(info.Database, query.Table)}{query.Joins} WHERE ({query.Predicate}) AND (`dk_faktury`.`id`,`dk_faktury_pr`.`id`) IN ({valuePairs}) ORDER BY `dk_faktury_pr`.`id` FOR UPDATE");
    command.Parameters.AddWithValue("@parent", nativeParentId ?? parentId);
    foreach (var (name, value) in query.Parameters) command.Parameters.AddWithValue(name, value);
    for (var i = 0; i < rows.Count; i++) { command.Parameters.AddWithValue("@invoice" + i, rows[i].PhysicalId); command.Parameters.AddWithValue("@position" + i, rows[i].NativeId); }
    var remaining = rows.ToHashSet();
    await using var reader = await command.ExecuteReaderAsync(ct);
    while (await reader.ReadAsync(ct)) remaining.Remove(new(reader.GetInt64(0).ToString(CultureInfo.InvariantCulture), reader.GetInt64(1).ToString(CultureInfo.InvariantCulture)));
    // Any row left over was not found in the relation, and the whole batch is rejected.
    if (remaining.Count != 0) throw SourceInvoiceProductRows.Invalid();
}

/// <summary>
/// Stores the KSeF XML for an invoice. An identical active copy is left untouched, a differing one
/// is replaced, and when none exists the XML is added.
/// </summary>
internal async Task SaveExistingKsefXmlAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, FormCatalog catalog, AttachmentFtp ftp, AttachmentScope scope, XmlForm form, string invoiceId, string number, byte[] bytes, bool digestMatches, CancellationToken ct)
{
    var target = new AttachmentTarget(form.Module, form.Key, invoiceId, null);
    var fileName = invoiceId + "-" + number + ".xml";
    AttachmentItem? existing = null;
    await using (var query = AttachmentQuery(c, tx, info, target, form, null, false, null, null, false, true))
    {
        // The lookup matches case-sensitively on the full "id-number.xml" name or the short
        // "number.xml" name. LIMIT 2 is enough to detect duplicates, and FOR UPDATE locks the
        // existing row during the replacement.
        query.CommandText += " AND (BINARY adres=BINARY @file OR BINARY nazwa IN (BINARY @file, BINARY @short)) ORDER BY id LIMIT 2 FOR UPDATE";
        query.Parameters.AddWithValue("@file", fileName);
        query.Parameters.AddWithValue("@short", number + ".xml");
        await using var reader = await query.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct)) existing = AttachmentRow(reader);
        if (await reader.ReadAsync(ct)) throw new ApiException(409, "attachment_ksef_ambiguous", "Znaleziono kilka aktywnych kopii XML z tym numerem KSeF.");
    }
    if (existing is not null)
    {
        // The stored bytes are downloaded only when the caller's digest and the size both already
        // agree; an exact byte match then returns without any change.
        if (digestMatches && existing.Size == bytes.Length)
        {
            try
            {
                // Missing stored data or a size mismatch is not fatal; it falls through to
                // replacing the attachment.
                var current = await DownloadAttachmentInTransactionAsync(catalog, ftp, existing.Id, new AttachmentOperationRequest(scope, target), c, tx, info, ct, false);
                if (current.Bytes.AsSpan().SequenceEqual(bytes)) return;
            }
            catch (ApiException error) when (error.Code is "attachment_data_missing" or "attachment_size")
            {
            }
        }
        // Replacing requires permission level 3 on the existing attachment; the old copy is
        // unlinked before the new one is added.
        if (!await CheckPascalPermissionAsync(c, tx, info, 3, GalvenoAttachmentTable, existing.Id, ct)) throw new ApiException(403, "source_ksef_replace_forbidden", "Brak uprawnień do zastąpienia istniejącego załącznika.");
        await UnlinkAttachmentInTransactionAsync(catalog, existing.Id, new AttachmentOperationRequest(scope, target), c, tx, info, ct, null);
    }
    await AddKsefXmlAsync(c, tx, info, catalog, ftp, scope, form, invoiceId, number, bytes, ct);
}

/// <summary>
/// Runs the given operation in a ReadCommitted mutation only for the 04_faktury module on
/// dk_faktury. In every other case, including unavailable prerequisites, it returns the supplied
/// absent result; commitWhen is passed through to MutateAsync.
/// </summary>
internal Task<ModuleLifecycleResult> RefreshInvoiceStatusesAsync(IConfiguration configuration, NavigationItem definition, Func<DbConnection, DbTransaction, ConnectionInfo, ApplicationLoginResult, CancellationToken, Task<ModuleLifecycleResult>> operation, Func<bool> commitWhen, ModuleLifecycleResult absent, CancellationToken ct)
{
    if (definition.Module != "04_faktury" || definition.Table != "dk_faktury") return Task.FromResult(absent);
    return MutateAsync<ModuleLifecycleResult>(configuration, async (connection, transaction, info, token) =>
    {
        // The check needs a logged-in application user, because permissions are read for that
        // user's id.
        var application = _applicationSession ?? throw new ApiException(401, "navigation_login_required", "Zaloguj się do aplikacji.");
        var tables = await ReadChildCatalogAsync(connection, transaction, info.Database, definition.Conditions, ["dk_faktury", "dk_faktury_ksef", "dk_extdb"], token);
        // If any of the three required tables is missing, the refresh is skipped quietly instead
        // of failing.
        if (!new[] { "dk_faktury", "dk_faktury_ksef", "dk_extdb" }.All(name => tables.Any(table => table.Name == name))) return absent;
        var permissions = await ReadNavigationPermissionContextAsync(connection, transaction, info.Database, tables, application.User.Id, token, definition.Conditions, definition.Table, false, null, false, null);
        // A missing license service, an unsupported item or a navigation-condition rejection all
        // result in absent.
        if (_licenses is null || !definition.Supported || NavigationConditions.Rejection(definition.Conditions, await _licenses.StatusAsync(token, false), permissions) is not null) return absent;
        await RequireTableAllowedAsync("dk_faktury", token, true);
        await using var profile = connection.CreateCommand();
        profile.Transaction = transaction;
        // The operation runs only when dk_extdb has at least one row with status=1 and ftyp=10; a
        // count of zero returns absent.
        profile.CommandText = "SELECT COUNT(*) FROM dk_extdb WHERE status=1 AND ftyp=10";
        return Convert.ToInt32(await profile.ExecuteScalarAsync(token)) == 0 ? absent : await operation(connection, transaction, info, application, token);
    }, true, ct, IsolationLevel.ReadCommitted, commitWhen, null, null, null);
}

    /// <summary>
    /// Runs the authorized list script inside a read transaction, passing the session's form scope
    /// check and the caller's execute callback through.
    /// </summary>
    internal Task<T> LabelReadAsync<T>(NavigationItem list, NavigationContextAction action, IReadOnlyList<string> ids, IReadOnlyList<SourceListRow>? sourceRows, IReadOnlyDictionary<string, NavigationPanelValue>? panels, FormSessionScope expected, Func<DbConnection, DbTransaction, ConnectionInfo, FormSessionScope, CancellationToken, Task<T>> execute, CancellationToken ct) => ReadAsync((c, tx, info, token) =>
        AuthorizedListScriptAsync(c, tx!, info, list, action, ids, panels, expected, execute, token), ct, false);
}
