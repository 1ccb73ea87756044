/*
 * Imports punch records read from a BioSys reader into the punches table, keeping one checkpoint
 * per device serial so that each append only inserts rows beyond those already stored. A
 * checkpoint holds the imported row count, a SHA-256 digest over those rows and a history
 * generation. Appending locks the checkpoint and checks that the snapshot's prefix still hashes to
 * the stored digest. It then inserts the remaining rows in batches, refreshes work cards and
 * advances the checkpoint, and finally re-reads everything it wrote inside the same transaction.
 * Resuming after the reader is emptied moves the old checkpoint into a retired-history table and
 * restarts at count zero with the next generation; later appends reject snapshots whose prefix
 * matches a retired digest.
 */
using System.Data.Common;
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using MySqlConnector;

namespace RalroRen.Web.Devices;

internal static class BioSysImportStore
{
    const string Punches = "dk_wejscia";
    const string Checkpoints = "dk_g5_biosys_checkpoint";
    const string Retired = "dk_g5_biosys_retired_history";
    /// <summary>
    /// Rows per multi-row INSERT and per verification query: 450 new rows become batches at offsets
    /// previousCount, +200 and +400 holding 200, 200 and 50 rows.
    /// </summary>
    const int BatchSize = 200;
    /// <summary>
    /// SHA-256 over no bytes equals the digest of zero hashed rows, so a fresh checkpoint with
    /// count 0 passes the prefix comparison in Digest.
    /// </summary>
    static readonly byte[] EmptyDigest = SHA256.HashData([]);
    /// <summary>
    /// Returned for an unlocked read of a serial with no row, and the state ResumeEmptyAsync resets
    /// a checkpoint to apart from its generation.
    /// </summary>
    internal static readonly BioSysCheckpoint EmptyCheckpoint = new(
        0,
        Convert.ToHexString(EmptyDigest),
        0);

    /// <summary>
    /// Reads a full snapshot from the reader, then stores only its unseen tail in a transaction of
    /// its own.
    /// </summary>
    internal static async Task<int> ReadAndAppendAsync(
        BioSysHostClient client,
        string sdkDirectory,
        string host,
        string serial,
        DbConnection connection,
        string database,
        CancellationToken ct)
    {
        var snapshot = await client.ReadAsync(sdkDirectory, host, serial, ct);
        return await AppendAsync(connection, database, serial, snapshot, ct);
    }

    /// <summary>
    /// Creates the checkpoint and retired-history tables that the other methods query; the retired
    /// table's key spans serial, count and digest, so each retired history is stored once per
    /// serial.
    /// </summary>
    internal static async Task PrepareSchemaAsync(
        DbConnection connection,
        string database,
        CancellationToken ct)
    {
        await FormService.RequireTransactionalTable(connection, null, database, Punches, ct);
        await using var create = DatabaseSession.Command(connection, null, $$"""
            CREATE TABLE IF NOT EXISTS {{Table(database, Checkpoints)}} (
                serial VARCHAR(64) CHARACTER SET ascii COLLATE ascii_bin NOT NULL PRIMARY KEY,
                record_count INT UNSIGNED NOT NULL,
                digest BINARY(32) NOT NULL,
                history_generation BIGINT UNSIGNED NOT NULL DEFAULT 0
            ) ENGINE=InnoDB;
            CREATE TABLE IF NOT EXISTS {{Table(database, Retired)}} (
                serial VARCHAR(64) CHARACTER SET ascii COLLATE ascii_bin NOT NULL,
                record_count INT UNSIGNED NOT NULL,
                digest BINARY(32) NOT NULL,
                PRIMARY KEY(serial,record_count,digest)
            ) ENGINE=InnoDB
            """);
        await create.ExecuteNonQueryAsync(ct);
        // Checkpoint tables created without history_generation get the column here, with existing
        // rows defaulting to generation 0.
        if (!await HasCheckpointGenerationAsync(connection, database, ct))
        {
            await using var upgrade = DatabaseSession.Command(
                connection,
                null,
                "ALTER TABLE " + Table(database, Checkpoints) +
                " ADD COLUMN history_generation BIGINT UNSIGNED NOT NULL DEFAULT 0");
            // MySQL error 1060 (duplicate column name) is swallowed, so a column added between the
            // check and the ALTER does not fail preparation.
            try { await upgrade.ExecuteNonQueryAsync(ct); }
            catch (MySqlException exception) when (exception.Number == 1060) { }
        }
        await BioSysWorkCards.PrepareSchemaAsync(connection, database, ct);
    }

