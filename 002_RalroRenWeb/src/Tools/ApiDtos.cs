using System.Text.Json.Serialization;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Tools;

// Request bodies are input-only; unknown names are rejected by the JSON binder
// rather than being silently mapped to defaults.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ServiceRecoveryRequest(string TargetId);

/// <summary>
/// Carries the fingerprint of a previously returned plan and an explicit confirmation; unknown
/// names are rejected the same way as in the request.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ServiceRecoveryApply(
    string TargetId,
    string Fingerprint,
    bool Confirmed);

public sealed record ServiceRecoveryTarget(
    string TargetId,
    string Path,
    int Tables,
    long Bytes);

/// <summary>
/// ExpiresAt bounds how long the plan's fingerprint is meant to be accepted by an apply request.
/// </summary>
public sealed record ServiceRecoveryPlan(
    string TargetId,
    string Path,
    string Fingerprint,
    int Product,
    IReadOnlyList<SchemaChange> Changes,
    IReadOnlyList<SchemaIssue> Issues,
    DateTimeOffset ExpiresAt);
