/*
 * Applies an additive schema plan to a MySQL database and records its progress in a journal table,
 * so that an interrupted run can resume. PendingSourcesAsync lists the unfinished journal rows per
 * scope. ApplyScopedAsync does the main work in order. It rebuilds the plan and checks it against
 * the reviewed fingerprint. It takes the migration lock, creates and validates the journal, and
 * reads, supersedes or inserts the row keyed by (scope, fingerprint). It then re-inspects the live
 * structure to find where to resume, executes the remaining statements one step or batch at a
 * time, saves progress after each commit, and finally marks the row completed. The helpers below
 * share the journal layout that CreateJournal writes and ValidateJournal enforces.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Schema;

/// <summary>
/// Every failure raised here is an ApiException with status 409, built by Failure, carrying a
/// machine code and a Polish user message.
/// </summary>
internal static class SchemaCheckpointExecutor
{
    /// <summary>
    /// The SQL strings below spell the table name literally in backticks, so this constant and
    /// those strings must change together.
    /// </summary>
    internal const string Journal = "g5_schema_migrations";

    /// <summary>
    /// Limit of 4 MiB on the UTF-8 byte count of the serialized plan, checked both before a new row
    /// is inserted and before a superseding row is inserted.
    /// </summary>
    const int MaximumPayload = 4 * 1024 * 1024;

    /// <summary>
    /// The exact JSON shape stored in plan_json. A row written without CompilerRevision reads back
    /// as 0, which is the value the compiler-2 supersede path looks for.
    /// </summary>
    private sealed record Payload(
        IReadOnlyList<SchemaChange> Changes,
        IReadOnlyList<SchemaIssue> Warnings,
        int CompilerRevision = 0,
        string? Supersedes = null,
        int SupersededConfirmed = 0);

    /// <summary>
    /// One journal row as read by ReadEntry. RawPlan holds the stored JSON text verbatim, and an
    /// empty RawPlan is the marker ReadEntry uses for "no row found".
    /// </summary>
    private sealed record Entry(
        string Id,
        string SourceHash,
        int Completed,
        string Status,
        Payload Plan,
        string RawPlan);

    /// <summary>
    /// Returns, per scope, the set of source hashes whose journal rows are neither completed nor
    /// superseded. It returns an empty map when the snapshot has no journal table, and it never
    /// creates the table.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, HashSet<string>>> PendingSourcesAsync(
        DbConnection c,
        string database,
        SchemaSnapshot snapshot,
        CancellationToken ct,
        DbTransaction? transaction = null)
    {
        var pending = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // The journal is located case-insensitively here, while ValidateJournal and the later
        // check below require the exact name.
        var table = snapshot.Tables.FirstOrDefault(table =>
            table.Name.Equals(Journal, StringComparison.OrdinalIgnoreCase));
        // Planning may run before the journal exists. A missing journal
        // therefore has no pending work; do not create it here.
        if (table is null) return pending;

        // The snapshot's table is reused only when it comes from the same database, has the exact
        // name and has loaded columns. Otherwise ValidateJournal fetches fresh metadata.
        await ValidateJournal(
            c, database, ct, transaction,
            snapshot.MetadataDatabase == database && table.Name == Journal && table.Columns.Count > 0
                ? table : null);

        // BINARY makes the status test byte-exact, so a row with status 'Completed' counts as
        // pending. LIMIT 10001 fetches one row past the cap so the loop can detect overflow.
        await using var command = c.Command(transaction,
            "SELECT scope,source_hash FROM `g5_schema_migrations` " +
            "WHERE BINARY status NOT IN ('completed','superseded') LIMIT 10001");
        await using var reader = await command.ExecuteReaderAsync(ct);
        var count = 0;
        while (await reader.ReadAsync(ct))
        {
            // The 10001st row fails the whole call rather than returning a truncated map, and a
            // NULL scope or hash fails it as well.
            if (++count > 10000 || reader.IsDBNull(0) || reader.IsDBNull(1)) throw Failure(
                "schema_checkpoint_invalid", "Nieprawidłowy dziennik wznowienia struktury.");
            var sourceHash = reader.GetString(1);
            // Source hashes must be exactly 64 characters of 0-9 or A-F. A lowercase hex hash is
            // rejected.
            if (sourceHash.Length != 64 || sourceHash.Any(ch => !char.IsAsciiHexDigitUpper(ch))) throw Failure(
                "schema_checkpoint_invalid", "Nieprawidłowy skrót źródeł wznowienia.");

            var scope = reader.GetString(0);
            // Rows that share a scope and hash collapse into one set entry.
            if (!pending.TryGetValue(scope, out var sources))
                pending[scope] = sources = new HashSet<string>(StringComparer.Ordinal);
            sources.Add(sourceHash);
        }
        return pending;
    }

    /// <summary>
    /// Convenience overload that runs the full checkpoint without the per-table refresh check at
    /// the end.
    /// </summary>
    internal static Task<SchemaCheckpointResult> ApplyAsync(
        DbConnection connection,
        string database,
        string scope,
        string requestedFingerprint,
        Func<CancellationToken, Task<SchemaPlan>> rebuild,
        Func<CancellationToken, Task> authorize,
        CancellationToken ct,
        int maximumChanges = 1000,
        bool combineTableAdditions = false)
        => ApplyScopedAsync(connection, database, scope, requestedFingerprint, rebuild, authorize, ct,
            maximumChanges, combineTableAdditions, null);

    /// <summary>
    /// Returns the prepared intent with the final counts, plus a flag that is true when any
    /// statement ran or was skipped as already present during this call.
    /// </summary>
    internal async static Task<SchemaCheckpointResult> ApplyScopedAsync(
        DbConnection connection,
        string database,
        string scope,
        string requestedFingerprint,
        Func<CancellationToken, Task<SchemaPlan>> rebuild,
        Func<CancellationToken, Task> authorize,
        CancellationToken ct,
        int maximumChanges,
        bool combineTableAdditions,
        Func<string, CancellationToken, Task<SchemaPlan>>? refreshChangedTable)
    {
        using var operation = OperationTrace.Measure("schema.checkpoint.full");
        // Shared by the initial plan and the pre-apply verification, so both rebuilds are timed
        // under the same inner measurement.
        async Task<SchemaPlan> MeasureRebuild()
        {
            using var timing = OperationTrace.Measure("schema.checkpoint.plan.full");
            return await rebuild(ct);
        }

        SchemaPlan plan;
        using (OperationTrace.Measure("schema.checkpoint.plan.initial"))
            plan = await MeasureRebuild();
        // The caller must apply exactly the plan that was reviewed. Any drift in the rebuilt
        // plan's fingerprint aborts before anything is written.
        if (plan.Fingerprint != requestedFingerprint)
            throw Failure("schema_plan_changed", "Struktura bazy zmieniła się. Sprawdź plan ponownie.");
        using (OperationTrace.Measure("schema.checkpoint.validate.initial"))
            Validate(plan, maximumChanges);

        // An empty plan needs no lock and no journal. If a row exists, reading it still validates
        // it: a differing source hash or a malformed plan throws. The hash returned then equals
        // plan.SourceHash.
        if (plan.Changes.Count == 0)
        {
            var savedSourceHash = plan.SourceHash;
            if (await JournalExists(connection, ct))
                (_, savedSourceHash, _, _, _, _) = await ReadEntry(
                    connection, scope, plan.Fingerprint, plan.SourceHash, ct);
            return new(SchemaCheckpointIntent.Prepare(
                plan.Fingerprint, savedSourceHash, 0, 0), true);
        }

        // Held until the method returns, so journal creation, row writes and every DDL statement
        // below run under the lock.
        await using var migrationLock = await SchemaMigrationLock.AcquireAsync(
            connection, database, ct);

        // The journal is created outside any transaction and then validated like a pre-existing
        // one.
        if (!await JournalExists(connection, ct)) await CreateJournal(connection, ct);

        await ValidateJournal(connection, database, ct);
        var existingEntry = await ReadEntry(
            connection, scope, plan.Fingerprint, plan.SourceHash, ct);
        // An unfinished row of the earlier compiler is kept under that compiler's own fingerprint.
        if (existingEntry.RawPlan.Length == 0 && plan.Compiler2Plan is { } earlier
            && await ReadEntry(connection, scope, earlier.Fingerprint, plan.SourceHash, ct) is
                { RawPlan.Length: > 0, Plan.CompilerRevision: 0, Status: "prepared" or "executing" } unfinished)
            existingEntry = unfinished;

        var entryExists = existingEntry.RawPlan.Length != 0;
        var (id, sourceHash, completed, status, payload, rawPlan) = existingEntry;
        if (entryExists && payload.CompilerRevision == 0 && status is "prepared" or "executing")
        {
            (id, sourceHash, completed, status, payload, rawPlan) = await SupersedeCompiler2(
                connection, scope, existingEntry, plan, authorize, ct);
            entryExists = true;
        }

        // New checkpoint: the safety preflight runs and the size limit is checked before
        // authorization and before the row is inserted with status 'prepared' and completed 0.
        if (!entryExists)
        {
            await new SchemaSnapshotter(connection, database).ValidateSafetyPreflightAsync(ct);
            var warnings = Warnings(plan);
            var newPayload = new Payload(plan.Changes.ToArray(), warnings,
                SchemaCompilerRevision.Revision);
            var serialized = JsonSerializer.Serialize(newPayload);
            if (Encoding.UTF8.GetByteCount(serialized) > MaximumPayload)
                throw Failure("schema_too_large",
                    "Plan przekracza limit dziennika migracji.");

            using (OperationTrace.Measure("schema.checkpoint.prepare"))
            {
                await authorize(ct);
                await using var transaction = await connection.BeginTransactionAsync(ct);
                await using (var command = connection.Command(transaction,
                                 "INSERT INTO `g5_schema_migrations`" +
                                 " (id,scope,source_hash,plan_json,completed,status,updated_utc)" +
                                 " VALUES(@id,@scope,@source,@plan,0,'prepared',UTC_TIMESTAMP(6))"))
                {
                    BusinessDb.AddWithValue(command.Parameters, "@id", plan.Fingerprint);
                    BusinessDb.AddWithValue(command.Parameters, "@scope", scope);
                    BusinessDb.AddWithValue(command.Parameters, "@source", plan.SourceHash);
                    BusinessDb.AddWithValue(command.Parameters, "@plan", serialized);
                    await command.ExecuteNonQueryAsync(ct);
                }

                await transaction.CommitAsync(ct);
            }

            // The locals mirror the inserted row. The payload is rebuilt from the same values, so
            // its serialization matches serialized at the collision check below.
            id = plan.Fingerprint;
            sourceHash = plan.SourceHash;
            completed = 0;
            status = "prepared";
            rawPlan = serialized;
            payload = new Payload(plan.Changes.ToArray(), warnings,
                SchemaCompilerRevision.Revision);
        }

        // A completed row returns its counts without re-running verification or any statements.
        if (status is "failed") throw Failure("schema_checkpoint_failed",
            "Poprzednia migracja nie zakończyła się pomyślnie. Sprawdź kopię przed kolejną próbą.");
        if (status is "completed") return new(SchemaCheckpointIntent.Prepare(plan.Fingerprint, sourceHash, plan.Changes.Count,
            plan.Changes.Count), true);
        // The stored JSON must round-trip byte for byte. Extra whitespace, reordered properties or
        // unknown fields in plan_json all fail here as a collision.
        if (!string.Equals(JsonSerializer.Serialize(payload), rawPlan, StringComparison.Ordinal))
            throw Failure("schema_checkpoint_collision",
                "Odcisk planu nie odpowiada zapisanym zmianom struktury.");
        var total = payload.Changes.Count;
        // A stored count outside the plan is pulled into range. For example, completed 7 with 5
        // changes becomes 5, and -1 becomes 0.
        var localCompleted = Math.Clamp(completed, 0, total);
        // Resume from the committed position after re-inspecting the live structure.

        if (localCompleted < total)
        {
            using var verificationTiming = OperationTrace.Measure("schema.checkpoint.pre_apply_verification");
            var live = await MeasureRebuild();

            // An empty live plan means every stored step is already present, so nothing remains to
            // execute.
            if (live.Changes.Count == 0)
            {
                localCompleted = total;
            }
            else
            {
                // Example: with 5 stored changes and completed 2, a live plan equal to stored
                // changes 3 and 4 gives start 3. A live plan matching no tail from 2 onward throws
                // drift.
                localCompleted = MatchSuffix(new Entry(id, sourceHash,
                    localCompleted, status, payload, rawPlan), live);
            }
        }

        // Authorization is checked again immediately before the first schema statement. The row
        // switches to 'executing' only when work remains.
        await authorize(ct);
        if (localCompleted < total) await SaveProgress(connection, scope, plan.Fingerprint, localCompleted, "executing", ct);

        var changed = localCompleted < total;
        var index = localCompleted;
        while (index < total)
        {
            var change = payload.Changes[index];
            var sql = change.Sql;
            var count = 1;
            // Batching merges leading column additions on one table into one ALTER. A batch whose
            // columns or index names already exist in the live snapshot is skipped, with progress
            // still advanced past it.
            if (combineTableAdditions)
            {
                (sql, count) = TableAdditions(payload.Changes.Skip(index).ToArray());
                if (count < 2) sql = change.Sql;
                else if (await JournalExists(connection, ct))
                {
                    var snapshot = await new SchemaSnapshotter(connection, database).CaptureAsync(ct);
                    var existing = snapshot.Tables.FirstOrDefault(t => t.Name == change.Table);
                    // Each change in the batch counts as present when its Column value matches
                    // either a column name or an index name of the existing table.
                    if (existing is not null && payload.Changes.Skip(index).Take(count).All(next =>
                            existing.Columns.Any(c => c.Name == next.Column)
                            || existing.Indexes.Any(i => i.Name == next.Column)))
                    { index += count; await SaveProgress(connection,
                        scope, plan.Fingerprint, index, "executing", ct); continue; }
                }
            }

            using (OperationTrace.Measure(combineTableAdditions ? "schema.checkpoint.apply_batch" : "schema.checkpoint.apply"))
            {
                // Progress is saved after the commit, not inside the transaction. A failure in
                // between leaves the journal behind, and the resume check above realigns it.
                await using var transaction = await connection.BeginTransactionAsync(ct);
                await using (var command = connection.Command(transaction, sql)) await command.ExecuteNonQueryAsync(ct);
                index += count;
                await transaction.CommitAsync(ct);
                await SaveProgress(connection, scope, plan.Fingerprint, index, "executing", ct);
            }
            changed = true;
        }

        // Post-check: each table touched by add_column or add_index in the plan that now exists is
        // re-planned alone. Any remaining change for it means the structure moved during
        // execution.
        if (refreshChangedTable is not null
            && await JournalExists(connection, ct))
        {
            var snapshot = await new SchemaSnapshotter(connection, database).CaptureAsync(ct);
            var changedNames = plan.Changes
                .Where(c => c.Kind is "add_column" or "add_index").Select(c => c.Table)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var name in changedNames)
            {
                ct.ThrowIfCancellationRequested();
                var existing = snapshot.Tables.FirstOrDefault(t => t.Name == name);
                if (existing is null) continue;
                var refreshed = await refreshChangedTable(name, ct);
                if (refreshed.Changes.Any(c =>
                        c.Table.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw Failure("schema_plan_changed", "Struktura bazy zmieniła się w trakcie wykonania. Sprawdź plan ponownie.");
            }
        }
        // The row is marked completed only after all steps and the refresh check succeed.
        using (OperationTrace.Measure("schema.checkpoint.complete"))
            await SaveProgress(connection, scope, plan.Fingerprint, total, "completed", ct);
        return new(SchemaCheckpointIntent.Prepare(plan.Fingerprint, sourceHash, total, total), changed);
    }

    /// <summary>
    /// Joins up to 16 consecutive changes on the first change's table whose AdditionClause is
    /// non-null, provided the first is add_column. Example: [add_column t.a, add_column t.b,
    /// add_index u.x] gives "ALTER TABLE `t` &lt;a&gt;, &lt;b&gt;" with count 2. A single clause
    /// falls back to the first change's own SQL.
    /// </summary>
    static (string Sql, int Count) TableAdditions(IReadOnlyList<SchemaChange> changes)
    {
        var first = changes[0];
        if (first.Kind != "add_column") return (first.Sql, 1);
        // Backticks inside the table name are doubled so the quoted identifier stays valid.
        var quoted = "`" + first.Table.Replace("`", "``", StringComparison.Ordinal) + "`";
        var list = new List<string>();
        foreach (var next in changes.Take(16))
        {
            if (next.Table != first.Table) break;
            var clause = XmlSchemaPlanner.AdditionClause(next);
            if (clause is null) break;
            list.Add(clause);
        }
        return list.Count >= 2
            ? ($"ALTER TABLE {quoted} {string.Join(", ", list)}", list.Count)
            : (first.Sql, 1);
    }

    static int MatchSuffix(Entry entry, SchemaPlan current)
        => TryMatchSuffix(entry, current) ?? throw Failure("schema_checkpoint_drift",
            "Bieżąca struktura nie odpowiada pozostałym krokom migracji. Sprawdź plan ponownie.");

    /// <summary>
    /// Finds the smallest start at or after the stored position whose remaining stored changes
    /// equal the current plan. Start equal to Count compares an empty tail, which matches only an
    /// empty plan.
    /// </summary>
    static int? TryMatchSuffix(Entry entry, SchemaPlan current)
    {
        for (var start = entry.Completed; start <= entry.Plan.Changes.Count; start++)
        {
            if (entry.Plan.Changes.Skip(start).SequenceEqual(current.Changes))
                return start;
        }

        return null;
    }

    /// <summary>
    /// Replaces an unfinished row from the earlier compiler with a revision-3 row for the same
    /// steps. The old row is marked superseded and the new one inserted in one transaction.
    /// </summary>
    static async Task<Entry> SupersedeCompiler2(
        DbConnection connection, string scope, Entry old,
        SchemaPlan current, Func<CancellationToken, Task> authorize, CancellationToken ct)
    {
        // Never UPDATE the prepared row's id: mark the old row as superseded
        // and prepare a new checkpoint below.
        var oldPlan = current.Compiler2Plan;
        // The old row must be unfinished and revision 0 or 2. The earlier-compiler plan must share
        // its source hash, still match a suffix of its steps, have the current plan's step count
        // and add no warning beyond those approved.
        if (old.Status is not ("prepared" or "executing") || old.Plan.CompilerRevision is not (0 or 2)
            || oldPlan is null || oldPlan.SourceHash != old.SourceHash
            || TryMatchSuffix(old, oldPlan) is null || oldPlan.Changes.Count != current.Changes.Count
            || HasNewWarnings(oldPlan, old.Plan.Warnings))
            throw Failure("schema_checkpoint_drift",
                "Bieżąca struktura nie odpowiada pozostałym krokom migracji. Sprawdź plan ponownie.");

        var changed = false;
        // Steps are compared pairwise, and counts are equal by the guard above. Only create_table
        // steps may change their SQL, while kind, table and column must stay identical.
        for (var i = 0; i < current.Changes.Count; i++)
        {
            var oldChange = oldPlan.Changes[i];
            var newChange = current.Changes[i];
            if (oldChange.Kind != newChange.Kind || oldChange.Table != newChange.Table
                || oldChange.Column != newChange.Column
                || (oldChange.Sql != newChange.Sql && newChange.Kind != "create_table"))
                throw Failure("schema_checkpoint_drift",
                    "Zmiana kompilatora wykracza poza zatwierdzony profil nowych tabel MySQL.");
            changed |= oldChange.Sql != newChange.Sql;
        }
        // At least one SQL text must differ and the fingerprint must be new. Otherwise there is no
        // compiler change to accept.
        if (!changed || current.Fingerprint == old.Id)
            throw Failure("schema_checkpoint_drift",
                "Nie rozpoznano zatwierdzonej zmiany kompilatora.");

        // SupersededConfirmed records how far the old row had verifiably progressed. The new row
        // still starts at 0 and is realigned by the caller's live verification.
        var payload = new Payload(current.Changes.ToArray(), Warnings(current), 3)
            with { Supersedes = old.Id, SupersededConfirmed = TryMatchSuffix(old, oldPlan)!.Value };
        var serialized = JsonSerializer.Serialize(payload);
        if (Encoding.UTF8.GetByteCount(serialized) > MaximumPayload)
            throw Failure("schema_too_large", "Plan przekracza limit dziennika migracji.");

        await authorize(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // The update matches every field read earlier, including the raw JSON, so it changes the
        // row only if nothing touched it since ReadEntry.
        await using (var update = connection.Command(tx,
            "UPDATE `g5_schema_migrations` SET status='superseded',updated_utc=UTC_TIMESTAMP(6) " +
            "WHERE scope=@scope AND id=@id AND source_hash=@source AND completed=@completed " +
            "AND status=@status AND BINARY plan_json=BINARY @plan"))
        {
            BusinessDb.AddWithValue(update.Parameters, "@scope", scope);
            BusinessDb.AddWithValue(update.Parameters, "@id", old.Id);
            BusinessDb.AddWithValue(update.Parameters, "@source", old.SourceHash);
            BusinessDb.AddWithValue(update.Parameters, "@completed", old.Completed);
            BusinessDb.AddWithValue(update.Parameters, "@status", old.Status);
            BusinessDb.AddWithValue(update.Parameters, "@plan", old.RawPlan);
            // Zero affected rows means the row changed concurrently, and the transaction is
            // abandoned before the insert.
            if (await update.ExecuteNonQueryAsync(ct) != 1)
                throw Failure("schema_checkpoint_drift", "Dziennik zmienił się przed zastąpieniem planu kompilatora.");
        }
        await using (var insert = connection.Command(tx,
            "INSERT INTO `g5_schema_migrations` (id,scope,source_hash,plan_json,completed,status,updated_utc) " +
            "VALUES(@id,@scope,@source,@plan,0,'prepared',UTC_TIMESTAMP(6))"))
        {
            BusinessDb.AddWithValue(insert.Parameters, "@id", current.Fingerprint);
            BusinessDb.AddWithValue(insert.Parameters, "@scope", scope);
            BusinessDb.AddWithValue(insert.Parameters, "@source", current.SourceHash);
            BusinessDb.AddWithValue(insert.Parameters, "@plan", serialized);
            await insert.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
        return new(current.Fingerprint, current.SourceHash, 0, "prepared", payload, serialized);
    }

    /// <summary>
    /// Only issues whose severity is exactly "warning" are kept.
    /// </summary>
    static SchemaIssue[] Warnings(SchemaPlan plan)
        => plan.Issues.Where(i => i.Severity == "warning").ToArray();

    /// <summary>
    /// Returns true when the plan has a warning whose normalized key is not among the approved
    /// ones. A key is a JSON array of the upper-cased severity, code, table, column and message.
    /// </summary>
    static bool HasNewWarnings(SchemaPlan plan, IReadOnlyList<SchemaIssue> approved)
    {
        string Key(SchemaIssue issue)
        {
            // Upper-casing runs first so the regex's uppercase type names match. Example: "INT(11)
            // VS BIGINT(20)" becomes "INT VS BIGINT".
            var message = issue.Message.ToUpperInvariant();
            // Integer display widths such as INT(11) differ between MySQL versions;
            // ignore them in type-conflict warnings so the same warning keeps its key.
            if (issue.Code == "existing_type_conflict")
                message = System.Text.RegularExpressions.Regex.Replace(message,
                    @"\b(TINYINT|SMALLINT|MEDIUMINT|INT|INTEGER|BIGINT)\(\d+\)", "$1",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            return JsonSerializer.Serialize(new[]
            {
                issue.Severity.ToUpperInvariant(),
                issue.Code.ToUpperInvariant(),
                issue.Table?.ToUpperInvariant(),
                issue.Column?.ToUpperInvariant(),
                message
            });
        }
        var keys = approved.Select(Key).ToHashSet(StringComparer.Ordinal);
        // Approved warnings may be carried over; any new warning requires re-review.
        return Warnings(plan).Any(issue => !keys.Contains(Key(issue)));
    }

    /// <summary>
    /// Rejects plans with any error issue, a limit outside 0 to 1000, more changes than the limit,
    /// or any change XmlAdditiveDdl does not allow.
    /// </summary>
    static void Validate(SchemaPlan plan, int maximumChanges)
    {
        if (plan.Issues.Any(i => i.Severity == "error"))
            throw Failure("schema_unsupported", "Plan zawiera konflikty lub nieobsługiwane definicje.");
        if (maximumChanges is < 0 or > 1000 || plan.Changes.Count > maximumChanges
            || plan.Changes.Any(c => !XmlAdditiveDdl.Allows(c)))
            throw Failure("schema_unsupported", "XML może wyłącznie dodawać brakujące tabele, " +
                "pola i indeksy. Zmiany istniejących pól wymagają odrębnej migracji lub jawnej operacji Pascal.");
    }

    /// <summary>
    /// Checks the connection's current database (DATABASE()), not the database argument, with a
    /// byte-exact name match and no transaction.
    /// </summary>
    static async Task<bool> JournalExists(DbConnection c, CancellationToken ct)
    {
        await using var command = c.Command(null, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=DATABASE()" +
                                            " AND TABLE_NAME=@table AND BINARY TABLE_SCHEMA=BINARY DATABASE()" +
                                            " AND BINARY TABLE_NAME=BINARY @table");
        BusinessDb.AddWithValue(command.Parameters, "@table", Journal);
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct)) != 0;
    }

    static async Task CreateJournal(DbConnection c, CancellationToken ct)
    {
        // This layout is exactly what ValidateJournal demands: column order, types, no nulls, and
        // a primary key on (scope, id).
        await using var command = c.Command(null, "CREATE TABLE `g5_schema_migrations` (" +
            "id CHAR(64) CHARACTER SET ascii COLLATE ascii_bin NOT NULL, " +
            "scope VARCHAR(160) NOT NULL, " +
            "source_hash CHAR(64) CHARACTER SET ascii COLLATE ascii_bin NOT NULL, " +
            "plan_json LONGTEXT NOT NULL, completed INT NOT NULL, status VARCHAR(16) NOT NULL, " +
            "updated_utc DATETIME(6) NOT NULL, PRIMARY KEY(scope,id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin");
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Uses the given table metadata, or loads it for the journal alone. It then rejects anything
    /// other than the exact layout and a transactional engine.
    /// </summary>
    static async Task ValidateJournal(DbConnection c, string database, CancellationToken ct,
        DbTransaction? transaction = null, SchemaExistingTable? table = null)
    {
        table ??= (await SchemaCoordinator.SnapshotForTablesAsync(c, transaction,
            database, ct, [Journal])).Tables.FirstOrDefault(t => t.Name == Journal);
        if (table is null) throw Failure("schema_checkpoint_missing",
            "Sprawdzanie struktury bazy przerwano, ponieważ nie udało się odczytać metadanych dziennika migracji g5_schema_migrations. " +
            "Administrator powinien sprawdzić, czy tabela istnieje i jest widoczna dla konta SQL.");
        string[] names = ["id", "scope", "source_hash", "plan_json", "completed", "status", "updated_utc"];
        string[] types = ["char", "varchar", "char", "longtext", "int", "varchar", "datetime"];
        // The empty entry belongs to completed. That index is excluded from the exact-type check,
        // so only its data type "int" is enforced.
        string[] exactTypes = ["char(64)", "varchar(160)", "char(64)", "longtext", "", "varchar(16)", "datetime(6)"];
        // The checks require a base table, columns in this exact order and type, no nullable
        // column, an empty Extra on every column, and one unique PRIMARY index on scope then id.
        if (table.Kind != "BASE TABLE" || !table.Columns.Select(p => p.Name).SequenceEqual(names) ||
            !table.Columns.Select(p => p.DataType).SequenceEqual(types) ||
            table.Columns.Where((p, i) => i != 4 && p.ColumnType != exactTypes[i]).Any() ||
            table.Columns.Any(p => p.IsNullable || p.Extra.Length > 0) ||
            table.Indexes.Count != 1 || table.Indexes[0].Name != "PRIMARY" || !table.Indexes[0].Unique ||
            !table.Indexes[0].Columns.SequenceEqual(new[] { "scope", "id" }))
            throw Failure("schema_checkpoint_collision", "Sprawdzanie struktury bazy przerwano, ponieważ dziennik " +
                "migracji g5_schema_migrations ma niezgodną strukturę. Administrator powinien sprawdzić typ obiektu, kolumny " +
                "i klucz główny tej tabeli.");
        await using var command = c.Command(transaction, "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES " +
            "WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME=@table");
        BusinessDb.AddWithValue(command.Parameters, "@table", Journal);
        if (!BusinessDb.IsTransactionalTable(Convert.ToString(await command.ExecuteScalarAsync(ct))))
            throw Failure("schema_checkpoint_collision",
                "Sprawdzanie struktury bazy przerwano, ponieważ dziennik migracji g5_schema_migrations " +
                "nie korzysta z InnoDB. Administrator powinien sprawdzić silnik tej tabeli.");
    }

    /// <summary>
    /// Reads the row for scope and exact id. With no row, it returns a placeholder that is
    /// 'prepared', has completed 0, carries the given hash and has an empty RawPlan.
    /// </summary>
    static async Task<Entry> ReadEntry(DbConnection c, string scope, string fingerprint, string sourceHash, CancellationToken ct)
    {
        await using var command = c.Command(null, "SELECT id,source_hash,completed,status,plan_json FROM `g5_schema_migrations` WHERE scope=@scope AND BINARY id=BINARY @id");
        BusinessDb.AddWithValue(command.Parameters, "@scope", scope);
        BusinessDb.AddWithValue(command.Parameters, "@id", fingerprint);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return new Entry(fingerprint, sourceHash, 0, "prepared",
            new Payload(Array.Empty<SchemaChange>(), Array.Empty<SchemaIssue>()), string.Empty);
        // A row whose id or source hash differs byte-wise from the expected values, or that has
        // any NULL column, is rejected.
        if (reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2) || reader.IsDBNull(3)
            || reader.IsDBNull(4) || !string.Equals(reader.GetString(0), fingerprint, StringComparison.Ordinal)
            || !string.Equals(reader.GetString(1), sourceHash, StringComparison.Ordinal))
            throw Failure("schema_checkpoint_invalid", "Nieprawidłowy dziennik wznowienia struktury.");
        var raw = reader.GetString(4);
        Payload? payload;
        // Malformed JSON throws from the deserializer itself. A JSON null yields a null payload
        // and is reported as a collision below.
        payload = JsonSerializer.Deserialize<Payload>(raw, new JsonSerializerOptions());
        var changes = payload?.Changes;
        var invalidChange = changes is null || changes.Any(change => change is null
            || change.Kind is null || change.Table is null || change.Sql is null);
        var invalidIssue = payload?.Warnings is null || payload.Warnings.Any(issue => issue is null
            || issue.Severity is null || issue.Code is null || issue.Message is null);
        if (changes is null || invalidChange || invalidIssue)
            throw Failure("schema_checkpoint_collision", "Plan w dzienniku migracji nie ma poprawnej struktury.");
        // Structural checks only; the caller rebuilds the plan and validates the fingerprint.
        return new Entry(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3), payload, raw);
    }

    /// <summary>
    /// Updates position and status outside any transaction and requires exactly one affected row.
    /// </summary>
    static async Task SaveProgress(DbConnection c, string scope, string id, int completed, string status, CancellationToken ct)
    {
        await using var command = c.Command(null, "UPDATE `g5_schema_migrations` SET completed=@completed,status=@status,updated_utc=UTC_TIMESTAMP(6) WHERE scope=@scope AND id=@id");
        BusinessDb.AddWithValue(command.Parameters, "@completed", completed);
        BusinessDb.AddWithValue(command.Parameters, "@status", status);
        BusinessDb.AddWithValue(command.Parameters, "@id", id);
        BusinessDb.AddWithValue(command.Parameters, "@scope", scope);
        if (await command.ExecuteNonQueryAsync(ct) != 1)
            throw Failure("schema_checkpoint_invalid", "Nie zapisano postępu migracji.");
    }

    static ApiException Failure(string code, string message) => new(409, code, message);

    /// <summary>
    /// Extension form lets the code above write c.Command(transaction, sql). Passing null runs the
    /// command without a transaction.
    /// </summary>
    static DbCommand Command(this DbConnection c, DbTransaction? transaction, string sql)
        => DatabaseSession.Command(c, transaction, sql);
}
