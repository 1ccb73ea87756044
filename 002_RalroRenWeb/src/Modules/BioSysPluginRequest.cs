/*
 * JSON request body of scope and revision; unknown properties fail deserialization.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Modules;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record BioSysPluginRequest(string Scope, string Revision);
