/*
 * Records that describe where an attachment belongs; NativeEditor is left out of JSON, so only
 * code sets it.
 */
using RalroRen.Web.Forms;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Attachments;

public sealed record AttachmentScope(DateTimeOffset ConnectedAt, string UserId,
    DateTimeOffset LoggedInAt);

public sealed record AttachmentTarget(string Module, string FormKey, string RecordId,
    string? SourceIdentity = null)
{
    [JsonIgnore]
    internal SourceAttachmentEditorGrant? NativeEditor { get; init; }
}
