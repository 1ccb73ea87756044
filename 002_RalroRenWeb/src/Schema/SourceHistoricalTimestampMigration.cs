/*
 * Converts the add_time and modyf_time columns of two fixed tables from integer Unix timestamps to
 * DATETIME, keeping the original values in add_time2 and modyf_time2. ReadAsync classifies the
 * current column shape into a Plan: untouched legacy integers, a half-finished pending stage
 * recognised by the column comment, or the finished form with copies. ApplyAsync holds a schema
 * migration lock and rereads the plan. For legacy tables it validates indexes and values, renames
 * the integers into BIGINT copies and adds DATETIME columns filled by an expression default, then
 * checks every copied value converted and restates the columns as plain DATETIME. Authorization is
 * rechecked before each structural change, and an existing pending stage skips straight to the
 * check.
 */
using System.Data.Common;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Schema;

internal static class SourceHistoricalTimestampMigration
{
    /// <summary>
    /// Set as the comment of both new DATETIME columns while their default still derives from the
    /// copy; ReadAsync treats its presence as the pending stage.
    /// </summary>
    private const string Marker = "G5 legacy Unix timestamp migration v1";

    internal static bool IsTarget(string table) =>
        table.Equals("dk_oprogr", StringComparison.OrdinalIgnoreCase) ||
        table.Equals("dk_rej_urzadzen", StringComparison.OrdinalIgnoreCase);

    internal static async Task<Plan> ReadAsync(
        DbConnection connection,
        DbTransaction? transaction,
        ConnectionInfo info,
        string table,
        CancellationToken ct)
    {
        if (!IsTarget(table))
            throw Invalid(table, "Tabela jest poza zakresem migracji znaczników czasu.");

        // Keyed case-insensitively; only the four names in the query can appear, so each lookup
        // below is null when that column is absent.
        var columns = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
        await using (var command = DatabaseSession.Command(connection, transaction,
                     """
                     SELECT COLUMN_NAME, DATA_TYPE, COLUMN_TYPE, COLUMN_DEFAULT, EXTRA, COLUMN_COMMENT
                     FROM INFORMATION_SCHEMA.COLUMNS
                     WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND COLUMN_NAME IN ('add_time','modyf_time','add_time2','modyf_time2')
                     """))
        {
            BusinessDb.AddWithValue(command.Parameters, "@db", info.Database);
            BusinessDb.AddWithValue(command.Parameters, "@table", table);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                columns.Add(reader.GetString(0), new Column(reader.GetString(1), reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetString(4), reader.GetString(5)));
        }
        var add = columns.GetValueOrDefault("add_time");
        var modify = columns.GetValueOrDefault("modyf_time");
        var addCopy = columns.GetValueOrDefault("add_time2");
        var modifyCopy = columns.GetValueOrDefault("modyf_time2");
        // Either marker means the first ALTER already ran, so both columns must be pending and
        // both copies BIGINT as that ALTER makes them; a partial match is refused rather than
        // guessed.
        if (add?.Comment == Marker || modify?.Comment == Marker)
        {
            if (!(IsPending(add, "add_time2") && IsPending(modify, "modyf_time2") &&
                  addCopy?.Type == "bigint" && modifyCopy?.Type == "bigint"))
                throw Invalid(table, "Niespójny etap wznowienia migracji znaczników czasu.");
            return new Plan(true, true);
        }
        // A missing or non-int add_time is already converted or unrelated; with no copies,
        // Plan(false) leaves HasCopies false, which ApplyAsync refuses.
        if (add?.Type != "int")
        {
            if (addCopy is null && modifyCopy is null)
                return new Plan(false);
            // The finished form is both columns DATETIME with integer copies; Plan(true) is then
            // reported by ApplyAsync as current.
            var canonical = add?.Type == "datetime" && modify?.Type == "datetime" &&
                addCopy?.Type is "int" or "bigint" && modifyCopy?.Type is "int" or "bigint";
            // Existing copies without an already converted pair are historical residue.
            // Never infer a resume marker from type shape alone.
            return canonical ? new Plan(true) : throw Invalid(table, "Istnieją niekompletne kopie lub daty po wcześniejszej migracji.");
        }
        // Here add_time is int, so it is not null; modyf_time may be int or bigint, neither may
        // carry extra attributes, a comment or zerofill, and no copy may exist yet.
        if ((addCopy is not null || modifyCopy is not null ||
             modify?.Type is not ("int" or "bigint")) ||
            !IsOrdinaryInteger(add) || !IsOrdinaryInteger(modify!))
            throw Invalid(table, "Typ, właściwości lub istniejące kopie znaczników czasu wymagają osobnej migracji.");
        // Signedness is kept per column so each BIGINT copy can hold every value of its source.
        return new Plan(false, false, true, add.Unsigned, modify!.Unsigned);
    }

