/*
 * Stores one last-visited workspace location per scope in a single JSON file. Access is serialized
 * within the process by a semaphore and across processes by an exclusive lock file beside it. A
 * scope is a SHA-256 hash of the connection, the login user, the branch and the program. Context
 * also derives a generation that adds the connection and login times. Saving rewrites the whole
 * file through a temporary file that then replaces the target.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

public sealed class WorkspaceSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, MaxDepth = 16 };
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkspaceSettings(IConfiguration configuration)
    {
        FilePath = Path.GetFullPath(configuration["WorkspaceSettingsPath"] ?? ProductIdentity.DocumentsPath("ustawienia-pracy.json"));
    }

    public string FilePath { get; }

    public static WorkspaceContext Context(Database.ConnectionInfo info, ApplicationLoginResult login, string program)
    {
        // The host is lowercased, so host names that differ only in case share a scope.
        var scope = Hash(info.Host.ToLowerInvariant(), info.Port, info.Database, info.Username, login.User.Id, login.Branch?.Id, program);
        // The generation changes on every reconnect or new login, while the scope stays the same.
        return new(scope, Hash(scope, info.ConnectedAt, login.LoggedInAt));
    }

    public Task<WorkspaceLocation?> GetAsync(string scope, CancellationToken ct = default) =>
        Locked(async () => (await ReadAsync(ct)).Entries.FirstOrDefault(e => e.Scope == scope)?.Location, ct);

    public Task<WorkspaceLocation> SaveAsync(string scope, WorkspaceLocation location, CancellationToken ct = default)
    {
        location.Validate();
        return Locked(async () =>
        {
            var document = await ReadAsync(ct);
            // Replaces any earlier entry for this scope, keeps the newest 512 entries by update
            // time and drops the rest.
            var entries = document.Entries.Where(e => e.Scope != scope).Append(new Entry(scope, location, DateTimeOffset.UtcNow))
                .OrderByDescending(e => e.UpdatedAt).Take(512).ToArray();
            var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new Document(1, entries), Json), new System.Text.UTF8Encoding(false), ct);
                ct.ThrowIfCancellationRequested();
                File.Move(temporary, FilePath, true);
                return location;
            }
            finally
            {
                // Removes the temporary file when the move did not happen. After a successful move
                // there is nothing left to delete, and File.Delete does not fail on a missing
                // file.
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }, ct);
    }

    private async Task<T> Locked<T>(Func<Task<T>> action, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            FileStream? lease = null;
            for (var attempt = 0; lease is null; attempt++)
            {
                try { lease = new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 40) { await Task.Delay(25, ct); }
            }
            using (lease) return await action();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(422, "workspace_settings_file", "Nie udało się odczytać lub zapisać ustawień ostatniego miejsca. Sprawdź dostęp do katalogu Dokumenty.", exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Document> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(FilePath)) return new(1, []);
        var document = JsonSerializer.Deserialize<Document>(await File.ReadAllTextAsync(FilePath, ct), Json);
        // A single entry whose scope is not 64 hex characters, or that has no location, rejects
        // the whole file.
        if (document?.Entries is null || document.Entries.Any(static e => e is null || e.Scope is not { Length: 64 } || !e.Scope.All(char.IsAsciiHexDigit) || e.Location is null))
            throw new ApiException(500, "workspace_settings_file", "Plik ustawień ostatniego miejsca ma nieprawidłową zawartość.");
        return document;
    }

    /// <summary>
    /// The values are serialized as one JSON array before hashing, so their order and their types
    /// change the hash.
    /// </summary>
    internal static string Hash(params object?[] values) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(values)));

    private sealed record Entry(string Scope, WorkspaceLocation Location, DateTimeOffset UpdatedAt);
    private sealed record Document(int Version, IReadOnlyList<Entry> Entries);
}
