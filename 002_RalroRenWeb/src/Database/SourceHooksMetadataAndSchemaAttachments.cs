/*
 * Records for one keyed height sent under a context, and for all heights held for a context.
 */
namespace RalroRen.Web.Database;

/// <summary>
/// Unknown JSON properties are rejected and each property must be present; Height may be null but
/// not omitted.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record ShowTableHeightRequest(
    [property: System.Text.Json.Serialization.JsonRequired] string Context,
    [property: System.Text.Json.Serialization.JsonRequired] string Key,
    [property: System.Text.Json.Serialization.JsonRequired] int? Height
);

public sealed record ShowTableHeightSettings(
    string Context,
    IReadOnlyDictionary<string, int> Heights
);
