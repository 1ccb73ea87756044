/*
 * Persists JSON-serializable values on disk by build, kind and key. Each value is serialized,
 * Brotli-compressed, split into chunks passed through the protect callback, and written under a
 * SHA-256 derived name. Read reverses these steps with unprotect and returns null on any cache
 * failure, so callers fall back to their own source. Instances resolving to the same full
 * directory share one SharedPolicy holding the enable override, a generation counter and the lock
 * that serializes their reads, writes, clears and status. Clear advances the generation, so a
 * Write given an older expectedGeneration is dropped.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Modules;

public sealed class SourceArtifactCache
{
    /// <summary>
    /// Cap on the cache file length, on decompressed output and on serialized JSON.
    /// </summary>
    private const int MaximumBytes = 64_000_000;
    private const int ChunkBytes = 900_000;
    /// <summary>
    /// Keyed by full path ignoring case, so every instance for one directory shares one policy
    /// object.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SharedPolicy> Policies = new(StringComparer.OrdinalIgnoreCase);
    private sealed class SharedPolicy
    {
        /// <summary>
        /// Null means follow the constructor's enabled callback; SetEnabled overrides it for every
        /// instance on the directory.
        /// </summary>
        internal bool? Enabled;
        internal long Generation;
    }

    private readonly string _directory;
    private readonly string _build;
    private readonly Func<bool> _enabled;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private readonly SharedPolicy _policy;
    private readonly object _gate;
    /// <summary>
    /// Counters belong to this instance, while the files they describe are shared.
    /// </summary>
    private long _hits;
    private long _misses;
    private long _writes;
    private long _failures;

    public event Action? Cleared;

    public SourceArtifactCache(string directory, Func<bool> enabled, string build, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        // Normalizing first lets different spellings of one path share a policy.
        _directory = Path.GetFullPath(directory);
        _enabled = enabled;
        _build = build;
        _protect = protect;
        _unprotect = unprotect;
        _policy = Policies.GetOrAdd(_directory, _ => new SharedPolicy());
        // The gate is shared per directory so clears and writes from every instance serialize.
        _gate = _policy;
    }

    public bool Enabled
    {
        // The override wins; the callback runs under the shared lock.
        get { lock (_policy) return _policy.Enabled ?? _enabled(); }
    }

    public long Generation => Interlocked.Read(in _policy.Generation);

    /// <summary>
    /// Turning the cache off also deletes its files; turning it on keeps existing ones.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock (_policy) _policy.Enabled = enabled;
        if (!enabled) Clear();
    }

    /// <summary>
    /// Including the build means another build's files are never found; 64 hex digits plus .buf
    /// give the 68-character shape Owned checks.
    /// </summary>
    private string FileName(string kind, string key)
    {
        var identity = $"source-cache-v1\n{_build}\n{kind}\n{key}";
        return Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))) + ".buf");
    }

    internal T? Read<T>(string kind, string key, JsonSerializerOptions? options = null) where T : class
    {
        if (!Enabled || !OperatingSystem.IsWindows()) return null;
        var file = FileName(kind, key);
        // Checked without the lock so a plain miss costs no contention; CheckPath still runs so a
        // linked path counts as a failure, not a miss.
        if (!File.Exists(file))
        {
            // A configured cache with no useful predecessor should be observable, but the
            // primary source read remains the authoritative fallback and not an error.
            try
            {
                CheckPath(file);
                Interlocked.Increment(ref _misses);
            }
            catch (Exception exception) when (CacheFailure(exception))
            {
                Interlocked.Increment(ref _failures);
            }
            return null;
        }
        lock (_gate)
        {
            try
            {
                // Re-checked under the lock because a Clear may have deleted the file meanwhile.
                CheckPath(file);
                if (!File.Exists(file))
                {
                    Interlocked.Increment(ref _misses);
                    return null;
                }
                if (new FileInfo(file).Length > MaximumBytes)
                {
                    throw new InvalidDataException();
                }
                using var stream = File.OpenRead(file);
                using var header = new BinaryReader(stream);
                // Layout: a fixed header marker, a chunk count, then each chunk's length and
                // protected bytes.
                if (header.ReadInt32() != 0x31424353)
                {
                    throw new InvalidDataException();
                }
                int chunks = header.ReadInt32();
                // (64,000,000 + 899,999) / 900,000 = 72, the most chunks a file within
                // MaximumBytes can need.
                if (chunks is < 1 or > (MaximumBytes + ChunkBytes - 1) / ChunkBytes)
                {
                    throw new InvalidDataException();
                }
                using var compressed = new MemoryStream();
                for (int i = 0; i < chunks; i++)
                {
                    int length = header.ReadInt32();
                    // A stored chunk may exceed ChunkBytes after protection, but not 1,000,000
                    // bytes.
                    if (length is < 1 or > 1_000_000)
                    {
                        throw new InvalidDataException();
                    }
                    // ReadBytes returns fewer bytes at end of stream rather than throwing, so
                    // truncation shows up here.
                    var protectedBytes = header.ReadBytes(length);
                    if (protectedBytes.Length != length)
                    {
                        throw new InvalidDataException();
                    }
                    var plain = _unprotect(protectedBytes);
                    try { compressed.Write(plain); }
                    finally { CryptographicOperations.ZeroMemory((Span<byte>)plain); }
                }
                // Bytes after the last chunk mark the file corrupt.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException();
                }
                compressed.Position = 0;
                using var brotli = new BrotliStream(compressed, CompressionMode.Decompress);
                using var source = new MemoryStream();
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var count = brotli.Read(buffer);
                    if (count == 0)
                    {
                        break;
                    }
                    // Bounds decompressed output, so a small file cannot expand past MaximumBytes
                    // in memory.
                    if (source.Length + count > MaximumBytes)
                    {
                        throw new InvalidDataException();
                    }
                    source.Write(buffer, 0, count);
                }
                // The span is cut to the written length because GetBuffer can be longer; a JSON
                // null literal gives null and is treated as corrupt.
                var result = JsonSerializer.Deserialize<T>(source.GetBuffer().AsSpan(0, (int)source.Length), options);
                if (result == null)
                {
                    throw new InvalidDataException();
                }
                Interlocked.Increment(ref _hits);
                return result;
            }
            catch (Exception exception) when (CacheFailure(exception))
            {
                Interlocked.Increment(ref _failures);
                return null;
            }
        }
    }

    /// <summary>
    /// Silently skips when disabled, off Windows, when the data is too large, or when
    /// expectedGeneration no longer matches because Clear ran in between.
    /// </summary>
    internal void Write<T>(string kind, string key, T value, JsonSerializerOptions? options = null, long? expectedGeneration = null)
    {
        if (!Enabled || !OperatingSystem.IsWindows()) return;
        lock (_gate)
        {
            // Rechecked under the lock because SetEnabled(false) and Clear take the same lock and
            // may have run after the first check.
            if (!Enabled || expectedGeneration != null && Generation != expectedGeneration.Value) return;

            string? temporary = null;
            try
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(value, options);
                if (json.Length > MaximumBytes) return;
                using var compressed = new MemoryStream();
                using (var brotli = new BrotliStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
                {
                    brotli.Write(json);
                }
                CryptographicOperations.ZeroMemory(json);
                // Keeps files readable: 63,900,000 compressed bytes need at most 71 chunks.
                if (compressed.Length > MaximumBytes - 100_000) return;
                CheckPath(_directory);
                Directory.CreateDirectory(_directory);
                var file = FileName(kind, key);
                CheckPath(file);
                // Writing to a unique temporary file and then moving it over the target leaves any
                // previous entry intact if a step fails.
                temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(0x31424353);
                    // Rounds up, e.g. 2,000,000 compressed bytes give 3 chunks of 900,000, 900,000
                    // and 200,000.
                    writer.Write((int)((compressed.Length + ChunkBytes - 1) / ChunkBytes));
                    var bytes = compressed.GetBuffer();
                    for (int offset = 0; offset < compressed.Length; offset += ChunkBytes)
                    {
                        var plain = bytes.AsSpan(offset, (int)Math.Min(ChunkBytes, compressed.Length - offset)).ToArray();
                        try
                        {
                            var stored = _protect(plain);
                            writer.Write(stored.Length);
                            writer.Write(stored);
                        }
                        finally { CryptographicOperations.ZeroMemory(plain); }
                    }
                }
                File.Move(temporary, file, true);
                Interlocked.Increment(ref _writes);
                var owned = new DirectoryInfo(_directory).GetFiles("*.buf").Where(Owned).OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
                long retained = 0;
                for (int i = 0; i < owned.Length; i++)
                {
                    retained += owned[i].Length;
                    // Newest first: a file is deleted once it is 129th or later, or once the
                    // running total including it exceeds 256,000,000 bytes, and from then on every
                    // older file goes too.
                    if (i >= 128 || retained > 256_000_000) owned[i].Delete();
                }
            }
            catch (Exception exception) when (CacheFailure(exception))
            {
                Interlocked.Increment(ref _failures);
            }
            finally
            {
                // After a successful move the temporary path is gone and this does nothing; after
                // a failure it removes the partial file.
                try { if (temporary is not null) File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                CheckPath(_directory);
                if (Directory.Exists(_directory))
                {
                    foreach (var file in new DirectoryInfo(_directory).GetFiles("*.buf").Where(Owned))
                    {
                        try { file.Delete(); }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Interlocked.Increment(ref _failures); }
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Interlocked.Increment(ref _failures); }
            // Advances even when deletions failed, so writes started before the clear are still
            // rejected.
            Interlocked.Increment(ref _policy.Generation);
        }
        // Raised after the lock is released, and only on the instance whose Clear ran, including
        // through SetEnabled(false).
        Cleared?.Invoke();
    }

    public object Status()
    {
        lock (_gate)
        {
            long bytes = 0; int files = 0;
            try
            {
                CheckPath(_directory);
                if (Directory.Exists(_directory))
                {
                    foreach (var file in new DirectoryInfo(_directory).GetFiles("*.buf").Where(Owned))
                    {
                        files++;
                        bytes += file.Length;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            // File totals cover the whole directory, while counters are this instance's; build
            // shows only the text before the first colon.
            return new
            {
                enabled = Enabled,
                supported = OperatingSystem.IsWindows(),
                files,
                bytes,
                hits = Interlocked.Read(in _hits),
                misses = Interlocked.Read(in _misses),
                writes = Interlocked.Read(in _writes),
                failures = Interlocked.Read(in _failures),
                build = _build.Split(':')[0]
            };
        }
    }

    /// <summary>
    /// Listed types are counted and swallowed as cache failures; any other exception propagates.
    /// </summary>
    private static bool CacheFailure(Exception exception) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or
            JsonException or NotSupportedException or ArgumentException;

    // Identity comes from the created filename plus the exact SHA-256 name shape.
    private static bool Owned(FileInfo file) => file.Name.Length == 68 && file.Name[..64].All(Uri.IsHexDigit);

    /// <summary>
    /// Throws IOException for a linked file or when the nearest directory or any existing ancestor
    /// up to the root is a link; a file path starts the walk at its parent.
    /// </summary>
    private static void CheckPath(string path)
    {
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Cache file link");
        var nearest = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        for (var directory = new DirectoryInfo(nearest!); directory is not null; directory = directory.Parent)
        {
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Cache directory link");
        }
    }
}
