using System.Data;
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

/// <summary>
/// The read path of the session: one read-only transaction per operation, the signed-in user's
/// role checked once per transaction, the catalogue of the tables an operation names and the
/// module access of every table it touches.
/// </summary>
public sealed partial class DatabaseSession
{
    /// <summary>One role check of the signed-in user, run on the caller's connection.</summary>
    private sealed partial class ApplicationUserCheck
    {
        internal DatabaseSession owner = null!;
        internal DbConnection c = null!;
        internal DbTransaction? tx;
        internal string db = null!;
        internal string userId = null!;
        internal CancellationToken ct;
        internal bool lockForCommit;
    }

    /// <summary>
    /// Runs the operation in a read-only transaction of its own that is always rolled back. With a
    /// signed-in user the transaction carries a read authorization, so the role is looked up once
    /// and the schema memos are shared; branchNavigation asks for the branch profile of the
    /// read-only operator role.
    /// </summary>
    internal async Task<T> ReadAsync<T>(
        Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<T>> operation,
        CancellationToken ct, bool branchNavigation = false)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var info = _connectionInfo ?? throw new ApiException(401, "config_required", "Najpierw skonfiguruj i przetestuj połączenie z bazą.", null);
            // The session's commands are what the SQL log and the developer logs record.
            using var trace = TraceSqlScope();
            await using var connection = SessionConnection();
            await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct);
            await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, true, ct);
            if (_applicationSession is { } session)
            {
                var authorization = new ReadAuthorization { Database = info.Database, User = session.User.Id, BranchNavigation = branchNavigation };
                EnableReadSchemaCache(connection, authorization, info);
                ReadAuthorizations.AddOrUpdate(transaction, authorization);
            }
            try { return await operation(connection, transaction, info, ct); }
            // A read never commits; the rollback takes no token so a cancelled read still ends.
            finally { await transaction.RollbackAsync(CancellationToken.None); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs the operation in a writable transaction of its own that is always rolled back: the
    /// rows of an unsaved invoice are written there so that its scripts and recalculations see
    /// them, and nothing of it stays in the database.
    /// </summary>
    internal async Task<T> RollbackInvoiceDraftAsync<T>(Microsoft.Extensions.Configuration.IConfiguration configuration,
        Func<DbConnection, DbTransaction, ConnectionInfo, CancellationToken, Task<T>> operation, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var info = _connectionInfo ?? throw new ApiException(401, "config_required", "Najpierw skonfiguruj i przetestuj połączenie z bazą.", null);
            RequireWritePermission(configuration, info);
            using var trace = TraceSqlScope();
            await using var connection = SessionConnection();
            await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct);
            await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            try { return await operation(connection, transaction, info, ct); }
            finally { await transaction.RollbackAsync(CancellationToken.None); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The signed-in user must still exist with a valid role; the role is returned. Inside a read
    /// transaction the first check is shared by every later one for the same database and user; a
    /// check before commit (lockForCommit) always reads again.
    /// </summary>
    internal Task<int> RequireBusinessReadIdentityAsync(DbConnection c, DbTransaction? tx, string db,
        string userId, CancellationToken ct, bool lockForCommit = false)
    {
        var check = new ApplicationUserCheck { owner = this, c = c, tx = tx, db = db, userId = userId, ct = ct, lockForCommit = lockForCommit };
        if (lockForCommit || tx is null || !ReadAuthorizations.TryGetValue(tx, out var read)
            || read.Database != db || read.User != userId)
            return check.VerifyApplicationUserAsync(null);
        // A faulted or cancelled lookup is not shared: the next reader tries again.
        if (read.Role is null || read.Role.IsFaulted || read.Role.IsCanceled)
            read.Role = check.VerifyApplicationUserAsync(read);
        return read.Role;
    }

    /// <summary>
    /// Every table an operation reads or writes must lie outside the modules hidden from the
    /// user's profile. A verified check is remembered, so the check before commit repeats it
    /// after module access is read again.
    /// </summary>
    internal Task RequireTableAllowedAsync(string table, CancellationToken ct, bool verified = false)
    {
        ct.ThrowIfCancellationRequested();
        if (verified) CheckModuleTable(table);
        else _moduleAccess.RequireTable(table);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The part of the catalogue an operation needs: the named tables and the alternatives of its
    /// iftableexist conditions, those that exist in the database.
    /// </summary>
    internal static Task<IReadOnlyList<TableInfo>> ReadChildCatalogAsync(DbConnection connection,
        DbTransaction? transaction, string database, IEnumerable<NavigationCondition> conditions,
        IEnumerable<string> tables, CancellationToken ct)
    {
        var names = conditions
            .Where(condition => condition.Name is "iftableexist" or "iftableexists")
            .SelectMany(condition => NavigationConditions.TableAlternatives(condition.Value) ?? [])
            .Concat(tables)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return ReadCatalogAsync(connection, transaction, database, ct, names);
    }

    /// <summary>
    /// The permission context of the signed-in user for navigation conditions, read on the
    /// caller's transaction; the arguments narrow what is read, as CreatePermissionContextAsync says.
    /// </summary>
    internal async Task<NavigationPermissionContext> ReadNavigationPermissionContextAsync(
        DbConnection connection, DbTransaction? transaction, string database, IReadOnlyList<TableInfo> tables,
        string userId, CancellationToken ct, IReadOnlyCollection<NavigationCondition>? requiredConditions = null,
        string? currentTable = null, bool includeMenuPresentation = false, IReadOnlySet<string>? menuColumnTables = null,
        bool includeCatalogViews = false, IReadOnlySet<string>? sourceColumnTables = null)
    {
        if (!long.TryParse(userId, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            throw new ApiException(403, "application_role_changed", "Grupa bieżącego użytkownika zmieniła się. Zaloguj się ponownie.");
        return await CreatePermissionContextAsync(connection, transaction!, database, id, tables, requiredConditions,
            currentTable, sourceColumnTables, includeMenuPresentation, includeCatalogViews, menuColumnTables, ct);
    }

    /// <summary>
    /// Columns of several MySQL tables in one query, keyed by table and then by column name (case
    /// ignored). Tables already in the memo are not read again; with trackColumns the sets read
    /// here are kept in it. A table without columns is missing from the result.
    /// </summary>
    static async Task<Dictionary<string, Dictionary<string, UtilityColumn>>> ReadMySqlUtilityColumnSetsAsync(
        DbConnection connection, DbTransaction? transaction, string database, IReadOnlyList<string> tables,
        CancellationToken ct, Dictionary<(string Database, string Table), Dictionary<string, UtilityColumn>>? memo,
        bool trackColumns = true)
    {
        ct.ThrowIfCancellationRequested();
        var result = new Dictionary<string, Dictionary<string, UtilityColumn>>(StringComparer.Ordinal);
        var missing = new List<string>();
        foreach (var table in tables.Distinct(StringComparer.Ordinal))
            if (memo is not null && memo.TryGetValue((database, table), out var cached)) result[table] = new(cached, StringComparer.OrdinalIgnoreCase);
            else missing.Add(table);
        if (missing.Count == 0) return result;
        await using var command = CreateCommand(connection, transaction,
            "SELECT TABLE_NAME,COLUMN_NAME,DATA_TYPE,IS_NULLABLE,COLUMN_KEY,EXTRA,COLUMN_TYPE FROM INFORMATION_SCHEMA.COLUMNS " +
            "WHERE TABLE_SCHEMA=@database AND BINARY TABLE_SCHEMA=BINARY @database AND TABLE_NAME IN (" +
            string.Join(",", missing.Select((_, index) => "@t" + index)) + ") ORDER BY TABLE_NAME,ORDINAL_POSITION");
        BusinessDb.AddWithValue(command.Parameters, "@database", database);
        for (var index = 0; index < missing.Count; index++) BusinessDb.AddWithValue(command.Parameters, "@t" + index, missing[index]);
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                // TABLE_NAME IN follows the collation; only the exact names asked for count.
                var table = reader.GetString(0);
                if (!missing.Contains(table, StringComparer.Ordinal)) continue;
                if (!result.TryGetValue(table, out var columns)) result[table] = columns = new(StringComparer.OrdinalIgnoreCase);
                var name = reader.GetString(1);
                columns[name] = new(name, reader.GetString(2), reader.GetString(3) == "YES", reader.GetString(4), reader.GetString(5), reader.GetString(6));
            }
        // As in ReadUtilityColumnsAsync, an empty set is never kept, so a missing table is read again next time.
        if (trackColumns && memo is not null)
            foreach (var table in missing)
                if (result.TryGetValue(table, out var columns)) memo[(database, table)] = new(columns, StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// A preview cell: dates become invariant "yyyy-MM-dd HH:mm:ss" text and invalid MySQL dates
    /// (zero dates) null, as the assistant's reads give them; other values pass unchanged.
    /// </summary>
    private static object? FormatCell(object value) => value switch
    {
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        MySqlConnector.MySqlDateTime date when date.IsValidDateTime => date.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        MySqlConnector.MySqlDateTime => null,
        _ => value
    };

    /// <summary>A text column read strictly as UTF-8; NULL gives an empty text.</summary>
    private static string StringOrEmpty(object? value) => SqlTextValue.Value(value);
}
