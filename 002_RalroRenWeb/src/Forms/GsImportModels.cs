using System;
using System.Collections.Generic;

namespace RalroRen.Web.Forms;

/// <summary>
/// Review and Message default to null, so a review may carry only the file previews.
/// </summary>
public sealed record GsImportReview(
    IReadOnlyList<GsFilePreview> Files,
    string? Review = null,
    string? Message = null);

/// One validated upload paired with its digest and modification time.
internal sealed record GsImportUpload(
    LegacyGsFile File,
    string? Digest,
    DateTime? Modified);
