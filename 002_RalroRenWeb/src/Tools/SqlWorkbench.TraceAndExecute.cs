/*
 * Serves a developer SQL console over the active MySQL catalog: it lists the catalog's tables,
 * pages and toggles a live SQL trace, and runs ad-hoc statements with bounded previews of their
 * results. Trace calls capture a developer grant first and check it again with RequireGrant, so a
 * session that changes mid-call fails with 409. ExecuteAsync validates the request and has
 * SqlWorkbenchPolicy classify the statement under the session's sql_mode. It then calls Run
 * directly in read mode, without a transaction for schema statements, or inside a
 * committed-or-rolled-back transaction for other writes. Run turns rows into strings under row,
 * cell and byte limits and flags when output was cut off.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using MySqlConnector;

namespace RalroRen.Web.Tools;

/// <summary>Developer-only SQL workbench for the active catalog.</summary>
public sealed class SqlWorkbench(
    DatabaseSession database,
    SqlLiveTrace trace,
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    DeveloperAccess access)
{
    /// <summary>
    /// Preview caps: at most 128,000 cells and 4 MiB of UTF-8 text in total, and 4096 UTF-16 chars
    /// per cell.
    /// </summary>
    private const int PreviewCellLimit = 128_000, PreviewByteLimit = 4 * 1024 * 1024, CellTextLimit = 4096;
    /// <summary>
    /// Suffix appended to cut text; its UTF-8 byte count is subtracted when per-cell budgets are
    /// computed.
    /// </summary>
    private const string Shortened = " [skrócono]";

    /// <summary>
    /// Callers pass a length below text.Length. A high surrogate at the cut point is dropped too,
    /// so a surrogate pair is never split.
    /// </summary>
    private static string Shorten(string text, int length)
    {
        if (length > 0 && char.IsHighSurrogate(text[length - 1])) length--;
        return text[..length] + Shortened;
    }
    public async Task<SqlWorkbenchStatus> StatusAsync(CancellationToken ct)
    {
        using var _ = SqlLiveTrace.Suppress();
        return await database.AdministrationQueryAsync(null, async (c, tx, info, token) =>
        {
            var tables = new List<string>();
            await using (var command = DatabaseSession.Command(c, tx,
                "SELECT TABLE_NAME FROM information_schema.tables WHERE TABLE_SCHEMA=@db ORDER BY TABLE_NAME LIMIT 10001"))
            {
                BusinessDb.AddWithValue(command.Parameters, "@db", info.Database);
                await using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token)) tables.Add(reader.GetString(0));
            }
            // The query asks for 10001 names so that one row over the cap proves the catalog
            // exceeds 10000 objects.
            if (tables.Count > 10000) throw new ApiException(422, "sql_catalog_limit", "Katalog przekracza limit 10000 obiektów.");
            return new SqlWorkbenchStatus(info.Database, DatabaseSession.AdministrationConnectionId(info),
                database.SqlTraceKey, database.AdministrationWriteAllowed(configuration, info),
                trace.Read(database.SqlTraceKey, 0, 250).Enabled, tables);
        }, ct);
    }
    public async Task<SqlTracePage> LogsAsync(string connectionId, long after, CancellationToken ct, int waitMs = 0)
    {
        var grant = access.RequireEnabled();
        ValidateConnection(connectionId);
        if (after < 0) throw new ApiException(400, "sql_cursor_invalid", "Niepoprawny znacznik logu SQL.");
        if (waitMs is < 0 or > 25_000) throw new ApiException(400, "sql_wait_invalid", "Niepoprawny czas oczekiwania logu SQL.");
        using var _ = SqlLiveTrace.Suppress();
        // A long poll waits on the trace key before reading. The grant is checked again after the
        // read because the session may change during the wait.
        if (waitMs > 0) await trace.WaitForChangesAsync(database.SqlTraceKey, after, waitMs, ct);
        var page = await database.AdministrationMonitorAsync(connectionId, key => trace.Read(key, after, 250), ct, waitMs > 0);
        RequireGrant(grant);
        return page;
    }
    public async Task<object> CaptureAsync(SqlCaptureRequest request, CancellationToken ct)
    {
        var grant = access.RequireEnabled();
        ValidateConnection(request.ConnectionId);
        using var _ = SqlLiveTrace.Suppress();
        return await database.AdministrationQueryAsync<object>(request.ConnectionId, (_, _, _, _) =>
        {
            RequireGrant(grant);
            // The callback lets the trace test later whether the grant captured here is still the
            // current one.
            trace.Capture(database.SqlTraceKey, request.Enabled, () => ReferenceEquals(access.Current, grant));
            return Task.FromResult<object>(new { enabled = request.Enabled });
        }, ct);
    }
    public async Task<object> ClearAsync(AdministrationConnectionRequest request, CancellationToken ct)
    {
        var grant = access.RequireEnabled();
        ValidateConnection(request.ConnectionId);
        using var _ = SqlLiveTrace.Suppress();
        return await database.AdministrationQueryAsync<object>(request.ConnectionId, (_, _, _, _) =>
        {
            RequireGrant(grant);
            trace.Clear(database.SqlTraceKey);
            return Task.FromResult<object>(new { cleared = true });
        }, ct);
    }
    private void RequireGrant(DeveloperAccessState grant)
    {
        if (!ReferenceEquals(access.RequireEnabled(), grant))
            throw new ApiException(409, "developer_session_changed", "Sesja developera zmieniła się. Otwórz ponownie log SQL.")
            { IsValidation = true };
    }
    public Task<SqlQueryResult> ExecuteAsync(SqlExecuteRequest request, CancellationToken ct)
    {
        ValidateConnection(request.ConnectionId);
        // Mode must be exactly "read" or "write", and Limit must fall between 1 and 500 inclusive.
        if (request.Mode is not ("read" or "write") || request.Limit is < 1 or > 500)
            throw new ApiException(400, "sql_request_invalid", "Wybierz tryb odczytu lub zapisu i limit 1–500 wierszy.");
        // A null Sql fails the pattern; the length cap is 65,536 UTF-16 chars.
        if (request.Sql is not { Length: <= 65_536 } || string.IsNullOrWhiteSpace(request.Sql))
            throw new ApiException(400, "sql_text_invalid", "Wpisz zapytanie SQL (maksymalnie 64 KiB).");
        if (request.Mode == "read") return database.AdministrationQueryAsync<SqlQueryResult>(request.ConnectionId, async (c, tx, info, token) =>
        {
            // In read mode any statement the policy does not mark read-only is refused before it
            // runs.
            var statement = await Statement(c, tx, request.Sql, token);
            if (!statement.ReadOnly) throw new ApiException(403, "sql_read_only",
                "To zapytanie zmienia bazę. Wybierz tryb zapisu i zatwierdź jego wykonanie.");
            return await Run(c, tx, info, request, statement, token);
        }, ct);
        if (!request.Confirmed) throw new ApiException(400, "sql_write_confirmation", "Potwierdź wykonanie zapytania w trybie zapisu.");
        return database.AdministrationOperationAsync(configuration, request.ConnectionId, true, async (c, info, token) =>
        {
            var statement = await Statement(c, null, request.Sql, token);
            // Schema statements run outside a transaction, because MySQL commits DDL implicitly
            // and a rollback could not undo it.
            if (statement.Schema) return await Run(c, null, info, request, statement, token);
            await using var tx = await c.BeginTransactionAsync(IsolationLevel.ReadCommitted, token);
            try
            {
                var result = await Run(c, tx, info, request, statement, token);
                await tx.CommitAsync(token);
                return result;
            }
            catch
            {
                // The rollback ignores the caller's token so it still runs after cancellation. Its
                // own failure is swallowed so the original exception reaches the caller.
                try { await tx.RollbackAsync(CancellationToken.None); } catch { }
                throw;
            }
        }, ct);
    }
    private static async Task<SqlWorkbenchStatement> Statement(
        DbConnection c, DbTransaction? tx, string sql, CancellationToken ct)
    {
        // The statement is inspected under the session's current sql_mode; a null result becomes
        // an empty string.
        await using var mode = DatabaseSession.Command(c, tx, "SELECT @@session.sql_mode");
        return SqlWorkbenchPolicy.Inspect(sql, Convert.ToString(await mode.ExecuteScalarAsync(ct),
            System.Globalization.CultureInfo.InvariantCulture) ?? "");
    }
    private static async Task<SqlQueryResult> Run(
        DbConnection c, DbTransaction? tx, Database.ConnectionInfo info, SqlExecuteRequest request,
        SqlWorkbenchStatement statement, CancellationToken ct)
    {
        using var operation = OperationTrace.Measure("administration.sql.execute");
        var watch = Stopwatch.StartNew();
        try
        {
            if (statement.ReadOnly)
            {
                // The server limit is one more than requested, so a single extra row is enough to
                // report more without streaming the full result.
                await using var maximum = DatabaseSession.Command(c, tx, "SET SESSION SQL_SELECT_LIMIT=@limit");
                BusinessDb.AddWithValue(maximum.Parameters, "@limit", request.Limit + 1);
                await maximum.ExecuteNonQueryAsync(ct);
            }
            await using var command = DatabaseSession.Command(c, tx, request.Sql);
            await using var reader = await command.ExecuteReaderAsync(ct);
            var columns = Enumerable.Range(0, reader.FieldCount)
                .Select(i => new SqlQueryColumn(reader.GetName(i), reader.GetDataTypeName(i))).ToArray();
            var rows = new List<IReadOnlyList<string>>();
            var more = false;
            var truncated = 0;
            var resultBytes = 0;
            while (await reader.ReadAsync(ct))
            {
                // Stops at the row limit or before the cell cap is crossed. For example, with 500
                // columns, 256 rows make 128,000 cells and pass, but a 257th row would make
                // 128,500 and stops the loop.
                if (rows.Count == request.Limit || (long)(rows.Count + 1) * columns.Length > PreviewCellLimit)
                {
                    more = true;
                    // Only read-only commands are cancelled to stop the server from sending rows;
                    // a write is left to finish.
                    if (statement.ReadOnly) { command.Cancel(); break; }
                    break;
                }
                var row = new string[reader.FieldCount];
                var rowBytes = 0;
                var columnTruncated = 0;
                // SQL NULL cells stay null in the row array and add no bytes.
                for (var i = 0; i < row.Length; i++) if (!reader.IsDBNull(i))
                {
                    var raw = reader.GetValue(i);
                    // Binary values show only their length, and DateTime uses a fixed invariant
                    // format with seven fractional digits, so output does not depend on the
                    // culture.
                    if (raw is byte[] bytes) raw = "[dane binarne: " + bytes.Length + " B]";
                    else if (raw is not DateTime) raw = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    else raw = ((DateTime)raw).ToString("yyyy-MM-dd HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture);
                    var d = (string)raw;
                    if (d.Length > CellTextLimit) { d = Shorten(d, CellTextLimit); columnTruncated++; }
                    rowBytes += Encoding.UTF8.GetByteCount(d);
                    row[i] = d;
                }
                // If the first row alone exceeds the byte cap, every cell is cut to a common
                // length so at least one row can be shown. One UTF-16 char encodes to at most 3
                // UTF-8 bytes, hence the division by 3. For 1000 columns the length is (4194 − 12)
                // / 3 = 1394 chars.
                if (rows.Count == 0 && rowBytes > PreviewByteLimit)
                {
                    var each = (PreviewByteLimit / row.Length - Encoding.UTF8.GetByteCount(Shortened)) / 3;
                    rowBytes = 0;
                    // Counters are rebuilt from the recut cells so that totals reflect only this
                    // second pass.
                    columnTruncated = 0;
                    for (var i = 0; i < row.Length; i++) if (row[i] is { } current)
                    {
                        if (current.Length > each) { current = Shorten(current, each); row[i] = current; columnTruncated++; }
                        rowBytes += Encoding.UTF8.GetByteCount(current);
                    }
                }
                // A row that would push the running total past 4 MiB is dropped whole, and the
                // result is marked as incomplete.
                if (resultBytes + rowBytes > PreviewByteLimit)
                {
                    more = true;
                    if (statement.ReadOnly) { command.Cancel(); break; }
                    break;
                }
                resultBytes += rowBytes;
                // Truncated cells are counted only for rows actually kept.
                truncated += columnTruncated;
                rows.Add(row);
            }
            // The reader is closed explicitly before RecordsAffected is read, since ADO.NET fills
            // that count only once the reader is closed.
            await reader.DisposeAsync();
            return new SqlQueryResult(info.Database, columns, rows, reader.RecordsAffected, more, truncated,
                watch.Elapsed.TotalMilliseconds, statement.Schema);
        }
        catch (MySqlException db) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException("Przerwano zapytanie SQL.", db, ct);
        }
        catch (MySqlException db) when (db.Number is > 0 and < 2000)
        {
            throw new ApiException(422, "sql_execution_failed", "Baza odrzuciła zapytanie SQL (kod " + db.Number +
                "). Sprawdź składnię, nazwy obiektów i uprawnienia konta SQL.", db);
        }
    }
    private static void ValidateConnection(string id)
    {
        // A connection id must be non-blank and at most 64 chars long.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 64)
            throw new ApiException(400, "administration_connection_required",
                "Otwórz ponownie edytor dla bieżącego połączenia.");
    }
}

/// <summary>
/// Result of the policy inspection: ReadOnly selects read-mode acceptance, the select limit and
/// cancellation in Run, while Schema skips the write transaction and is echoed in the result.
/// </summary>
internal sealed record SqlWorkbenchStatement(string Root, bool ReadOnly, bool Schema);
