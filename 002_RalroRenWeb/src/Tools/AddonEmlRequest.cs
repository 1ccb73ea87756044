/*
 * Defines a JSON body with one required Content string and rejects any extra properties.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AddonEmlRequest([property: JsonRequired] string Content);
