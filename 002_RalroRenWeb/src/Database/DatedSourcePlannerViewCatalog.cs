/*
 * Immutable records carry the data for a one-day resource planner: its events, one page of
 * results, and the request and binding shapes for a planner form.
 */
using System;
using System.Collections.Generic;

namespace RalroRen.Web.Database;

internal sealed record SourceResourcePlannerEvent(string Id, string Title, string Description,
    string Start, string End, string Status, string Resource, string Version);

/// <summary>
/// Events and resources page separately: NextOffset and HasMore apply to events, NextResourceOffset
/// and MoreResources to resources.
/// </summary>
internal sealed record SourceResourcePlannerPage(string Fingerprint, DateOnly Day,
    IReadOnlyList<SourceCalendarChoice> Resources,
    IReadOnlyList<SourceResourcePlannerEvent> Events, int NextOffset, bool HasMore, int NextResourceOffset,
    bool MoreResources, string ResourceToken, string EmptyReason);

/// <summary>
/// If not supplied, Id defaults to "0" and OperationToken and ExpectedVersion default to null.
/// </summary>
internal sealed record SourceResourcePlannerFormRequest(string Scope, string Fingerprint, DateOnly Day,
    string Id = "0", string OperationToken = null, string ExpectedVersion = null);

internal sealed record SourceResourcePlannerFormBinding(string Module, string Menu, string Planner,
    string Scope, string Fingerprint, DateOnly Day, string RecordId, bool ReadOnly = false,
    string OperationToken = null, bool Repeat = false);
