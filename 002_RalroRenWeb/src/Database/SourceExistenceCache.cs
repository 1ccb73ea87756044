/*
 * Caches the set of table names in one database, together with an optional invoice registry
 * snapshot, for each connection profile, and gives it only to writers whose open connection
 * matches that profile. Bind attaches a cache to a ConnectionInfo in a weak table and leaves it
 * disabled until Initialize builds a snapshot. For returns the cache only when it is enabled,
 * still bound to that same info instance, and the connection's database, server, port and user or
 * authentication agree with the profile. Read returns the snapshot or reloads it from the catalog
 * on the caller's connection and transaction under the lock. Invalidate drops only the snapshot,
 * while Clear also disables the cache until Initialize runs again.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

/// <summary>Retained immutable catalog only inside the source writer that fully initialized it.</summary>
internal sealed class SourceExistenceCache(IConfiguration? configuration)
{
    /// <summary>
    /// The BINARY comparison adds a byte-exact, case-sensitive schema match on top of the
    /// collation-based one; ordering by name makes the row sequence deterministic.
    /// </summary>
    private const string CatalogSql = "SELECT TABLE_NAME,TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES " +
        "WHERE TABLE_SCHEMA=@database AND BINARY TABLE_SCHEMA=BINARY @database ORDER BY TABLE_NAME";
    /// <summary>
    /// Weak keys let an entry live only as long as its ConnectionInfo; ConditionalWeakTable.Add
    /// throws when the same info is bound twice.
    /// </summary>
    private static readonly ConditionalWeakTable<ConnectionInfo, SourceExistenceCache> Connections = new();
    private readonly object _gate = new();
    private Snapshot? _snapshot;
    /// <summary>
    /// For honours the cache only while _enabled is set and _identity is the same instance it is
    /// asked about.
    /// </summary>
    private bool _enabled;
    private ConnectionInfo? _identity;

    internal static void Bind(ConnectionInfo info, SourceExistenceCache cache)
    {
        // A lock prevents a failed initialization epoch from being published after its writer returns.
        lock (cache._gate)
        {
            cache._identity = info;
            cache._enabled = false;
            cache._snapshot = null;
        }
        // The table entry is added after the reset, so the cache is already disabled when For can
        // first find it.
        Connections.Add(info, cache);
    }

    internal static SourceExistenceCache? For(ConnectionInfo info, DbConnection connection,
        DbTransaction? transaction)
    {
        // The database name is compared case-sensitively, and a transaction that belongs to
        // another connection disqualifies the pair.
        if (!Connections.TryGetValue(info, out var cache) || !cache.Owns(info)
            || connection.State != System.Data.ConnectionState.Open
            || transaction is not null && !ReferenceEquals(transaction.Connection, connection)
            || !connection.Database.Equals(info.Database, StringComparison.Ordinal))
            return null;
        if (connection is System.Data.Odbc.OdbcConnection && OperatingSystem.IsWindows())
        {
            // Windows ODBC keeps the exact server name and authentication inside the connection
            // string; never fall back to MySQL-shaped properties or publish another operation's
            // snapshot through this write-owned connection.
            var parsed = new System.Data.Odbc.OdbcConnectionStringBuilder(connection.ConnectionString);
            // Only the server part of a named-instance host is kept, so host db01\SQL on port 1433
            // must appear in the connection string as tcp:db01,1433, compared ignoring case.
            var endpoint = info.Host.Split('\\')[0];
            // A Username of Windows requires Trusted_Connection set to Yes; any other user name
            // must match UID exactly.
            if (info.Protocol != "MSSQL" ||
                !string.Equals(parsed["Server"] as string,
                    "tcp:" + endpoint + "," + info.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StringComparison.OrdinalIgnoreCase) ||
                (info.Username == "Windows"
                    ? !parsed.TryGetValue("Trusted_Connection", out var trusted) ||
                      !Equals(trusted, "Yes")
                    : !parsed.TryGetValue("UID", out var uid) || !Equals(uid, info.Username)))
                return null;
            return cache;
        }

        // Every other connection is parsed as a MySQL connection string; the server is compared
        // ignoring case, while port and user must match exactly.
        var builder = new MySqlConnector.MySqlConnectionStringBuilder(connection.ConnectionString);
        if (!builder.Server.Equals(info.Host, StringComparison.OrdinalIgnoreCase)
            || builder.Port != info.Port || !builder.UserID.Equals(info.Username, StringComparison.Ordinal))
            return null;
        return cache;
    }

    private bool Owns(ConnectionInfo info)
    {
        // Requiring the same instance means a cache bound again to a different info no longer
        // serves the previous one.
        lock (_gate) return _enabled && ReferenceEquals(_identity, info);
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _enabled = false;
            _snapshot = null;
        }
    }

    // Peer writers remove only the reusable catalog; the consumer's own epoch disables it.
    internal void Invalidate()
    {
        lock (_gate) _snapshot = null;
    }

    internal void Initialize(IEnumerable<TableInfo> tables,
        CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Build runs inside the lock so Clear cannot interleave; if it throws, neither the
            // snapshot nor the enabled flag changes.
            var snapshot = Build(tables, ct);
            _snapshot = snapshot;
            _enabled = true;
        }
    }

    internal Snapshot Read(DbConnection connection, DbTransaction? transaction,
        string database, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // The database argument matters only on a reload; a cached snapshot is returned as it
            // is.
            if (_snapshot is not null) return _snapshot;
            using var cmd = DatabaseSession.Command(connection, transaction, CatalogSql);
            BusinessDb.AddWithValue(cmd.Parameters, "@database", database);
            var items = new List<TableInfo>();
            // Existing-table catalog reads must remain in the same source-write transaction.
            using var reader = cmd.ExecuteReaderAsync(ct).GetAwaiter().GetResult();
            // The async calls are blocked on because the lock cannot contain an await.
            while (reader.ReadAsync(ct).GetAwaiter().GetResult())
            {
                // At most 100000 rows are accepted; the 100001st row throws before it is stored.
                if (items.Count >= 100000)
                    throw new ApiException(422, "source_catalog_limit",
                        "Katalog tabel przekracza obsługiwany zakres.");
                items.Add(new(reader.GetString(0), reader.GetString(1)));
            }
            return _snapshot = Build(items, ct);
        }
    }

    /// <summary>
    /// Reads the same catalog asynchronously without touching the cache, so the result can be
    /// passed to Initialize.
    /// </summary>
    internal static async Task<IReadOnlyList<TableInfo>> LoadTablesAsync(DbConnection connection,
        DbTransaction? transaction, string database, CancellationToken ct)
    {
        await using var cmd = DatabaseSession.Command(connection, transaction, CatalogSql);
        BusinessDb.AddWithValue(cmd.Parameters, "@database", database);
        var items = new List<TableInfo>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (items.Count >= 100000)
                throw new ApiException(422, "source_catalog_limit",
                    "Katalog tabel przekracza obsługiwany zakres.");
            items.Add(new(reader.GetString(0), reader.GetString(1)));
        }
        return items;
    }

    private Snapshot Build(IEnumerable<TableInfo> tables, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Names are case-insensitive, so tables that differ only in case count as one entry, and
        // the 100000 limit counts distinct names.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in tables)
        {
            if (names.Count >= 100000)
                throw new ApiException(422, "source_catalog_limit",
                    "Katalog tabel przekracza obsługiwany zakres.");
            names.Add(table.Name);
        }
        // The registry is read only when a configuration was supplied; otherwise Registry is null.
        return new(names, configuration is null
            ? null : InvoiceModuleAvailability.ReadRegistry(configuration, ct));
    }

    internal sealed record Snapshot(HashSet<string> Tables,
        InvoiceModuleAvailability.RegistrySnapshot? Registry);
}
