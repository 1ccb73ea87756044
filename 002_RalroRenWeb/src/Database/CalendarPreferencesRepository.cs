/*
 * Immutable records carrying calendar display preferences and the request bodies for changing
 * settings, opening a time range and moving an entry; they hold data only, with no behaviour.
 */
using MySqlConnector;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

public sealed record CalendarPreferences(
    CalendarGrid Grid,
    string View,
    string Revision,
    bool CanConfigure,
    bool CanCreate);

public sealed record CalendarSettingsRequest(
    string Scope,
    CalendarGrid? Grid = null,
    string? View = null,
    string? Revision = null);

public sealed record CalendarOpenRequest(string Scope, string Start, string End);

/// <summary>
/// Id is read from either a JSON number or a numeric string, so 42 and "42" both bind.
/// </summary>
public sealed record CalendarMoveRequest(
    string Scope,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    long Id,
    string Start,
    string End,
    string ExpectedStart,
    string ExpectedEnd);
