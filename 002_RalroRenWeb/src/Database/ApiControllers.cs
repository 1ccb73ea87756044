/*
 * Declares the data shapes for gantt form bindings, thread-list window requests and keys, and
 * per-thread receipts. Each window pairs a key, a token and a collector with a reassignable
 * last-used time.
 */
using System;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

internal sealed record SourceGanttFormBinding(
    string Module,
    string Menu,
    string Item,
    string Scope,
    string Fingerprint,
    string RecordId,
    DateTime From,
    DateTime To,
    string? Resource = null,
    string? ExpectedStart = null,
    string? ExpectedEnd = null,
    bool ReadOnly = false);

internal sealed record SourceGanttFormTarget(
    SourceGanttOrigin Origin,
    string RecordId,
    bool CanEdit,
    bool StartDateOnly,
    bool EndDateOnly);

public sealed record SourceThreadListWindowRequest(
    string? ThreadWindow = null,
    string? WindowInstance = null,
    string? ThreadScope = null);

/// <summary>
/// Two keys are equal only when owner, module, menu, item and instance all match, through record
/// value equality.
/// </summary>
internal sealed record SourceThreadListWindowKey(
    SourceThreadOwner Owner,
    string Module,
    string Menu,
    string Item,
    string Instance);

internal sealed class SourceThreadListWindow(
    SourceThreadListWindowKey key,
    string token,
    SourceThreadCollector collector,
    DateTimeOffset used)
{
    internal SourceThreadListWindowKey Key { get; } = key;
    internal string Token { get; } = token;
    internal SourceThreadCollector Collector { get; } = collector;
    /// <summary>
    /// Used is a plain field, so it can be reassigned after construction, while Key, Token and
    /// Collector stay fixed.
    /// </summary>
    internal DateTimeOffset Used = used;

    /// <summary>
    /// A window unused this long is purged, like the cell pages it published; a closed window's
    /// key stays refused as long, so a late request cannot reopen it.
    /// </summary>
    internal static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// This must stay declared after HeartbeatTimeout, because static fields initialize in textual
    /// order and it would otherwise read TimeSpan.Zero.
    /// </summary>
    internal static readonly TimeSpan CloseTimeout = HeartbeatTimeout;
}

internal sealed record SourceThreadReceipt(string Name, string State, string ErrorCode, string ErrorId);
