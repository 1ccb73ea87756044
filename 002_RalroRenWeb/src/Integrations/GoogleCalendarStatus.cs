/*
 * Immutable records for a Google Calendar connection's state and for one listed calendar;
 * System.Text.Json attributes keep internal bookkeeping values out of serialized output.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Integrations;

internal sealed record GoogleCalendarStatus(
    string ClientId,
    bool Connected,
    bool Pending,
    string Message,
    bool EventsAllowed,
    bool DeleteAllowed)
{
    [JsonIgnore]
    internal string? GrantStamp { get; init; }

    [JsonIgnore]
    internal string? ConnectionStamp { get; init; }

    [JsonIgnore]
    internal string? ContactsAccountKey { get; init; }

    /// <summary>
    /// Serialized only when true, because false is the default for bool and gets skipped.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ListLoginReady { get; init; }
}

internal sealed record GoogleCalendarListItem(
    string Id,
    string Name,
    bool Primary,
    string? Role,
    string? TimeZone);
