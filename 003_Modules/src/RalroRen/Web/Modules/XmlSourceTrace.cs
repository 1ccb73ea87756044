/*
 * Records where each XML element and attribute came from, and caches serialized artifacts on disk.
 * XmlSourceLocations attaches an XmlSourceOrigins annotation to each node in Capture, carries
 * those annotations through Find, Copy and Clone, and flattens them in Export into a map keyed by
 * document-order position. Restore reattaches them only when a name hash still matches.
 * SourceArtifactCache turns a value into JSON, Brotli-compresses it, passes each chunk through the
 * protect delegate and writes a length-prefixed file; Read reverses those steps with a size check
 * at every stage. Enabled state and a clear generation are shared by every cache on the same
 * directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace RalroRen.Web.Modules;

/// <summary>
/// Immutable provenance of one XML node: logical file, line and column.
/// </summary>
public sealed record XmlSourcePoint(string File, int Line, int Column);

/// <summary>
/// Annotation payload for one node; it holds one point after Capture and up to eight when Copy
/// appends.
/// </summary>
internal sealed record XmlSourceOrigins(IReadOnlyList<XmlSourcePoint> Points);

/// <summary>
/// Each Points entry is [node index in Objects order, index into Files, line, column], and Shape is
/// the name hash from Shape that Restore compares.
/// </summary>
internal sealed record XmlSourceMap(string[] Files, int[][] Points, string Shape);

/// <summary>
/// Preserves XML source locations across DOM transformations. Find and the element
/// Clone are public for downstream diagnostics; all other mutation stays internal.
/// </summary>
public static class XmlSourceLocations
{
    /// <summary>
    /// Enumerates every element with its attributes in document order.
    /// </summary>
    internal static IEnumerable<XObject> Objects(XElement? root) => root is null ? [] :
        root.DescendantsAndSelf().SelectMany(e => new XObject[] { e }.Concat(e.Attributes()));

    /// <summary>
    /// Builds the root folder's name plus the relative path with forward slashes, e.g. root
    /// "C:\src\site\" and path "C:\src\site\a\b.xml" give "site/a/b.xml".
    /// </summary>
    internal static string LogicalFile(string root, string path)
    {
        var name = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name + "/" + Path.GetRelativePath(root, path).Replace('\\', '/');
    }

    /// <summary>
    /// Line and column fall back to 0 when the document was loaded without line info; each call
    /// adds a new annotation rather than replacing one.
    /// </summary>
    internal static void Capture(XDocument document, string path, string root)
    {
        var file = LogicalFile(root, path);
        foreach (var node in Objects(document.Root))
        {
            IXmlLineInfo info = node;
            node.AddAnnotation(new XmlSourceOrigins([new(file, info.HasLineInfo() ? info.LineNumber : 0,
                info.HasLineInfo() ? info.LinePosition : 0)]));
        }
    }

    /// <summary>
    /// Walks up through parents, an attribute's parent being its element, so unannotated nodes
    /// report the nearest annotated ancestor; it returns empty when none is found.
    /// </summary>
    public static IReadOnlyList<XmlSourcePoint> Find(XObject node)
    {
        for (var current = node; current is not null; current = current.Parent)
            if (current.Annotation<XmlSourceOrigins>() is { } origins)
                return origins.Points;
        return [];
    }

    /// <summary>
    /// Does nothing when the source has no origins; with append, the target's inherited points come
    /// first, duplicates are dropped and at most eight are kept, and the old annotation is removed
    /// so exactly one remains.
    /// </summary>
    internal static void Copy(XObject source, XObject target, bool append = false)
    {
        if (source.Annotation<XmlSourceOrigins>() is not { } origins) return;
        var points = append
            ? Find(target).Concat(origins.Points).Distinct().Take(8).ToArray()
            : origins.Points;
        target.RemoveAnnotations<XmlSourceOrigins>();
        target.AddAnnotation(new XmlSourceOrigins(points));
    }

    /// <summary>
    /// Pairs source and clone nodes by position, which holds because both trees list elements and
    /// attributes in the same order.
    /// </summary>
    public static XElement Clone(XElement source)
    {
        var clone = new XElement(source);
        foreach (var pair in Objects(source).Zip(Objects(clone))) Copy(pair.First, pair.Second);
        return clone;
    }

    /// <summary>
    /// Only nodes under Root are paired, because Objects skips everything outside the root element.
    /// </summary>
    internal static XDocument Clone(XDocument source)
    {
        var clone = new XDocument(source);
        foreach (var pair in Objects(source.Root).Zip(Objects(clone.Root))) Copy(pair.First, pair.Second);
        return clone;
    }

    /// <summary>
    /// The node counter advances for every object, annotated or not, so indices match the array
    /// Restore builds; e.g. root, its attribute and a child are 0, 1 and 2, and files are numbered
    /// by first appearance.
    /// </summary>
    internal static XmlSourceMap Export(XDocument document)
    {
        var files = new List<string>();
        var points = new List<int[]>();
        var node = 0;
        foreach (var xml in Objects(document.Root))
        {
            foreach (var point in xml.Annotation<XmlSourceOrigins>()?.Points ?? [])
            {
                var file = files.IndexOf(point.File);
                if (file < 0)
                {
                    file = files.Count;
                    files.Add(point.File);
                }
                points.Add([node, file, point.Line, point.Column]);
            }
            node++;
        }
        return new(files.ToArray(), points.ToArray(), Shape(Objects(document.Root)));
    }

    /// <summary>
    /// Returns false and adds nothing unless the shape matches, every file is allowed, there are at
    /// most eight points per node and each entry has four in-range, non-negative values.
    /// </summary>
    internal static bool Restore(XDocument document, XmlSourceMap map, IReadOnlySet<string> allowedFiles)
    {
        var nodes = Objects(document.Root).ToArray();
        if (map.Files is null || map.Points is null || map.Shape != Shape(nodes) ||
            map.Files.Any(f => !allowedFiles.Contains(f)) || map.Points.Length > nodes.Length * 8 ||
            map.Points.Any(p => p is null || p.Length != 4 || p[0] < 0 || p[0] >= nodes.Length ||
                p[1] < 0 || p[1] >= map.Files.Length || p[2] < 0 || p[3] < 0)) return false;
        // Points for the same node index become one annotation, with duplicate points removed.
        foreach (var group in map.Points.GroupBy(p => p[0]))
            nodes[group.Key].AddAnnotation(new XmlSourceOrigins(group.Select(p => new XmlSourcePoint(
                map.Files[p[1]], p[2], p[3])).Distinct().ToArray()));
        return true;
    }

    /// <summary>
    /// Hashes only element names and "@"-prefixed attribute names joined by newlines, e.g. &lt;a
    /// x="1"&gt;&lt;b/&gt;&lt;/a&gt; hashes "a\n@x\nb", so text and attribute values don't affect
    /// it.
    /// </summary>
    private static string Shape(IEnumerable<XObject> nodes) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(string.Join('\n', nodes.Select(n => n is XAttribute a
            ? "@" + a.Name : ((XElement)n).Name.ToString())))));
}

/// <summary>
/// Brotli-compressed cache of serialized artifacts, protected chunk by chunk.
/// Entries are build scoped, size capped, and failures are non-fatal.
/// </summary>
public sealed class SourceArtifactCache
{
    /// <summary>
    /// Keyed by full directory path without regard to case, so every instance on one directory
    /// shares the enabled override and the generation.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SharedPolicy> Policies =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A null Enabled means the constructor's delegate decides.
    /// </summary>
    private sealed class SharedPolicy { internal bool? Enabled; internal long Generation; }

    /// <summary>
    /// Caps the file size, the serialized JSON and the decompressed output.
    /// </summary>
    private const int MaximumBytes = 64_000_000;
    /// <summary>
    /// Compressed bytes are protected in slices of this size; Read allows protected chunks up to
    /// 1,000,000 bytes to leave room for growth from protection.
    /// </summary>
    private const int ChunkBytes = 900_000;
    private readonly string _directory;
    private readonly string _build;
    private readonly Func<bool> _enabled;
    private readonly Func<byte[], byte[]> _protect, _unprotect;
    private readonly SharedPolicy _policy;
    /// <summary>
    /// Updated with Interlocked and reported only by Status.
    /// </summary>
    private long _hits, _misses, _writes, _failures;
    public event Action? Cleared;
    public bool Enabled { get { lock (_policy) return _policy.Enabled ?? _enabled(); } }

    /// <summary>
    /// Clear increments this value, and Write skips its entry when a caller's expectedGeneration no
    /// longer matches.
    /// </summary>
    public long Generation => Interlocked.Read(ref _policy.Generation);

    /// <summary>
    /// Turning the cache off also deletes the owned files and advances the generation.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock (_policy) _policy.Enabled = enabled;
        if (!enabled) Clear();
    }

    public SourceArtifactCache(string directory, Func<bool> enabled, string build,
        Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _directory = Path.GetFullPath(directory);
        _enabled = enabled;
        _build = build;
        _protect = protect;
        _unprotect = unprotect;
        _policy = Policies.GetOrAdd(_directory, _ => new());
    }

    /// <summary>
    /// The build string is hashed in, so entries written by another build never match; the name is
    /// 64 hex characters plus ".buf", which Owned relies on.
    /// </summary>
    private string FileName(string kind, string key) =>
        Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"source-cache-v1\n{_build}\n{kind}\n{key}"))) + ".buf");

    /// <summary>
    /// Serializes Read, Write, Clear and Status within this instance.
    /// </summary>
    private readonly object _gate = new();

    internal T? Read<T>(string kind, string key, JsonSerializerOptions? options = null)
        where T : class
    {
        if (!Enabled || !OperatingSystem.IsWindows()) return null;
        var name = FileName(kind, key);
        // A miss is counted only after the path check passes, and a linked path counts as a
        // failure.
        if (!File.Exists(name))
        {
            try
            {
                CheckPath(name);
                Interlocked.Increment(ref _misses);
            }
            catch (Exception e) when (CacheFailure(e))
            { Interlocked.Increment(ref _failures); }
            return null;
        }
        // Checks again under the lock because the file can vanish or be replaced after the
        // unlocked check.
        lock (_gate) try
        {
            CheckPath(name);
            if (!File.Exists(name)) { Interlocked.Increment(ref _misses); return null; }
            if (new FileInfo(name).Length > MaximumBytes) throw new InvalidDataException();
            using var stream = File.OpenRead(name);
            using var reader = new BinaryReader(stream);
            if (reader.ReadInt32() != 0x31424353) throw new InvalidDataException();
            var chunks = reader.ReadInt32();
            // The chunk count may be at most (64,000,000 + 899,999) / 900,000 = 72.
            if (chunks is < 1 or > (MaximumBytes + ChunkBytes - 1) / ChunkBytes) throw new InvalidDataException();
            using var compressed = new MemoryStream();
            for (var index = 0; index < chunks; index++)
            {
                var length = reader.ReadInt32();
                if (length is < 1 or > 1_000_000) throw new InvalidDataException();
                var protectedBytes = reader.ReadBytes(length);
                if (protectedBytes.Length != length) throw new InvalidDataException();
                var bytes = _unprotect(protectedBytes);
                try { compressed.Write(bytes); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            // Bytes left over after the last chunk make the whole file invalid.
            if (stream.Position != stream.Length) throw new InvalidDataException();
            compressed.Position = 0;
            using var brotli = new System.IO.Compression.BrotliStream(compressed, System.IO.Compression.CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = brotli.Read(buffer)) != 0)
            {
                // Stops decompression once the output would pass MaximumBytes.
                if (output.Length + read > MaximumBytes) throw new InvalidDataException();
                output.Write(buffer, 0, read);
            }
            // GetBuffer avoids a copy, and the span is cut to Length because the buffer can be
            // larger.
            var value = JsonSerializer.Deserialize<T>(
                new ReadOnlySpan<byte>(output.GetBuffer(), 0, (int)output.Length), options);
            if (value is null) throw new InvalidDataException();
            Interlocked.Increment(ref _hits);
            return value;
        }
        catch (Exception e) when (CacheFailure(e))
        { Interlocked.Increment(ref _failures); return null; }
    }

    internal void Write<T>(string kind, string key, T value, JsonSerializerOptions? options = null,
        long? expectedGeneration = null)
    {
        if (!Enabled || !OperatingSystem.IsWindows()) return;
        lock (_gate)
        {
            // Enabled is checked again under the lock, and a Clear since the caller read
            // Generation cancels the write.
            if (!Enabled || expectedGeneration is { } generation && Generation != generation) return;
            string? temp = null;
        try
        {
            var raw = JsonSerializer.SerializeToUtf8Bytes(value, options);
            // Oversized values are skipped without counting a failure.
            if (raw.Length > MaximumBytes) return;
            using var compressed = new MemoryStream();
            using (var brotli = new System.IO.Compression.BrotliStream(compressed, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                brotli.Write(raw);
            CryptographicOperations.ZeroMemory(raw);
            // Compressed data must stay 100,000 bytes below MaximumBytes.
            if (compressed.Length > MaximumBytes - 100_000) return;
            CheckPath(_directory);
            Directory.CreateDirectory(_directory);
            var path = FileName(kind, key);
            CheckPath(path);
            // Data goes to a uniquely named temp file that is then moved over the target, so a
            // half-written file never carries the final name.
            temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(output))
            {
                writer.Write(0x31424353);
                // Rounds up; e.g. 2,000,000 compressed bytes make 3 chunks of 900,000, 900,000 and
                // 200,000.
                writer.Write((int)((compressed.Length + ChunkBytes - 1) / ChunkBytes));
                var bytes = compressed.GetBuffer();
                for (var offset = 0; offset < compressed.Length; offset += ChunkBytes)
                {
                    var chunk = bytes.AsSpan(offset, (int)Math.Min(ChunkBytes, compressed.Length - offset)).ToArray();
                    try
                    {
                        var protectedBytes = _protect(chunk);
                        writer.Write(protectedBytes.Length);
                        writer.Write(protectedBytes);
                    }
                    finally { CryptographicOperations.ZeroMemory(chunk); }
                }
            }
            File.Move(temp, path, overwrite: true);
            Interlocked.Increment(ref _writes);
            // Newest files are kept first; from the 129th file on, or once the running total
            // passes 256,000,000 bytes, a file is deleted, and that includes the file that crosses
            // the limit.
            var files = new DirectoryInfo(_directory).GetFiles("*.buf").Where(Owned)
                .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            long retained = 0;
            for (var index = 0; index < files.Length; index++)
            {
                retained += files[index].Length;
                if (index >= 128 || retained > 256_000_000) files[index].Delete();
            }
        }
        catch (Exception e) when (CacheFailure(e))
        { Interlocked.Increment(ref _failures); }
        finally { try { if (temp is not null) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }

    /// <summary>
    /// Advances the generation even when deletions failed, then raises Cleared outside the lock.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                CheckPath(_directory);
                if (Directory.Exists(_directory))
                    foreach (var file in new DirectoryInfo(_directory).GetFiles("*.buf").Where(Owned))
                    {
                        try { file.Delete(); }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                        { Interlocked.Increment(ref _failures); }
                    }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { Interlocked.Increment(ref _failures); }
            Interlocked.Increment(ref _policy.Generation);
        }
        Cleared?.Invoke();
    }
    /// <summary>
    /// Returns an anonymous object; editorBuild is the build string up to its first ':'.
    /// </summary>
    public object Status()
    {
        lock (_gate)
        {
            long bytes = 0;
            var count = 0;
            try
            {
                CheckPath(_directory);
                if (Directory.Exists(_directory))
                foreach (var file in new DirectoryInfo(_directory).GetFiles("*.buf").Where(Owned))
                {
                    count++;
                    bytes += file.Length;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return new
            {
                enabled = Enabled,
                supported = OperatingSystem.IsWindows(),
                entries = count,
                bytes,
                hits = Interlocked.Read(ref _hits),
                misses = Interlocked.Read(ref _misses),
                writes = Interlocked.Read(ref _writes),
                failures = Interlocked.Read(ref _failures),
                editorBuild = _build.Split(':')[0],
            };
        }
    }

    /// <summary>
    /// Exception types treated as a non-fatal cache failure.
    /// </summary>
    private static bool CacheFailure(Exception e) => e is IOException or InvalidDataException or UnauthorizedAccessException
        or CryptographicException or JsonException or NotSupportedException or ArgumentException;

    /// <summary>
    /// Matches only names made of 64 hex characters plus a four-character extension, as FileName
    /// produces.
    /// </summary>
    private static bool Owned(FileInfo file) => file.Name.Length == 68 &&
        file.Name[..64].All(Uri.IsHexDigit);

    /// <summary>
    /// Throws if the file or any directory up to the filesystem root is a reparse point; for a path
    /// that is not a directory, the walk starts at its parent.
    /// </summary>
    private static void CheckPath(string path)
    {
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Cache file link");
        for (var directory = new DirectoryInfo(Directory.Exists(path) ? path : Path.GetDirectoryName(path)!);
             directory is not null; directory = directory.Parent!)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Cache directory link");
    }

}
