using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// A global-search window, identified by an opaque token. Unmapped
/// members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record GlobalSearchWindow(string Token);

/// <summary>
/// The query submitted when the operator runs a global search from the
/// search window. Unmapped members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record GlobalSearchRequest(string Token, string Query);

/// <summary>
/// The result a search window posts back after the operator picked a row
/// or cancelled. Unmapped members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record GlobalSearchResultRequest(string Token, string Result);
