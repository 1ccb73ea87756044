/*
 * Immutable records carry calendar data: a target naming a record's start and end fields, their
 * storage kinds and edit permission; options describing a calendar's capabilities and support
 * status; and a request and reply for choices, where the request's offset and search go with the
 * reply's items and more-available flag.
 */
using RalroRen.Web.Navigation;
using Microsoft.AspNetCore.Mvc;

namespace RalroRen.Web.Database;

internal sealed record SourceCalendarTarget(
    SourceCalendarOrigin Origin,
    string RecordId,
    string StartField,
    string EndField,
    SourceCalendarDateStorage StartStorage,
    SourceCalendarDateStorage EndStorage,
    bool CanEdit);

internal sealed record SourceCalendarOptions(
    string Scope,
    string Fingerprint,
    string Caption,
    int Positions,
    int DefaultPage,
    bool CanCreate,
    bool CanEdit,
    bool ShowUsers,
    bool CanFilterOwner,
    bool HasStatus,
    string StatusField,
    string ResourceCaption,
    bool Supported,
    string UnsupportedReason)
{
    /// <summary>
    /// Kind defaults to "planner" when the initializer does not set it.
    /// </summary>
    public string Kind { get; init; } = "planner";
    /// <summary>
    /// Defaults to an empty array, so an unset Variants is not null.
    /// </summary>
    public IReadOnlyList<SourceCalendarVariant> Variants { get; init; } = Array.Empty<SourceCalendarVariant>();
}

/// <summary>
/// Offset defaults to zero and Search to an empty string, so callers can omit both.
/// </summary>
internal sealed record SourceCalendarChoicesRequest(
    string Scope,
    string Fingerprint,
    int Offset = 0,
    string Search = "");

internal sealed record SourceCalendarChoices(
    IReadOnlyList<SourceCalendarChoice> Items,
    bool HasMore);
