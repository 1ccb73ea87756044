/*
 * Validates and applies an "add column" schema step for tables whose names start with dk_ and
 * turns each failure into a Pascal runtime diagnostic. Parse builds a Column with a normalized SQL
 * type, and IsNeededAsync or ApplyAsync then compare it with the live table through
 * IsNeededCoreAsync. ApplyAsync takes the schema migration lock and runs the authorize callback
 * before it checks, alters and checks again.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using MySqlConnector;

namespace RalroRen.Web.Schema;
internal static partial class SourceHistoricalColumnAdd
{
    internal static Column Parse(string table, string field, string type)
    {
        if (!FormCatalog.ValidIdentifier(table) || !table.StartsWith("dk_", StringComparison.OrdinalIgnoreCase) ||
            !FormCatalog.ValidIdentifier(field) || type.Length > 32)
            throw Invalid(table, field, "Niepoprawna tabela, pole lub typ.");
        // Types are matched lowercase, so " VARCHAR(40) " becomes varchar(40). Only int, text,
        // datetime and varchar with a length from 1 to 4096 pass.
        string normalized = type.Trim().ToLowerInvariant();
        if (normalized is "int" or "text" or "datetime") return new(field, normalized);
        int length = SourceSchemaSql.VarcharLength(normalized);
        if (length <= 0 || length > 4096)
            throw Invalid(table, field, "Typ jest poza zakresem historycznego AddColumn.");
        return new(field, "varchar(" + length
            .ToString(CultureInfo.InvariantCulture) + ")");
    }

    /// <summary>
    /// A missing table counts here as "not needed" rather than as an error.
    /// </summary>
    internal static Task<bool> IsNeededAsync(DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, string table,
        Column column, CancellationToken ct)
        => IsNeededCoreAsync(connection, transaction, info, table, column,
            allowMissingTable: true, ct);

    internal static async Task<ModuleSchemaSynchronizationResult>
        ApplyAsync(DbConnection connection, ConnectionInfo info,
        string table, Column column, Func<CancellationToken, Task> authorize,
        CancellationToken ct)
    {
        // The lock is taken before authorization and before the check, so both run while it is
        // held.
        await using var gate = await SchemaMigrationLock.AcquireAsync(
            connection, info.Database, ct);
        await authorize(ct);
        // With allowMissingTable false, a missing table throws instead of returning "current".
        if (!await IsNeededCoreAsync(connection, null, info, table, column,
            allowMissingTable: false, ct)) return new("current", 0, []);
        bool added = true;
        await using (var alter = DatabaseSession.Command(connection, null,
            "ALTER TABLE " + Qualified(info, table) + " ADD COLUMN " +
            DatabaseSession.Identifier(column.Name) + " " +
            column.SqlType + " NULL"))
        {
            // MySQL error 1060 is a duplicate column name: another writer added the column, so the
            // result becomes "current", not a failure.
            try { await alter.ExecuteNonQueryAsync(ct); }
            catch (MySqlException error) when (error.Number == 1060)
            { added = false; }
        }
        // Rereading the columns confirms the ALTER took effect and that an existing column has a
        // compatible type.
        if (await IsNeededCoreAsync(connection, null, info, table, column,
            allowMissingTable: false, ct))
            throw Invalid(table, column.Name,
                "Baza nie potwierdziła dodania kolumny.");
        return added ? new("updated", 1, []) : new("current", 0, []);
    }

    private static async Task<bool> IsNeededCoreAsync(DbConnection connection,
        DbTransaction? transaction, ConnectionInfo info, string table,
        Column column, bool allowMissingTable, CancellationToken ct)
    {
        // The plain comparison uses the column collation, and the BINARY pair also requires an
        // exact case-sensitive match of schema and table name.
        await using (var existsCommand = DatabaseSession.Command(connection,
            transaction, """
            SELECT COALESCE(ENGINE,'') FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_SCHEMA=@database AND TABLE_NAME=@table AND BINARY TABLE_SCHEMA=BINARY @database AND BINARY TABLE_NAME=BINARY @table
            """))
        {
            BusinessDb.AddWithValue(existsCommand.Parameters, "@database",
                info.Database);
            BusinessDb.AddWithValue(existsCommand.Parameters, "@table", table);
            string? engine = await existsCommand.ExecuteScalarAsync(ct) as string;
            // A missing table yields a null engine, which reaches the engine check below when
            // missing tables are not allowed.
            if (engine is null && allowMissingTable) return false;
            if (!BusinessDb.IsTransactionalTable(engine))
                throw Invalid(table, column.Name,
                    "Dodanie kolumny wymaga istniejącej tabeli InnoDB.");
        }

        string qualified = Qualified(info, table);
        // Inside a caller's transaction, the table is read once with no rows before its column
        // list is read.
        if (transaction is not null)
        {
            await using var locked = DatabaseSession.Command(connection, transaction,
                "SELECT 1 FROM " + qualified + " LIMIT 0");
            await locked.ExecuteNonQueryAsync(ct);
        }
        await using var command = DatabaseSession.Command(connection, transaction,
            "SHOW FULL COLUMNS FROM " + qualified);
        await using var reader = await command.ExecuteReaderAsync(ct);
        int field = reader.GetOrdinal("Field"), type = reader.GetOrdinal("Type");
        while (await reader.ReadAsync(ct))
        {
            // Column names match case-insensitively, so an existing "Name" satisfies a requested
            // "name".
            if (!reader.GetString(field)
            .Equals(column.Name, StringComparison.OrdinalIgnoreCase)) continue;
            string actual = reader.GetString(type).ToLowerInvariant();
            // A compatible existing column means nothing is added. Any other type for that name is
            // an error rather than a reason to alter.
            if (Compatible(actual, column.SqlType)) return false;
            throw Invalid(table, column.Name,
                "Istniejący typ różni się od typu wskazanego przez AddColumn.");
        }
        return true;
    }

    /// <summary>
    /// Existing columns may be wider than requested. Requested varchar(50) accepts varchar(100) but
    /// not varchar(20), and text accepts mediumtext or longtext.
    /// </summary>
    private static bool Compatible(string actual, string requested)
        => actual == requested || requested switch
        {
            "int" => IntegerType().IsMatch(actual),
            "text" => actual is "mediumtext" or "longtext",
            _ => SourceSchemaSql.VarcharLength(requested) is var length and > 0 &&
                SourceSchemaSql.VarcharLength(actual) >= length
        };

    /// <summary>
    /// Matches display-width forms such as int(11). A suffix like "int(11) unsigned" fails because
    /// of \z.
    /// </summary>
    [GeneratedRegex(@"\Aint\([0-9]{1,2}\)\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex IntegerType();
    private static string Qualified(ConnectionInfo info, string table)
        => DatabaseSession.Identifier(info.Database) + "." +
            DatabaseSession.Identifier(table);

    private static PascalRuntimeException Invalid(string table, string field,
        string reason)
    {
        // The subject names table.field only when both are valid identifiers and otherwise falls
        // back to "AddColumn".
        string subject = FormCatalog.ValidIdentifier(table) &&
            FormCatalog.ValidIdentifier(field) ? table + "." + field : "AddColumn";
        return new([new PascalDiagnostic("schema_column_add",
            reason + " Obiekt: " + subject + ".")
        { Subject = subject }]);
    }

    internal sealed record Column(string Name, string SqlType);
}
