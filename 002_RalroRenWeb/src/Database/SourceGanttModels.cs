/*
 * Record types for Gantt read requests, view options and event rows; only the two request records
 * reject unknown JSON properties.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

/// <summary>
/// With Disallow, System.Text.Json throws on any payload property the record lacks, rather than
/// ignoring it; omitted Offset and Limit become 0 and 200.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record SourceGanttRead(string Scope, string Fingerprint, DateTime From, DateTime To, int Offset = 0, int Limit = 200, string? Resource = null, string Search = "");

/// <summary>
/// Same strict binding; paging defaults to offset 0, limit 100.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record SourceGanttResourceRead(string Scope, string Fingerprint, int Offset = 0, int Limit = 100, string Search = "");

internal sealed record SourceGanttOptions(
    string Scope, string Fingerprint, string Caption, string ResourceCaption, bool ForceGantt,
    int MinutesPerSlot, IReadOnlyList<int> TimelineDays, bool ReadOnly)
{
    /// <summary>
    /// These flags default to false except CanOpen, which starts true.
    /// </summary>
    public bool WriteSupported { get; init; }
    public bool CanCreate { get; init; }
    public bool CanOpen { get; init; } = true;
    public bool CanEditDates { get; init; }
    public bool DateOnly { get; init; }
    public bool StartDateOnly { get; init; }
    public bool EndDateOnly { get; init; }
}

internal sealed record SourceGanttEvent(string Id, string? Resource, string Title, string Start, string End, string Color);
