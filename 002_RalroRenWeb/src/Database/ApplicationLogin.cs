/*
 * Records for the login exchange: a request with credentials and login flags, and an options
 * payload listing users, branches, defaults and a diagnostic.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Database;

/// <summary>
/// Deserialization throws on any JSON property the record does not declare, rather than dropping
/// it.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record ApplicationLoginRequest(string UserId, string Password, string BranchId, string ConnectionId)
{
    public bool RememberPassword { get; init; }
    public bool UseSavedPassword { get; init; }
    public bool ReclaimLicenseSeats { get; init; }
    public bool AutomaticLogin { get; init; }
    public string? ProgressId { get; init; }
    /// <summary>
    /// Replaces the generated ToString, which would print the password, with fixed text.
    /// </summary>
    public override string ToString() => "ApplicationLoginRequest { dane logowania ukryte }";
}

public sealed record ApplicationIdentity(string Id, string Name) { public int? Role { get; init; } }
public sealed record ApplicationUserOption(string Id, string Name, string DefaultBranchId, bool BranchLocked, string Role, bool LoginSupported) { public bool HasSavedPassword { get; init; } }
public sealed record ApplicationLoginOptions(bool Supported, string Database, string ConnectionId, IReadOnlyList<ApplicationUserOption> Users, IReadOnlyList<ApplicationIdentity> Branches, bool BranchRequired, string DefaultUserId, string DefaultBranchId, string Diagnostic)
{
    public string? AutomaticUserId { get; init; }
    /// <summary>
    /// Omitted from output when null; AutomaticUserId, lacking this, is written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? CredentialNotice { get; init; }
}
