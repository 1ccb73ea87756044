namespace RalroRen.Web.Attachments;

/// <summary>Non-sensitive fields for the native metadata editor.</summary>
public sealed record AttachmentMetadataSnapshot(
    AttachmentScope Scope,
    AttachmentItem Item,
    string Revision,
    string History,
    bool ReadOnly,
    IReadOnlyList<string> TruncatedFields);
