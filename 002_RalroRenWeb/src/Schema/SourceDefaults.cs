/*
 * Keeps a journal table of schema source stamps, where each row maps a 64-character source id to a
 * source hash and a topology hash, all upper-case SHA-256 hex. The hash helpers build those values
 * from JSON holding table names and kinds, definition text, the program number and assembly
 * metadata. ReadAsync creates the MySQL journal table when the snapshot lacks it, calling the
 * authorize callback first, and then hands over to ReadInstalledAsync. ReadInstalledAsync checks
 * the table's shape, its engine and every row before returning stamps keyed by source id.
 * SaveAsync upserts one stamp, with a MERGE over ODBC and INSERT ... ON DUPLICATE KEY UPDATE
 * otherwise, and a 409 ApiException reports any mismatch in format.
 */
namespace RalroRen.Web.Schema;

using System.Data.Common;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;

static class SchemaSourceJournal
{
    internal const string Table = "g5_schema_sources";
    /// <summary>
    /// Convert.ToHexString gives upper-case hex, so each hash is 64 upper-case characters, matching
    /// the CHAR(64) columns and the upper-case check in ReadInstalledAsync.
    /// </summary>
    internal static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Only table names and kinds are hashed, sorted ordinally, so the order of tables in the
    /// snapshot and any column change leave the result unchanged.
    /// </summary>
    internal static string Topology(SchemaSnapshot snapshot) => Hash(JsonSerializer.Serialize(
        snapshot.Tables.Select(table => new { name = table.Name, kind = table.Kind }).OrderBy(table => table.name,
        StringComparer.Ordinal)));
    /// <summary>
    /// A table with variants is replaced by its variant definitions, and one without stands for
    /// itself; names used by table-existence conditions are added too, taking TableAlternatives
    /// when it returns a list and the raw value when it returns null. Because the set ignores case,
    /// names that differ only in case collapse into one entry.
    /// </summary>
    internal static IReadOnlySet<string> PhysicalTableNames(SchemaDefinition definition)
    {
        var tables = definition.Tables.SelectMany(table => table.Variants?.Select(variant => variant.Definition)
            ?? [table]).ToArray();
        return tables.Select(table => table.Name).Concat(
            tables.SelectMany(table => table.Conditions ?? [])
                .Where(condition => condition.Name is "iftableexist" or "iftableexists" or "iftablenotexist"
                    or "iftablenotexists")
                .SelectMany(condition => NavigationConditions.TableAlternatives(condition.Value) ?? [condition.Value]))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    internal static string PhysicalState(SchemaSnapshot snapshot, SchemaDefinition definition)
    {
        var names = PhysicalTableNames(definition);
        // The snapshot is cut down to the tables the definition can touch, so changes to unrelated
        // tables do not change this fingerprint.
        return XmlSchemaPlanner.Fingerprint("source-state", snapshot with
        {
            Tables = snapshot.Tables.Where(table => names.Contains(table.Name)).ToArray()
        }, "");
    }
    /// <summary>
    /// The constant journal and authority numbers, the assembly version and the
    /// LegacyProgramVersion metadata are all hashed, so changing any of them makes every earlier
    /// stamp stop matching; SingleOrDefault throws if the metadata key appears twice.
    /// </summary>
    internal static string Source(string revision, string definition, int? program, bool defaults) => Hash(
        JsonSerializer.Serialize(new
        {
            journal = 1,
            authority = 3,
            engine = typeof(SchemaSourceJournal).Assembly.GetName().Version?.ToString(),
            legacyProgram = typeof(SchemaSourceJournal).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .SingleOrDefault(attribute => attribute.Key == "LegacyProgramVersion")?.Value,
            revision, definition, program, defaults
        }));
    /// <summary>
    /// Revision and assembly metadata are left out, so this hash stays the same across builds as
    /// long as the definition, program and defaults are unchanged.
    /// </summary>
    internal static string PhysicalSource(string definition, int? program, bool defaults) => Hash(
        JsonSerializer.Serialize(new { kind = "physical-source-v2", authority = 3, definition, program, defaults }));
    internal static string ViewSource(LoadedModuleViewSource source, int? program) => Hash(
        JsonSerializer.Serialize(new
        {
            kind = "view-source-v1", authority = 3, source.Name, source.Version, source.SourceHash, program
        }));
    internal static async Task<Dictionary<string, Stamp>> ReadAsync(DbConnection c, string database,
        SchemaSnapshot snapshot, Func<CancellationToken, Task> authorize, CancellationToken ct)
    {
        // The match ignores case, and SingleOrDefault throws when two snapshot tables match the
        // journal name under that comparison.
        var journal = snapshot.Tables.SingleOrDefault(t => t.Name.Equals(Table, StringComparison.OrdinalIgnoreCase));
        if (journal == null)
        {
            // Authorization runs only when the table has to be created; reading an existing
            // journal skips it.
            await authorize(ct);
            await using var create = DatabaseSession.Command(c, null,
                $"CREATE TABLE `{Table}` (source_id CHAR(64) NOT NULL,source_hash CHAR(64) NOT NULL," +
                "topology_hash CHAR(64) NOT NULL,completed_utc DATETIME NOT NULL,PRIMARY KEY(source_id)) " +
                "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            await create.ExecuteNonQueryAsync(ct);
            // The fresh snapshot lets ReadInstalledAsync check the table that really exists
            // instead of the shape the CREATE statement requested.
            var created = await SchemaCoordinator.SnapshotForTablesAsync(c, null, database, ct, [Table]);
            journal = created.Tables.Single(t => t.Name == Table);
        }
        return await ReadInstalledAsync(c, null, database, journal, ct);
    }
    internal static async Task<Dictionary<string, Stamp>> ReadInstalledAsync(DbConnection c,
        DbTransaction? transaction, string database, SchemaExistingTable? table, CancellationToken ct)
    {
        // A missing table means nothing is recorded yet, so an empty ordinal dictionary is
        // returned.
        if (table == null)
            return new(StringComparer.Ordinal);
        var expected = new Dictionary<string, string>
        {
            ["source_id"] = "char(64)", ["source_hash"] = "char(64)", ["topology_hash"] = "char(64)",
            ["completed_utc"] = "datetime"
        };
        // The table must be a base table with exactly four non-nullable columns of the expected
        // types and a unique PRIMARY key on source_id alone; for example, one extra column makes
        // the count 5 and fails.
        if (!table.Kind.Equals("BASE TABLE", StringComparison.OrdinalIgnoreCase)
            || table.Columns.Count != expected.Count || table.Columns.Any(column => column.IsNullable
            || !expected.TryGetValue(column.Name, out var type)
            || !column.ColumnType.Equals(type, StringComparison.OrdinalIgnoreCase))
            || !table.Indexes.Any(index => index.Name == "PRIMARY" && index.Unique
            && index.Columns.SequenceEqual(["source_id"])))
            throw Invalid();
        await using var engine = DatabaseSession.Command(c, transaction,
            "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table");
        BusinessDb.AddWithValue(engine.Parameters, "@db", database);
        BusinessDb.AddWithValue(engine.Parameters, "@table", Table);
        // An engine that BusinessDb.IsTransactionalTable does not accept is rejected as well.
        if (!BusinessDb.IsTransactionalTable(Convert.ToString(await engine.ExecuteScalarAsync(ct))))
            throw Invalid();
        var result = new Dictionary<string, Stamp>(StringComparer.Ordinal);
        await using var command = DatabaseSession.Command(c, transaction,
            $"SELECT source_id,source_hash,topology_hash FROM `{Table}` LIMIT 10001");
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (result.Count >= 10_000 || Enumerable.Range(0, 3).Any(reader.IsDBNull))
                throw Invalid();
            var values = Enumerable.Range(0, 3).Select(reader.GetString).ToArray();
            // Each value must be exactly 64 upper-case hex digits, and a repeated source_id fails
            // TryAdd.
            if (values.Any(value => value.Length != 64 || value.Any(ch => !char.IsAsciiHexDigitUpper(ch)))
                || !result.TryAdd(values[0], new(values[1], values[2])))
                throw Invalid();
        }
        return result;
    }
    internal static async Task SaveAsync(DbConnection c, string key, Stamp stamp, CancellationToken ct)
    {
        // On ODBC the MERGE updates the row for the key or inserts it, and HOLDLOCK keeps two
        // concurrent saves of the same key from both taking the insert branch.
        if (c is System.Data.Odbc.OdbcConnection)
        {
            var sql = new ApplicationSql(c, null, c.Database);
            await using var write = sql.Command($"""
                MERGE {sql.Table(Table)} WITH (HOLDLOCK) AS target
                USING (SELECT CAST(? AS nchar(64)) AS id, CAST(? AS nchar(64)) AS src,
                              CAST(? AS nchar(64)) AS topology, CAST(? AS datetime2) AS utc) AS input
                ON target.source_id=input.id
                WHEN MATCHED THEN UPDATE SET source_hash=input.src, topology_hash=input.topology, completed_utc=input.utc
                WHEN NOT MATCHED THEN INSERT(source_id,source_hash,topology_hash,completed_utc)
                    VALUES (input.id,input.src,input.topology,input.utc);
                """, ("id", key), ("source", stamp.Source), ("topology", stamp.Topology), ("now", DateTime.UtcNow));
            await write.ExecuteNonQueryAsync(ct);
            return;
        }
        // The MySQL upsert overwrites both hashes and refreshes completed_utc every time a key is
        // saved again.
        await using var command = DatabaseSession.Command(c, null, $"""
            INSERT INTO `{Table}` (source_id,source_hash,topology_hash,completed_utc)
            VALUES(@id,@source,@topology,@now) ON DUPLICATE KEY UPDATE source_hash=@source,
            topology_hash=@topology,completed_utc=@now
            """);
        BusinessDb.AddWithValue(command.Parameters, "@id", key);
        BusinessDb.AddWithValue(command.Parameters, "@source", stamp.Source);
        BusinessDb.AddWithValue(command.Parameters, "@topology", stamp.Topology);
        BusinessDb.AddWithValue(command.Parameters, "@now", DateTime.UtcNow);
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// The 409 message tells the caller that no modules were marked as completed.
    /// </summary>
    static ApiException Invalid() => new(409, "schema_source_journal_invalid",
        "Bufor synchronizacji struktury ma niezgodny format. Nie oznaczono modułów jako ukończone.");
    internal sealed record Stamp(string Source, string Topology);
}

/// <summary>
/// Selection is an array, so record equality compares it by reference, not by its contents.
/// </summary>
sealed record SourceDefaultsState(string Id, string Module, string Owner, string SourceHash, int[] Selection,
    string State)
{
    /// <summary>
    /// UniqueOnly sits outside the positional parameters, so it defaults to false, can only be set
    /// by an initializer, and is left out of deconstruction.
    /// </summary>
    public bool UniqueOnly { get; init; }
}
