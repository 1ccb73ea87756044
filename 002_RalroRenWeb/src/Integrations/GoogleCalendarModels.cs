/*
 * Immutable records carry a calendar event's fields, with start and end kept both as DateTime and
 * as long Unix values.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalroRen.Web.Integrations;

internal sealed record GoogleCalendarEvent(
    string Id,
    string CalendarId,
    string Summary,
    string Description,
    string Location,
    string Color,
    string Visibility,
    DateTime Start,
    DateTime End,
    long StartUnix,
    long EndUnix,
    bool AllDay,
    DateTimeOffset Updated);

/// <summary>
/// Record equality compares Events by reference, not element by element.
/// </summary>
internal sealed record GoogleCalendarEventBatch(
    IReadOnlyList<GoogleCalendarEvent> Events,
    string GrantKey);
