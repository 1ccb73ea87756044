/*
 * Plain records that carry calendar tasks, statuses and a paged month view, plus workspace mailbox
 * and compose data.
 */
using System.Data.Common;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

public sealed record CalendarTask(
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] long Id,
    string Title,
    string Start,
    string End,
    int Status,
    string? StatusName = null,
    int? Progress = null);

public sealed record CalendarStatus(int Id, string Name);

public sealed record CalendarMonth(
    IReadOnlyList<CalendarDay> Days,
    IReadOnlyList<CalendarTask> Tasks,
    bool HasMore)
{
    public long Total { get; init; }
    public int Offset { get; init; }
    /// <summary>
    /// Defaults to 200 when the creator leaves it unset.
    /// </summary>
    public int PageSize { get; init; } = 200;
    public IReadOnlyList<CalendarStatus> Statuses { get; init; } = Array.Empty<CalendarStatus>();
}

public sealed record WorkspaceMailbox(long Id, string Name, string Email);

internal sealed record WorkspaceMailCredentials(string Host, int Port, int Ssl, string Login, string Password)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print the login and
    /// password.
    /// </summary>
    public override string ToString() => "WorkspaceMailCredentials (private)";
}

public sealed record WorkspaceComposePerson(string Id, string Name);
