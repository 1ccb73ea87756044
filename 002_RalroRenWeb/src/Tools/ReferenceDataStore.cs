using System.Collections.Concurrent;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

public sealed partial class ReferenceDataStore
{
    // The store writes only to its own path (ReferenceDataPath or the local
    // default). The process-local lock/cache serves ordinary requests; the
    // exclusively opened lock file and the compare-and-publish below guard
    // against other processes writing the same file.
    internal const int MaximumFileBytes = 32 * 1024 * 1024;
    /// <summary>
    /// One shared State per full path, so every store instance for the same file shares cache,
    /// gates and generation. Keys ignore case on Windows, matching its file system.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WeakReference<State>> States =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private static readonly object StateGate = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 12,
        AllowDuplicateProperties = false
    };
    private readonly State _state;
    internal SemaphoreSlim ImportGate => _state.ImportGate;
    internal long Generation => Interlocked.Read(in _state.Generation);
    private sealed class State
    {
        internal ReferenceDataSnapshot? Snapshot;
        internal bool Loaded;
        internal long Generation;
        internal readonly SemaphoreSlim FileGate = new(1, 1);
        internal readonly SemaphoreSlim ImportGate = new(1, 1);
    }
    private readonly string _path;
    private readonly TimeProvider _clock;

    public ReferenceDataStore(Microsoft.Extensions.Configuration.IConfiguration configuration, TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _path = Path.GetFullPath(configuration["ReferenceDataPath"]
            ?? ProductIdentity.LocalPath("reference-data.json"));
        lock (StateGate)
        {
            // A dead weak reference counts as absent, so a collected state is replaced by a fresh
            // one that reloads from disk.
            if (!States.TryGetValue(_path, out var wr) || !wr.TryGetTarget(out _state!))
            {
                // Keep tombstones bounded while never releasing a state that a caller
                // may still be waiting on.
                if (States.Count >= 128)
                {
                    foreach (var stale in States.Where(p => !p.Value.TryGetTarget(out _)).ToArray())
                    {
                        States.TryRemove(stale.Key, out _);
                    }
                }
                // Still full after sweeping dead entries means 128 live paths are open; refuse
                // rather than grow without bound.
                if (States.Count >= 128)
                {
                    throw new ApiException(429, "reference_data_store_limit",
                        "Otworzono zbyt wiele magazynów kursów i odsetek.");
                }
                _state = new State();
                States[_path] = new WeakReference<State>(_state);
            }
        }
    }

    public async Task<ReferenceDataSnapshot> ReadAsync(CancellationToken ct = default)
    {
        await _state.FileGate.WaitAsync(ct);
        try
        {
            // Loads lazily once; later reads return the cache until Reload or Publish replaces it.
            // A null snapshot from a missing file is still marked loaded.
            if (!_state.Loaded)
            {
                _state.Snapshot = await ReadFileAsync(ct);
                _state.Loaded = true;
            }
            return _state.Snapshot!;
        }
        finally
        {
            _state.FileGate.Release();
        }
    }

    // Forces a re-read of the persisted file from disk, bypassing the in-memory
    // cache, and advances the generation. Returns the freshly loaded snapshot
    // (or null when the file is absent or unreadable).
    public async Task<ReferenceDataSnapshot?> ReloadAsync(CancellationToken ct = default)
    {
        await _state.FileGate.WaitAsync(ct);
        try
        {
            var snap = await ReadFileAsync(ct);
            _state.Snapshot = snap;
            _state.Loaded = true;
            // Bumping the generation tells an import waiting on ImportGate that fresh data arrived
            // meanwhile.
            Interlocked.Increment(ref _state.Generation);
            return snap;
        }
        finally
        {
            _state.FileGate.Release();
        }
    }

    public async Task<ReferenceDataImportResult> PublishAsync(
        ReferenceDataSnapshot data, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        await _state.FileGate.WaitAsync(ct);
        string? pending = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The sidecar lock file is opened exclusively and stays on disk; holding
            // its stream across read/merge/temp-write/replace is the lock.
            await using var fileLease = await AcquireFileAsync(ct);
            // Re-reads from disk under the file lock instead of trusting the cache, since another
            // process may have published.
            var current = await ReadFileAsync(ct);
            // A late successful response cannot regress already-published data,
            // including a copy made by another process since our cached snapshot.
            if (current is not null && data.DownloadedAt < current.DownloadedAt)
            {
                _state.Snapshot = current;
                _state.Loaded = true;
                return new ReferenceDataImportResult(false, false, current) { Reused = true };
            }
            var today = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
            // With no current file the download becomes the whole snapshot; otherwise it is merged
            // with existing data as of today's local date.
            var next = current?.Merge(data, today) ?? new ReferenceDataSnapshot(data.Document, today);
            var changed = current is null
                || !current.Currencies.SequenceEqual(next.Currencies)
                || !current.Interest.SequenceEqual(next.Interest);
            // Serialized before anything touches disk, so an oversized result throws and leaves
            // the published file untouched.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(next.Document, Json);
            if (bytes.Length > MaximumFileBytes)
            {
                throw new ApiException(422, "reference_data_store_size",
                    "Magazyn kursów i odsetek osiągnął limit. Zachowano poprzednie dane.");
            }
            // A unique name means two writers never share a pending file; CreateNew fails rather
            // than overwrite one.
            pending = _path + "." + Guid.NewGuid().ToString("N") + ".pending";
            await using (var temp = new FileStream(pending, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await temp.WriteAsync(bytes, ct);
                await temp.FlushAsync(ct);
            }
            // A cancelled caller stops here, before replacement; the pending file
            // is removed below.
            ct.ThrowIfCancellationRequested();
            await AtomicFilePublication.ReplaceAsync(pending, _path, ct);
            // Cleared once replaced so the finally block does not delete what is now the live
            // file.
            pending = null;
            _state.Snapshot = next;
            _state.Loaded = true;
            Interlocked.Increment(ref _state.Generation);
            return new ReferenceDataImportResult(false, changed, next);
        }
        finally
        {
            if (pending is not null)
            {
                // Cleanup failures are swallowed so they never hide the original exception.
                try { File.Delete(pending); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            _state.FileGate.Release();
        }
    }
    private async Task<FileStream> AcquireFileAsync(CancellationToken ct)
    {
        // 40 attempts at 50 ms each; the 41st IOException escapes to the caller.
        const int maximumAttempts = 40; // 2 seconds.
        var attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Opened exclusively; while another holder has it, this throws and retries.
                var stream = new FileStream(_path + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None, 1, FileOptions.Asynchronous);
                return stream;
            }
            catch (IOException) when (attempt < maximumAttempts)
            {
                // Retries only while the lock is held elsewhere; cancellation interrupts the wait.
                await Task.Delay(50, ct);
            }
            attempt++;
        }
    }

    /// <summary>
    /// Reads the published file as of today's local date; null when it is absent, larger than
    /// MaximumFileBytes or no longer a valid document, so a damaged file is replaced by the next
    /// download instead of blocking it.
    /// </summary>
    private async Task<ReferenceDataSnapshot?> ReadFileAsync(CancellationToken ct)
    {
        try
        {
            var info = new FileInfo(_path);
            if (!info.Exists || info.Length > MaximumFileBytes) return null;
            await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read,
                64 * 1024, FileOptions.Asynchronous);
            var document = await JsonSerializer.DeserializeAsync<ReferenceDataDocument>(stream, Json, ct);
            return document is null ? null
                : new ReferenceDataSnapshot(document, DateOnly.FromDateTime(_clock.GetLocalNow().DateTime));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or ApiException or NullReferenceException)
        {
            return null;
        }
    }
}
