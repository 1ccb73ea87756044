/*
 * Immutable records for a gallery listing query, its result and a photo collector upload, holding
 * data only.
 */
namespace RalroRen.Web.Attachments;

public sealed record GalleryListing(
    AttachmentScope Scope,
    IReadOnlyList<GalleryItem> Items,
    bool HasMore,
    long MaximumBytes,
    bool ReadOnly,
    string PhotoField,
    bool UploadDescriptions = true)
{
    /// <summary>
    /// Left out of serialized JSON when null, so a listing without collector options has no
    /// Collector key.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public GalleryCollectorOptions? Collector { get; init; }
}

/// <summary>
/// Offset, MainOnly and PrepareCollector default to 0, false and false, so callers may give only
/// scope and target.
/// </summary>
public sealed record GalleryListRequest(
    AttachmentScope Scope,
    AttachmentTarget Target,
    int Offset = 0,
    bool MainOnly = false,
    bool PrepareCollector = false);

public sealed record GalleryCollectorOptions(int MaximumSize, bool AutoCamera, string Token);

internal sealed record AttachmentPhotoCollectorRequest(AttachmentScope Scope, AttachmentTarget Target);

internal sealed record GalleryCollectorPart(string Title, string Description, Guid UploadId);

internal sealed record GalleryCollectorUpload(
    AttachmentScope Scope,
    AttachmentTarget Target,
    string Token,
    GalleryCollectorPart[] Photos);
