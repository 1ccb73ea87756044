/*
 * Immutable records for paged Gantt events and resource choices, the fields offered when creating
 * an entry, and the incoming create request.
 */
namespace RalroRen.Web.Database;

/// <summary>
/// NextOffset and HasMore let a caller request the following page.
/// </summary>
internal sealed record SourceGanttPage(string Fingerprint, IReadOnlyList<SourceGanttEvent> Events, int NextOffset, bool HasMore);

internal sealed record SourceGanttResources(string Fingerprint, IReadOnlyList<SourceCalendarChoice> Items, int NextOffset, bool HasMore);

internal sealed record SourceGanttCreateField(string Name, string Caption, bool Number, bool Multiline);

internal sealed record SourceGanttCreateOptions(string OperationToken, IReadOnlyList<SourceGanttCreateField> Fields);

/// <summary>
/// With Disallow, System.Text.Json deserialization throws on any JSON property that has no matching
/// member here.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
internal sealed record SourceGanttCreateRequest(string Scope,string Fingerprint,string OperationToken,string Resource,string Start,string End,IReadOnlyDictionary<string,string> Values);
