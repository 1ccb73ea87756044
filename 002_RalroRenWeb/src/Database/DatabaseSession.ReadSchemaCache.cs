/*
 * Provides the schema-related steps of a database session: a compare-and-set update of the
 * galveno_id marker on one attachment, the authorization check that precedes a schema step,
 * relation search input checks, per-user table height reads, and a short-lived primary-key cache
 * for read authorizations. ReadSchemaKeysAsync resolves primary keys in three stages: the
 * transaction's own memo, then the shared ReadSchemaCache that EnableReadSchemaCache attaches,
 * then a single INFORMATION_SCHEMA query for whatever is left. Results found by the query are
 * written back into both stores, so later reads in the same transaction or within the cache's
 * 30-second life skip the query.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>Owner table of the attachments sent to Galveno: the cash documents list.</summary>
    private const string GalvenoTable = "dk_dokumenty_ks";

    /// <summary>
    /// Swaps the Galveno marker on one attachment from an expected previous value to a new one, as a
    /// compare-and-set against the attachment's owning record.
    /// </summary>
    private static async Task ChangeGalvenoMarkerAsync(DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        AttachmentItem item,
        string previous,
        string next,
        CancellationToken ct)
    {
        // The owner is idrec when it is positive and id_rel otherwise. BINARY makes the previous
        // value match byte for byte and case-sensitively, and IFNULL lets a previous value of ""
        // match an unset marker.
        await using var update = Command(c, tx, $"UPDATE {Qualified(info.Database, GalvenoAttachmentTable)} SET galveno_id=@next WHERE id=@id AND rel_type=@table AND (CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END)=@owner AND BINARY IFNULL(galveno_id,'')=BINARY @previous");
        BusinessDb.AddWithValue(update.Parameters, "@id", item.Id);
        BusinessDb.AddWithValue(update.Parameters, "@table", GalvenoTable);
        BusinessDb.AddWithValue(update.Parameters, "@owner", item.RecordId);
        BusinessDb.AddWithValue(update.Parameters, "@previous", previous);
        BusinessDb.AddWithValue(update.Parameters, "@next", next);
        // Any affected-row count other than 1 is treated as a lost race and becomes a 409. This
        // covers a marker that no longer equals previous, a changed owner, or a deleted row.
        if (await update.ExecuteNonQueryAsync(ct) != 1) throw GalvenoAttachmentChanged(item.Id);
    }

    /// <summary>
    /// The 409 carries the attachment id so the client can tell which item to reload.
    /// </summary>
    private static ApiException GalvenoAttachmentChanged(string id) => new(409, "galveno_attachment_changed", $"Załącznik nr {id} zmienił się. Odśwież listę dokumentów.");

    internal async Task AuthorizeSchemaStepAsync(
        DbConnection connection,
        ConnectionInfo info,
        IConfiguration configuration,
        CancellationToken ct,
        ApplicationIdentity? pendingLogin = null,
        DbTransaction? transaction = null,
        IReadOnlyCollection<string>? seedTables = null)
    {
        // The checks run from cheapest to dearest: cancellation, configured write permission, the
        // license write check when a license service is present, and only then database work.
        ct.ThrowIfCancellationRequested();
        RequireWritePermission(configuration, info, true);
        if (_licenses is not null) await _licenses.RequireWriteAsync(ct);
        // A caller-supplied transaction is only reused when it belongs to this connection and runs
        // at ReadCommitted. Any other transaction is rejected before anything is read through it.
        if (transaction != null
            && (!ReferenceEquals(transaction.Connection, connection)
                || transaction.IsolationLevel != IsolationLevel.ReadCommitted))
            throw new InvalidOperationException("Schema defaults require their owning ReadCommitted transaction.");
        await ValidateApplicationLeaseAsync(connection, transaction, ct);
        // A login still in progress takes precedence over the user of the established session.
        var identity = pendingLogin ?? _applicationSession?.User;
        // With no identity, a plain schema step returns without a role check, but a request that
        // would seed tables is refused with 403.
        if (identity is null)
        {
            if (seedTables is not null)
                throw new ApiException(403, "schema_seed_identity_required", "Inicjalizacja danych wymaga uwierzytelnionego konta.");
            return;
        }
        // Inside the caller's transaction, the check runs as part of that transaction.
        if (transaction is not null)
        {
            await AuthorizeAsync(transaction);
            return;
        }
        // Otherwise a private ReadCommitted transaction is opened just for the check.
        var authorization = await BusinessDb.BeginTransactionAsync(
            connection,
            IsolationLevel.ReadCommitted,
            true,
            ct);
        try
        {
            // The transaction is registered in SchemaAuthorizationColumns only for the duration of
            // the check. The finally block removes it even when the check throws.
            SchemaAuthorizationColumns.Add(authorization, new());
            try
            {
                await AuthorizeAsync(authorization);
                // The check only reads, so the private transaction is rolled back. Nothing it did
                // is kept.
                await authorization.RollbackAsync(ct);
            }
            finally { SchemaAuthorizationColumns.Remove(authorization); }
        }
        finally { await authorization.DisposeAsync(); }

        async Task AuthorizeAsync(DbTransaction tx)
        {
            // Schema steps are an administrator's work: the identity must still be a role-0 user
            // of this database, read again before the step, and every table to seed must be open
            // to it.
            var role = await RequireBusinessReadIdentityAsync(connection, tx, info.Database, identity.Id, ct, true);
            if (role != 0)
                throw new ApiException(403, "schema_administrator_required", "Zmiany struktury bazy wymagają konta Administratora.");
            // A null seedTables list means there are no per-table checks.
            foreach (var table in seedTables ?? [])
                await RequireTableAllowedAsync(table, ct);
        }
    }
    /// <summary>
    /// Searches candidate values for a relation field within the caller's read scope; with no
    /// field it lists the relation fields the caller may search.
    /// </summary>
    internal Task<NavigationSearchRelationsResult> SearchRelationsAsync(NavigationItem item, IReadOnlyList<SourceRelationSearch> relations, string field, string? query, string? selected, CancellationToken ct)
    {
        // A null query becomes "", and surrounding whitespace is dropped before the length limit
        // is applied.
        query = query?.Trim() ?? "";
        // The selected value must parse as a signed invariant long: "-12" passes, while "1.5" or
        // "12a" gives a 400.
        if (query.Length > 200
            || (selected is not null && !long.TryParse(selected, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)))
            throw new ApiException(400, "search_relation_value", "Niepoprawna wartość filtra relacji.");
        var table = item.Table;
        // The item's own read conditions and every relation's conditions are merged, and
        // duplicates are removed before the search runs.
        var conditions = NavigationReadRequirements.Conditions(item)
            .Concat(relations.SelectMany(relation => relation.Conditions))
            .Distinct()
            .ToArray();
        return ListNavigationSearchRelationsAsync(conditions, table, item, relations, field, selected, query, ct);
    }

    private static ApiException SettingsActionRestricted()
        => new(403, "settings_action_restricted", "Polecenia ustawień wymagają bieżących uprawnień Administratora i licencji z dostępem do zapisu.");

    internal async Task<SharedDatabaseConnection> SharingConnectionAsync(CancellationToken ct)
    {
        // Connection info and the connection string are read under the session gate, so the
        // request is built from one consistent state.
        await _gate.WaitAsync(ct);
        try
        {
            DbConnectionRequest? request = null;
            if (_connectionInfo is { } info && _connectionString is not null)
            {
                // The password is not kept in ConnectionInfo, so it is taken back out of the
                // stored connection string. When the session has no connection, the request stays
                // null.
                var builder = new MySqlConnector.MySqlConnectionStringBuilder(_connectionString);
                request = new DbConnectionRequest(info.Host, info.Port, info.Database, info.Username, builder.Password, info.SslMode);
            }
            return new SharedDatabaseConnection(_programs?.SelectedId, request);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A key must be exactly 48 ASCII hex digits, in either case.
    /// </summary>
    private static bool ValidShowTableHeightKey(string key) => key is { Length: 48 } && key.All(char.IsAsciiHexDigit);

    public Task<ShowTableHeightSettings> ShowTableHeightsAsync(CancellationToken ct)
        => ReadAsync(async (connection, transaction, info, ct) =>
        {
            // Reading heights requires a logged-in application session and fails with 401
            // otherwise.
            var login = _applicationSession ?? throw new ApiException(
                401, "application_login_required", "Zaloguj się, aby odczytać wysokości tabel.");
            var userId = login.User.Id;
            var context = WorkspaceSettings.Context(info, login, "showtable-heights").Generation;
            var heights = new Dictionary<string, int>(StringComparer.Ordinal);
            var columns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_permopt", ct);
            // Without the access columns on dk_permopt, an empty height map is returned with the
            // context instead of an error.
            if (!HasAccessColumns(columns))
                return new ShowTableHeightSettings(context, heights);
            await using var command = Command(connection, transaction,
                $"SELECT nw_o,nw_i FROM {Qualified(info.Database, "dk_permopt")} " +
                $"WHERE id_u=@user AND nm_o='showtableheight' LIMIT {ShowTableHeightLimit}");
            BusinessDb.AddWithValue(command.Parameters, "@user", userId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var key = LoginText(reader.GetValue(0));
                // Non-numeric heights and heights outside 100 to 1000 are skipped. Keys are stored
                // upper-cased, so rows whose keys differ only in case collapse, and the last row
                // read wins.
                if (ValidShowTableHeightKey(key) && int.TryParse(LoginText(reader.GetValue(1)), out var height) && height is >= 100 and <= 1000)
                    heights[key.ToUpperInvariant()] = height;
            }
            return new ShowTableHeightSettings(context, heights);
        }, ct);

    private static ApiException MissingShowTableHeightStore()
        => new(422, "showtable_height_store", "Baza nie udostępnia tabeli ustawień użytkownika z obsługą zapisu wysokości.") { IsUserNotice = true };

    private void EnableReadSchemaCache(DbConnection connection, ReadAuthorization authorization, ConnectionInfo info)
    {
        // The cache is only used for a MySqlConnector connection that is the session's current
        // one, and only for a role-0 user without branch-limited navigation.
        if (connection is not MySqlConnector.MySqlConnection
            || !ReferenceEquals(info, _connectionInfo)
            || _applicationSession?.User is not { Role: 0 } || _applicationSession.BranchLimitedNavigation) return;
        // An existing cache is kept only while it belongs to the same connection info, matches the
        // current catalog revision and has not expired. Otherwise a new one is created that lives
        // for 30 seconds from now, so a catalog change invalidates it at once.
        var revision = Interlocked.Read(ref _catalogRevision);
        var now = _variableCacheClock.GetUtcNow();
        var cache = _readSchema;
        if (cache is null || !ReferenceEquals(cache.Connection, info) || cache.Revision != revision || cache.Expires <= now)
            _readSchema = cache = new(info, revision, now.AddSeconds(30));
        authorization.Schema = cache;
    }
    private void ClearReadSchemaCache() => _readSchema = null;

    /// <summary>
    /// Another read in a transaction gets the cache only when that transaction is on this
    /// connection, has a registered read authorization carrying a cache, and that cache's database
    /// name equals the requested one.
    /// </summary>
    private static ReadSchemaCache? SharedReadSchema(DbConnection connection, DbTransaction? transaction, string database)
        => transaction is not null && ReferenceEquals(transaction.Connection, connection)
            && ReadAuthorizations.TryGetValue(transaction, out var authorization)
            && authorization.Schema is { } cache && cache.Connection.Database == database ? cache : null;

    private static async Task<Dictionary<string, IReadOnlyList<string>>> ReadSchemaKeysAsync(
        DbConnection connection, DbTransaction transaction, string database,
        IReadOnlyList<string> requested, ReadSchemaCache? cache, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The memo is per transaction and keyed by database and table, and it is only available
        // when the transaction has a registered read authorization.
        Dictionary<(string Database, string Table), IReadOnlyList<string>>? memo =
            ReadAuthorizations.TryGetValue(transaction, out var authorization)
                ? authorization.PrimaryKeys
                : null;
        var keys = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var missing = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Ordinal Distinct means a repeated table name is resolved once. Names differing only in
        // case are looked up separately.
        foreach (var table in requested.Distinct(StringComparer.Ordinal))
        {
            if (memo is not null && memo.TryGetValue((database, table), out var primary))
                keys.Add(table, primary);
            else if (cache is not null && ReadSchemaCache.CanCacheTable(table) && cache.PrimaryKeys.TryGetValue(table, out primary))
            {
                // A cache hit is copied into the memo so the next lookup in this transaction stops
                // at the first stage.
                if (memo is not null) memo[(database, table)] = primary;
                keys.Add(table, primary);
            }
            else missing.Add(table, []);
        }
        // When every table was resolved from the memo or the cache, no query is sent and the trace
        // records a cache hit.
        if (missing.Count == 0)
        {
            using var cacheHit = OperationTrace.Measure("database.showtable-keys-cache-hit");
            return keys;
        }
        using var operation = OperationTrace.Measure("database.showtable-keys");
        var tables = missing.Keys.ToArray();
        // Each missing table gets its own parameter: with three tables these are @table0, @table1
        // and @table2.
        var tableParameters = tables.Select((_, index) => "@table" + index.ToString(
            CultureInfo.InvariantCulture)).ToArray();
        // The plain equality is paired with a BINARY equality, so only an exact, case-sensitive
        // name matches. The returned TABLE_NAME is then always a key already present in missing.
        var tableFilter = string.Join(" OR ", tableParameters.Select(name =>
            $"(TABLE_NAME={name} AND BINARY TABLE_NAME=BINARY {name})"));
        await using var command = CreateCommand(connection, transaction,
            "SELECT TABLE_NAME,COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE " +
            "WHERE TABLE_SCHEMA=@database AND BINARY TABLE_SCHEMA=BINARY @database " +
            "AND CONSTRAINT_NAME='PRIMARY' AND (" + tableFilter + ") ORDER BY TABLE_NAME,ORDINAL_POSITION");
        BusinessDb.AddWithValue(command.Parameters, "@database", database);
        for (var index = 0; index < tables.Length; index++)
            BusinessDb.AddWithValue(command.Parameters, tableParameters[index], tables[index]);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) missing[reader.GetString(0)].Add(reader.GetString(1));
        // A table without a primary key gets an empty list in the result.
        foreach (var (table, columns) in missing)
        {
            var readOnly = columns.AsReadOnly();
            keys.Add(table, readOnly);
            // Empty lists are not memoized, so the table is queried again on its next lookup in
            // this transaction.
            if (columns.Count > 0 && memo is not null)
                memo[(database, table)] = readOnly;
            // The shared cache only takes cacheable tables whose columns it already holds, and
            // stops growing at 512 entries. TryAdd keeps the first list stored for a table.
            if (cache is not null && ReadSchemaCache.CanCacheTable(table) && cache.PrimaryKeys.Count < 512
                && cache.Columns.ContainsKey(table))
                cache.PrimaryKeys.TryAdd(table, readOnly);
        }
        return keys;
    }
}
