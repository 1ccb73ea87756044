/*
 * Request body holding only an attachment scope and target; deserialization rejects any other JSON
 * property.
 */
namespace RalroRen.Web.Attachments;
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record AttachmentMetadataRequest(AttachmentScope Scope, AttachmentTarget Target);
