/*
 * Keeps a JSON file that records, for each database target, when its last backup completed.
 * Targets are keyed by a hash of their normalized connection details, so different spellings of
 * the same server share one entry. Every read and write goes through AccessAsync, which serializes
 * callers in this process with a per-path semaphore. Writers also hold an exclusive lock file, so
 * separate processes do not write at the same time.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed record DatabaseBackupStatus(DateTimeOffset? LastCompletedAt, DateTimeOffset CheckedAt, string? Source = null, bool ReadFailed = false);

public sealed class DatabaseBackupHistory
{
    /// <summary>
    /// Shared by every instance and keyed by full path without regard to case, so two instances
    /// pointing at one file share a gate. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _path;
    public DatabaseBackupHistory(Microsoft.Extensions.Configuration.IConfiguration configuration) => _path = PathFor(configuration);
    /// <summary>
    /// DatabaseBackupHistoryPath is used as given. Otherwise ".backups.json" is appended to the
    /// profiles path or its fallbacks, so "data/profiles.json" becomes
    /// "data/profiles.json.backups.json".
    /// </summary>
    internal static string PathFor (Microsoft.Extensions.Configuration.IConfiguration configuration)
        => Path.GetFullPath(configuration["DatabaseBackupHistoryPath"] ?? (configuration["DatabaseProfilesPath"] ?? configuration["DatabaseBackupDirectory"] ?? ProductIdentity.LocalPath("profiles.json")) + ".backups.json");

    /// <summary>
    /// For example, if MariaDB comes out of normalization with host " LocalHost " and port 3306, it
    /// hashes ["MySQL","localhost",3306,"app"] into 64 uppercase hex characters. For SQLite, only
    /// the full file path counts.
    /// </summary>
    internal static string TargetKey(string protocol, string host, int port, string database)
    {
        protocol = RelationalReadSource.NormalizeProtocol(protocol);
        if (protocol is "MySQL" or "MariaDB") protocol = "MySQL";
        if (protocol == "SQLite") { database = Path.GetFullPath(database).ToUpperInvariant(); host = ""; port = 0; }
        else
        {
            host = host.Trim().ToLowerInvariant();
            if (host is "localhost" or "127.0.0.1" or "::1") host = "localhost";
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new object[] { protocol, host, port, database }))));
    }

    public async Task<IReadOnlyDictionary<int, DatabaseBackupStatus>> ForProfilesAsync(IReadOnlyList<DatabaseProfile> profiles, CancellationToken ct = default)
    {
        var document = await AccessAsync(null, ct);
        // Only profiles that can connect appear. A target with no entry gets a null
        // LastCompletedAt, and duplicate profile Ids make ToDictionary throw.
        return profiles.Where(p => p.CanConnect).ToDictionary(p => p.Id, p => document.Entries.GetValueOrDefault(TargetKey(p.Protocol, p.Host, p.Port, p.Database)) ?? new DatabaseBackupStatus(null, DateTimeOffset.UtcNow));
    }
    internal async Task<DatabaseBackupStatus> GetAsync(ConnectionInfo info, CancellationToken ct = default)
    {
        var document = await AccessAsync(null, ct); return document.Entries.GetValueOrDefault(TargetKey(info.Protocol, info.Host, info.Port, info.Database)) ?? new DatabaseBackupStatus(null, DateTimeOffset.UtcNow);
    }

    internal async Task<DatabaseBackupStatus> RecordAsync(ConnectionInfo info, DateTimeOffset? completedAt, string source, CancellationToken ct = default)
    {
        var key = TargetKey(info.Protocol, info.Host, info.Port, info.Database);
        var now = DateTimeOffset.UtcNow;
        // A completion time more than five minutes ahead of now, or at or before the Unix epoch,
        // is stored as null.
        var trusted = completedAt > now.AddMinutes(5) || completedAt <= DateTimeOffset.UnixEpoch ? null : completedAt;
        var result = new DatabaseBackupStatus(trusted, now, source);
        await AccessAsync(document =>
        {
            // A later stored time wins. If 10:00 is stored and 09:00 or null arrives, the stored
            // entry, with its source, is kept and only CheckedAt is refreshed.
            if (document.Entries.TryGetValue(key, out var current) && current.LastCompletedAt is { } last && (result.LastCompletedAt is not { } recorded || last > recorded)) result = current with { CheckedAt = now };
            document.Entries[key] = result;
        }, ct);
        return result;
    }

    private async Task<Document> AccessAsync(Action<Document>? update, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(_path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        string? pending = null;
        try
        {
            // Only writes take the cross-process lock. Reads rely on the in-process gate and on
            // the atomic file replace below.
            await using var processLock = update == null ? null : await LockWriterAsync(ct);
            Document document;
            if (File.Exists(_path))
            {
                await using var input = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (input.Length > 2_000_000) throw new JsonException();
                document = await JsonSerializer.DeserializeAsync<Document>(input, Json, ct) ?? throw new JsonException();
            }
            else document = new Document(1, new());
            // A single entry stamped more than five minutes in the future makes the whole file
            // unreadable, which surfaces as a 503.
            if (document.Version != 1 || document.Entries == null || document.Entries.Count > 10_000 ||
                document.Entries.Values.Any(value => value == null || value.LastCompletedAt > DateTimeOffset.UtcNow.AddMinutes(5))) throw new JsonException();
            if (update == null) return document;
            update(document);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The new content is written to a uniquely named temp file and then moved over the
            // target, so readers never see a half-written file. The finally block deletes the temp
            // file if the move did not happen.
            pending = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(pending, JsonSerializer.Serialize(document, Json), ct);
            File.Move(pending, _path, true);
            return document;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { throw new ApiException(503, "backup_history_unavailable", "Nie można odczytać lub zapisać historii kopii bezpieczeństwa na tym komputerze.", e); }
        finally { try { if (pending != null && File.Exists(pending)) File.Delete(pending); } finally { gate.Release(); } }
    }

    private async Task<FileStream> LockWriterAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Retries every 40 ms for about four seconds while the lock file is held elsewhere. After
        // that the IOException escapes and AccessAsync turns it into a 503.
        var deadline = Environment.TickCount64 + 4000;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException e) when ((e.HResult & 0xFFFF) is 32 or 33 && Environment.TickCount64 < deadline) { await Task.Delay(40, ct); }
        }
    }

    private sealed record Document(int Version, Dictionary<string, DatabaseBackupStatus>? Entries);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
