/*
 * Immutable records carry gallery upload, edit and operation requests, each naming a scope and
 * target, while upload parts also hold the file bytes.
 */
namespace RalroRen.Web.Attachments;

public sealed record GalleryUploadRequest(AttachmentScope Scope,
    AttachmentTarget Target,
    string Title = "",
    string Description = "",
    Guid? UploadId = null);

internal sealed record GalleryUploadPart(
    string FileName,
    byte[]? Bytes,
    string Title,
    string Description,
    Guid? UploadId)
{
    /// <summary>
    /// Being init-only and outside the positional list, it can be set only by an object
    /// initializer, yet it still counts in record equality.
    /// </summary>
    internal string? PhotoReplayKey { get; init; }
}

public sealed record GalleryEditRequest(AttachmentScope Scope,
    AttachmentTarget Target,
    string Revision,
    string Title,
    string Description,
    string Url,
    int Status,
    bool Background,
    bool Public,
    int Order);

/// <summary>
/// Revision defaults to empty and both flags to false.
/// </summary>
public sealed record GalleryOperationRequest(
    AttachmentScope Scope,
    AttachmentTarget Target,
    string Revision = "",
    bool Thumbnail = false,
    bool Banner = false);
