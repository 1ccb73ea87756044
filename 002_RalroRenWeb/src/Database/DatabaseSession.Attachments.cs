/*
 * Entry points for listing and adding attachments. Paging and search input are validated before
 * delegating to the query and upload paths.
 */
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public Task<AttachmentListing> ListAttachmentsAsync(FormCatalog catalog, AttachmentListRequest request,
        CancellationToken ct = default)
    {
        // The offset must be in the range 0 to 100000.
        if (request.Offset is < 0 or > 100000) throw new ApiException(400, "attachment_offset", "Nieprawidłowa strona załączników.");
        AttachmentText(request.Search, 200);
        if (request.Category is not null) AttachmentText(request.Category, 200);
        // Listing tolerates an unresolved form and passes null on. Adding, below, rejects it with
        // 400.
        var form = AttachmentForm(catalog, request.Target);
        return QueryAsync((c, tx, info, ct) => ListAttachmentsAsync(c, tx, info, catalog, request, form, ct), ct);
    }

    public Task<AttachmentItem> AddAttachmentAsync(IConfiguration configuration, FormCatalog catalog, AttachmentFtp ftp,
        AttachmentUploadRequest request, string fileName, byte[] bytes, CancellationToken ct = default)
    {
        var form = AttachmentForm(catalog, request.Target) ?? throw new ApiException(400, "attachment_target", "Wybierz zapisany rekord.");
        return UploadAttachmentAsync(configuration, catalog, ftp, request, form, fileName, bytes, ct);
    }
}
