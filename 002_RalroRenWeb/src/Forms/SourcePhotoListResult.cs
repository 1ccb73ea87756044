/*
 * Bundles a form save result with the gallery photos and attachment items returned alongside it.
 */
using System.Collections.Generic;
using RalroRen.Web.Attachments;

namespace RalroRen.Web.Forms;

internal sealed record SourcePhotoListResult(
    FormSaveResult Save,
    IReadOnlyList<GalleryItem> Photos,
    IReadOnlyList<AttachmentItem> Attachments);
