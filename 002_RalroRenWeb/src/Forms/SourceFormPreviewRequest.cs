/*
 * Request body naming session, job and action; deserializing JSON that carries unknown properties
 * throws.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceFormPreviewRequest(
    string SessionId,
    string JobId,
    string ActionId);
