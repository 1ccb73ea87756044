/*
 * Checks that a save target is a fully qualified local directory with no missing or reparse-point
 * ancestors, and copies a ZIP of SMS XML files into a randomly named subfolder. SaveAsync
 * validates every entry before writing anything. On failure it deletes the copied files and
 * rethrows.
 */
using System.IO.Compression;

namespace RalroRen.Web.Tools;

/// <summary>
/// Validates documented local save targets and streams the SMS ZIP members into a new exclusive folder.
/// </summary>
public static class SmsExportFolder
{
    /// <summary>
    /// A saved path that fails validation yields "", so the caller starts with no preset folder.
    /// </summary>
    public static string InitialDirectory(string? saved)
    {
        try { return LocalDirectory(saved); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            return "";
        }
    }

    public static async Task<string> SaveAsync(Stream source, string? parent, long expectedFiles, CancellationToken ct)
    {
        var root = LocalDirectory(parent);
        // leaveOpen is true, so the caller's stream survives the archive's disposal.
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, true);
        var candidates = archive.Entries;
        // The count must equal expectedFiles, and each entry must be 1 byte to 32 KiB uncompressed
        // with an SMS-style name.
        if (candidates.Count != expectedFiles
            || candidates.Any(entry => entry.Length is < 1 or > 32L * 1024 || !IsSmsFile(entry.FullName)))
        {
            throw new InvalidDataException("Kopia zawiera inną liczbę plików SMS niż poprzednio zapisana.");
        }
        var target = Path.GetFullPath(Path.GetRandomFileName(), root);
        Directory.CreateDirectory(target);
        var names = new List<string>();
        try
        {
            foreach (var entry in candidates)
            {
                await using var input = entry.Open();
                // IsSmsFile allows only digits, '_' and ".xml", so FullName carries no directory
                // part and Name equals it.
                var path = Path.Combine(target, entry.Name);
                // CreateNew throws if the file already exists instead of overwriting it.
                await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 32768,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                await input.CopyToAsync(output, ct);
                names.Add(path);
            }
            return target;
        }
        catch
        {
            // Only files recorded after a completed copy are deleted. Cleanup errors are swallowed
            // so the original exception is rethrown.
            foreach (var name in names) { try { File.Delete(name); } catch (IOException) { } }
            try { Directory.Delete(target, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private static bool IsSmsFile(string name)
    {
        // Example: "123_45.xml" has length 10 and separator 3. The digit spans are "123" and, with
        // length 10-3-5=2, "45".
        if (!name.EndsWith(".xml", StringComparison.Ordinal) || name.Length > 36)
        {
            return false;
        }
        var separator = name.IndexOf('_');
        return separator is > 0 and <= 25 && separator < name.Length - 5
            && name.AsSpan(0, separator).IndexOfAnyExceptInRange('0', '9') < 0
            && name.AsSpan(separator + 1, name.Length - separator - 5).IndexOfAnyExceptInRange('0', '9') < 0;
    }

    private static string LocalDirectory(string? value)
    {
        // Rejects blank, relative and \\-prefixed (UNC or device) paths.
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value) || value.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new IOException("Wybierz lokalny folder zapisu.");
        }
        var path = Path.GetFullPath(value);
        if (OperatingSystem.IsWindows() && (path.StartsWith(@"\\", StringComparison.Ordinal)
            || new DriveInfo(Path.GetPathRoot(path)!).DriveType is not (DriveType.Removable or DriveType.Fixed)))
        {
            throw new IOException("Wybierz folder na lokalnym dysku.");
        }
        // Walks every ancestor up to the root, so a link anywhere in the chain is rejected.
        for (var cursor = new DirectoryInfo(path); cursor is not null; cursor = cursor.Parent)
        {
            if (!cursor.Exists || (cursor.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Katalog zapisu nie istnieje lub jest dowiązaniem.");
            }
        }
        return path;
    }
}
