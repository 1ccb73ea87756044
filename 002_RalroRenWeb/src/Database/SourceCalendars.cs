/*
 * Immutable records describing a page of calendar events with its resource and status choices, the
 * calendar's origin with its variants, and the values that tie a form to one event.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

internal sealed record SourceCalendarPage(
    string Fingerprint, IReadOnlyList<SourceCalendarEvent> Events, bool HasMore,
    IReadOnlyList<SourceCalendarChoice> Resources, bool MoreResources)
{
    /// <summary>
    /// Statuses and Rules default to empty arrays, so a page built with the constructor alone never
    /// holds null here.
    /// </summary>
    public IReadOnlyList<SourceCalendarChoice> Statuses { get; init; }
        = Array.Empty<SourceCalendarChoice>();
    public IReadOnlyList<NavigationRule> Rules { get; init; } = Array.Empty<NavigationRule>();
}

internal sealed record SourceCalendarVariant(string Key, string Caption);

internal sealed record SourceCalendarOrigin(
    NavigationItem Item, SourceCalendarDefinition Calendar, string Revision)
{
    public IReadOnlyList<SourceCalendarVariant> Variants { get; init; }
        = Array.Empty<SourceCalendarVariant>();
}

/// <summary>
/// Trailing members default to null, and ReadOnly to false, so callers set only what they need.
/// </summary>
internal sealed record SourceCalendarFormBinding(
    string Module, string Menu, string Item, string Scope, string Fingerprint,
    string EventId, string RecordId, string ExpectedStart = null, string ExpectedEnd = null,
    bool ReadOnly = false, string Resource = null, string Calendar = null, string Owner = null);
