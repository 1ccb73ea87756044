/*
 * Request and receipt records for posting UI clicks under a scope.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

/// <summary>
/// Deserialization throws when the JSON holds a property with no matching member.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UiActivityRequest(
    string Scope,
    IReadOnlyList<Diagnostics.UiClick> Clicks,
    bool Closed = false);

public sealed record UiActivityReceipt(
    bool Saved,
    string Storage,
    int RetryAfterMs = 0);