    /// <summary>
    /// True when INFORMATION_SCHEMA lists history_generation on the checkpoint table of the given
    /// schema.
    /// </summary>
    static async Task<bool> HasCheckpointGenerationAsync(
        DbConnection connection,
        string database,
        CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(connection, null, """
            SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table
            AND COLUMN_NAME='history_generation' LIMIT 1
            """);
        BusinessDb.AddWithValue(command.Parameters, "@db", database);
        BusinessDb.AddWithValue(command.Parameters, "@table", Checkpoints);
        return await command.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// Commits only when the inner append returns; if it throws, the transaction is disposed
    /// without a commit and nothing it wrote is kept.
    /// </summary>
    internal static async Task<int> AppendAsync(
        DbConnection connection,
        string database,
        string serial,
        IReadOnlyList<BioSysPunch> snapshot,
        CancellationToken ct)
    {
        await using var transaction = await connection.BeginTransactionAsync(ct);
        var added = await AppendAsync(connection, transaction, database, serial, snapshot, ct);
        await transaction.CommitAsync(ct);
        return added;
    }

    /// <summary>
    /// Core append inside a caller's transaction: saveScheduleMarker runs after the checkpoint
    /// update but before the final checks, and expected, when given, must equal the locked
    /// checkpoint exactly.
    /// </summary>
    internal static async Task<int> AppendAsync(
        DbConnection connection,
        DbTransaction transaction,
        string database,
        string serial,
        IReadOnlyList<BioSysPunch> snapshot,
        CancellationToken ct,
        Func<CancellationToken, Task>? saveScheduleMarker = null,
        BioSysCheckpoint? expected = null)
    {
        // Serial must be 1 to 64 ASCII letters, digits or hyphens to fit the ascii VARCHAR(64)
        // key; rows need a positive enrollment and an Unspecified-kind time from year 1000 on,
        // with no seconds or sub-minute ticks.
        if (serial.Length is > 64 or 0 || serial.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-') ||
            snapshot.Count > 250_000 || snapshot.Any(row => row.Enrollment <= 0 ||
                row.LocalTime.Kind != DateTimeKind.Unspecified ||
                row.LocalTime.Year < 1_000 || row.LocalTime.Ticks % TimeSpan.TicksPerMinute != 0))
        {
            throw new ApiException(422, "biosys_import_snapshot",
                "Odczyt BioSys zawiera nieprawidłowy numer urządzenia lub odbicie.") { IsValidation = true };
        }
        await FormService.RequireTransactionalTable(connection, transaction, database, Punches, ct);
        var checkpoints = Table(database, Checkpoints);
        // Creates the checkpoint row if it is missing and locks it, so concurrent imports of the
        // same serial run one after another.
        var checkpoint = await LockCheckpointAsync(
            connection, transaction, database, serial, expected, ct);
        // A stored count above the snapshot size means the reader now holds fewer rows than were
        // imported, for example 120 stored versus 100 read.
        if (checkpoint.Count > (ulong)snapshot.Count) throw CheckpointChanged();
        // The cast cannot overflow because the count is at most snapshot.Count, which is capped at
        // 250,000.
        var previousCount = (int)checkpoint.Count;
        // Throws unless the first previousCount rows still hash to the stored digest; otherwise
        // returns the digest over the whole snapshot.
        var digest = Digest(snapshot, previousCount, Convert.FromHexString(checkpoint.Digest));
        var added = snapshot.Count - previousCount;
        // With no new rows and no marker to save, there is nothing to write or verify.
        if (added == 0 && saveScheduleMarker is null) return 0;
        var batches = new List<(int Start, long FirstId)>();
        IReadOnlyList<BioSysWorkCards.SavedCard> savedCards = Array.Empty<BioSysWorkCards.SavedCard>();
        long idStep = 0;
        if (added > 0)
        {
            // Rejects a snapshot that replays history retired by an earlier resume before any row
            // is inserted.
            await RequireNewHistoryAsync(connection, transaction, database, serial, snapshot, ct);
            // The session's auto-increment step is the gap between consecutive ids of one
            // multi-row insert; verification rebuilds every id from the first id and this step.
            await using (var locks = DatabaseSession.Command(connection, transaction,
                "SELECT @@SESSION.auto_increment_increment"))
                idStep = Convert.ToInt64(await locks.ExecuteScalarAsync(ct),
                    System.Globalization.CultureInfo.InvariantCulture);
            if (idStep <= 0) throw PunchChanged(previousCount);
            for (var start = previousCount; start < snapshot.Count; start += BatchSize)
                batches.Add((start, await InsertAsync(connection, transaction, database, snapshot, start, ct)));
            // Only the newly added rows are passed on to the work-card refresh.
            savedCards = await BioSysWorkCards.RefreshAsync(
                connection, transaction, database, snapshot.Skip(previousCount), ct);
            // The record_count=@previous condition makes the update conditional, so anything other
            // than one affected row means the checkpoint moved underneath.
            await using var set = DatabaseSession.Command(connection, transaction,
                $"UPDATE {checkpoints} SET record_count=@count,digest=@digest WHERE serial=@serial AND record_count=@previous");
            BusinessDb.AddWithValue(set.Parameters, "@count", snapshot.Count);
            BusinessDb.AddWithValue(set.Parameters, "@digest", digest);
            BusinessDb.AddWithValue(set.Parameters, "@serial", serial);
            BusinessDb.AddWithValue(set.Parameters, "@previous", previousCount);
            if (await set.ExecuteNonQueryAsync(ct) != 1) throw CheckpointChanged();
        }
        if (saveScheduleMarker is not null) await saveScheduleMarker(ct);
        // Re-reads under lock and demands count, digest and unchanged generation; when nothing was
        // added, the digest equals the old one, so the marker must leave the checkpoint as it was.
        var after = await ReadCheckpointAsync(connection, transaction, database, serial, ct, true);
        if (after != (checkpoint with
        {
            Count = (uint)snapshot.Count,
            Digest = Convert.ToHexString(digest),
            HistoryGeneration = checkpoint.HistoryGeneration,
        })) throw CheckpointChanged();
        // Each inserted batch is read back and compared field by field before returning.
        foreach (var (start, firstId) in batches)
            await VerifyBatchAsync(connection, transaction, database, snapshot, start, firstId, idStep, ct);
        await BioSysWorkCards.VerifyAsync(connection, transaction, database, savedCards, ct);
        return added;
    }

    /// <summary>
    /// Retires the current checkpoint once the reader is confirmed empty, so a later import starts
    /// again from count zero.
    /// </summary>
    internal static async Task<int> ResumeEmptyAsync(
        DbConnection connection, DbTransaction transaction, string database, string serial,
        IReadOnlyList<BioSysPunch> snapshot, BioSysCheckpoint expected, CancellationToken ct)
    {
        if (snapshot.Count != 0)
            throw new ApiException(409, "biosys_reader_not_empty",
                "Pamięć czytnika BioSys zawiera odbicia. Wznowienie wymaga potwierdzonego odczytu pustej pamięci.")
            { IsValidation = true };
        var previous = await LockCheckpointAsync(
            connection, transaction, database, serial, expected, ct);
        // Already empty: returns 0 without writing, provided the digest is the empty digest.
        if (previous.Count == 0)
        {
            if (previous.Digest != EmptyCheckpoint.Digest) throw CheckpointChanged();
            return 0;
        }
        // The generation would overflow on increment, so the resume is refused.
        if (previous.HistoryGeneration == ulong.MaxValue) throw CheckpointChanged();
        var empty = EmptyCheckpoint with { HistoryGeneration = previous.HistoryGeneration + 1 };
        await FormService.RequireTransactionalTable(connection, transaction, database, Retired, ct);
        // The previous count and digest become a retired history, which RequireNewHistoryAsync
        // later compares new snapshots against.
        await using (var retire = DatabaseSession.Command(connection, transaction,
            "INSERT INTO " + Table(database, Retired) +
            "(serial,record_count,digest) VALUES(@serial,@count,@digest)"))
        {
            AddCheckpointParameters(retire, serial, previous);
            await retire.ExecuteNonQueryAsync(ct);
        }

        // Resets to zero rows and the empty digest with the next generation; for example,
        // generation 3 with 500 rows becomes generation 4 with 0 rows.
        await using (var clear = DatabaseSession.Command(connection, transaction, $"""
            UPDATE {Table(database, Checkpoints)} SET record_count=0,digest=@empty,history_generation=@generation WHERE serial=@serial
            """))
        {
            BusinessDb.AddWithValue(clear.Parameters, "@serial", serial);
            BusinessDb.AddWithValue(clear.Parameters, "@empty", EmptyDigest);
            BusinessDb.AddWithValue(clear.Parameters, "@generation", empty.HistoryGeneration);
            if (await clear.ExecuteNonQueryAsync(ct) != 1 ||
                await ReadCheckpointAsync(connection, transaction, database, serial, ct, true) != empty)
                throw CheckpointChanged();
        }
        object? retireExists;
        // Confirms under lock that the retired row written above is present before returning.
        await using (var exists = DatabaseSession.Command(connection, transaction,
            "SELECT 1 FROM " + Table(database, Retired) +
            "\nWHERE serial=@serial AND record_count=@count AND digest=@digest FOR UPDATE"))
        {
            AddCheckpointParameters(exists, serial, previous);
            retireExists = await exists.ExecuteScalarAsync(ct);
        }
        if (retireExists is null) throw CheckpointChanged();
        return 0;
    }

    /// <summary>
    /// Ensures a checkpoint row exists, locks it with FOR UPDATE and returns it, throwing if it
    /// differs from expected.
    /// </summary>
    static async Task<BioSysCheckpoint> LockCheckpointAsync(
        DbConnection connection, DbTransaction transaction, string database, string serial,
        BioSysCheckpoint? expected, CancellationToken ct)
    {
        await FormService.RequireTransactionalTable(
            connection, transaction, database, Checkpoints, ct);
        // Inserts a zero-count placeholder for unseen serials; for an existing serial the
        // duplicate-key clause changes nothing.
        await using var reserve = DatabaseSession.Command(connection, transaction,
            "INSERT INTO " + Table(database, Checkpoints) +
            "(serial,record_count,digest) VALUES(@serial,0,@empty)\n" +
            "ON DUPLICATE KEY UPDATE serial=serial");
        BusinessDb.AddWithValue(reserve.Parameters, "@serial", serial);
        BusinessDb.AddWithValue(reserve.Parameters, "@empty", EmptyDigest);
        await reserve.ExecuteNonQueryAsync(ct);
        var checkpoint = await ReadCheckpointAsync(
            connection, transaction, database, serial, ct, locked: true);
        if (expected is not null && checkpoint != expected) throw CheckpointChanged();
        return checkpoint;
    }

    /// <summary>
    /// Reads one checkpoint; a locked read of a missing row throws, while an unlocked one returns
    /// EmptyCheckpoint.
    /// </summary>
    internal static async Task<BioSysCheckpoint> ReadCheckpointAsync(
        DbConnection connection, DbTransaction transaction, string database, string serial,
        CancellationToken ct, bool locked = false, bool hasGeneration = true)
    {
        // Callers can pass hasGeneration false to read a table without the column, which yields
        // generation 0.
        var generation = hasGeneration ? "history_generation" : "0";
        await using var read = DatabaseSession.Command(connection, transaction,
            $"SELECT record_count,digest,{generation} FROM {Table(database, Checkpoints)} WHERE serial=@serial" +
            (locked ? " FOR UPDATE" : ""));
        BusinessDb.AddWithValue(read.Parameters, "@serial", serial);
        await using var reader = await read.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return locked ? throw CheckpointChanged() : EmptyCheckpoint;
        var checkpoint = new BioSysCheckpoint(
            Convert.ToUInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToHexString(reader.GetFieldValue<byte[]>(1)),
            Convert.ToUInt64(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture));
        // More than one row for a serial is treated as a changed history.
        if (await reader.ReadAsync(ct)) throw CheckpointChanged();
        return checkpoint;
    }

    /// <summary>
    /// Retired rows arrive in ascending count, so a single running hash covers exactly the first
    /// count rows at each row; with counts 50 and 80, rows 0–49 are hashed and compared, then rows
    /// 50–79.
    /// </summary>
    static async Task RequireNewHistoryAsync(
        DbConnection connection, DbTransaction transaction, string database, string serial,
        IReadOnlyList<BioSysPunch> snapshot, CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(connection, transaction, $"""
            SELECT record_count,digest FROM {Table(database, Retired)}
            WHERE serial=@serial AND record_count<=@count ORDER BY record_count
            """);
        BusinessDb.AddWithValue(command.Parameters, "@serial", serial);
        BusinessDb.AddWithValue(command.Parameters, "@count", snapshot.Count);
        await using var reader = await command.ExecuteReaderAsync(ct);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var previousCount = 0;
        while (await reader.ReadAsync(ct))
        {
            // Counts are at most snapshot.Count because of the query filter, so HashRows stays in
            // range.
            var count = checked((int)Convert.ToUInt32(
                reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture));
            HashRows(hash, snapshot, previousCount, count);
            if (CryptographicOperations.FixedTimeEquals(hash.GetCurrentHash(),
                reader.GetFieldValue<byte[]>(1))) throw new ApiException(409,
                    "biosys_retired_history",
                    "Czytnik BioSys zwrócił historię już zapisaną przed wznowieniem. Import przerwano.")
                { IsValidation = true };
            previousCount = count;
        }
    }

    /// <summary>
    /// Hashes the already-imported prefix, checks it against the checkpoint digest, then continues
    /// over the remaining rows so the result covers the whole snapshot.
    /// </summary>
    static byte[] Digest(IReadOnlyList<BioSysPunch> snapshot, int previousCount, byte[] previousDigest)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        HashRows(hash, snapshot, 0, previousCount);
        if (!CryptographicOperations.FixedTimeEquals(hash.GetCurrentHash(), previousDigest))
            throw CheckpointChanged();
        HashRows(hash, snapshot, previousCount, snapshot.Count);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Hashes each row as 20 little-endian bytes: 8 for time ticks, then 4 each for enrollment,
    /// direction and verification, so all four fields affect the digest.
    /// </summary>
    static void HashRows(IncrementalHash hash, IReadOnlyList<BioSysPunch> rows, int start, int end)
    {
        Span<byte> bytes = stackalloc byte[20];
        for (var index = start; index < end; index++)
        {
            var row = rows[index];
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(bytes, row.LocalTime.Ticks);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes[8..], row.Enrollment);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes[12..], row.Direction);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes[16..], row.Verification);
            hash.AppendData(bytes);
        }
    }

    /// <summary>
    /// Inserts up to BatchSize rows with one parameterised statement and returns the id of the
    /// first inserted row.
    /// </summary>
    static async Task<long> InsertAsync(
        DbConnection connection,
        DbTransaction transaction,
        string database,
        IReadOnlyList<BioSysPunch> snapshot,
        int start,
        CancellationToken ct)
    {
        var count = Math.Min(BatchSize, snapshot.Count - start);
        var rows = new string[count];
        await using var command = DatabaseSession.Command(connection, transaction, "");
        for (var index = 0; index < count; index++)
        {
            var row = snapshot[start + index];
            rows[index] = $"(@time{index},@date{index},@card{index})";
            // add_time gets the full time, data its date part and nr_karty the enrollment as
            // invariant text.
            BusinessDb.AddWithValue(command.Parameters, $"@time{index}", row.LocalTime);
            BusinessDb.AddWithValue(command.Parameters, $"@date{index}", row.LocalTime.Date);
            BusinessDb.AddWithValue(
                command.Parameters,
                $"@card{index}",
                row.Enrollment.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        command.CommandText = "INSERT INTO " + Table(database, Punches) +
            "(add_time,data,nr_karty) VALUES " + string.Join(',', rows);
        // Fails unless every row was inserted and a positive first id was reported.
        if (await command.ExecuteNonQueryAsync(ct) != count || BusinessDb.InsertedId(command) <= 0)
            throw PunchChanged(start);
        return BusinessDb.InsertedId(command);
    }

    /// <summary>
    /// Reads back one batch by its computed ids and compares each row with the snapshot, throwing
    /// with the index of the first mismatch.
    /// </summary>
    static async Task VerifyBatchAsync(
        DbConnection connection,
        DbTransaction transaction,
        string database,
        IReadOnlyList<BioSysPunch> snapshot,
        int start,
        long firstId,
        long idStep,
        CancellationToken ct)
    {
        var count = Math.Min(BatchSize, snapshot.Count - start);
        // Rejects batches whose last id would overflow a long; with firstId 1001, step 1 and 200
        // rows, the ids run from 1001 to 1200.
        if ((long.MaxValue - firstId) / idStep < count - 1) throw PunchChanged(start);
        // Ids are computed integers formatted with the invariant culture and written straight into
        // the IN list.
        var ids = Enumerable.Range(0, count)
            .Select(index => (firstId + index * idStep).ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        await using var command = DatabaseSession.Command(connection, transaction, $"""
            SELECT id,add_time,data,nr_karty FROM {Table(database, Punches)}
            WHERE id IN ({string.Join(',', ids)}) ORDER BY id FOR UPDATE
            """);
        await using var reader = await command.ExecuteReaderAsync(ct);
        for (var index = 0; index < count; index++)
        {
            var expected = snapshot[start + index];
            // Rows must appear in id order, and each one must match on id, time, date and card
            // text.
            if (!await reader.ReadAsync(ct) ||
                reader.GetInt64(0) != firstId + index * idStep ||
                !SameTimestamp(reader.GetValue(1), expected.LocalTime) ||
                !SameTimestamp(reader.GetValue(2), expected.LocalTime.Date) ||
                !string.Equals(SqlTextValue.Value(reader.GetValue(3), 
                        "wartość tekstowa SQL", "database_text_encoding"),
                    expected.Enrollment.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StringComparison.Ordinal))
                throw PunchChanged(start + index);
        }
    }

    /// <summary>
    /// Quotes the schema and table names separately through DatabaseSession.Identifier.
    /// </summary>
    static string Table(string database, string table) =>
        DatabaseSession.Identifier(database) + "." + DatabaseSession.Identifier(table);

    static void AddCheckpointParameters(
        DbCommand command, string serial, BioSysCheckpoint previous)
    {
        BusinessDb.AddWithValue(command.Parameters, "@serial", serial);
        BusinessDb.AddWithValue(command.Parameters, "@count", previous.Count);
        // The hex digest is decoded back to the 32 bytes stored in the BINARY column.
        BusinessDb.AddWithValue(command.Parameters, "@digest", Convert.FromHexString(previous.Digest));
    }

    /// <summary>
    /// Accepts either a DateTime or a valid MySqlDateTime from the reader, depending on how the
    /// driver returns the column.
    /// </summary>
    internal static bool SameTimestamp(object? value, DateTime expected) =>
        value is DateTime dateTime && dateTime == expected ||
        value is MySqlDateTime mySql && mySql.IsValidDateTime && mySql.GetDateTime() == expected;

    /// <summary>
    /// 409 validation error for any checkpoint or history mismatch.
    /// </summary>
    static ApiException CheckpointChanged() => new(409, "biosys_import_history",
        "Historia czytnika BioSys zmieniła się od ostatniego zapisu. Sprawdź zapisany stan importu i historię urządzenia.")
    { IsValidation = true };

    /// <summary>
    /// The message shows index + 1, so it numbers punches from 1.
    /// </summary>
    static ApiException PunchChanged(int index) => new(409, "biosys_import_punch_changed",
        $"Zapisane odbicie BioSys nr {index + 1} różni się od odczytu lub brakuje go w {Punches}. Wycofano odbicia, karty pracy i znacznik importu.")
    { IsValidation = true };
}
