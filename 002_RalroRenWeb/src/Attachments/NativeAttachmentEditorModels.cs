using System.Text.Json.Serialization;

namespace RalroRen.Web.Attachments;

/// <summary>Strict POST body carrying a page token and a session id.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NativeAttachmentEditorRequest(string Token, string SessionId);

/// <summary>Strict save body for the native attachment editor.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NativeAttachmentEditorSaveRequest(
    string Token,
    string SessionId,
    AttachmentScope Scope,
    string? Revision = null,
    string? Name = null,
    string? Category = null,
    string? Description = null,
    bool? Public = null);

/// <summary>Sanitized native workflow snapshot. It never contains the page token.</summary>
public sealed record NativeAttachmentEditorSnapshot(
    AttachmentScope Scope,
    string AttachmentId,
    AttachmentMetadataSnapshot Existing,
    IReadOnlyList<string> Categories,
    long MaximumBytes,
    bool Saved);

/// <summary>
/// Rejects any JSON property that has no matching parameter, so a misspelled field fails
/// deserialization instead of being dropped. Revision is required here, unlike the save body; Name,
/// Category, Description and Public default to null when omitted, which keeps a missing field
/// distinct from an empty value.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AttachmentMetadataEditRequest(
    AttachmentScope Scope,
    AttachmentTarget Target,
    string Revision,
    string? Name = null,
    string? Category = null,
    string? Description = null,
    bool? Public = null);
