/*
 * Defines the JSON request and response records for form change history, checklist requests and
 * child-record deletion.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Disallow makes deserialization fail on any JSON property not declared here; Offset is 0 when
/// omitted.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChangeReportRequest(string SessionId, string SourceIdentity, int Offset = 0);

public sealed record RecordChangeLine(string Field, string Now, string Previous);

public sealed record RecordChangeEntry(
    string Id,
    string ModifiedAt,
    string Author,
    IReadOnlyList<RecordChangeLine> Changes);

public sealed record RecordChangePage(
    IReadOnlyList<RecordChangeEntry> Entries,
    int Offset,
    bool HasMore);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormChecklistRequest(
    string SessionId,
    string Field,
    Dictionary<string, string> Values);

/// <summary>
/// Values may be omitted and is then null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChildDeleteRequest(
    string SourceIdentity,
    string RecordId,
    string SessionId,
    string Version,
    Dictionary<string, string>? Values = null)
{
    /// <summary>
    /// Set only through an object initializer, outside the primary constructor.
    /// </summary>
    public SourceListRow? SourceRow { get; init; }
}
