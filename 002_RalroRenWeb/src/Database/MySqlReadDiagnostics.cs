/*
 * Confirms that a MariaDB/MySQL read returned everything. Session setup raises the GROUP_CONCAT
 * length and the stored-warning limit. After a result is drained, the server's warning count and
 * warning list are read on the same connection. A second result set, a truncation warning or a
 * list that does not match its count becomes a 422 ApiException, also reported through
 * ErrorSqlCapture. MySqlReadLease ties this check to reader disposal, while readers of other
 * providers are only drained or closed.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace RalroRen.Web.Database;

internal static class MySqlReadDiagnostics
{
    internal const string TruncatedCode = "sql_result_truncated";
    internal const string IncompleteCode = "sql_warning_diagnostics_incomplete";
    internal const string UnavailableCode = "sql_warning_diagnostics_unavailable";
    /// <summary>
    /// GREATEST only raises these limits and never lowers a larger session value. The 1024 matches
    /// the SHOW WARNINGS LIMIT and the counter cap below.
    /// </summary>
    internal const string PrepareSql = "SET SESSION group_concat_max_len=CAST(GREATEST(@@session.group_concat_max_len,16000000) AS UNSIGNED),max_error_count=CAST(GREATEST(@@session.max_error_count,1024) AS UNSIGNED)";
    /// <summary>
    /// The warning count is read from the server (SHOW COUNT(*) WARNINGS), which every driver build
    /// can run, so the diagnostics are always available.
    /// </summary>
    static readonly bool Available = true;

    /// <summary>
    /// Acts as the catch filter below, so these codes are reported and rethrown unchanged rather
    /// than wrapped.
    /// </summary>
    internal static bool IsIntegrityFailure(string code) =>
        code is TruncatedCode or IncompleteCode or UnavailableCode;

    internal static void RequireProvider()
    {
        if (!Available)
            throw new ApiException(422, UnavailableCode,
                "Zainstalowany sterownik nie udostępnia wymaganej diagnostyki SQL. Przywróć kompletną wersję aplikacji.");
    }

    internal static async Task InitializeSessionAsync(MySqlConnection connection, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        RequireProvider();
        await using var command = new MySqlCommand(PrepareSql, connection);
        await command.ExecuteNonQueryAsync(ct);
    }

    internal static Task InitializeSessionAsync(DbConnection connection, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return connection is MySqlConnection mysql ? InitializeSessionAsync(mysql, ct) : Task.CompletedTask;
    }

    internal static async Task RequireCompleteAsync(
        DbDataReader reader,
        DbCommand command,
        CancellationToken ct)
    {
        // Precondition: a MySqlCommand's reader is a MySqlDataReader. Other providers get only the
        // drain and the refusal of a further result set.
        if (command is MySqlCommand mysql)
        {
            await RequireCompleteAsync((MySqlDataReader)reader, mysql, ct);
            return;
        }
        while (await reader.ReadAsync(ct))
        {
        }
        if (await reader.NextResultAsync(ct))
            throw Incomplete();
    }

    /// <summary>
    /// Diagnostic statements leave the warning list of the last statement in place, so the count
    /// and the list can be read one after the other once the reader is closed.
    /// </summary>
    static async Task<int> WarningCountAsync(MySqlCommand source, CancellationToken ct)
    {
        await using var command = new MySqlCommand("SHOW COUNT(*) WARNINGS", source.Connection, source.Transaction)
        { CommandTimeout = source.CommandTimeout };
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static async Task RequireCompleteAsync(
        MySqlDataReader reader,
        MySqlCommand source,
        CancellationToken ct)
    {
        RequireProvider();
        try
        {
            while (await reader.ReadAsync(ct))
            {
            }
            if (await reader.NextResultAsync(ct)) throw Incomplete();
            // The reader must be closed before the same connection can read the warnings; the
            // count covers the whole result, because the server reports warnings at its end.
            await reader.DisposeAsync();
            int expected = await WarningCountAsync(source, ct);
            if (expected < 0) throw Incomplete();
            if (expected == 0) return;

            await using var command = new MySqlCommand(
                "SHOW WARNINGS LIMIT 1024", source.Connection, source.Transaction)
            { CommandTimeout = source.CommandTimeout };
            await using var warnings = await command.ExecuteReaderAsync(ct);
            // SHOW WARNINGS returns Level, Code and Message, so Code is column 1; any other shape
            // cannot be checked.
            if (warnings.FieldCount != 3) throw Incomplete();
            int count = 0;
            bool truncated = false;
            while (await warnings.ReadAsync(ct))
            {
                // More rows than 1024, or fewer than the server count, means the list cannot be
                // trusted as complete.
                if (++count > 1024) throw Incomplete();
                if (warnings.GetInt32(1) == 1260) truncated = true;
            }
            if (truncated)
                throw new ApiException(422, TruncatedCode,
                    "Silnik bazy obciął wynik GROUP_CONCAT (ostrzeżenie 1260). Przerwano odczyt, aby nie pominąć danych.");
            if (count != expected || await warnings.NextResultAsync(ct)) throw Incomplete();
        }
        catch (ApiException ex) when (IsIntegrityFailure(ex.Code))
        {
            // Truncation is recorded as warning 1260 and other integrity failures under their
            // code.
            Diagnostics.ErrorSqlCapture.RejectResult(source, "MariaDB/MySQL", ex.Code == TruncatedCode ? "1260" : ex.Code, ex.Message);
            throw;
        }
        catch (Exception ex) when (
            ex is MySqlException or InvalidCastException or FormatException or OverflowException or
            IndexOutOfRangeException or InvalidOperationException)
        {
            // Driver or parsing errors during the check also leave the result unconfirmed; the
            // original error becomes the inner exception.
            Diagnostics.ErrorSqlCapture.RejectResult(source, "MariaDB/MySQL", IncompleteCode, "Nie można potwierdzić kompletności wyniku.");
            throw Incomplete(ex);
        }
    }

    static ApiException Incomplete(Exception? inner = null) =>
        new(422, IncompleteCode,
            "Nie można potwierdzić kompletności wyniku SQL. Silnik nie udostępnił pełnej diagnostyki odczytu.", inner);
}

/// <summary>
/// Because the check runs on dispose, rows a caller did not read are still drained and checked
/// before the reader closes.
/// </summary>
internal sealed class MySqlReadLease : IAsyncDisposable, IDisposable
{
    private readonly DbDataReader reader;
    private readonly MySqlCommand? mysql;
    private readonly CancellationToken ct;
    private bool _disposed;

    public MySqlReadLease(DbDataReader reader, MySqlCommand? mysql, CancellationToken ct)
    {
        this.reader = reader;
        this.mysql = mysql;
        this.ct = ct;
    }

    internal DbDataReader Reader => reader;

    internal static async Task<MySqlReadLease> OpenAsync(
        DbCommand command,
        CancellationToken ct,
        string provider = "MariaDB/MySQL",
        CommandBehavior behavior = CommandBehavior.Default)
    {
        if (command is MySqlCommand)
            MySqlReadDiagnostics.RequireProvider();
        DbDataReader reader = await Diagnostics.ErrorSqlCapture.ExecuteReaderAsync(
            command, provider, ct, behavior);
        return new MySqlReadLease(reader, command as MySqlCommand, ct);
    }

    internal static async Task<object?> ScalarAsync(
        DbCommand command,
        string provider,
        CancellationToken ct)
    {
        await using MySqlReadLease complete = await OpenAsync(
            command, ct, provider, CommandBehavior.Default);
        // Disposing the lease runs the check before the value reaches the caller, so a failing
        // check throws instead.
        return await complete.Reader.ReadAsync(ct) && complete.Reader.FieldCount > 0
            ? complete.Reader.GetValue(0) : null;
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// The flag makes the check run once, and finally closes the reader even when the check throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (mysql is not null)
                await MySqlReadDiagnostics.RequireCompleteAsync(
                    (MySqlDataReader)reader, mysql, ct);
        }
        finally
        {
            await reader.DisposeAsync();
        }
    }
}
