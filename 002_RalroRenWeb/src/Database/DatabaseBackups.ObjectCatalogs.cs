/*
 * Builds the object catalog for a MySQL backup, and turns SQL Server column metadata rows into
 * column definitions for a T-SQL export. The MySQL path reads tables, views, routines, triggers
 * and events from information_schema on the caller's connection and transaction. The table filter
 * applies to tables, and to triggers through the table each one fires on. The SQL Server path
 * reads one metadata row by fixed ordinals, so the query that feeds it must keep that column
 * order. Unsupported object kinds, column types, special columns or collation names stop the
 * export with a 422 ApiException.
 */
using System.Data.Common;
using System.Globalization;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
    private static async Task<IReadOnlyList<SqlObject>> MySqlObjectsAsync(
        MySqlConnection connection,
        MySqlTransaction tx,
        string database,
        IReadOnlyCollection<string>? selectedTables,
        CancellationToken ct)
    {
        var selected = SelectedSet(selectedTables);
        var objects = new List<SqlObject>();
        await ReadAsync(
            "SELECT table_name, table_type FROM information_schema.tables WHERE table_schema = @database ORDER BY table_name",
            reader =>
            {
                var name = reader.GetString(0);
                // With a selection, only listed names pass; with a null set, every table passes
                // except RAG and excluded mail tables.
                if (selected != null && !selected.Contains(name))
                    return;
                if (selected == null && (IsRagTable(name) || IsExcludedMailTable(name)))
                    return;
                // A table type other than base table or view aborts the whole catalog instead of
                // being skipped.
                var type = reader.GetString(1) switch
                {
                    "BASE TABLE" => "TABLE",
                    "VIEW" => "VIEW",
                    _ => throw new ApiException(422, "backup_object_unsupported", "Nieobsługiwany rodzaj tabeli SQL: " + name)
                };
                objects.Add(new SqlObject(name, type));
            });
        // Routines ignore the selection, and routine_type is used unchanged as the object type.
        await ReadAsync(
            "SELECT routine_name, routine_type FROM information_schema.routines WHERE routine_schema = @database ORDER BY routine_name",
            reader => objects.Add(new SqlObject(reader.GetString(0), reader.GetString(1))));
        await ReadAsync(
            "SELECT trigger_name, event_object_table FROM information_schema.triggers WHERE trigger_schema = @database ORDER BY trigger_name",
            reader =>
            {
                // Column 1 is the trigger's target table, so a trigger is kept exactly when its
                // table would be, and a selected table brings its triggers along.
                var name = reader.GetString(1);
                if (selected?.Contains(name) == true || selected == null && !IsRagTable(name) && !IsExcludedMailTable(name))
                    objects.Add(new SqlObject(reader.GetString(0), "TRIGGER", name));
            });
        await ReadAsync(
            "SELECT event_name FROM information_schema.events WHERE event_schema = @database ORDER BY event_name",
            reader => objects.Add(new SqlObject(reader.GetString(0), "EVENT")));
        return objects;

        // Binds @database for each query and calls row once per result row, so objects come out
        // grouped as tables and views, routines, triggers, then events, each group sorted by name.
        async Task ReadAsync(string sql, Action<MySqlDataReader> row)
        {
            await using var command = new MySqlCommand(sql, connection, tx);
            command.Parameters.AddWithValue("@database", database);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                row(reader);
        }
    }

    private static SqlServerColumn SqlServerColumnFromRow(
        RelationalReadSource source,
        RelationalReadSource.Table table,
        DbDataReader row)
    {
        var name = row.GetString(0);
        var type = row.GetString(1);
        var quoted = source.Quote(name);
        // A nonzero value at ordinal 17 marks a special column definition, which cannot be
        // exported.
        if (row.GetInt32(17) != 0)
            throw new ApiException(422, "backup_column_unsupported", $"Eksport T-SQL nie obsługuje specjalnej definicji kolumny {table.Name}.{quoted} ({type}).");
        // A computed column becomes "name AS expr"; when it is persisted (ordinal 13), a
        // non-nullable flag (ordinal 6) adds NOT NULL.
        if (row.GetBoolean(14))
            return new SqlServerColumn(
                name,
                type,
                quoted + " AS " + RequireSqlServerDefinition(row, 12, table) + (row.GetBoolean(13) ? row.GetBoolean(6) ? " PERSISTED" : " PERSISTED NOT NULL" : ""),
                null,
                null,
                true);
        var maxLength = row.GetInt16(2);
        var precision = row.GetByte(3);
        var scale = row.GetByte(4);
        // max_length counts bytes and is -1 for max, so nvarchar with 100 gives nvarchar(50) and
        // -1 gives nvarchar(max); timestamp is written as rowversion.
        var sqlType = type switch
        {
            "char" or "varchar" or "binary" or "varbinary" =>
                FormattableString.Invariant($"{type}({(maxLength < 0 ? "max" : maxLength.ToString(CultureInfo.InvariantCulture))})"),
            "nchar" or "nvarchar" =>
                FormattableString.Invariant($"{type}({(maxLength < 0 ? "max" : (maxLength / 2).ToString(CultureInfo.InvariantCulture))})"),
            "decimal" or "numeric" => FormattableString.Invariant($"{type}({precision},{scale})"),
            "float" => FormattableString.Invariant($"float({precision})"),
            "time" or "datetime2" or "datetimeoffset" => FormattableString.Invariant($"{type}({scale})"),
            "timestamp" => "rowversion",
            "bigint" or "int" or "smallint" or "tinyint" or "bit"
                or "money" or "smallmoney" or "real"
                or "date" or "datetime" or "smalldatetime"
                or "text" or "ntext" or "image" or "xml"
                or "uniqueidentifier" or "sysname" => type,
            _ => throw new ApiException(422, "backup_column_unsupported", $"Eksport T-SQL nie obsługuje typu {type} w kolumnie {table.Name}.{quoted}.")
        };
        var definition = quoted + " " + sqlType;
        if (!row.IsDBNull(5) && type != "sysname")
        {
            var collation = row.GetString(5);
            // The collation is appended unquoted, so only ASCII letters, digits and underscores
            // are accepted.
            if (collation.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
                throw new ApiException(422, "backup_column_unsupported", $"Nieobsługiwana nazwa sortowania w kolumnie {table.Name}.{quoted}.");
            definition += " COLLATE " + collation;
        }
        // Ordinal 7 is the seed and 8 the increment, so "1" and "1" give IDENTITY(1,1).
        var identity = row.IsDBNull(8) ? null : row.GetString(8);
        if (identity != null)
            definition += $" IDENTITY({row.GetString(7)},{identity})" + (row.GetBoolean(16) ? " NOT FOR REPLICATION" : "");
        if (row.GetBoolean(15))
            definition += " ROWGUIDCOL";
        definition += row.GetBoolean(6) ? " NULL" : " NOT NULL";
        // Ordinal 10 names the default constraint and ordinal 11 supplies its expression.
        if (!row.IsDBNull(10))
            definition += " CONSTRAINT " + source.Quote(row.GetString(10)) + " DEFAULT " + RequireSqlServerDefinition(row, 11, table);
        return new SqlServerColumn(name, type, definition, row.IsDBNull(9) ? null : row.GetString(9), identity, false);
    }
}
