/*
 * Defines the records that describe database backup tables, backup jobs, per-table migration
 * summaries and restore results, plus a helper that decides whether an exception is a command
 * timeout. The timeout check covers MySQL and ODBC errors and follows wrapped exceptions.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed record DatabaseBackupTable(string Name, string Kind, bool Selected, string Reason)
{
    public bool IsRag { get; init; }
    public bool Excluded { get; init; }
}

public sealed record DatabaseBackupJob(
    string JobId,
    string FileName,
    long SizeBytes,
    string SourceDatabase,
    string ConnectionId,
    string Sha256,
    bool Restorable,
    IReadOnlyList<string> Warnings,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Defaults to "sql" when an initializer does not set it.
    /// </summary>
    public string Format { get; init; } = "sql";
    public IReadOnlyList<MigrationTableSummary> MigrationTables { get; init; } = Array.Empty<MigrationTableSummary>();
}

public sealed record MigrationTableSummary(string Name, int Columns, long Rows);

public sealed record DatabaseRestoreResult(
    string Database,
    bool Created,
    bool Restored,
    int Tables,
    int Views,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// JsonIgnore keeps this flag out of serialized results.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool ApplicationUsersRestored { get; init; }
    public string Protocol { get; init; }
    public long Rows { get; init; }
    public DatabaseProfileRequest? Profile { get; init; }
    public int? ProfileId { get; init; }
}
internal static class DatabaseCommandTimeout
{
    internal static bool Is(Exception error)
    {
        // ODBC matches when any reported error has SQLSTATE HYT00 or HYT01, or native error -2.
        if (error is MySqlException { ErrorCode: MySqlErrorCode.CommandTimeoutExpired }
            || error is OdbcException { Errors: var errors } && errors.Cast<OdbcError>().Any(item =>
                item.SQLState is "HYT00" or "HYT01" || item.NativeError == -2))
            return true;
        // Recursing through InnerException still detects a timeout wrapped in other exceptions,
        // and the recursion stops at the first null.
        return error.InnerException is not null && Is(error.InnerException);
    }
}
