/*
 * Turns SQL Server catalog metadata for one table into T-SQL statements that rebuild its indexes,
 * check constraints and foreign keys, and also provides the helpers used around a backup: batch
 * wrapping, file signature checks and table selection. ReadSqlServerMetadataAsync runs each
 * catalog query with the table name bound as its only parameter and maps every row. The index and
 * foreign-key builders group those rows by object name and take object-level flags from the first
 * row. Anything they cannot reproduce is skipped and reported through the shared warnings list.
 */
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
  /// <summary>
  /// Gets one row per index column; the LEFT JOINs keep indexes whose column rows are missing, and
  /// index_id &gt; 0 leaves out the heap. The ORDER BY puts clustered indexes (type 1) first and
  /// sorts each index's columns by key position.
  /// </summary>
  private static async Task<IReadOnlyList<string>> SqlServerIndexesAndChecksAsync(
    RelationalReadSource source,
    RelationalReadSource.Table table,
    List<string> warnings,
    CancellationToken ct)
  {
    var indexRows = await ReadSqlServerMetadataAsync(source, table,
      """
      SELECT i.name, i.type, i.is_unique, i.is_primary_key, i.is_unique_constraint, i.is_disabled,
             i.has_filter, i.filter_definition, c.name, ic.is_included_column, ic.is_descending_key, ic.key_ordinal
      FROM sys.indexes i
      LEFT JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
      LEFT JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
      WHERE i.object_id = OBJECT_ID(?, N'U') AND i.index_id > 0 AND i.is_hypothetical = 0
      ORDER BY i.type, i.index_id, ic.key_ordinal, ic.index_column_id
      """,
      row =>
      {
        var name = row.GetString(0);
        var type = row.GetByte(1);
        var unique = row.GetBoolean(2);
        var primaryKey = row.GetBoolean(3);
        var uniqueConstraint = row.GetBoolean(4);
        var disabled = row.GetBoolean(5);
        // The filter text is read only when has_filter is set, so an unfiltered index never goes
        // through the permission check.
        var filter = row.GetBoolean(6) ? RequireSqlServerDefinition(row, 7, table) : null;
        var columnName = row.IsDBNull(8) ? null : source.Quote(row.GetString(8));
        var included = !row.IsDBNull(9) && row.GetBoolean(9);
        var descending = !row.IsDBNull(10) && row.GetBoolean(10);
        // Included columns have key_ordinal 0, as do the NULLs from the outer joins, so the key
        // list below leaves both out.
        var ordinal = row.IsDBNull(11) ? 0 : row.GetByte(11);
        return (name, type, unique, primaryKey, uniqueConstraint, disabled, filter,
          Column: columnName, Included: included, Descending: descending, Ordinal: ordinal);
      }, ct);
    var statements = new List<string>();
    // GroupBy keeps the order in which names first appear, so statements follow the query order:
    // clustered before nonclustered. Index-level flags repeat on every row, so the first row is
    // enough.
    foreach (var group in indexRows.GroupBy(i => i.name, StringComparer.Ordinal))
    {
      var first = group.First();
      // Any type other than clustered (1) or nonclustered (2) is only reported in a warning.
      if (first.type is not (1 or 2))
      {
        warnings.Add($"Pominięto indeks specjalny {table.Name}.{group.Key}.");
        continue;
      }
      var name = source.Quote(first.name);
      // For example, A (ordinal 1, ascending), B (ordinal 2, descending) and C (ordinal 0,
      // included) give "A ASC,B DESC", and C goes to INCLUDE instead.
      var keys = string.Join(',', group.Where(c => c.Ordinal > 0).Select(c => c.Column + (c.Descending ? " DESC" : " ASC")));
      var clustered = first.type == 1 ? "CLUSTERED" : "NONCLUSTERED";
      // Primary keys and unique constraints are rebuilt as constraints, so INCLUDE and WHERE are
      // never added to them.
      if (first.primaryKey || first.uniqueConstraint)
      {
        var kind = first.primaryKey ? "PRIMARY KEY" : "UNIQUE";
        statements.Add($"ALTER TABLE {table.Name} ADD CONSTRAINT {name} {kind} {clustered} ({keys});");
      }
      else
      {
        var includes = string.Join(',',
          group.Where(c => c.Included).Select(c => c.Column));
        var sql = $"CREATE {(first.unique ? "UNIQUE " : "")}{clustered} INDEX {name} ON {table.Name} ({keys})";
        if (includes.Length > 0) sql += $" INCLUDE ({includes})";
        if (first.filter is not null) sql += $" WHERE {first.filter}";
        statements.Add(sql + ";");
      }
      // A disabled index is created first and then disabled by a second statement.
      if (first.disabled) statements.Add($"ALTER INDEX {name} ON {table.Name} DISABLE;");
    }
    var checks = await ReadSqlServerMetadataAsync(source, table,
      """
      SELECT name, definition, is_not_trusted, is_disabled, is_not_for_replication
      FROM sys.check_constraints WHERE parent_object_id = OBJECT_ID(?, N'U') ORDER BY name
      """,
      row =>
      {
        var name = source.Quote(row.GetString(0));
        // A constraint that is untrusted or disabled is added WITH NOCHECK, so existing rows are
        // not validated.
        var notTrusted = row.GetBoolean(2) || row.GetBoolean(3);
        var suffix = row.GetBoolean(4) ? " NOT FOR REPLICATION" : "";
        var sql = $"ALTER TABLE {table.Name} WITH {(notTrusted ? "NOCHECK" : "CHECK")} ADD CONSTRAINT {name} CHECK{suffix} {RequireSqlServerDefinition(row, 1, table)};";
        // A disabled constraint also gets NOCHECK CONSTRAINT, returned in the same list entry
        // after a newline.
        return row.GetBoolean(3) ? sql + $"\nALTER TABLE {table.Name} NOCHECK CONSTRAINT {name};" : sql;
      }, ct);
    statements.AddRange(checks);
    return statements;
  }

  /// <summary>
  /// Gets one row per column pair; ordering by constraint_column_id keeps the local and referenced
  /// column lists aligned position by position.
  /// </summary>
  private static async Task<IReadOnlyList<string>> SqlServerForeignKeysAsync(
    RelationalReadSource source,
    RelationalReadSource.Table table,
    HashSet<string> tablesWithData,
    List<string> warnings,
    CancellationToken ct)
  {
    var rows = await ReadSqlServerMetadataAsync(source, table,
      """
      SELECT f.name, s.name, t.name, p.name, r.name, f.delete_referential_action_desc, f.update_referential_action_desc,
             f.is_not_trusted, f.is_disabled, f.is_not_for_replication
      FROM sys.foreign_keys f
      JOIN sys.foreign_key_columns fc ON fc.constraint_object_id = f.object_id
      JOIN sys.tables t ON t.object_id = fc.referenced_object_id
      JOIN sys.schemas s ON s.schema_id = t.schema_id
      JOIN sys.columns p ON p.object_id = fc.parent_object_id AND p.column_id = fc.parent_column_id
      JOIN sys.columns r ON r.object_id = fc.referenced_object_id AND r.column_id = fc.referenced_column_id
      WHERE f.parent_object_id = OBJECT_ID(?, N'U')
      ORDER BY f.object_id, fc.constraint_column_id
      """,
      row => (name: row.GetString(0),
        referenced: source.Quote(row.GetString(1)) + "." + source.Quote(row.GetString(2)),
        column: source.Quote(row.GetString(3)), referencedColumn: source.Quote(row.GetString(4)),
        delete: row.GetString(5).Replace('_', ' '), update: row.GetString(6).Replace('_', ' '),
        notTrusted: row.GetBoolean(7), disabled: row.GetBoolean(8), notReplicate: row.GetBoolean(9)), ct);
    var statements = new List<string>();
    foreach (var group in rows.GroupBy(r => r.name, StringComparer.Ordinal))
    {
      var first = group.First();
      // The referenced name is built as quoted schema plus quoted table, so it must match that
      // form in tablesWithData. A key whose target table has no rows in the backup is skipped with
      // a warning.
      if (!tablesWithData.Contains(first.referenced))
      {
        warnings.Add($"Pominięto relację {table.Name}.{first.name}, ponieważ kopia nie zawiera danych tabeli {first.referenced}.");
        continue;
      }
      var name = source.Quote(first.name);
      // Despite its name, this holds the keyword. Disabled keys are also added without checking
      // existing rows.
      var notTrusted = first.notTrusted || first.disabled ? "NOCHECK" : "CHECK";
      var suffix = first.notReplicate ? " NOT FOR REPLICATION" : "";
      var columns = string.Join(',', group.Select(c => c.column));
      var referenced = string.Join(',', group.Select(c => c.referencedColumn));
      statements.Add($"ALTER TABLE {table.Name} WITH {notTrusted} ADD CONSTRAINT {name} FOREIGN KEY ({columns}) REFERENCES {first.referenced} ({referenced}) ON DELETE {first.delete} ON UPDATE {first.update}{suffix};");
      if (first.disabled) statements.Add($"ALTER TABLE {table.Name} NOCHECK CONSTRAINT {name};");
    }
    return statements;
  }

  /// <summary>
  /// The single parameter fills the "?" placeholder with table.Name. Registering command.Cancel
  /// lets cancellation also stop a query that is already running. The registration is disposed on
  /// return. map gets the live reader, so it must read only the current row.
  /// </summary>
  private static async Task<List<T>> ReadSqlServerMetadataAsync<T>(
    RelationalReadSource source,
    RelationalReadSource.Table table,
    string sql,
    Func<DbDataReader, T> map,
    CancellationToken ct)
  {
    await using var command = source.Command(sql);
    var p = command.CreateParameter();
    p.DbType = DbType.String;
    p.Value = table.Name;
    command.Parameters.Add(p);
    using var cancellation = ct.Register(command.Cancel);
    await using var reader = await command.ExecuteReaderAsync(ct);
    var rows = new List<T>();
    while (await reader.ReadAsync(ct)) rows.Add(map(reader));
    return rows;
  }

  /// <summary>
  /// Reads one character more than the signature, after UTF-8 decoding. The result is true only if
  /// the file is at least that long, that extra character is CR or LF, and the characters before it
  /// match the signature exactly. A shorter file returns false.
  /// </summary>
  private static async Task<bool> HasSqlServerSignatureAsync(string path, CancellationToken ct)
  {
    await using var file = File.OpenRead(path);
    using var reader = new StreamReader(file, System.Text.Encoding.UTF8);
    var prefix = new char[SqlServerSignature.Length + 1];
    var read = await reader.ReadBlockAsync(prefix.AsMemory(), ct);
    return read == prefix.Length && prefix[^1] is '\n' or '\r'
      && prefix.AsSpan(0, read - 1).SequenceEqual(SqlServerSignature);
  }

  /// <summary>
  /// Builds a Unicode literal by doubling single quotes, so O'Brien becomes N'O''Brien'.
  /// </summary>
  private static string SqlServerLiteral(string value) => "N'" + value.Replace("'", "''") + "'";

  /// <summary>
  /// A NULL definition is not written out as an empty statement; it raises a 403 ApiException that
  /// names the table.
  /// </summary>
  private static string RequireSqlServerDefinition(DbDataReader row, int index, RelationalReadSource.Table table)
  {
    if (!row.IsDBNull(index)) return row.GetString(index);
    throw new ApiException(403, "backup_definition_access", $"Brak dostępu do definicji {table.Name}. Sprawdź uprawnienie VIEW DEFINITION.");
  }

  /// <summary>
  /// The statement runs only when the session has a committable transaction and the named temp
  /// table exists. It runs through EXEC of a literal, so it is a separate batch. On error it rolls
  /// back any open transaction and raises the message again at severity 16; GO ends the batch.
  /// </summary>
  private static Task WriteSqlServerBatchAsync(StreamWriter writer, string sql) => writer.WriteLineAsync(
    "IF XACT_STATE() = 1 AND OBJECT_ID(N'tempdb..#SelsalinBackupRestore') IS NOT NULL" +
    "\nBEGIN\nBEGIN TRY\nEXEC(" + SqlServerLiteral(sql) + ");" +
    "\nEND TRY\nBEGIN CATCH\nIF XACT_STATE() <> 0 ROLLBACK TRANSACTION;" +
    "\nDECLARE @message nvarchar(2048);\nSET @message = ERROR_MESSAGE();" +
    "\nRAISERROR(N'%s', 16, 1, @message);\nEND CATCH;\nEND;\nGO");

  /// <summary>
  /// Matches the prefix case-insensitively.
  /// </summary>
  private static bool IsExcludedMailTable(string name) => name.StartsWith("dk_mails", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// A table is selected by default only if it is not a mail table, not a view and not RAG. When
  /// several apply, the note is chosen in that same order.
  /// </summary>
  public static DatabaseBackupTable BackupTable(RelationalReadSource.Table table)
  {
    var physicalName = table.PhysicalName;
    var excluded = IsExcludedMailTable(physicalName);
    var view = table.Kind == "VIEW";
    var rag = IsRagTable(physicalName);
    return new DatabaseBackupTable(table.Name, table.Kind, !excluded && !view && !rag,
      excluded ? "Pomijana w kopii (dk_mails*)" : view ? "Widok" : rag ? "RAG" : null)
      { IsRag = rag, Excluded = excluded };
  }

  /// <summary>
  /// With no request, returns the default selection. Otherwise it needs 1 to 10,000 distinct,
  /// non-empty names.
  /// </summary>
  private static IReadOnlyList<RelationalReadSource.Table> SelectTables(IReadOnlyList<RelationalReadSource.Table> catalog, IReadOnlyList<string>? requested)
  {
    if (requested is null) return catalog.Where(t => BackupTable(t).Selected).ToArray();
    if (requested.Count > 10000 || requested.Count == 0)
      throw new ApiException(400, "backup_tables", "Zaznacz od 1 do 10 000 tabel.");
    var names = requested.ToHashSet(StringComparer.Ordinal);
    if (names.Count != requested.Count || requested.Any(String.IsNullOrEmpty))
      throw new ApiException(400, "backup_tables", "Zaznacz co najmniej jedną tabelę bez powtórzeń.");
    // Remove takes each found name out of the set, so any name left over is missing from the
    // catalog. For example, asking for [a, b] when only a exists leaves {b} and gives a 409.
    // Results keep catalog order.
    var selected = catalog.Where(t => names.Remove(t.Name)).ToArray();
    if (names.Count != 0)
      throw new ApiException(409, "backup_tables_changed", "Wybranej tabeli nie ma już w bazie. Odśwież listę tabel.");
    return selected;
  }
}
