using System.Data.Common;
using System.Data.Odbc;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Tables and views of the database in name order, as "BASE TABLE" or "VIEW". The schema
    /// name must match byte for byte; with only, just those exact names are returned.
    /// </summary>
    internal static async Task<IReadOnlyList<TableInfo>> ReadCatalogAsync(DbConnection connection, DbTransaction? transaction,
        string database, CancellationToken ct, IReadOnlyCollection<string>? only = null)
    {
        ct.ThrowIfCancellationRequested();
        var odbc = connection is OdbcConnection;
        // SQL Server: tables and views of the dbo schema; ODBC binds the one ? marker by position.
        await using var command = CreateCommand(connection, transaction, odbc
            ? "SELECT o.name, CASE o.type WHEN 'U' THEN 'BASE TABLE' ELSE 'VIEW' END FROM sys.objects o " +
              "WHERE o.schema_id=SCHEMA_ID(N'dbo') AND o.type IN ('U','V') AND o.is_ms_shipped=0 " +
              "AND CONVERT(varbinary(256),DB_NAME())=CONVERT(varbinary(256),?) ORDER BY o.name"
            : "SELECT TABLE_NAME,TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES " +
              "WHERE TABLE_SCHEMA=@database AND BINARY TABLE_SCHEMA=BINARY @database ORDER BY TABLE_NAME");
        BusinessDb.AddWithValue(command.Parameters, "@database", database);
        var wanted = only?.ToHashSet(StringComparer.Ordinal);
        var tables = new List<TableInfo>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var name = reader.GetString(0);
            // System views report their own type; everything else that is not a view counts as a table.
            var kind = reader.GetString(1) == "VIEW" ? "VIEW" : "BASE TABLE";
            if (wanted is null || wanted.Contains(name)) tables.Add(new TableInfo(name, kind));
        }
        return tables;
    }

    /// <summary>Tables and views of the connected database, read in a read transaction.</summary>
    public Task<IReadOnlyList<TableInfo>> GetTablesAsync(CancellationToken ct = default)
        => ReadAsync((connection, transaction, info, token) => ReadCatalogAsync(connection, transaction, info.Database, token), ct);

    /// <summary>Primary key columns of the table in key order; empty when it has none.</summary>
    internal static async Task<IReadOnlyList<string>> ReadPrimaryKeyAsync(DbConnection connection, DbTransaction? transaction,
        string database, string table, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var odbc = connection is OdbcConnection;
        await using var command = CreateCommand(connection, transaction, odbc
            ? "SELECT c.name FROM sys.indexes i JOIN sys.index_columns k ON k.object_id=i.object_id AND k.index_id=i.index_id " +
              "JOIN sys.columns c ON c.object_id=k.object_id AND c.column_id=k.column_id " +
              "WHERE i.is_primary_key=1 AND k.key_ordinal>0 AND CONVERT(varbinary(256),DB_NAME())=CONVERT(varbinary(256),?) " +
              "AND i.object_id=OBJECT_ID(N'dbo.'+QUOTENAME(?)) ORDER BY k.key_ordinal"
            : "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA=@database " +
              "AND BINARY TABLE_SCHEMA=BINARY @database AND TABLE_NAME=@table AND BINARY TABLE_NAME=BINARY @table " +
              "AND CONSTRAINT_NAME='PRIMARY' ORDER BY ORDINAL_POSITION");
        // Under MySQL these bind by name, under ODBC by position: database first, then table.
        BusinessDb.AddWithValue(command.Parameters, "@database", database);
        BusinessDb.AddWithValue(command.Parameters, "@table", table);
        var columns = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) columns.Add(reader.GetString(0));
        return columns;
    }
}
