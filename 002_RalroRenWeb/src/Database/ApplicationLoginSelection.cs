/*
 * Remembers the user and branch last picked in the login window, keyed by database and program, in
 * a small SQLite file. ReadAsync returns null when nothing is stored or the file can't be read,
 * and SaveAsync upserts the pair after login. Storage failures are logged as warnings rather than
 * thrown.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace RalroRen.Web.Database;

public sealed class ApplicationLoginSelection(IConfiguration configuration, ILogger<ApplicationLoginSelection> logger)
{
    private readonly ILogger<ApplicationLoginSelection> _logger = logger;
    /// <summary>
    /// An explicit setting wins; otherwise the profiles path gets a suffix, so "/data/p.json"
    /// becomes "/data/p.json.login-selection.sqlite", else a local product path.
    /// </summary>
    private readonly string _path = Path.GetFullPath(configuration["ApplicationLoginSelectionPath"]
        ?? (configuration["DatabaseProfilesPath"] is { } profiles ? profiles + ".login-selection.sqlite" : ProductIdentity.LocalPath("login-selection.sqlite")));

    internal async Task<Selection?> ReadAsync(ConnectionInfo info, int? programId, CancellationToken ct)
    {
        // With no file, nothing has been saved yet, so the read returns null without opening a
        // connection.
        if (!File.Exists(_path)) return null;
        try
        {
            await using var connection = Connection(SqliteOpenMode.ReadOnly);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT user_id, branch_id FROM login_selection WHERE scope = $scope";
            command.Parameters.AddWithValue("$scope", Scope(info, programId));
            await using var reader = await command.ExecuteReaderAsync(ct);
            // Scope is the primary key, so at most one row matches; a NULL branch column gives a
            // null BranchId.
            return await reader.ReadAsync(ct) ? new Selection(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)) : null;
        }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Storage errors become a null selection; other exceptions, including cancellation,
            // reach the caller.
            _logger.LogWarning(exception, "Nie udało się odczytać ostatniego wyboru w oknie logowania.");
            return null;
        }
    }

    internal async Task SaveAsync(ConnectionInfo info, int? programId, ApplicationLoginResult login, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The directory must exist before ReadWriteCreate can create the file.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await using var connection = Connection();
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            // The table is created on the first save; the WHERE clause skips the update when both
            // values are unchanged, and IS NOT treats two NULLs as equal.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS login_selection (scope TEXT PRIMARY KEY, user_id TEXT NOT NULL, branch_id TEXT);
                INSERT INTO login_selection (scope, user_id, branch_id) VALUES ($scope, $user, $branch)
                ON CONFLICT(scope) DO UPDATE SET user_id = excluded.user_id, branch_id = excluded.branch_id
                WHERE user_id IS NOT excluded.user_id OR branch_id IS NOT excluded.branch_id;
                """;
            command.Parameters.AddWithValue("$scope", Scope(info, programId));
            command.Parameters.AddWithValue("$user", login.User.Id);
            // A branch without an id is stored as SQL NULL.
            command.Parameters.AddWithValue("$branch", (object?)login.Branch?.Id ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Nie udało się zapisać ostatniego wyboru w oknie logowania.");
        }
    }

    /// <summary>
    /// With pooling off, the file is released after each call; DefaultTimeout is 2 seconds.
    /// </summary>
    private SqliteConnection Connection(SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate) => new(new SqliteConnectionStringBuilder
    {
        DataSource = _path,
        Mode = mode,
        Pooling = false,
        DefaultTimeout = 2
    }.ConnectionString);

    /// <summary>
    /// A null program id leaves the part after the colon empty, so "h:" and "h:7" are separate
    /// scopes for hash h.
    /// </summary>
    private static string Scope(ConnectionInfo info, int? programId) => CredentialKey.ForDatabase(info).Hash + ":" + programId?.ToString(CultureInfo.InvariantCulture);
    internal sealed record Selection(string UserId, string? BranchId);
}
