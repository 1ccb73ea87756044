/*
 * Records for a calendar query over a date range, calendar events carrying extra per-rule values,
 * and id-caption choices.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroRen.Web.Database;

/// <summary>
/// When omitted, paging starts at offset 0 with a limit of 200, text filters stay null, and
/// resources are included.
/// </summary>
internal sealed record SourceCalendarRead(
    string Scope,
    string Fingerprint,
    DateTime From,
    DateTime To,
    int Offset = 0,
    int Limit = 200,
    string Search = null,
    string Status = null,
    string Resource = null,
    bool Mine = false,
    bool IncludeResources = true,
    string Owner = null);

internal sealed record SourceCalendarEvent(
    string Id,
    string Title,
    string Description,
    string Start,
    string End,
    string Status,
    string Resource)
{
    public string StatusName { get; init; }
    /// <summary>
    /// Starts as an empty dictionary, so it is empty rather than null when no initializer sets it.
    /// </summary>
    public IReadOnlyDictionary<string, string> RuleValues { get; init; } =
        new Dictionary<string, string>();
}

internal sealed record SourceCalendarChoice(string Id, string Caption);
