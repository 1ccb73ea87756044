/*
 * Keeps short-lived JPEG uploads in private per-upload subdirectories under a configured root,
 * within caps on total bytes and file count. The static front keeps one Store per configuration
 * object; Save creates that store on first use, while Consumed and Deleted act only on a store
 * that already exists. Every Store operation runs under a single gate. A save first loads earlier
 * uploads from disk once, then purges expired or consumed entries and checks capacity. It then
 * writes the image plus a five-line marker that a later Load uses to recognise the directory.
 * Consumed leaves a flag so purge may reclaim that upload early, and Deleted forgets an entry once
 * its image is gone.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace RalroRen.Web.Forms;

internal static partial class SourceThumbnailFiles
{
    /// <summary>
    /// Upper bound for a size recorded in a marker when Load reads it back, 8 × 1024 × 1024 =
    /// 8,388,608 bytes; Save is bounded by the store's _maximumBytes instead.
    /// </summary>
    internal const int MaximumImageBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Stands in for a null configuration, so all null callers share one store keyed on this empty
    /// configuration, whose root falls back to the temp-path default.
    /// </summary>
    private static readonly IConfiguration DefaultConfiguration = new ConfigurationBuilder().Build();
    /// <summary>
    /// Keyed by configuration instance, so a store lives as long as its configuration object is
    /// reachable; two instances pointing at the same root get separate stores with separate
    /// in-memory accounting.
    /// </summary>
    private static readonly ConditionalWeakTable<IConfiguration, Store> Stores = new();

    internal static string Save(IConfiguration configuration, string name, byte[] bytes, CancellationToken ct) =>
        Stores.GetValue(configuration ?? DefaultConfiguration, c => new Store(c)).Save(name, bytes, ct);
    /// <summary>
    /// With no store yet nothing has been recorded in memory for this configuration, so the call
    /// does nothing.
    /// </summary>
    internal static void Consumed(IConfiguration configuration, string path)
    {
        if (Stores.TryGetValue(configuration ?? DefaultConfiguration, out Store? store)) store.Consumed(path);
    }
    internal static void Deleted(IConfiguration configuration, string path)
    {
        if (Stores.TryGetValue(configuration ?? DefaultConfiguration, out Store? store)) store.Deleted(path);
    }

    internal sealed partial class Store(IConfiguration configuration, TimeProvider? clock = null)
    {
        /// <summary>
        /// Expires is Created plus 30 minutes; Consumed is the only mutable part, set by Consumed
        /// or restored from the flag file in Load.
        /// </summary>
        private sealed record Entry(string Path, long Bytes, DateTimeOffset Created, DateTimeOffset Expires) { internal bool Consumed { get; set; } }

        /// <summary>
        /// The root is made absolute with its trailing separator trimmed, because Cleanup compares
        /// parent directories against it exactly and builds its prefix check by appending one
        /// separator.
        /// </summary>
        private readonly string _root = Separate(Path.TrimEndingDirectorySeparator(Path.GetFullPath(configuration["SourceThumbnailFilesPath"] ?? Path.Combine(Path.GetTempPath(), "MeteorytDesktop", "source-jpeg-v1"))));
        /// <summary>
        /// The default cap is 256 MiB, clamped to 1 KiB through 1 GiB; for example a configured 0
        /// becomes 1024.
        /// </summary>
        private readonly long _maximumBytes = Math.Clamp(configuration.GetValue("SourceThumbnailFilesMaximumBytes", 256L * 1024 * 1024), 1024, 1024L * 1024 * 1024);
        /// <summary>
        /// The default is 10000 files, clamped to between 2 and 10000.
        /// </summary>
        private readonly int _maximumFiles = Math.Clamp(configuration.GetValue("SourceThumbnailFilesMaximumFiles", 10000), 2, 10000);
        private readonly TimeProvider _clock = clock ?? TimeProvider.System;
        /// <summary>
        /// Used as a non-reentrant mutex, so code holding it must not call Save, Consumed or
        /// Deleted on the same store.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1);
        private readonly Dictionary<string, Entry> _files = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ensures the disk scan runs once per store, on the first Save that gets past directory
        /// creation.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Starts at DateTimeOffset.MinValue, so the first Save always runs a full purge pass.
        /// </summary>
        private DateTimeOffset _lastPurge;
        /// <summary>
        /// Running sum of the Bytes of every entry in _files; each add or remove on _files adjusts
        /// it by the same amount.
        /// </summary>
        private long _bytes;

        /// <summary>
        /// A path that is its own root, such as a bare drive or "/", is rejected with a 422 rather
        /// than used as the upload directory.
        /// </summary>
        private static string Separate(string root) =>
            Path.GetPathRoot(root) == root ? throw new ApiException(422, "source_thumbnail_directory", "Pliki JPEG wymagają osobnego prywatnego katalogu.") : root;

        /// <summary>
        /// Name, JPEG shape and single-file size are checked before waiting on the gate. The
        /// returned full path is the key that Consumed and Deleted must later resolve to.
        /// afterImageWrite runs between the image write and the marker write.
        /// </summary>
        internal string Save(string name, byte[] bytes, CancellationToken ct = default, Action? afterImageWrite = null)
        {
            ct.ThrowIfCancellationRequested();
            ValidateName(name);
            ValidateJpeg(bytes);
            if (bytes.LongLength > _maximumBytes) throw Capacity();
            // If cancellation arrives while waiting, the exception is thrown before the try block,
            // so Release is not called for a gate that was never taken.
            _gate.Wait(ct);
            try
            {
                if (!SourceLocalDirectories.Create(_root, ct)) throw new ApiException(422, "source_thumbnail_directory", "Nie można przygotować prywatnego katalogu plików JPEG.");
                DateTimeOffset now = _clock.GetUtcNow();
                // Loading before purging makes uploads left by an earlier run count toward the
                // caps; if Load throws, _loaded stays false and the next Save scans again.
                if (!_loaded) { Load(now, ct); _loaded = true; }
                Purge(now, bytes.Length, ct);
                // Checked after purging, so only unexpired entries, plus consumed ones kept
                // because no cap was reached, still count; with the file cap at 2 and two such
                // entries, this Save fails with 429.
                if (_files.Count >= _maximumFiles || _bytes + bytes.Length > _maximumBytes) throw Capacity();
                // The 32-hex-digit "N" form is the only directory name Load and Cleanup accept as
                // one of this store's upload directories.
                string directory = Path.Combine(_root, Guid.NewGuid().ToString("N"));
                if (Directory.Exists(directory)) throw new IOException("Private JPEG directory collision.");
                Directory.CreateDirectory(directory);
                string file = Path.Combine(directory, name), marker = Path.Combine(directory, "owned-native-jpeg.txt");
                // These flags record what this call itself created, so the rollback below deletes
                // only those files.
                bool committed = false, imageWritten = false, markerWritten = false;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // CreateNew refuses an existing file; imageWritten is set before writing so a
                    // partly written image is also removed on failure.
                    using (FileStream stream = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { imageWritten = true; stream.Write(bytes); stream.Flush(); }
                    afterImageWrite?.Invoke();
                    ct.ThrowIfCancellationRequested();
                    // Fixed 30-minute lifetime; Load skips any marker whose expiry is more than
                    // 1800 seconds after its creation time.
                    DateTimeOffset expires = now.AddMinutes(30);
                    using (FileStream stream = new(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        markerWritten = true;
                        using StreamWriter writer = new(stream, new UTF8Encoding(false));
                        // The marker holds five lines joined by '\n' without a BOM: version tag,
                        // file name, byte count, created and expires in Unix seconds. Load reads
                        // them back line by line.
                        writer.Write(string.Join('\n', "native-jpeg-v1", name, bytes.LongLength.ToString(CultureInfo.InvariantCulture), now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), expires.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)));
                    }
                    ct.ThrowIfCancellationRequested();
                    // Bookkeeping happens only after both files are on disk, and committed is set
                    // before returning so the finally block keeps them.
                    _files.Add(file, new(file, bytes.LongLength, now, expires));
                    _bytes += bytes.LongLength;
                    committed = true;
                    return file;
                }
                finally
                {
                    // Rollback removes only files this call wrote, then removes the directory if
                    // it is empty; a directory holding anything else stays.
                    if (!committed && SourceLocalDirectories.Exists(directory))
                    {
                        if (imageWritten && SourceLocalDirectories.FileExists(file)) File.Delete(file);
                        if (markerWritten && SourceLocalDirectories.FileExists(marker)) File.Delete(marker);
                        if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory, false);
                    }
                }
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Only the first call for an entry has an effect. The zero-length flag file lets a later
        /// Load restore the consumed state, and Cleanup refuses to delete a non-empty flag. A path
        /// that normalizes to no key does nothing.
        /// </summary>
        internal void Consumed(string path)
        {
            _gate.Wait();
            try
            {
                if (_files.TryGetValue(Normalize(path), out Entry? entry) && !entry.Consumed)
                {
                    entry.Consumed = true;
                    try
                    {
                        string? directory = Path.GetDirectoryName(entry.Path);
                        // CreateNew fails if the flag already exists; that IOException falls into
                        // the catch below.
                        if (SourceLocalDirectories.Exists(directory)) using (new FileStream(Path.Combine(directory!, "native-jpeg-consumed.flag"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { }
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PascalRuntimeException)
                    {
                        // The flag file is best effort; the entry stays marked as consumed in memory.
                    }
                }
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Acts only when the image file is already gone; Cleanup then removes the marker, the flag
        /// and the empty directory. If Cleanup returns false the entry stays counted, and a later
        /// call can try again.
        /// </summary>
        internal void Deleted(string path)
        {
            _gate.Wait();
            try
            {
                if (_files.TryGetValue(Normalize(path), out Entry? entry) && !File.Exists(entry.Path) && Cleanup(entry.Path, entry.Bytes, true)) { _files.Remove(entry.Path); _bytes -= entry.Bytes; }
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Forward slashes become backslashes before resolving; a path that cannot be resolved
        /// yields "", which matches no key because keys are full paths.
        /// </summary>
        private static string Normalize(string path)
        {
            try { return Path.GetFullPath(path.Replace('/', '\\')); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return ""; }
        }

        /// <summary>
        /// Results are gathered in a local dictionary and merged only at the end, so cancellation
        /// or a capacity error mid-scan leaves _files and _bytes unchanged. Expired entries are
        /// still loaded here; Purge removes them right after.
        /// </summary>
        private void Load(DateTimeOffset now, CancellationToken ct)
        {
            int directories = 0; Dictionary<string, Entry> found = new(StringComparer.OrdinalIgnoreCase); long foundBytes = 0;
            foreach (string child in Directory.EnumerateDirectories(_root))
            {
                ct.ThrowIfCancellationRequested();
                // Every child directory counts toward the 20000 limit, including ones skipped
                // below, and exceeding it fails the Save with 429.
                if (++directories > 20000) throw Capacity();
                if (!Guid.TryParseExact(Path.GetFileName(child), "N", out _) || !SourceLocalDirectories.Exists(child, ct)) continue;
                string marker = Path.Combine(child, "owned-native-jpeg.txt");
                // The marker must exist, must not be a reparse point and must be at most 512 bytes
                // before it is read.
                if (!File.Exists(marker) || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 || new FileInfo(marker).Length > 512) continue;
                string[] lines = File.ReadAllLines(marker, Encoding.UTF8); if (lines.Length != 5 || lines[0] != "native-jpeg-v1" || !ValidName(lines[1]) || !long.TryParse(lines[2], out long bytes) || bytes <= 0 || bytes > MaximumImageBytes) continue;
                // Example: created 1000 with expires 2800 is accepted, while expires 2801 is
                // skipped. The upper bound on expires is the largest value
                // DateTimeOffset.FromUnixTimeSeconds accepts, so the conversions below cannot
                // throw.
                if (!long.TryParse(lines[3], out long created) || !long.TryParse(lines[4], out long expires) || created < 0 || expires < created || expires - created > 1800 || expires > DateTimeOffset.UnixEpoch.AddSeconds(253402300799).ToUnixTimeSeconds()) continue;
                string file = Path.Combine(child, lines[1]);
                // The image must still exist and have exactly the size the marker records.
                if (!SourceLocalDirectories.FileExists(file, ct) || new FileInfo(file).Length != bytes) continue;
                string consumedMarker = Path.Combine(child, "native-jpeg-consumed.flag");
                // A flag only counts as consumed when it exists and is empty.
                Entry entry = new(file, bytes, DateTimeOffset.FromUnixTimeSeconds(created), DateTimeOffset.FromUnixTimeSeconds(expires)) { Consumed = SourceLocalDirectories.FileExists(consumedMarker, ct) && new FileInfo(consumedMarker).Length == 0 };
                found.Add(file, entry); foundBytes += bytes;
            }
            foreach (KeyValuePair<string, Entry> pair in found) _files.Add(pair.Key, pair.Value);
            _bytes += foundBytes;
        }

        /// <summary>
        /// Skipped when a purge ran within the last minute and the incoming file fits both caps.
        /// Otherwise entries are visited oldest first. Expired ones are always removed. Consumed
        /// ones are removed only while a cap is still exceeded, and unconsumed unexpired ones never
        /// are.
        /// </summary>
        private void Purge(DateTimeOffset now, int incoming, CancellationToken ct)
        {
            if (_lastPurge > now.AddMinutes(-1) && _files.Count < _maximumFiles && _bytes + incoming <= _maximumBytes) return;
            // The snapshot is taken because the loop removes entries from _files as it goes.
            foreach (Entry entry in _files.Values.OrderBy(e => e.Created).ToArray())
            {
                ct.ThrowIfCancellationRequested();
                // Reads as expired OR (consumed AND over a cap). With the file cap at 2 and two
                // consumed entries, the oldest is removed; the count then drops to 1 and the
                // second is kept.
                if (entry.Expires <= now || entry.Consumed && (_files.Count >= _maximumFiles || _bytes + incoming > _maximumBytes))
                    if (Cleanup(entry.Path, entry.Bytes, true)) { _files.Remove(entry.Path); _bytes -= entry.Bytes; }
            }
            // Updated even when nothing was removed, which starts a new one-minute window.
            _lastPurge = now;
        }

        /// <summary>
        /// Deletes only inside a GUID-named directory directly under the root. It returns true once
        /// the image, marker and flag are handled. A false result can follow an image deletion if a
        /// later marker or flag check fails, and the entry then remains for a retry.
        /// </summary>
        private bool Cleanup(string file, long expectedBytes, bool allowMissing)
        {
            string? directory = Path.GetDirectoryName(file); string fullFile = Path.GetFullPath(file);
            // Rejects any path outside the root, nested deeper than one directory, or in a
            // directory whose name is not a GUID.
            if (!fullFile.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(directory) != _root || !Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) return false;
            try
            {
                if (!SourceLocalDirectories.Exists(directory!)) return false;
                if (File.Exists(file))
                {
                    // A size that differs from the recorded one leaves everything in place.
                    if (!SourceLocalDirectories.FileExists(file) || new FileInfo(file).Length != expectedBytes) return false;
                    File.Delete(file);
                }
                else if (!allowMissing) return false;
                string marker = Path.Combine(directory!, "owned-native-jpeg.txt");
                if (File.Exists(marker))
                {
                    if ((File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 || new FileInfo(marker).Length > 512) return false;
                    File.Delete(marker);
                }
                string consumedMarker = Path.Combine(directory!, "native-jpeg-consumed.flag");
                if (File.Exists(consumedMarker))
                {
                    if (!SourceLocalDirectories.FileExists(consumedMarker) || new FileInfo(consumedMarker).Length != 0) return false;
                    File.Delete(consumedMarker);
                }
                if (!Directory.EnumerateFileSystemEntries(directory!).Any()) Directory.Delete(directory!, false);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Accepts names 5 to 200 characters long ending in lower-case ".jpg" whose stem is ASCII
        /// letters, digits or underscores. For example "a_1.jpg" passes, while "a.JPG" and ".jpg"
        /// fail; the stem cannot hold separators, so Path.Combine stays inside the upload
        /// directory.
        /// </summary>
        private static bool ValidName(string name) => name.Length is > 4 and <= 200 && name.EndsWith(".jpg", StringComparison.Ordinal) && name[..^4].All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
        private static void ValidateName(string name) { if (!ValidName(name)) throw new ApiException(422, "source_thumbnail_name", "Nieprawidłowa nazwa tymczasowego JPEG."); }
        /// <summary>
        /// Only a whole JPEG is stored: it starts with the SOI marker and ends with the EOI marker.
        /// </summary>
        private static void ValidateJpeg(byte[] bytes) { if (bytes is not [0xFF, 0xD8, 0xFF, .., 0xFF, 0xD9]) throw new ApiException(422, "source_thumbnail_format", "Plik nie jest kompletnym obrazem JPEG."); }
        /// <summary>
        /// Reported as 429 for both a single oversized image and a full store.
        /// </summary>
        private static ApiException Capacity() => new(429, "source_thumbnail_capacity", "Przekroczono limit tymczasowych zdjęć JPEG. Wykorzystaj lub usuń wcześniejsze pliki i ponów operację.");
    }
}