    internal static async Task<ModuleSchemaSynchronizationResult> ApplyAsync(
        DbConnection connection, ConnectionInfo info, string table,
        Func<CancellationToken, Task> authorize, CancellationToken ct)
    {
        // The lock lives until the method returns, and the plan is read only after acquiring it,
        // so the shape checked is the shape altered.
        await using var gate = await SchemaMigrationLock.AcquireAsync(connection, info.Database, ct);
        await authorize(ct);
        var plan = await ReadAsync(connection, null, info, table, ct);
        // A finished table is reported as current with zero changes; any other shape needing no
        // migration has no copies and is refused.
        if (!plan.NeedsMigration)
            return plan.HasCopies
                ? new ModuleSchemaSynchronizationResult("current", 0, [], null)
                : throw Invalid(table, "Struktura zmieniła się przed migracją znaczników czasu.");
        var qualified = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
        await RequireInnoDbAsync(connection, info, table, ct);
        var changed = 0;
        if (plan.Legacy)
        {
            await ValidateLegacyAsync(connection, null, info, table, ct);
            await authorize(ct);
            // One statement renames both integers into BIGINT copies and adds both DATETIME
            // columns; the expression default fills existing rows with FROM_UNIXTIME of the copy,
            // and the marker comment lets a later run find this stage.
            await using (var ddl = DatabaseSession.Command(connection, null,
                         $"ALTER TABLE {qualified} " +
                         $"CHANGE COLUMN add_time add_time2 {BackupType(plan.AddUnsigned)}, " +
                         $"CHANGE COLUMN modyf_time modyf_time2 {BackupType(plan.ModifyUnsigned)}, " +
                         $"ADD COLUMN add_time DATETIME NULL DEFAULT (FROM_UNIXTIME(add_time2)) COMMENT '{Marker}', " +
                         $"ADD COLUMN modyf_time DATETIME NULL DEFAULT (FROM_UNIXTIME(modyf_time2)) COMMENT '{Marker}'"))
                await ddl.ExecuteNonQueryAsync(ct);
            changed++;
            var converted = await ReadAsync(connection, null, info, table, ct);
            // The re-read must see the exact pending shape, defaults included, before any row is
            // checked.
            if (!converted.Pending)
                throw Invalid(table, "Baza nie potwierdziła obu kopii i dat po zmianie struktury.");
        }
        // Finds any row whose copy holds a value but whose date stayed NULL; a single such row
        // stops the migration before the defaults are removed.
        await using (var ddl = DatabaseSession.Command(connection, null,
                     $"SELECT 1 FROM {qualified}\n" +
                     "WHERE (add_time2 IS NOT NULL AND add_time IS NULL)\n" +
                     "    OR (modyf_time2 IS NOT NULL AND modyf_time IS NULL) LIMIT 1"))
            if (await ddl.ExecuteScalarAsync(ct) is not null)
                throw Invalid(table, "Co najmniej jeden znacznik czasu zachowano w kopii, ale nie przeliczono go na datę.");
        await authorize(ct);
        // Restating both columns as plain DATETIME NULL drops the expression default and marker
        // comment; the re-read below must then classify the table as finished.
        await using (var ddl = DatabaseSession.Command(connection, null,
                     $"ALTER TABLE {qualified} MODIFY COLUMN add_time DATETIME NULL, MODIFY COLUMN modyf_time DATETIME NULL"))
            await ddl.ExecuteNonQueryAsync(ct);
        var after = await ReadAsync(connection, null, info, table, ct);
        if (after.NeedsMigration || !after.HasCopies)
            throw Invalid(table, "Baza nie potwierdziła zakończenia migracji znaczników czasu.");
        // One change for this ALTER plus one when the legacy ALTER ran, so a resumed run reports 1
        // and a fresh run 2.
        return new ModuleSchemaSynchronizationResult("updated", changed + 1, [], null);
    }

    /// <summary>
    /// EXTRA covers attributes such as auto-increment or on-update clauses; any of them, a comment
    /// or zerofill needs its own migration.
    /// </summary>
    private static bool IsOrdinaryInteger(Column column) =>
        column.Extra.Length == 0 && column.Comment.Length == 0 &&
        !column.NativeType.Contains("zerofill", StringComparison.OrdinalIgnoreCase);

