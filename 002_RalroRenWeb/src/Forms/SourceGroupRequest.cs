/*
 * Immutable request holding a session id, two version strings and a list of selected strings.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Deserializing JSON that has a property matching no parameter throws instead of ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceGroupRequest(
    string SessionId,
    string Version,
    string RecordVersion,
    IReadOnlyList<string> Selected);
