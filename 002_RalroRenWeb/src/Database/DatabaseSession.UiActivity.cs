/*
 * Records a batch of one to three UI clicks for the current activity session, first in the shared
 * in-memory snapshot and then, when possible, in one `dk_logs` row per session. The request is
 * validated against the snapshot, the clicks are stored under `_uiActivityGate`, and `_gate` is
 * then tried without waiting so only one database write runs at a time. Throttling, a
 * transactional-table check and a lease and identity check can each end the call early with a
 * memory-only or retry receipt. The row id and persisted sequence are published to the snapshot
 * only after commit, so later calls either update that row or first look for a row left by an
 * earlier insert.
 */
using System.Data;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// The receipt's third value is in milliseconds, as the throttle branch shows, and 0 means no
    /// wait is suggested; a 400 or 409 is thrown only before any database work.
    /// </summary>
    public async Task<UiActivityReceipt> RecordUiActivityAsync(
        UiActivityRequest request,
        CancellationToken ct)
    {
        if (request.Clicks is null || request.Clicks.Count is < 1 or > 3)
            throw new ApiException(
                StatusCodes.Status400BadRequest,
                "ui_activity_history",
                "Historia aktywności wymaga od 1 do 3 kliknięć.");

        var clicks = ErrorUiContext.CleanClicks(request.Clicks);
        // Cleaning must keep every click and sequences must be unique, so a batch in which
        // cleaning dropped one of two clicks is rejected rather than saved partly.
        if (clicks.Count != request.Clicks.Count ||
            clicks.Select(static c => c.Sequence).Distinct().Count() != clicks.Count)
            throw new ApiException(StatusCodes.Status400BadRequest, "ui_activity_history", "Niepoprawna sekwencja aktywności.");

        var memory = UiActivityMemorySnapshot();
        if (memory is null || request.Scope != memory.Scope)
            throw new ApiException(StatusCodes.Status409Conflict, "ui_activity_session", "Sesja aktywności zmieniła się.");
        // Rejects the batch when the filter, bound to the current snapshot, flags any click.
        if (clicks.Any(new UiClickFilter { memory = memory }.IsUnattributedClick))
            throw new ApiException(StatusCodes.Status409Conflict, "ui_activity_session", "Kliknięcia pochodzą z innej sesji.");

        lock (_uiActivityGate)
        {
            // A newer save/submit completed while this click waited for serialization.
            if (memory.Clicks.Count > 0 && clicks[^1].Sequence < memory.Clicks[^1].Sequence)
                return new UiActivityReceipt(false, "stale", 0);
            // The clicks are replaced in memory even if the database write below is later skipped,
            // throttled or fails.
            memory.Clicks = clicks;
        }

        // A zero timeout makes this a try-acquire: if another write holds the gate, the caller
        // gets a 500 ms retry hint instead of queueing.
        if (!await _gate.WaitAsync(0, ct))
            return new UiActivityReceipt(false, "memory", 500);
        try
        {
            // The snapshot may have been replaced between the checks above and acquiring the gate;
            // a different instance means another session.
            if (!ReferenceEquals(memory, UiActivityMemorySnapshot()))
                throw new ApiException(StatusCodes.Status409Conflict, "ui_activity_session", "Sesja aktywności zmieniła się.");

            var now = DateTimeOffset.UtcNow;
            lock (_uiActivityGate)
            {
                // The final submit may complete while a non-final click waits for
                // the connection gate. Never let that interleaving regress memory.
                if (memory.Clicks[^1].Sequence > clicks[^1].Sequence)
                    return new UiActivityReceipt(false, "stale", 0);
                // At most one write per 3 seconds; for a write 1.2 s ago the hint is 3000 − 1200 =
                // 1800 ms, and Math.Max keeps it at least 1.
                if (memory.PersistedAt is { } previous &&
                    now - previous < TimeSpan.FromSeconds(3))
                {
                    return new UiActivityReceipt(
                        false,
                        "memory",
                        Math.Max(1, (int)(TimeSpan.FromSeconds(3) - (now - previous)).TotalMilliseconds));
                }
                // Because the 3-second case returned above, this covers writes 3 to 30 seconds old
                // with an unchanged last sequence; a closing request always writes.
                if (!request.Closed &&
                    memory.PersistedSequence == clicks[^1].Sequence &&
                    memory.PersistedAt is { } durable &&
                    now - durable < TimeSpan.FromSeconds(30))
                    return new UiActivityReceipt(true, "database", 0);
            }

            // Without a connection, with external settings, or during a reconnect, the clicks stay
            // only in memory.
            if (_connectionString is null || _connectionInfo is null ||
                _externalSettings is not null || _reconnecting)
                return new UiActivityReceipt(false, "memory-only", 0);

            try
            {
                RequireUiActivityTarget(_connectionInfo);
                // The 2-second limit is linked to the caller's token; the catch below turns only
                // the timeout into a memory-only receipt and lets caller cancellation propagate.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                var timeoutToken = timeout.Token;
                await using var connection = SessionConnection();
                await SqlServerEndpoint.OpenBusinessAsync(connection, _connectionInfo, timeoutToken);
                await using var tx = await connection.BeginTransactionAsync(
                    IsolationLevel.ReadCommitted,
                    timeoutToken);
                await ValidateApplicationLeaseAsync(connection, tx, timeoutToken);
                await RequireBusinessReadIdentityAsync(
                    connection, tx, _connectionInfo.Database, memory.Actor.UserId,
                    timeoutToken, false);

                var columns = await ReadUtilityColumnsAsync(
                    connection, tx, _connectionInfo.Database, "dk_logs", timeoutToken);
                var required = new[]
                {
                    "id", "typ", "nrdok", "tabela", "idname", "opis", "opis_zdarzenia",
                    "add_time", "add_id_users", "dotyczy", "id_users_nazwa",
                    "modyf_time", "modyf_id_users"
                };
                // Any missing column makes the table unusable for this row shape, so nothing is
                // written.
                if (required.Any(column => !columns.ContainsKey(column)))
                    return new UiActivityReceipt(false, "memory-only", 0);
                await using (var engineTarget = Command(
                                 connection, tx,
                                 "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES " +
                                 "WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_logs'"))
                {
                    BusinessDb.AddWithValue(engineTarget.Parameters, "@db", _connectionInfo.Database);
                    var rawEngine = await engineTarget.ExecuteScalarAsync(timeoutToken);
                    // A non-transactional engine cannot roll back, so the write is skipped rather
                    // than leave a partial row outside the transaction.
                    if (!BusinessDb.IsTransactionalTable(Convert.ToString(rawEngine)))
                        return new UiActivityReceipt(false, "memory-only", 0);
                }

                var qualified = Qualified(_connectionInfo.Database, "dk_logs");
                var rowKey = $"UI/{memory.Actor.Session}";
                var rowId = memory.RowId;
                // An earlier insert may have committed without its id reaching memory; the row is
                // looked up and locked before deciding between insert and update.
                if (rowId is null && memory.InsertAttempted)
                {
                    await using var duplicates = Command(
                        connection, tx,
                        $"SELECT id FROM {qualified} WHERE nrdok=@key AND typ=7 " +
                        "AND idname='g5_ui_activity' AND add_id_users=@user " +
                        "ORDER BY id LIMIT 2 FOR UPDATE");
                    BusinessDb.AddWithValue(duplicates.Parameters, "@key", rowKey);
                    BusinessDb.AddWithValue(duplicates.Parameters, "@user", memory.Actor.UserId);
                    await using (var reader = await duplicates.ExecuteReaderAsync(timeoutToken))
                    {
                        if (await reader.ReadAsync(timeoutToken))
                            rowId = reader.GetInt64(0);
                        // A second matching row makes the target ambiguous, so the call stops
                        // without writing.
                        if (await reader.ReadAsync(timeoutToken))
                            return new UiActivityReceipt(false, "memory-only", 0);
                    }
                }

                var json = JsonSerializer.Serialize(new
                {
                    version = 1,
                    actor = memory.Actor,
                    reportedAt = now,
                    state = request.Closed ? "closed" : "active",
                    clicks
                }, UiActivityJson);
                var last = clicks[^1].Context;
                // With Module "A", Menu null, Item "B" and Action "open", this gives "Aktywność
                // UI: A/B · open", plus " · zamknięto" when closed.
                var summary = "Aktywność UI: " +
                    string.Join("/", new[] { last.Module, last.Menu, last.Item }.Where(v => v is not null)) +
                    " · " + last.Action + (request.Closed ? " · zamknięto" : "");
                var values = new Dictionary<string, object?>
                {
                    ["modyf_time"] = now.UtcDateTime,
                    ["modyf_id_users"] = memory.Actor.UserId,
                    ["opis"] = summary,
                    ["opis_zdarzenia"] = json,
                    ["id_users_nazwa"] = memory.Actor.Name[..Math.Min(60, memory.Actor.Name.Length)],
                    ["dotyczy"] = memory.Actor.Name[..Math.Min(150, memory.Actor.Name.Length)]
                };
                // Identity columns are set only on insert, so an update never changes the row key,
                // type or creator that the WHERE clause matches on.
                if (rowId is null)
                {
                    values["typ"] = 7;
                    values["nrdok"] = rowKey;
                    values["tabela"] = "dk_session";
                    values["idname"] = "g5_ui_activity";
                    values["add_time"] = now.ToUnixTimeSeconds();
                    values["add_id_users"] = memory.Actor.UserId;
                    if (columns.ContainsKey("id_dotyczy"))
                        values["id_dotyczy"] = _applicationLease?.Id ?? 0;
                    if (columns.ContainsKey("id_oddzial"))
                        values["id_oddzial"] = memory.Actor.BranchId ?? "0";
                }

                await using var write = Command(connection, tx, "");
                List<string> parameters = [];
                // Parameters @v0, @v1, … follow the dictionary's order, and both statements pair
                // the i-th key with parameters[i]; no entries are added between here and the SQL
                // text.
                foreach (var pair in values)
                {
                    var name = "@v" + parameters.Count;
                    parameters.Add(name);
                    BusinessDb.AddWithValue(write.Parameters, name, pair.Value);
                }
                if (rowId is null)
                {
                    // The flag makes a later call with no row id search for an existing row before
                    // inserting again.
                    memory.InsertAttempted = true;
                    write.CommandText =
                        "INSERT INTO " + qualified + " (" + string.Join(',', values.Keys.Select(Identifier)) + ") " +
                        "VALUES (" + string.Join(',', parameters) + ")";
                    await write.ExecuteNonQueryAsync(timeoutToken);
                    var inserted = BusinessDb.InsertedId(write);
                    // If no id comes back, rowId stays null and the next call finds the row
                    // through the duplicate search.
                    if (inserted > 0)
                        rowId = inserted;
                }
                else
                {
                    write.CommandText =
                        "UPDATE " + qualified + " SET " +
                        string.Join(',', values.Keys.Select((name, index) => Identifier(name) + "=" + parameters[index])) +
                        " WHERE id=@id AND typ=7 AND idname='g5_ui_activity' " +
                        "AND nrdok=@key AND add_id_users=@user";
                    BusinessDb.AddWithValue(write.Parameters, "@id", rowId.Value);
                    BusinessDb.AddWithValue(write.Parameters, "@key", rowKey);
                    BusinessDb.AddWithValue(write.Parameters, "@user", memory.Actor.UserId);
                    // Zero affected rows means the row no longer matches its id and key; clearing
                    // RowId makes the next attempt search or insert again, with a 500 ms retry
                    // hint.
                    if (await write.ExecuteNonQueryAsync(timeoutToken) == 0)
                    {
                        memory.RowId = null;
                        return new UiActivityReceipt(false, "memory", 500);
                    }
                }

                await tx.CommitAsync(timeoutToken);
                // Publish durability only after the database transaction is
                // really committed.
                lock (_uiActivityGate)
                {
                    // Published under the lock so readers never see a row id without its matching
                    // timestamp and sequence.
                    memory.RowId = rowId;
                    memory.PersistedAt = now;
                    memory.PersistedSequence = clicks[^1].Sequence;
                }
                return new UiActivityReceipt(true, "database", 0);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { return new UiActivityReceipt(false, "memory-only", 0); }
            catch (ApiException)
            { return new UiActivityReceipt(false, "memory-only", 0); }
            catch (Exception exception) when (IsProviderFailure(exception))
            { return new UiActivityReceipt(false, "memory-only", 0); }
        }
        finally { _gate.Release(); }
    }
}