    private static bool IsPending(Column? column, string copy)
    {
        if (column is null || column.NativeType != "datetime" || column.Comment != Marker)
            return false;
        // Backticks and spaces are stripped and case folded, so a stored default like
        // FROM_UNIXTIME(`add_time2`) becomes from_unixtime(add_time2); the server may also report
        // it wrapped in parentheses, and both forms are accepted.
        var normalized = column.Default?.Replace("`", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
        return normalized is not null &&
            normalized is { } value && (value == $"from_unixtime({copy})" || value == $"(from_unixtime({copy}))");
    }

    /// <summary>
    /// BIGINT holds every int or bigint value of the same signedness, so renaming into it loses
    /// nothing.
    /// </summary>
    private static string BackupType(bool unsigned) =>
        unsigned ? "BIGINT UNSIGNED NULL" : "BIGINT NULL";

    private static async Task RequireInnoDbAsync(
        DbConnection connection, ConnectionInfo info, string table, CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(connection, null,
            "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND TABLE_TYPE='BASE TABLE'");
        BusinessDb.AddWithValue(command.Parameters, "@db", info.Database);
        BusinessDb.AddWithValue(command.Parameters, "@table", table);
        // The TABLE_TYPE filter gives no row for a view or a missing table, so the scalar passed
        // on is then null.
        if (!BusinessDb.IsTransactionalTable(await command.ExecuteScalarAsync(ct) as string))
            throw Invalid(table, "Migracja znaczników czasu wymaga tabeli InnoDB.");
    }

    internal static async Task ValidateLegacyAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
        string table, CancellationToken ct)
    {
        var qualified = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
        // Any existing normal, descending or expression index on either key is intentionally
        // not rebuilt or reconciled here; its exact DDL must be migrated manually.
        await using (var indexes = DatabaseSession.Command(connection, transaction, $"SHOW INDEX FROM {qualified}"))
        await using (var reader = await indexes.ExecuteReaderAsync(ct))
        {
            // A NULL Column_name marks an expression index part on any column; it is refused, as
            // is any index part on either key.
            var column = reader.GetOrdinal("Column_name");
            while (await reader.ReadAsync(ct))
                if (reader.IsDBNull(column) ||
                    reader.GetString(column).Equals("add_time", StringComparison.OrdinalIgnoreCase) ||
                    reader.GetString(column).Equals("modyf_time", StringComparison.OrdinalIgnoreCase))
                    throw Invalid(table, "Indeks znacznika czasu lub indeks wyrażeniowy wymaga osobnej migracji.");
        }
        // FROM_UNIXTIME yields NULL for a value the server cannot map to a date, so a non-null
        // timestamp with a NULL result is out of range.
        await using var command = DatabaseSession.Command(connection, transaction,
            "SELECT 1 FROM " + qualified + "\nWHERE (add_time IS NOT NULL AND FROM_UNIXTIME(add_time) IS NULL)\n    OR (modyf_time IS NOT NULL AND FROM_UNIXTIME(modyf_time) IS NULL) LIMIT 1");
        if (await command.ExecuteScalarAsync(ct) is not null)
            throw Invalid(table, "Co najmniej jeden znacznik czasu wykracza poza zakres dat obsługiwany przez serwer.");
    }

    /// <summary>
    /// Each refusal carries one diagnostic with the reason, table and both field names, tied to
    /// that table's add_time.
    /// </summary>
    private static PascalRuntimeException Invalid(string table, string reason) =>
        new([new PascalDiagnostic("schema_column_conversion_review",
            reason + $" Tabela: {table}. Pola: add_time, modyf_time.") { Subject = table + ".add_time" }]);

    private sealed record Column(string Type, string NativeType, string? Default, string Extra, string Comment)
    {
        /// <summary>
        /// COLUMN_TYPE ends with " unsigned" for unsigned integers, such as "int(10) unsigned".
        /// </summary>
        internal bool Unsigned => NativeType.EndsWith(" unsigned", StringComparison.OrdinalIgnoreCase);
    }
    internal sealed record Plan(
        bool HasCopies, bool Pending = false, bool Legacy = false,
        bool AddUnsigned = false, bool ModifyUnsigned = false)
    {
        /// <summary>
        /// Only a pending or legacy shape needs work; HasCopies alone means the conversion is
        /// finished.
        /// </summary>
        internal bool NeedsMigration => Pending || Legacy;
    }
}
