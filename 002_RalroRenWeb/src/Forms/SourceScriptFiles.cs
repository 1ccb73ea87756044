/*
 * Resolves file operations for interpreted Pascal scripts across three stores: staged exports held
 * per execution context, virtual paths under the source-input/ prefix served by caller-supplied
 * callbacks, and the local file system. Exists, Delete and Copy consult the export store first,
 * then the source-input prefix (tested after turning backslashes into slashes), then disk, and
 * source-input paths are never deleted or written. TemporaryName builds a GetTempFileName-style
 * name by appending (n) serials before the extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceScriptFiles
{
    internal static bool Exists(PascalExecutionContext context, string path, Func<string, bool>? inputExists = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (SourceTextExports.Known(context, path)) return SourceTextExports.Exists(context, path);
        if (path.Replace('\\', '/').StartsWith("source-input/", StringComparison.OrdinalIgnoreCase))
            return inputExists is not null && inputExists(path);
        return SourceLocalDirectories.FileExists(path, ct);
    }

    internal static bool Delete(PascalExecutionContext context, string path, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (SourceTextExports.Known(context, path)) return SourceTextExports.Delete(context, path);
        // Source-input paths cannot be deleted, so they return false without touching disk.
        return !path.Replace('\\', '/').StartsWith("source-input/", StringComparison.OrdinalIgnoreCase) &&
            SourceLocalFileDelete.Delete(path, ct);
    }

    internal static bool Copy(PascalExecutionContext context, string source, string target, bool replace, Func<string, byte[]?>? readInput, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A source removed from the export store counts as missing, and false is returned before
        // any disk file of that name is checked.
        if (SourceTextExports.Deleted(context, source)) return false;
        var input = source.Replace('\\', '/').StartsWith("source-input/", StringComparison.OrdinalIgnoreCase);
        var staged = SourceTextExports.Known(context, source);
        if (target.Replace('\\', '/').StartsWith("source-input/", StringComparison.OrdinalIgnoreCase)) return false;
        // Only when neither side involves the export store or source-input does the copy go to
        // disk; every other combination ends in the export store behind the export permission
        // check.
        if (!staged && !input && !SourceTextExports.Known(context, target))
            return SourceLocalFileCopy.Copy(source, target, replace, ct, null);
        // A refused permission throws 403 rather than returning false, so callers see it as an
        // error.
        if (!PascalPermissionScope.Check(context, 5, context.TableName, "0"))
            throw new ApiException(403, "application_export_forbidden", "Bieżące konto nie ma prawa eksportu danych.");
        // A directory target takes the source file name, e.g. copying a\b.txt onto the existing
        // folder out gives out\b.txt.
        if (SourceLocalDirectories.Exists(target, ct))
            target = Path.Combine(target, Path.GetFileName(source.Replace('\\', '/')));
        if (source.Replace('\\', '/').Equals(target.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase)) return false;
        if (!replace && Exists(context, target, null, ct)) return false;
        byte[] bytes;
        if (staged)
        {
            if (SourceTextExports.Read(context, source) is not { } data) return false;
            bytes = data;
        }
        else if (input)
        {
            if (readInput?.Invoke(source) is not { } data)
                throw new ApiException(409, "source_file_scope", "Wybierz plik w bieżącym formularzu lub opcji listy.");
            bytes = data;
        }
        else
        {
            if (!SourceLocalDirectories.FileExists(source, ct)) return false;
            try
            {
                using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The 422 ApiException is not an IO or access exception, so the catch filter below
                // lets it propagate instead of turning it into false.
                if (stream.Length > 900000L)
                    throw new ApiException(422, "pascal_export_size", "Plik przekracza limit bieżącego dokumentu eksportu.");
                bytes = new byte[(int)stream.Length];
                stream.ReadExactly(bytes);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        }
        ct.ThrowIfCancellationRequested();
        // Staged sources keep their recorded charset; bytes from source-input or disk are staged
        // as application/octet-stream.
        SourceTextExports.Stage(context, target, bytes, staged ? SourceTextExports.Charset(context, source) : "application/octet-stream");
        return true;
    }

    internal static string TemporaryName(IReadOnlyList<object> arguments, CancellationToken ct = default)
    {
        if (arguments.Count > 1) throw new ArgumentException("GetTempFileName wymaga zera lub jednego argumentu.");
        // With no argument the seed is the tick count cast to uint, so it is never written with a
        // minus sign.
        var seed = arguments.Count == 0
            ? ((uint)Environment.TickCount).ToString(CultureInfo.InvariantCulture)
            : PascalEvaluator.Text(arguments[0]);
        var directory = Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath();
        return TemporaryName(seed, directory, ct);
    }

    /// <summary>
    /// Returns directory\seed if no such file exists, else tries serials 1 to 1023 before the
    /// extension, e.g. C:\Temp\log.txt then C:\Temp\log(1).txt; a seed without extension gets the
    /// serial at its end.
    /// </summary>
    internal static string TemporaryName(string seed, string directory, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("GetTempFileName wymaga lokalnego systemu Windows.");
        if (string.IsNullOrEmpty(directory) || seed.Length + directory.Length > 32765 ||
            seed.Any(char.IsControl) || directory.Any(char.IsControl))
            throw new ArgumentException("GetTempFileName: niepoprawna nazwa lub katalog tymczasowy.");
        var root = directory.EndsWith('\\') ? directory + seed : directory + "\\" + seed;
        var extension = Path.GetExtension(root);
        var prefix = root[..^extension.Length];
        for (var serial = 0; serial < 1024; serial++)
        {
            ct.ThrowIfCancellationRequested();
            var candidate = serial == 0 ? root : prefix + "(" + serial.ToString(CultureInfo.InvariantCulture) + ")" + extension;
            if (!SourceLocalDirectories.FileExists(candidate, ct)) return candidate;
            // An existing file is still returned when it is not read-only and opens for exclusive
            // read/write; the handle is closed at once, so the name is not reserved.
            try
            {
                if ((File.GetAttributes(candidate) & FileAttributes.ReadOnly) != 0) continue;
                using var _ = new FileStream(candidate, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return candidate;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        // Reached after 1024 candidates are all present and either read-only or locked.
        throw new IOException("GetTempFileName: przekroczono limit 1024 zajętych nazw pliku.");
    }
}
