/*
 * Keeps a per-module, per-owner journal of which source-ordered table variants were chosen for XML
 * default initialization, so the work can be resumed or skipped later. PrepareAsync records a
 * selection as pending, and LockAsync re-reads and row-locks it inside the caller's transaction.
 * CompleteAsync then flips it to complete in that same transaction. ReadAsync and
 * CompletedOwnersAsync load and strictly validate rows, and any structural mismatch becomes the
 * same 409 error. Row IDs are SHA-256 digests of module, owner and source hash, so a selection
 * written under one source hash can never match another. EnsureAsync creates or verifies the
 * backing table and should run before the other calls.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Schema;

/// One resumable checkpoint per XML owner. The source hash bound into every ID
/// prevents an old selection from being applied after source files change.
internal static class SourceDefaultsJournal {
  /// <summary>
  /// Backing table name, shared by the interpolated statements and the schema check in EnsureAsync;
  /// several other statements spell it literally.
  /// </summary>
  internal const string Table = "g5_source_defaults";

  /// <summary>
  /// Returns this module's rows for the given source hash, keyed by owner, each validated against
  /// that owner's known variants. With completedOnly set, the stale-pending check is skipped and
  /// only complete rows are returned.
  /// </summary>
  internal static async Task<IReadOnlyDictionary<string, SourceDefaultsState>>
    ReadAsync(
      DbConnection connection, string module, string hash,
      IReadOnlyDictionary<string, IReadOnlyList<SchemaTableVariant>> owners,
      CancellationToken ct, bool completedOnly = false) {
    // Owner keys are case-insensitive, so two rows whose owners differ only by case count as a
    // duplicate and are rejected.
    Dictionary<string, SourceDefaultsState> result = new(
      StringComparer.OrdinalIgnoreCase);
    // A pending row under a different hash means an unfinished run started from other sources, so
    // resuming is refused before anything is read or written.
    if (!completedOnly) {
      await using DbCommand stale = DatabaseSession.Command(connection,
        null,
        "SELECT COUNT(*) FROM `g5_source_defaults` WHERE module_name=@module AND source_hash<>@hash AND state='pending'");
      BusinessDb.AddWithValue(stale.Parameters, "@module", module);
      BusinessDb.AddWithValue(stale.Parameters, "@hash", hash);
      if (Convert.ToInt64(await stale.ExecuteScalarAsync(ct),
        System.Globalization.CultureInfo.InvariantCulture) != 0) {
        throw new ApiException(409, "source_defaults_pending_changed",
          "Nieukończona inicjalizacja XML pochodzi z innej wersji źródeł lub programu. Przywróć jej źródła przed wznowieniem; dziennika ani danych nie zmieniono.", null);
      }
    }
    string state = completedOnly ? " AND state='complete'" : "";
    await using DbCommand command = DatabaseSession.Command(connection, null,
      $"SELECT scope_id,module_name,table_name,source_hash,selection_json,state FROM `{Table}` WHERE module_name=@module AND source_hash=@hash{state} LIMIT 1001");
    BusinessDb.AddWithValue(command.Parameters, "@module", module);
    BusinessDb.AddWithValue(command.Parameters, "@hash", hash);
    await using DbDataReader r = await command.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct)) {
      SourceDefaultsState row = Parse(r, module, hash, owners);
      // TryAdd fails on a repeated owner, so a corrupt journal with two rows per owner is reported
      // rather than one row winning.
      if (result.Count >= 1000 || !result.TryAdd(row.Owner, row))
        throw Invalid();
    }
    return result;
  }

  /// <summary>
  /// Lists owners with a completed row under any source hash, validating each row's hash format, ID
  /// derivation and selection JSON, but not checking selections against variants.
  /// </summary>
  internal static async Task<IReadOnlySet<string>> CompletedOwnersAsync(
      DbConnection connection, string module, CancellationToken ct) {
    HashSet<string> owners = new(StringComparer.OrdinalIgnoreCase);
    int rows = 0;
    await using DbCommand command = DatabaseSession.Command(connection, null,
      "SELECT scope_id,table_name,source_hash,selection_json FROM `g5_source_defaults` WHERE module_name=@module AND state='complete' LIMIT 10001");
    BusinessDb.AddWithValue(command.Parameters, "@module", module);
    await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
    while (await reader.ReadAsync(ct)) {
      // Columns 0–3 are scope_id, table_name, source_hash and selection_json; any NULL, or a
      // 10001st row, makes the journal invalid.
      if (++rows > 10000 || Enumerable.Range(0, 4).Any(reader.IsDBNull))
        throw Invalid();
      string owner = reader.GetString(1), hash = reader.GetString(2);
      // Hashes must be 64 uppercase hex characters, the format Convert.ToHexString produces for a
      // SHA-256 digest in Hash.
      if (!FormCatalog.ValidIdentifier(owner) || hash.Length != 64
          || hash.Any(ch => !char.IsAsciiHexDigitUpper(ch))
          || reader.GetString(0) != Id(module, owner, hash))
        throw Invalid();
      // Called only for validation; the parsed selection is discarded.
      ReadSelection(reader.GetString(3));
      owners.Add(owner);
    }
    return owners;
  }

  /// <summary>
  /// Accepts the two shapes Selection writes: a bare int array, or an object with exactly the keys
  /// uniqueOnly, variants and version, where version is 2 and uniqueOnly is true. An object with
  /// uniqueOnly false is rejected.
  /// </summary>
  private static (int[] Selection, bool UniqueOnly) ReadSelection(string text) {
    if (text.Length > 16384) throw Invalid();
    try {
      using JsonDocument document = JsonDocument.Parse(text);
      JsonElement root = document.RootElement;
      bool uniqueOnly = false;
      if (root.ValueKind == JsonValueKind.Object) {
        string[] keys = root.EnumerateObject().Select(p => p.Name).Order().ToArray();
        if (keys.SequenceEqual(new[] { "uniqueOnly", "variants", "version" })
            && root.GetProperty("version").GetInt32() == 2
            && root.GetProperty("uniqueOnly").GetBoolean()) {
          uniqueOnly = true;
          root = root.GetProperty("variants");
        } else throw Invalid();
      }
      int[] selection = root.Deserialize<int[]>() ?? throw Invalid();
      // The array must be strictly ascending with no repeats and values from 0 to 10000. [1,3]
      // passes; [3,1] fails because Distinct().Order() yields [1,3]; [1,1] fails because
      // Distinct() yields [1].
      if (selection.Length > 512 || !selection.SequenceEqual(selection.Distinct().Order())
          || selection.Any(order => order is < 0 or > 10000)) throw Invalid();
      return (selection, uniqueOnly);
    } catch (Exception exception) when (exception is JsonException
      or InvalidOperationException or FormatException) {
      throw Invalid();
    }
  }

  /// <summary>
  /// Expects the six columns in the order scope_id, module_name, table_name, source_hash,
  /// selection_json, state, as both SELECTs that call it provide. The row is accepted only if it
  /// matches the requested module and hash, its ID recomputes, and its owner is known.
  /// </summary>
  private static SourceDefaultsState Parse(
      DbDataReader reader, string module, string hash,
      IReadOnlyDictionary<string, IReadOnlyList<SchemaTableVariant>> owners) {
    if (Enumerable.Range(0, 6).Any(i => reader.IsDBNull(i))) throw Invalid();
    string id = reader.GetString(0), owner = reader.GetString(2),
      rowHash = reader.GetString(3), text = reader.GetString(4),
      state = reader.GetString(5);
    if (reader.GetString(1) != module || rowHash != hash
        || id != Id(module, owner, rowHash) || text.Length > 16384
        || state is not ("pending" or "complete")
        || !owners.TryGetValue(owner, out IReadOnlyList<SchemaTableVariant>? variants))
      throw Invalid();
    var (selection, uniqueOnly) = ReadSelection(text);
    if (selection.Length > 512
        || !selection.SequenceEqual(selection.Distinct().Order())
        || selection.Any(order => variants.All(v => v.SourceOrder != order)))
      throw Invalid();
    return new SourceDefaultsState(id, module, owner, rowHash, selection, state) {
      UniqueOnly = uniqueOnly
    };
  }

  /// <summary>
  /// Upserts a pending row with the selection de-duplicated and sorted. An existing row with the
  /// same ID, even a complete one, is reset to pending with the new selection.
  /// </summary>
  internal static async Task<SourceDefaultsState> PrepareAsync(
      DbConnection connection, string module, string owner, string hash,
      int[] selection, CancellationToken ct, bool uniqueOnly = false) {
    SourceDefaultsState row = new(Id(module, owner, hash), module, owner, hash,
      selection.Distinct().Order().ToArray(), "pending") { UniqueOnly = uniqueOnly };
    // On ODBC the upsert is a MERGE with HOLDLOCK, which keeps two concurrent callers from both
    // taking the NOT MATCHED branch. The positional ? markers take the values in the order listed
    // below.
    if (connection is System.Data.Odbc.OdbcConnection odbc) {
      ApplicationSql sql = new(odbc, null, odbc.Database);
      await using DbCommand upsert = sql.Command(
        $"MERGE {sql.Table(Table)} WITH (HOLDLOCK) AS target\nUSING (SELECT CAST(? AS nchar(64)) AS id,CAST(? AS nvarchar(128)) AS module,\n       CAST(? AS nvarchar(64)) AS owner,CAST(? AS nchar(64)) AS hash,\n       CAST(? AS nvarchar(max)) AS selection,CAST(? AS datetime2) AS utc) AS input\nON target.scope_id=input.id\nWHEN MATCHED THEN UPDATE SET selection_json=input.selection,state='pending',updated_utc=input.utc\nWHEN NOT MATCHED THEN INSERT(scope_id,module_name,table_name,source_hash,selection_json,state,updated_utc)\n    VALUES(input.id,input.module,input.owner,input.hash,input.selection,'pending',input.utc);",
        ("id", row.Id), ("module", module), ("owner", owner), ("hash", hash),
        ("selection", Selection(row)), ("now", DateTime.UtcNow));
      await upsert.ExecuteNonQueryAsync(ct);
      return row;
    }
    await using DbCommand command = DatabaseSession.Command(connection, null,
      "INSERT INTO `g5_source_defaults` (scope_id,module_name,table_name,source_hash,selection_json,state,updated_utc) VALUES(@id,@module,@owner,@hash,@selection,'pending',@now) ON DUPLICATE KEY UPDATE selection_json=@selection,state='pending',updated_utc=@now");
    Bind(command, row);
    await command.ExecuteNonQueryAsync(ct);
    return row;
  }

  /// <summary>
  /// Inside the caller's transaction, FOR UPDATE locks the row. The method then confirms it is
  /// still pending with the same selection and uniqueOnly flag the caller prepared. Any difference,
  /// a missing row or a second row throws.
  /// </summary>
  internal static async Task LockAsync(
      DbConnection connection, DbTransaction transaction,
      SourceDefaultsState expected,
      IReadOnlyDictionary<string, IReadOnlyList<SchemaTableVariant>> owners,
      CancellationToken ct) {
    await using DbCommand command = DatabaseSession.Command(connection, transaction,
      "SELECT scope_id,module_name,table_name,source_hash,selection_json,state FROM `g5_source_defaults` WHERE scope_id=@id FOR UPDATE");
    BusinessDb.AddWithValue(command.Parameters, "@id", expected.Id);
    await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
    if (!await reader.ReadAsync(ct)) throw Invalid();
    SourceDefaultsState actual = Parse(reader, expected.Module,
      expected.SourceHash, owners);
    if (actual.State != "pending" || actual.UniqueOnly != expected.UniqueOnly
        || !actual.Selection.SequenceEqual(expected.Selection)
        || await reader.ReadAsync(ct)) throw Invalid();
  }

  /// <summary>
  /// Succeeds only if exactly one row still matches the full pending state, including the exact
  /// selection JSON that was written. The completed row stores a bare array, dropping any
  /// uniqueOnly wrapper. For example, UniqueOnly with [2,5] matches
  /// {"version":2,"variants":[2,5],"uniqueOnly":true} and stores [2,5].
  /// </summary>
  internal static async Task CompleteAsync(
      DbConnection connection, DbTransaction transaction,
      SourceDefaultsState row, CancellationToken ct) {
    await using DbCommand command = DatabaseSession.Command(connection, transaction,
      "UPDATE `g5_source_defaults` SET state='complete',selection_json=@completed,updated_utc=@now WHERE scope_id=@id AND module_name=@module AND table_name=@owner AND source_hash=@hash AND selection_json=@selection AND state='pending'");
    Bind(command, row);
    BusinessDb.AddWithValue(command.Parameters, "@completed",
      JsonSerializer.Serialize(row.Selection));
    if (await command.ExecuteNonQueryAsync(ct) != 1) throw Invalid();
  }

  /// <summary>
  /// Groups every pending source hash by module across the whole journal. Keys and hashes compare
  /// ordinally, so modules differing only by case stay separate here.
  /// </summary>
  internal static async Task<IReadOnlyDictionary<string, HashSet<string>>> PendingSourcesAsync(
      DbConnection connection, CancellationToken ct) {
    Dictionary<string, HashSet<string>> result = new(StringComparer.Ordinal);
    int count = 0;
    await using DbCommand command = DatabaseSession.Command(connection,
      null,
      "SELECT module_name,source_hash FROM `g5_source_defaults` WHERE state='pending' LIMIT 10001");
    await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
    while (await reader.ReadAsync(ct)) {
      if (++count > 10000 || reader.IsDBNull(0) || reader.IsDBNull(1))
        throw Invalid();
      string hash = reader.GetString(1);
      if (hash.Length != 64 || hash.Any(ch => !char.IsAsciiHexDigitUpper(ch)))
        throw Invalid();
      string module = reader.GetString(0);
      if (!result.TryGetValue(module,
            out HashSet<string>? hashes)) {
        result[module] = hashes = new HashSet<string>(StringComparer.Ordinal);
      }
      hashes.Add(hash);
    }
    return result;
  }

  /// <summary>
  /// Copies an old completed row under the ID for a new hash, keeping its selection and
  /// updated_utc. Nothing is written if the old row is not complete.
  /// </summary>
  internal static async Task CopyCompletionAsync(DbConnection connection,
      SourceDefaultsState old, string hash, CancellationToken ct) {
    if (connection is System.Data.Odbc.OdbcConnection odbc) {
      ApplicationSql sql = new(odbc, null, odbc.Database);
      string id = Id(old.Module, old.Owner, hash);
      // The NOT EXISTS subquery with UPDLOCK,HOLDLOCK skips the insert when the target ID already
      // exists, leaving that row unchanged.
      await using DbCommand write = sql.Command(
        $"INSERT INTO {sql.Table(Table)} (scope_id,module_name,table_name,source_hash,selection_json,state,updated_utc)\nSELECT ?,module_name,table_name,?,selection_json,'complete',updated_utc FROM {sql.Table(Table)}\nWHERE scope_id=? AND source_hash=? AND state='complete' AND NOT EXISTS\n    (SELECT 1 FROM {sql.Table(Table)} WITH (UPDLOCK,HOLDLOCK) WHERE scope_id=?)",
        ("id", id), ("hash", hash), ("old", old.Id),
        ("source", old.SourceHash), ("existing", id));
      await write.ExecuteNonQueryAsync(ct);
      return;
    }
    await using DbCommand command = DatabaseSession.Command(connection,
      null,
      "INSERT INTO `g5_source_defaults` (scope_id,module_name,table_name,source_hash,selection_json,state,updated_utc) SELECT @id,module_name,table_name,@hash,selection_json,'complete',updated_utc FROM `g5_source_defaults` WHERE scope_id=@old AND source_hash=@source AND state='complete' ON DUPLICATE KEY UPDATE scope_id=@id");
    BusinessDb.AddWithValue(command.Parameters, "@id", Id(old.Module, old.Owner, hash));
    BusinessDb.AddWithValue(command.Parameters, "@hash", hash);
    BusinessDb.AddWithValue(command.Parameters, "@old", old.Id);
    BusinessDb.AddWithValue(command.Parameters, "@source", old.SourceHash);
    await command.ExecuteNonQueryAsync(ct);
  }

  private static void Bind(DbCommand command, SourceDefaultsState row) {
    BusinessDb.AddWithValue(command.Parameters, "@id", row.Id);
    BusinessDb.AddWithValue(command.Parameters, "@module", row.Module);
    BusinessDb.AddWithValue(command.Parameters, "@owner", row.Owner);
    BusinessDb.AddWithValue(command.Parameters, "@hash", row.SourceHash);
    BusinessDb.AddWithValue(command.Parameters, "@selection", Selection(row));
    BusinessDb.AddWithValue(command.Parameters, "@now", DateTime.UtcNow);
  }

  /// <summary>
  /// Writes the versioned object only for uniqueOnly rows and a plain array otherwise, which are
  /// the two forms ReadSelection accepts.
  /// </summary>
  private static string Selection(SourceDefaultsState row)
    => row.UniqueOnly
      ? JsonSerializer.Serialize(new { version = 2, variants = row.Selection, uniqueOnly = true })
      : JsonSerializer.Serialize(row.Selection);

  /// <summary>
  /// Hashes a leading "1" field, the source hash and the program with NUL separators into 64
  /// uppercase hex characters.
  /// </summary>
  internal static string Scope(string sourceHash, string program)
    => Hash("1\0" + sourceHash + "\0" + program);
  /// <summary>
  /// NUL separators keep different splits of the same text from producing the same ID; for example,
  /// module "ab" with owner "c" differs from module "a" with owner "bc".
  /// </summary>
  private static string Id(string module, string owner, string hash)
    => Hash(module + "\0" + owner + "\0" + hash);
  private static string Hash(string value)
    => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
      System.Text.Encoding.UTF8.GetBytes(value)));
  /// <summary>
  /// One 409 error covers every structural or plan mismatch; its message states that no data
  /// initialization was performed.
  /// </summary>
  private static ApiException Invalid() => new(409, "source_defaults_journal_invalid",
    "Dziennik inicjalizacji XML ma niezgodną strukturę lub plan. Nie wykonano inicjalizacji danych.", null);

  /// <summary>
  /// Creates the journal table if it is missing, then requires exactly the expected column set with
  /// no nullable columns, a primary key on scope_id, and a non-unique index on (module_name,
  /// source_hash). A caller-supplied table snapshot without columns is ignored and re-read.
  /// </summary>
  internal static async Task EnsureAsync(
      DbConnection connection, string database, CancellationToken ct,
      SchemaExistingTable? table = null) {
    if (table == null || table.Columns.Count == 0) {
      SchemaSnapshot snapshot = await SchemaCoordinator.SnapshotForTablesAsync(
        connection, null, database, ct, new[] { Table });
      table = snapshot.Tables.SingleOrDefault(item => item.Name.Equals(
        Table, StringComparison.OrdinalIgnoreCase));
    }
    if (table == null) {
      await using DbCommand create = DatabaseSession.Command(connection, null,
        "CREATE TABLE `g5_source_defaults` (scope_id CHAR(64) NOT NULL,module_name VARCHAR(128) NOT NULL,table_name VARCHAR(64) NOT NULL,source_hash CHAR(64) NOT NULL,selection_json TEXT NOT NULL,state VARCHAR(16) NOT NULL,updated_utc DATETIME NOT NULL,PRIMARY KEY(scope_id),KEY ix_source(module_name,source_hash)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
      await create.ExecuteNonQueryAsync(ct);
      table = (await SchemaCoordinator.SnapshotForTablesAsync(
        connection, null, database, ct, new[] { Table })).Tables.SingleOrDefault(item =>
          item.Name.Equals(Table, StringComparison.OrdinalIgnoreCase));
    }
    Dictionary<string, string> expected = new() {
      ["scope_id"] = "char(64)", ["module_name"] = "varchar(128)",
      ["table_name"] = "varchar(64)", ["source_hash"] = "char(64)",
      ["selection_json"] = "text", ["state"] = "varchar(16)",
      ["updated_utc"] = "datetime"
    };
    // A type mismatch is tolerated only on ODBC connections, where selection_json may report as
    // longtext instead of text.
    if (table == null ||
        !table.Kind.Equals("BASE TABLE", StringComparison.OrdinalIgnoreCase) ||
        table.Columns.Count != expected.Count || table.Columns.Any(column =>
          column.IsNullable || !expected.TryGetValue(column.Name, out string? type)
          || !column.ColumnType.Equals(type, StringComparison.OrdinalIgnoreCase)
          && (connection is not System.Data.Odbc.OdbcConnection
              || type != "text" || column.ColumnType != "longtext")) ||
        !table.Indexes.Any(index => index.Name == "PRIMARY" && index.Unique &&
          index.Columns.SequenceEqual(new[] { "scope_id" })) ||
        !table.Indexes.Any(index => !index.Unique && index.Columns.SequenceEqual(
          new[] { "module_name", "source_hash" }))) throw Invalid();
    // The table must use a transactional engine, because LockAsync and CompleteAsync depend on row
    // locks and commit or rollback inside one transaction.
    await using DbCommand engine = DatabaseSession.Command(connection, null,
      "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table");
    BusinessDb.AddWithValue(engine.Parameters, "@db", database);
    BusinessDb.AddWithValue(engine.Parameters, "@table", Table);
    if (!BusinessDb.IsTransactionalTable(
      Convert.ToString(await engine.ExecuteScalarAsync(ct)))) throw Invalid();
  }
}
