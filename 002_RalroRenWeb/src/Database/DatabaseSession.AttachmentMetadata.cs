/*
 * Replaces the file behind an existing attachment. Every request check (scope, id, file name, size
 * cap, revision token, text lengths) runs before any database work. It then hands a freshly
 * generated stored name to ReplaceAttachmentFile inside a ReadCommitted mutation.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Attachments;
using RalroRen.Web.Forms;
using RalroRen.Web.Database.Providers;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public Task<AttachmentMetadataSnapshot> ReplaceAttachmentAsync(
        IConfiguration configuration, FormCatalog catalog, AttachmentFtp ftp, string id,
        AttachmentMetadataEditRequest request, string fileName, byte[] bytes, CancellationToken ct = default)
    {
        AttachmentExpected(request.Scope);
        AttachmentId(id);
        AttachmentPaths.File(fileName);
        if (bytes.Length > AttachmentMaximumBytes)
            throw new ApiException(413, "attachment_size", "Załącznik przekracza limit 20 MB.");
        // The revision must be exactly 64 uppercase hex characters, and a null revision is checked
        // as empty, so it fails with 400.
        if (!Regex.IsMatch(request.Revision ?? "", "\\A[A-F0-9]{64}\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking))
            throw new ApiException(400, "attachment_metadata_revision", "Otwórz ponownie właściwości załącznika.");
        // The limits are Name 240, Category 200 and Description 8000, and null fields skip the
        // check.
        foreach (var part in new[] { (request.Name, 240), (request.Category, 200), (request.Description, 8000) })
            if (part.Item1 is not null) AttachmentText(part.Item1, part.Item2);
        var extension = Path.GetExtension(fileName);
        // The client extension is kept only if it is short enough and consists of ASCII letters,
        // digits and dots. For example "a.pdf" keeps ".pdf", while "a.ü" is stored with no
        // extension.
        if (extension.Length > GlobalSearchPerTable || extension.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '.')) extension = "";
        // Stored names are 32 hex GUID digits plus the extension, so the client file name never
        // becomes the stored path.
        var stored = Guid.NewGuid().ToString("N") + extension;
        return MutateAsync(configuration, (c, tx, info, ct) => ReplaceAttachmentFile(catalog,
            ftp, id, stored, bytes, fileName, request, c, tx, info, ct), true, ct, IsolationLevel.ReadCommitted);
    }
}
