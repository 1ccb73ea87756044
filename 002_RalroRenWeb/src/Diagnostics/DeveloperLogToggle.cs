/*
 * Request body that switches capture on or off; unknown JSON properties are rejected.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Diagnostics;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record DeveloperLogToggle(Guid Id, bool Enabled, bool ToDisk = false);
