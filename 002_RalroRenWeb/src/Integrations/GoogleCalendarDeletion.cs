/*
 * Immutable records carry calendar event deletion data: targets, access grants, jobs pairing a
 * primary with a target, and result counts.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalroRen.Web.Integrations;

internal sealed record GoogleCalendarDeleteTarget(
    string RecordId,
    string CalendarId,
    string EventId);

/// <summary>
/// Record equality compares Calendars by reference, so two grants holding equal sets in different
/// instances are not equal.
/// </summary>
internal sealed record GoogleCalendarDeleteGrant(
    string QueueOwner,
    string Primary,
    IReadOnlySet<string> Calendars,
    string Stamp);

internal sealed record GoogleCalendarDeleteJob(
    string Primary,
    GoogleCalendarDeleteTarget Target);

internal sealed record GoogleCalendarDeleteResult(
    int Deleted,
    int Pending);
