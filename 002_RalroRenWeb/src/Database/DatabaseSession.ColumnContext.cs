/*
 * Gathers the database helpers for one session. It resolves user login names for row previews,
 * prepares column contexts, and manages a pooled MySQL or ODBC connection. It also builds and
 * streams filtered contact e-mail exports and resolves module-creator identities and locks. Column
 * contexts are validated and planned before any connection is opened, then handed to ReadAsync.
 * Creator reads and writes resolve a CreatorIdentity on the same connection the operation later
 * uses. Creator writes also hold a MySQL named lock for the duration of the operation.
 */
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Odbc;
using System.Data.Common;
using MySqlConnector;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Columns;
using RalroRen.Web.Creator;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    static async Task<IReadOnlyDictionary<string, string>?> ReadClosureUserNamesAsync(DbConnection connection, DbTransaction transaction, string database, IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<object?>> rows, CancellationToken ct)
    {
        var users = await ReadUtilityColumnsAsync(connection, transaction, database, "dk_users", ct);
        var key = await ReadPrimaryKeyAsync(connection, transaction, database, "dk_users", ct);
        if (!users.TryGetValue("id", out var id) || !IntegerType(id.Type) || key.Count != 1 || key[0] != id.Name ||
            !users.TryGetValue("login", out var login) || !TextType(login.Type) ||
            !users.TryGetValue("status", out var status) || !IntegerType(status.Type)) return null;
        // Column match ignores case, so ID_USER is also found.
        var index = columns.ToList().FindIndex(name => name.Equals("id_user", StringComparison.OrdinalIgnoreCase));
        if (index < 0) return null;
        // Null ids become "", so they share one placeholder entry.
        var ids = rows.Select(row => row[index]?.ToString() ?? "").Distinct(StringComparer.Ordinal).ToArray();
        var names = ids.ToDictionary(value => value, _ => "Nieznany", StringComparer.Ordinal);
        if (ids.Length == 0) return names;
        var parameters = ids.Select((_, number) => "@user" + number).ToArray();
        var sql = $"SELECT {QuoteIdentifier(id.Name)},{QuoteIdentifier(login.Name)} FROM {Qualified(database, "dk_users")} " +
                  $"WHERE {QuoteIdentifier(id.Name)} IN ({string.Join(",", parameters)}) " +
                  $"AND {QuoteIdentifier(status.Name)}>-1 AND {QuoteIdentifier(status.Name)}<10 AND {QuoteIdentifier(login.Name)}<>''";
        await using var command = CreateCommand(connection, transaction, sql);
        for (var number = 0; number < ids.Length; number++)
            BusinessDb.AddWithValue(command.Parameters, parameters[number], ids[number]);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var loginText = LoginText(reader.GetValue(0));
            // Only keys already requested are overwritten, so ids rendered differently by
            // LoginText are left as placeholders.
            if (names.ContainsKey(loginText)) names[loginText] = LoginText(reader.GetValue(1));
        }
        return names;
    }

    /// <summary>
    /// Validates the table, the optional menu origin and the optional settings kind before anything
    /// touches the database. It then picks exactly one source of column definitions: a settings
    /// list, a navigation view, or the prepared table with its views and fallback. The required
    /// navigation conditions and related tables are computed here and passed to WithTableContext
    /// inside a read.
    /// </summary>
    internal Task<T> WithColumnContextAsync<T>(string table,
        ColumnCatalog definitions,
        Func<ColumnContext, CancellationToken, Task<T>> operation,
        CancellationToken ct,
        ColumnNavigationOrigin? origin = null,
        string? settingsKind = null)
    {
        if (string.IsNullOrEmpty(table) || table.Length > 64 ||
            table.Any(char.IsControl))
            throw new ApiException(400, "columns_table_invalid", "Wybierz poprawną tabelę.");
        if (origin is not null && new[] { origin.Module, origin.Menu, origin.Item }
            .Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 200 ||
                value.Any(char.IsControl)))
            throw new ApiException(400, "columns_origin_invalid", "Podaj pełną pozycję menu źródłowego.");
        var settings = settingsKind is null ? null : SettingsDefinition(settingsKind);
        // A settings list must name the same table and cannot be combined with a menu origin.
        if (settings is not null && (settings.Table != table || origin is not null))
            throw new ApiException(400, "columns_origin_invalid", "Lista ustawień nie wskazuje tej tabeli.");
        using var measure = OperationTrace.Measure("columns.source-view");
        var source = origin is null ? null : definitions.NavigationView(origin, table);
        var prepared = settings is null && source is null ? definitions.PrepareTable(table) : null;
        var settingsMetadata = settings is null ? null : definitions.PrepareSettingsMetadata(table, settingsKind!);
        // Settings lists need no navigation conditions; otherwise conditions come from the single
        // source view, or from every prepared view plus the fallback, with duplicates removed.
        var conditions = settings is not null ? Array.Empty<NavigationCondition>() :
            source is not null ? ColumnCatalog.RequiredConditions(source.View).Distinct().ToArray() :
            prepared!.Views.SelectMany(ColumnCatalog.RequiredConditions)
                .Concat(ColumnCatalog.RequiredConditions(prepared.Fallback))
                .Distinct().ToArray();
        var hasAdditionalFields = source?.View.TableMetadata?.AdditionalFields is not null ||
            prepared?.Fallback?.AdditionalFields is not null ||
            (prepared?.Views.Any(view => view.TableMetadata?.AdditionalFields is not null) ?? false);
        // dk_addons is added only when some view or fallback declares additional fields.
        var relatedTables = hasAdditionalFields
            ? new[] { table, "dk_permopt", "dk_users", "dk_addons" }
            : new[] { table, "dk_permopt", "dk_users" };
        // Disposed here so the measured span covers only the preparation, not the database read
        // that follows.
        measure.Dispose();
        return ReadAsync((connection, transaction, info, ct) => WithTableContext(connection, transaction, info, table,
            settings, settingsKind, settingsMetadata, definitions, source, prepared, hasAdditionalFields, conditions, relatedTables,
            operation, ct), ct, false);
    }

    public Task<RowPreview> PreviewConfiguredAsync(string table, int limit, int offset, string? sortColumn,
        bool descending, CancellationToken ct)
    {
        // External read mode hands the request straight to the external source without the local
        // range checks below.
        if (ExternalReadMode)
            return ReadExternalAsync((source, ct) => source.PreviewAsync(table, limit, offset, sortColumn,
                descending, ct), ct);
        if (string.IsNullOrEmpty(table) || table.Length > 64 ||
            table.Any(char.IsControl) ||
            sortColumn is not null && (sortColumn.Length > 64 || sortColumn.Length == 0 ||
                sortColumn.Any(char.IsControl)))
            throw new ApiException(400, "columns_sort_invalid", "Wybierz poprawną kolumnę sortowania.");
        // Accepts pages of 1–200 rows starting at offsets 0–5000.
        if (limit is < 1 or > 200 || offset is < 0 or > 5000)
            throw new ApiException(400, "columns_page_invalid", "Niepoprawny zakres wierszy.");
        return PreviewAsync(table, limit, offset, sortColumn, descending);
    }

    /// <summary>
    /// Prefers the stored SQL Server settings. Otherwise it rebuilds settings from the connection
    /// info, taking the password from the stored MySQL connection string.
    /// </summary>
    DbConnectionRequest SessionSettings(ConnectionInfo info) => _sqlServerSettings ?? new(
        info.Host, info.Port, info.Database, info.Username,
        new MySqlConnectionStringBuilder(_connectionString!).Password, info.SslMode) { Protocol = info.Protocol };

    /// <summary>
    /// Sets up a MySQL pool of 1–4 connections, reset on reuse and closed after 60 idle seconds,
    /// with no lifetime cap. Sessions with SQL Server settings skip the pool.
    /// </summary>
    void CreateSessionPool(string connectionString)
    {
        if (_sqlServerSettings is not null)
            return;
        var builder = new MySqlConnectionStringBuilder(connectionString)
        {
            Pooling = true,
            ConnectionReset = true,
            MinimumPoolSize = 1,
            MaximumPoolSize = 4,
            ConnectionIdleTimeout = 60,
            ConnectionLifeTime = 0
        };
        _sessionDataSource = new MySqlDataSource(builder.ConnectionString);
    }

    /// <summary>
    /// Uses ODBC for SQL Server settings on Windows. Otherwise it takes a pooled connection, falls
    /// back to a fresh MySqlConnection, and throws when there is no connection string.
    /// </summary>
    DbConnection SessionConnection() => _sqlServerSettings is not null && OperatingSystem.IsWindows()
        ? new OdbcConnection(_connectionString)
        : _sessionDataSource?.CreateConnection() ?? new MySqlConnection(_connectionString ??
            throw new InvalidOperationException("No SQL session."));

    /// <summary>
    /// Opens a new connection of this session to its database; the caller disposes it.
    /// </summary>
    async Task<DbConnection> OpenAsync(ConnectionInfo info, CancellationToken ct)
    {
        RequireAvailableConnection();
        var connection = SessionConnection();
        // A connection that fails to open is disposed before the error propagates, so only opened
        // connections reach the caller.
        try { await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct); return connection; }
        catch { await connection.DisposeAsync(); throw; }
    }

    /// <summary>
    /// A null connection info means the session's connection was replaced, reported as 409.
    /// </summary>
    Task<DbConnection> OpenAsync(CancellationToken ct = default) => OpenAsync(_connectionInfo ?? throw new ApiException(409,
        "database_connection_changed", "Połączenie zmieniło się. Wybierz bazę ponownie."), ct);

    async ValueTask DisposeSessionPoolAsync()
    {
        var source = _sessionDataSource;
        // Cleared before disposal so SessionConnection stops handing out connections from a
        // disposed pool.
        _sessionDataSource = null;
        if (source is not null)
            await source.DisposeAsync();
    }

    /// <summary>
    /// Lists users as id, login, first name and surname, ordered by login then id. It returns an
    /// empty list when id or login is missing.
    /// </summary>
    internal async Task<IReadOnlyList<string[]>> ContactExportUsersAsync(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, CancellationToken ct)
    {
        var users = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_users", ct);
        if (!users.ContainsKey("id") || !users.ContainsKey("login")) return [];
        // Missing optional columns are selected as NULL so every row keeps four fields.
        string U(string name) => users.TryGetValue(name, out var column) ? QuoteIdentifier(column.Name) : "NULL";

        await using var command = Command(c, tx,
            "SELECT id,login," + U("imie") + "," + U("nazwisko") +
            " FROM " + Qualified(info.Database, "dk_users") + " ORDER BY login,id LIMIT " +
            (AttachmentRebuildLimit + 1));
        var result = new List<string[]>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (result.Count == AttachmentRebuildLimit) throw new ApiException(422,
                "export_owner_limit", "Lista opiekunów przekracza limit 2000 użytkowników.");
            result.Add([LoginText(reader.GetValue(0)), LoginText(reader.GetValue(1)),
                LoginText(reader.GetValue(2)), LoginText(reader.GetValue(3))]);
        }
        return result;
    }

    /// <summary>
    /// Builds a command either counting or selecting contact e-mails that match the request's
    /// filters; the caller owns and disposes it. Filters must be known keys with non-null values of
    /// at most 256 characters. Blank values are skipped.
    /// </summary>
    async Task<DbCommand> ContactExportQueryAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        SourceExportRequest request, bool count, CancellationToken ct)
    {
        var filters = request.ContactFilters;
        if (filters is null || filters.Count > SourceContactExport.Filters.Count ||
            filters.Any(pair => !SourceContactExport.Filters.ContainsKey(pair.Key) ||
                pair.Value is null || pair.Value.Length > 256))
            throw new ApiException(400, "export_contact_filters", "Niepoprawne filtry eksportu kontaktów.");
        var columns = await WorkspaceSchema(c, tx, info, GoogleContactsTable, ["id", "email"], ct, false);
        // Rows whose e-mail is empty or only spaces are always excluded.
        var where = new List<string> { "NULLIF(TRIM(email),'') IS NOT NULL" };
        var parameters = new List<object?>();
        foreach (var (field, rawValue) in filters)
        {
            var value = rawValue.Trim();
            if (value.Length == 0) continue;
            var column = SourceContactExport.Filters[field];
            if (!columns.TryGetValue(column, out var meta)) throw new ApiException(422,
                "export_contact_field", $"Baza nie ma pola filtra: {column}.");
            // Names follow the parameters list's count, so they line up with the binding loop
            // below.
            var parameter = "@filter" + parameters.Count;
            if (field == "opiekun")
            {
                // NumberStyles.None rejects signs and separators, and zero is refused, so only
                // positive owner ids pass.
                if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var ownerId) ||
                    ownerId <= 0) throw new ApiException(400, "export_contact_owner", "Wybierz poprawnego opiekuna.");
                where.Add(QuoteIdentifier(meta.Name) + "=" + parameter);
                parameters.Add(ownerId);
            }
            else
            {
                where.Add(QuoteIdentifier(meta.Name) + " LIKE " + parameter + " ESCAPE '!'");
                // The escape character is doubled first so later escapes are not doubled again.
                // For example, "50%_a!" becomes "%50!%!_a!!%", a literal substring match.
                parameters.Add("%" + value.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%");
            }
        }
        // Counting skips ORDER BY; the export lists newest ids first.
        var sql = (count ? "SELECT COUNT(*)" : "SELECT email") + " FROM " + Qualified(info.Database, GoogleContactsTable) +
            " WHERE " + string.Join(" AND ", where) + (count ? "" : " ORDER BY id DESC");
        var command = Command(c, tx, sql);
        for (var i = 0; i < parameters.Count; i++) BusinessDb.AddWithValue(command.Parameters, "@filter" + i, parameters[i]);
        return command;
    }

    internal async Task<long> CountContactExportAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        SourceExportRequest request, CancellationToken ct)
    {
        await using var command = await ContactExportQueryAsync(c, tx, info, request, true, ct);
        return Convert.ToInt64(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes all matching e-mails on one line, each followed by ';', then a single CRLF. It uses
    /// UTF-8 with a BOM and leaves the output stream open. It returns the number of e-mails
    /// written.
    /// </summary>
    async Task<long> WriteContactExportAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        SourceExportRequest request, Stream output, Action checkLimit, CancellationToken ct)
    {
        await using var command = await ContactExportQueryAsync(c, tx, info, request, false, ct);
        await using var reader = await command.ExecuteReaderAsync(ct);
        await using var writer = new StreamWriter(output, new UTF8Encoding(true), 65536, true);
        long rows = 0;
        while (await reader.ReadAsync(ct))
        {
            var email = SqlTextValue.Read(reader, 0).Trim();
            if (email.Length == 0) continue;
            // E-mails holding the separator, a quote or a line break are quoted via the CSV
            // helper.
            if (email.IndexOfAny([';', '"', '\r', '\n']) >= 0)
                email = "\"" + SourceExportTemplate.Csv(email) + "\"";
            await writer.WriteAsync(email.AsMemory(), ct);
            await writer.WriteAsync(";".AsMemory(), ct);
            // Called after each e-mail and again after the final flush so the caller can stop an
            // oversized export.
            checkLimit();
            rows++;
        }
        await writer.WriteAsync("\r\n".AsMemory(), ct);
        await writer.FlushAsync(ct);
        checkLimit();
        return rows;
    }

    internal bool CreatorHasScope(string scope) => _applicationSession is not null && _connectionInfo is not null &&
        WorkspaceScope(_connectionInfo) == scope;

    /// <summary>
    /// Builds the creator identity for the current application user. It first requires the
    /// 99_creator menu file and access to dk_creator. A scope different from the current workspace
    /// is rejected with 409.
    /// </summary>
    async Task<CreatorIdentity> CreatorIdentityAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        string? scope, CancellationToken ct)
    {
        if (!ModuleFiles.Exists(Path.Combine(_schemaConfiguration?["MergedModulesPath"] ?? "", "99_creator", "menu.xml")))
            throw new ApiException(404, "creator_missing", "Nie znaleziono źródłowego Kreatora modułów 99_creator.");
        await RequireTableAllowedAsync("dk_creator", ct, true);
        var identity = _applicationSession ?? throw new ApiException(401, "creator_login", "Zaloguj się do aplikacji.");
        if (scope is not null && scope != WorkspaceScope(info))
            throw new ApiException(409, "creator_session", "Sesja zmieniła się. Otwórz kreator ponownie.");
        int role;
        // Reuses the caller's transaction when there is one; otherwise a short repeatable-read
        // transaction is opened just to check the role and then rolled back.
        if (tx is not null) role = await RequireBusinessReadIdentityAsync(c, tx, info.Database, identity.User.Id, ct, false);
        else
        {
            await using var authorization = await BusinessDb.BeginTransactionAsync(c, IsolationLevel.RepeatableRead, true, ct);
            role = await RequireBusinessReadIdentityAsync(c, authorization, info.Database, identity.User.Id, ct, false);
            await authorization.RollbackAsync(ct);
        }
        // The workspace digest is SHA-256 over the lowercased host, port and database, as
        // lowercase hex. Its first 24 characters name the extension database, and role 0 marks an
        // administrator.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CreatorJson.Write(new {
            host = info.Host.ToLowerInvariant(),
            port = info.Port,
            database = info.Database }))))
            .ToLowerInvariant();
        return new CreatorIdentity(WorkspaceScope(info), identity.User.Id, role == 0, "g5_ext_" + digest[..24], digest);
    }

    /// <summary>
    /// Each call resolves the identity on the query's own connection and transaction before running
    /// the operation.
    /// </summary>
    internal Task<T> CreatorReadAsync<T>(string scope,
        Func<DbConnection, DbTransaction?, CreatorIdentity, CancellationToken, Task<T>> operation, CancellationToken ct) =>
        QueryAsync(async (c, tx, info, token) => await operation(c, tx, await CreatorIdentityAsync(c, tx, info, scope, token), token),
            ct);

    /// <summary>
    /// Passes a null scope, so no workspace scope check is made.
    /// </summary>
    internal Task<T> CreatorCatalogReadAsync<T>(
        Func<DbConnection, DbTransaction?, ConnectionInfo, CreatorIdentity, CancellationToken, Task<T>> operation,
        CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
            await operation(c, tx, info, await CreatorIdentityAsync(c, tx, info, null, token), token), ct);

    /// <summary>
    /// Runs a creator change for administrators only. A MySQL named lock, keyed by the extension
    /// database name and held on this connection, serialises concurrent changes. If the lock cannot
    /// be obtained within 10 seconds, the change fails with 409.
    /// </summary>
    internal Task<T> CreatorWriteAsync<T>(IConfiguration cfg, string scope,
        Func<DbConnection, CreatorIdentity, CancellationToken, Task<T>> operation, CancellationToken ct) =>
        MutateAsync(cfg, async (c, tx, info, token) =>
        {
            var identity = await CreatorIdentityAsync(c, null, info, scope, token);
            if (!identity.Administrator) throw new ApiException(403, "creator_permission", "Zmiana wymaga uprawnienia administratora.");
            await using var acquire = Command(c, null, "SELECT GET_LOCK(@lock,10)");
            BusinessDb.AddWithValue(acquire.Parameters, "@lock", identity.Database);
            if (Convert.ToInt32(await acquire.ExecuteScalarAsync(token)) != 1)
                throw new ApiException(409, "creator_busy", "Inna operacja zmienia moduł. Spróbuj ponownie.");
            try { return await operation(c, identity, token); }
            finally
            {
                await using var release = Command(c, null, "SELECT RELEASE_LOCK(@lock)");
                BusinessDb.AddWithValue(release.Parameters, "@lock", identity.Database);
                // Released without the caller's token so a cancelled operation still frees the
                // lock.
                await release.ExecuteScalarAsync(CancellationToken.None);
            }
        }, false, ct);

    public event Action? SessionInvalidated;
}
