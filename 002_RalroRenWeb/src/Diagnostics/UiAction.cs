namespace RalroRen.Web.Diagnostics;

/// <summary>Who the engine's current request is being served for. All values are nullable:
/// the engine may be unclaimed, or claimed but not signed in.</summary>
public sealed record UiActor(string? UserId, string? Name, string? BranchId, string? Session);

/// <summary>A recorded UI click: its id, sequence number, time and UI context.</summary>
public sealed record UiClick(string Id, long Sequence, DateTimeOffset At, ErrorUiContext Context);
