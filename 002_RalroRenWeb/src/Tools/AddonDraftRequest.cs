/*
 * Defines a JSON request body with four required string fields. Deserialization fails on any
 * missing field or unknown property.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AddonDraftRequest(
    [property: JsonRequired] string Sender,
    [property: JsonRequired] string Recipients,
    [property: JsonRequired] string Subject,
    [property: JsonRequired] string Body);
