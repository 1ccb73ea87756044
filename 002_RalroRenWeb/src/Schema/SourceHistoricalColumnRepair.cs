/*
 * Converts chosen columns of one MySQL-style table to target types. ApplyAsync takes a schema
 * migration lock, runs the authorize callback and asks PlanAsync for the needed changes. It then
 * issues them as a single ALTER TABLE and re-reads the table to confirm each one. PlanAsync
 * cross-checks two readings of each column, one from SHOW FULL COLUMNS and one parsed from SHOW
 * CREATE TABLE. It resolves each target to a concrete type and collation. Any conversion outside a
 * fixed set of widening paths, or touching an indexed column, is refused with a Review exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Schema;

internal static class SourceHistoricalColumnRepair
{
  /// <summary>
  /// Resolved per column: text-like columns become longtext and every other column becomes
  /// longblob.
  /// </summary>
  internal const string MailingBodyTarget = "mailing-body";

  /// <summary>
  /// Keeps a text type, or widens it to text, and sets the Polish collation of the column's current
  /// character set.
  /// </summary>
  internal const string PolishTextTarget = "polish-text";
  /// <summary>
  /// Matches a column line of SHOW CREATE TABLE: a backquoted name, a type with an optional length,
  /// and the rest of the line as tail. Key lines begin with a keyword, not a backquote, so they
  /// never match.
  /// </summary>
  private static readonly Regex Definition = new(
    @"^[ \t]*`(?<field>[A-Za-z0-9_]{1,64})`[ \t]+(?<type>[a-z]+(?:\([0-9]{1,5}\))?)(?<tail>[^\r\n]*)\r?$",
    RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant);

  /// <summary>
  /// Splits a tail that has a quoted YYYY-MM-DD default into prefix, date and suffix, so a time
  /// part can be inserted when a date column becomes datetime.
  /// </summary>
  private static readonly Regex DateDefault = new(
    @"\A(?<prefix>\s+(?:(?:NOT\s+)?NULL\s+)?DEFAULT\s+')(?<date>[0-9]{4}-[0-9]{2}-[0-9]{2})(?<suffix>'.*)\z",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

  /// <summary>
  /// Removes a leading CHARACTER SET and/or COLLATE clause, so tails can be compared or rebuilt
  /// without the collation.
  /// </summary>
  private static readonly Regex ColumnCollation = new(
    @"\A(?:\s+CHARACTER\s+SET\s+[a-z0-9_]+)?\s+COLLATE\s+[a-z0-9_]+|\A\s+CHARACTER\s+SET\s+[a-z0-9_]+",
    RegexOptions.IgnoreCase | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant);

  internal static async Task<ModuleSchemaSynchronizationResult> ApplyAsync(
    DbConnection connection,
    ConnectionInfo info,
    string table,
    IReadOnlyDictionary<string, string> columns,
    Func<CancellationToken, Task> authorize,
    CancellationToken ct)
  {
    // The lock is held until the method returns. Authorization and planning therefore both happen
    // under it.
    await using var gate = await SchemaMigrationLock.AcquireAsync(connection, info.Database, ct);
    await authorize(ct);
    // A null transaction makes the planning reads run directly on the connection.
    var changes = await PlanAsync(connection, null, info, table, columns, ct);
    if (changes.Count == 0)
      return new("current", 0, Array.Empty<ModuleSchemaResult>());
    var qualified = Qualified(info, table);
    // Every change goes into one statement. SqlSuffix puts any new character set and collation
    // before the preserved tail.
    var clauses = changes.Select(change => "MODIFY COLUMN " + DatabaseSession.Identifier(change.Field) + " " + change.Target + change.SqlSuffix);
    await using (var command = DatabaseSession.Command(connection, null, "ALTER TABLE " + qualified + " " + string.Join(", ", clauses)))
      await command.ExecuteNonQueryAsync(ct);
    // After the DDL runs, the definitions are read again and each change must be confirmed by the
    // database.
    var actual = await ReadDefinitionsAsync(connection, null, qualified, columns, ct);
    var physical = changes.Any(change => change.Collation is not null)
      ? await ReadPhysicalAsync(connection, null, qualified, columns, ct)
      : null;
    // For a collation change, the charset/collate clause is stripped before the tail comparison,
    // because the server may print it. The physical collation must then equal the requested one
    // exactly.
    foreach (var change in changes)
      if (!actual.TryGetValue(change.Field, out var after)
        || !Satisfies(after.Type, change.Target)
        || (change.Collation is null ? after.Suffix : ColumnCollation.Replace(after.Suffix, "")) != change.Suffix
        || (change.Collation is not null && physical!.GetValueOrDefault(change.Field).Collation != change.Collation))
        throw Review(table, change.Field, "Baza nie potwierdziła typu i właściwości po wykonaniu DDL.");
    return new("updated", 1, Array.Empty<ModuleSchemaResult>());
  }

  /// <summary>
  /// Returns an empty list when every column already meets its target. It throws instead of
  /// returning a partial plan.
  /// </summary>
  internal static async Task<IReadOnlyList<Change>> PlanAsync(
    DbConnection connection,
    DbTransaction? transaction,
    ConnectionInfo info,
    string table,
    IReadOnlyDictionary<string, string> columns,
    CancellationToken ct)
  {
    var qualified = Qualified(info, table);
    bool escapes;
    // Yields a row only for a base table, and reads the session sql_mode in the same query.
    await using (var command = DatabaseSession.Command(connection, transaction, """
SELECT ENGINE,@@SESSION.sql_mode FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_SCHEMA=@database AND TABLE_NAME=@table AND TABLE_TYPE='BASE TABLE'
"""))
    {
      BusinessDb.AddWithValue(command.Parameters, "@database", info.Database);
      BusinessDb.AddWithValue(command.Parameters, "@table", table);
      await using var reader = await command.ExecuteReaderAsync(ct);
      if (!await reader.ReadAsync(ct) || !BusinessDb.IsTransactionalTable(reader.GetString(0)))
        throw Review(table, "", "Konwersja wymaga tabeli InnoDB.");
      // Decides how backslashes in quoted defaults are read, for the IsPlainSuffix check below.
      escapes = !reader.GetString(1).Split(',').Contains("NO_BACKSLASH_ESCAPES", StringComparer.OrdinalIgnoreCase);
    }
    var physical = await ReadPhysicalAsync(connection, transaction, qualified, columns, ct);
    var definitions = await ReadDefinitionsAsync(connection, transaction, qualified, columns, ct);
    var plan = new List<Change>();
    foreach (var (field, target) in columns)
    {
      // The physical type, such as "int(10) unsigned", is cut at the first space and compared with
      // the parsed type "int(10)". A mismatch or a missing column stops the conversion.
      if (!physical.TryGetValue(field, out var current) || !definitions.TryGetValue(field, out var currentDefinition)
        || !current.Type.Split(' ', 2)[0].Equals(currentDefinition.Type, StringComparison.OrdinalIgnoreCase))
        throw Review(table, field, "Nie potwierdzono rzeczywistej definicji kolumny.");
      var actualType = target;
      var suffix = currentDefinition.Suffix;
      string? collation = null;
      if (target == MailingBodyTarget)
        actualType = IsTextType(currentDefinition.Type) ? "longtext" : "longblob";
      if (target == PolishTextTarget)
      {
        // The character set is the collation text before the first underscore, so
        // utf8mb4_general_ci becomes utf8mb4_polish_ci. A null collation or any other set throws.
        collation = current.Collation?.Split('_', 2)[0] switch
        {
          "utf8mb4" => "utf8mb4_polish_ci",
          "utf8mb3" => "utf8mb3_polish_ci",
          "utf8" => "utf8_polish_ci",
          _ => throw Review(table, field, "Kodowanie kolumny (" + (current.Collation ?? "brak") + ") wymaga osobnej migracji.")
        };
        // text, mediumtext and longtext are kept, so nothing is narrowed; tinytext and varchar
        // become text.
        actualType = Satisfies(currentDefinition.Type, "text") ? currentDefinition.Type : "text";
        // The old collation clause is dropped because SqlSuffix writes the new one.
        suffix = ColumnCollation.Replace(suffix, "");
      }
      if (!Satisfies(currentDefinition.Type, actualType) || (collation is not null && collation != current.Collation))
      {
        // Only these paths are accepted: text-like types to a text type, smaller blobs to
        // longblob, tinyint to int(1), and date to datetime.
        bool designedChange = actualType switch
        {
          "text" or "mediumtext" or "longtext" => IsTextType(currentDefinition.Type),
          "longblob" => currentDefinition.Type is "tinyblob" or "blob" or "mediumblob",
          "int(1)" => currentDefinition.Type is "tinyint" || currentDefinition.Type.StartsWith("tinyint(", StringComparison.Ordinal),
          "datetime" => currentDefinition.Type == "date",
          _ => false
        };
        // The original tail is checked, not the one with the collation stripped.
        if (!designedChange || !SourceHistoricalVarcharWiden.IsPlainSuffix(currentDefinition.Suffix, escapes))
          throw Review(table, field, $"Typ {currentDefinition.Type} lub właściwości kolumny wymagają osobnej migracji do {actualType}.");
        if (actualType == "datetime")
          suffix = DateDefault.Replace(suffix, "${prefix}${date} 00:00:00${suffix}");
        plan.Add(new(field, actualType, suffix, collation));
      }
    }
    if (plan.Count == 0)
      return plan;
    // Changes to datetime are left out of the index check, while every other changed field must
    // not be indexed.
    var changingFields = plan.Where(change => change.Target != "datetime").Select(change => change.Field)
      .ToHashSet(StringComparer.OrdinalIgnoreCase);
    if (changingFields.Count == 0)
      return plan;
    await using var indexes = DatabaseSession.Command(connection, transaction, "SHOW INDEX FROM " + qualified);
    await using var indexRows = await indexes.ExecuteReaderAsync(ct);
    var indexColumn = indexRows.GetOrdinal("Column_name");
    while (await indexRows.ReadAsync(ct))
    {
      // A null column name marks an expression index, and any such index on the table blocks the
      // plan.
      if (indexRows.IsDBNull(indexColumn))
        throw Review(table, "", "Indeks wyrażeniowy wymaga osobnej migracji.");
      var index = indexRows.GetString(indexColumn);
      if (changingFields.Contains(index))
        throw Review(table, index, "Indeks kolumny wymaga osobnej migracji.");
    }
    return plan;
  }

  /// <summary>
  /// Keeps only the requested columns, keyed case-insensitively. The collation is null for columns
  /// that have none.
  /// </summary>
  private static async Task<Dictionary<string, (string Type, string? Collation)>> ReadPhysicalAsync(
    DbConnection connection,
    DbTransaction? transaction,
    string qualified,
    IReadOnlyDictionary<string, string> columns,
    CancellationToken ct)
  {
    var result = new Dictionary<string, (string Type, string? Collation)>(StringComparer.OrdinalIgnoreCase);
    await using var command = DatabaseSession.Command(connection, transaction, "SHOW FULL COLUMNS FROM " + qualified);
    await using var reader = await command.ExecuteReaderAsync(ct);
    var fieldIndex = reader.GetOrdinal("Field");
    var typeIndex = reader.GetOrdinal("Type");
    var collationIndex = reader.GetOrdinal("Collation");
    while (await reader.ReadAsync(ct))
    {
      var field = reader.GetString(fieldIndex);
      if (columns.ContainsKey(field))
        result.Add(field, (reader.GetString(typeIndex), reader.IsDBNull(collationIndex) ? null : reader.GetString(collationIndex)));
    }
    return result;
  }

  private static async Task<Dictionary<string, (string Type, string Suffix)>> ReadDefinitionsAsync(
    DbConnection connection,
    DbTransaction? transaction,
    string qualified,
    IReadOnlyDictionary<string, string> columns,
    CancellationToken ct)
  {
    await using var command = DatabaseSession.Command(connection, transaction, "SHOW CREATE TABLE " + qualified);
    await using var reader = await command.ExecuteReaderAsync(ct);
    if (!await reader.ReadAsync(ct))
      throw Review(qualified, "", "Nie można odczytać definicji tabeli.");
    // The second column holds the CREATE TABLE statement, whose size is capped at 2,000,000
    // characters.
    var body = reader.GetString(1);
    if (body.Length > 2_000_000)
      throw Review(qualified, "", "Definicja tabeli przekracza limit konwersji.");
    var result = new Dictionary<string, (string Type, string Suffix)>(StringComparer.OrdinalIgnoreCase);
    foreach (Match match in Definition.Matches(body))
    {
      var field = match.Groups["field"].Value;
      if (!columns.ContainsKey(field)) continue;
      // The trailing comma is removed, so " NOT NULL," becomes " NOT NULL". The leading space is
      // kept because DateDefault and ColumnCollation require it.
      var suffix = match.Groups["tail"].Value.TrimEnd();
      if (suffix.EndsWith(','))
        suffix = suffix[..^1].TrimEnd();
      // A name that matches twice makes the parse ambiguous, so it aborts instead of choosing one.
      if (!result.TryAdd(field, (match.Groups["type"].Value.ToLowerInvariant(), suffix)))
        throw Review(qualified, field, "Definicja kolumny jest niejednoznaczna.");
    }
    return result;
  }

  /// <summary>
  /// varchar of any length counts as text here, so it can be widened to a text type.
  /// </summary>
  private static bool IsTextType(string type)
    => type is "tinytext" or "text" or "mediumtext" or "longtext" || type.StartsWith("varchar(", StringComparison.Ordinal);

  /// <summary>
  /// text accepts wider text types. int(1) accepts any int display width. An unknown target never
  /// matches, so it always reaches the designedChange check and is rejected there.
  /// </summary>
  private static bool Satisfies(string actual, string target)
    => target switch
    {
      "text" => actual is "text" or "mediumtext" or "longtext",
      "mediumtext" or "longtext" or "longblob" => actual == target,
      "int(1)" => actual == "int" || actual.StartsWith("int(", StringComparison.Ordinal),
      "datetime" => actual == "datetime" || actual.StartsWith("datetime(", StringComparison.Ordinal),
      _ => false
    };

  private static string Qualified(ConnectionInfo info, string table)
    => DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);

  /// <summary>
  /// Subject is the table alone when no field is given, otherwise table.field.
  /// </summary>
  private static PascalRuntimeException Review(string table, string field, string reason)
    => new([new PascalDiagnostic("schema_column_conversion_review", $"{reason} Tabela: {table}. Pole: {field}.") { Subject = field.Length == 0 ? table : table + "." + field }]);

  internal sealed record Change(string Field, string Target, string Suffix, string? Collation = null)
  {
    /// <summary>
    /// For example, Collation utf8mb4_polish_ci with Suffix " NOT NULL" gives " CHARACTER SET
    /// utf8mb4 COLLATE utf8mb4_polish_ci NOT NULL".
    /// </summary>
    internal string SqlSuffix => Collation is null
      ? Suffix
      : " CHARACTER SET " + Collation.Split('_', 2)[0] + " COLLATE " + Collation + Suffix;
  }
}
