using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

// Structured caller-owned mutation command.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed record ImportSchemeMutation(FormSessionScope Scope, string? Id = null, string? Revision = null, string? Name = null, Dictionary<string,string>? Settings = null, bool Delete = false);
// Structured dedicated-import command.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed record DedicatedImportRequest(FormSessionScope Scope, string Id, string Fingerprint);
