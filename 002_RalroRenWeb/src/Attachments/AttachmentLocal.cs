/*
 * Keeps attachment files inside a configured local or network folder. Root normalizes and checks
 * that folder, Resolve turns a slash-separated relative name into a full path under it, and
 * CheckPath walks every component of that path and refuses links. Uploads go through Resolve and a
 * create-only write. Downloads go through Resolve and a length-checked read, and retry the
 * previous folder when the current one fails. A relative name whose file is absent can instead be
 * found under the same file name in a sibling folder whose name ends in "-0".
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using System.Buffers;
using System.IO;

namespace RalroRen.Web.Attachments;

internal static class AttachmentLocal
{
    /// <summary>
    /// Accepts only a fully qualified path of at most 512 characters with no control characters,
    /// and returns it with exactly one trailing separator; on Windows, C:/data/att becomes
    /// C:\data\att\. The trailing separator keeps the prefix test in Resolve from matching a
    /// sibling such as C:\data\att2.
    /// </summary>
    internal static string Root(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || root.Length > 512
            || root.Any(char.IsControl) || !Path.IsPathFullyQualified(root))
        {
            throw new ApiException(422, "attachment_local_root",
                "Wskaż pełną ścieżkę dotychczasowego katalogu załączników. Dla starego trybu domyślnego ustaw LegacyAttachmentDefaultDirectory w konfiguracji programu.");
        }

        var value = Path.GetFullPath(root)
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // Device paths with the \\?\ or \\.\ prefix are refused, which leaves drive paths and
        // plain UNC shares.
        if (value.StartsWith(@"\\?\", StringComparison.Ordinal) || value.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            throw new ApiException(422, "attachment_local_root",
                "Wskaż katalog na dysku lub zwykłą ścieżkę udziału sieciowego.");
        }
        return value.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    internal static string Resolve(string root, string relative)
    {
        root = Root(root);
        // Each slash-separated segment must pass the file-name check and may contain neither a
        // backslash nor a colon, so a name cannot switch separator style or name a drive.
        if (relative.Split('/').Any(p => !SourceAttachmentFileNames.Regular(p)
            || p.Contains('\\') || p.Contains(':')))
        {
            throw new ApiException(400, "attachment_path", "Nieprawidłowa ścieżka załącznika.");
        }
        var path = Path.GetFullPath(Path.Combine(root,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        // GetFullPath has already collapsed any relative segments, so this test catches a name
        // that climbs out of the root; case is ignored.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(400, "attachment_path", "Plik znajduje się poza katalogiem załączników.");
        }
        // Throws if any existing component is a link; a path that does not exist yet still passes
        // and is returned.
        CheckPath(path);
        return path;
    }

    /// <summary>
    /// Returns null at the first missing component, otherwise the attributes of the final path, and
    /// throws on the first reparse point it meets. For C:\a\b.txt the stack yields C:\, then C:\a,
    /// then C:\a\b.txt.
    /// </summary>
    internal static FileAttributes? CheckPath(string path)
    {
        var stack = new Stack<string>();
        // GetDirectoryName returns null above the root, which ends the walk; the stack reverses
        // the order so the check runs from the root downward.
        for (var current = Path.TrimEndingDirectorySeparator(path); current != null;
            current = Path.GetDirectoryName(current))
        {
            stack.Push(current);
        }
        var attrs = FileAttributes.None;
        while (stack.TryPop(out var current))
        {
            try { attrs = File.GetAttributes(current); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            if (attrs.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new ApiException(422, "attachment_local_link",
                    "Katalog załączników zawiera dowiązanie. Wskaż bezpośredni katalog plików.");
            }
        }
        return attrs;
    }

    /// <summary>
    /// Returns true when the file is gone, including when it was never found, and false on an IO or
    /// access error; cancellation is checked only before starting.
    /// </summary>
    internal static bool TryDeleteFile(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            if (CheckPath(path) is null)
            {
                // For a missing C:\att\x\f.pdf the second try is C:\att\x-0\f.pdf.
                path = Path.Combine(Path.GetDirectoryName(path) + "-0",
                    Path.GetFileName(path));
                if (CheckPath(path) is null) return true;
            }
            File.Delete(path);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Turns write and access failures into a 422 ApiException with a message for the user; a bad
    /// name still fails with the 400 from Resolve.
    /// </summary>
    internal static async Task Upload(string root, string relative, byte[] bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            await WriteNew(root, relative, bytes, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(422, "attachment_directory_write",
                "Nie udało się zapisać załącznika. Sprawdź dostęp do katalogu załączników, prawo zapisu i wolne miejsce.", ex);
        }
    }

    private static async Task WriteNew(string root, string relative, byte[] bytes, CancellationToken ct)
    {
        var path = Resolve(root, relative);
        // Missing folders are created; the ! relies on Resolve returning a path below the root,
        // which always has a parent.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var created = false;
        try
        {
            // CreateNew throws IOException if the file already exists, so an existing attachment
            // is never overwritten.
            await using var file = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            // Set only once the stream is open, so the cleanup below deletes only a file this call
            // created.
            created = true;
            await file.WriteAsync(bytes, ct);
            await file.FlushAsync(ct);
            // After flushing, the stream length must equal the byte count; a mismatch counts as a
            // failed write, and the file is removed.
            if (file.Length != bytes.Length) throw new IOException("Incomplete attachment write.");
        }
        catch
        {
            if (created) File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// expected is the stored size, or negative to use the file's own length, and maximum caps it.
    /// previousRoot is tried only after IO, access or size errors, never after cancellation.
    /// </summary>
    internal static async Task<byte[]?> Download(string root, string relative, string? fallback,
        long expected, long maximum, CancellationToken ct, string? previousRoot = null)
    {
        try
        {
            return await ReadFile(root, relative, fallback, expected, maximum, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            && ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Falls back to the previous folder only when it differs from the current one after
            // normalization; a file not copied yet lies there under the same name.
            if (previousRoot is not null
                && !string.Equals(Root(root), Root(previousRoot), StringComparison.OrdinalIgnoreCase))
            {
                return await ReadFile(previousRoot, relative,
                    fallback, expected, maximum, ct);
            }
            throw;
        }
    }

    private static async Task<byte[]> ReadFile(string root, string relative, string? fallback,
        long expected, long maximum, CancellationToken ct)
    {
        var path = Resolve(root, relative);
        // A file missing from the record's folder is read from its "-0" twin (the fallback).
        if (fallback is not null && fallback != relative && CheckPath(path) is null) path = Resolve(root, fallback);
        await using var file = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        // With expected -1, a 3000-byte file reads all 3000 bytes; with expected 1000, only the
        // first 1000 are read.
        var length = expected >= 0 ? expected : file.Length;
        if (length < 0 || length > maximum)
        {
            throw new InvalidDataException("Stored attachment is outside its upload limit.");
        }
        var display = Path.GetFileName(fallback ?? relative);
        var bytes = new byte[length];
        var pos = 0;
        // ReadAsync may return fewer bytes than asked, so the loop repeats until the buffer is
        // full; a zero count means the file is shorter than length.
        while (pos < bytes.Length)
        {
            var count = await file.ReadAsync(bytes.AsMemory(pos, bytes.Length - pos), ct);
            if (count == 0)
            {
                throw new InvalidDataException("Stored attachment ended before its expected length.");
            }
            pos += count;
        }
        return bytes;
    }

    /// <summary>
    /// Deletes by relative name after the same path and link checks that uploads pass.
    /// </summary>
    internal static void DeleteUploaded(string root, string relative)
        => File.Delete(Resolve(root, relative));


    /// <summary>
    /// Gives file.CopyAsync a reader, a writer and both folders. The reader caps files at 20 MiB
    /// and returns null when the file or its folder is absent. The writer creates the file only if
    /// it does not exist: it returns copy when the file was already there and false after writing
    /// it.
    /// </summary>
    internal static Task<string?> CopyCompatibilityAsync(
        AttachmentSettings settings, AttachmentCompatibilityFile file, bool copy, CancellationToken ct)
        => file.CopyAsync(settings.LocalDirectory, settings.PreviousLocalDirectory,
            async (root, name) =>
            {
                // -1 takes the length from the file; because the fallback equals the name, no "-0"
                // lookup happens.
                try { return await ReadFile(root, name, name, -1, 20L * 1024 * 1024, ct); }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
            },
            async (name, content) =>
            {
                var path = Resolve(settings.LocalDirectory, name);
                if (CheckPath(path) is not null) return copy;
                await using var output = new FileStream(path, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                await output.WriteAsync(content, ct);
                await output.FlushAsync(ct);
                return false;
            }, copy);
}
