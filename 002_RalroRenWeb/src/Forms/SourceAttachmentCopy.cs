/*
 * Prepares copying an attachment into a local directory. Arguments parses the Pascal call's
 * attachment id and target directory. Destination checks the file name and directory and builds
 * the full target path. Fingerprint hashes the id, path and file content into one key.
 */
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Forms;

internal static class SourceAttachmentCopy
{
    internal static (string Id, string Directory) Arguments(IReadOnlyList<object> arguments)
    {
        // Exactly two arguments are required, and NumberStyles.Integer allows surrounding
        // whitespace and a sign. The id is returned in invariant form, so " 015" becomes "15".
        if (arguments.Count != 2 || !long.TryParse(PascalEvaluator.Text(arguments[0]), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var id))
            throw new ApiException(422, "attachment_copy_arguments", "KopiujZalacznik wymaga identyfikatora załącznika i katalogu docelowego.");
        var directory = PascalEvaluator.Text(arguments[1]);
        // Rejects blank text, text longer than 32767 characters and any control character.
        if (string.IsNullOrWhiteSpace(directory) || directory.Length > 32767 || directory.Any(char.IsControl))
            throw new ApiException(422, "attachment_copy_directory", "Wskaż istniejący lokalny katalog docelowy załącznika.");
        return (id.ToString(CultureInfo.InvariantCulture), directory);
    }

    internal static string Destination(string directory, string fileName, CancellationToken ct)
    {
        AttachmentPaths.File(fileName);
        if (!SourceAttachmentFileNames.Regular(fileName))
            throw new ApiException(422, "attachment_copy_filename", "Nazwa załącznika nie jest poprawną nazwą pliku Windows.");
        if (!SourceLocalDirectories.Exists(directory, ct))
            throw new ApiException(422, "attachment_copy_directory", "Wskaż istniejący lokalny katalog docelowy załącznika.");
        // GetFullPath resolves a relative directory against the process's current directory.
        return Path.Combine(Path.GetFullPath(directory), fileName);
    }

    internal static string Fingerprint(string id, string destination, AttachmentDownload file)
    {
        // The NUL separators keep id "1" with path "23" distinct from id "12" with path "3".
        // Upper-casing makes paths that differ only in letter case produce the same fingerprint.
        var prefix = Encoding.UTF8.GetBytes(id + '\0' + destination.ToUpperInvariant() + '\0');
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(prefix);
        hash.AppendData(file.Bytes);
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
