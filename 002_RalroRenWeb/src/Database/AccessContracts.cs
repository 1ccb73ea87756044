/*
 * Records for the JSON payloads that save hidden menu items or hidden modules, plus the module
 * access state sent back. The state carries the people and entries to display.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

/// <summary>
/// Deserialization throws if the JSON has any property not declared here. Each JsonRequired
/// property must be present in the payload.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MenuAccessRequest(
    [property: JsonRequired] string ConnectionId,
    [property: JsonRequired] string UserId,
    [property: JsonRequired] string ConfigurationUserId,
    [property: JsonRequired] string Revision,
    [property: JsonRequired] IReadOnlyList<string> Hidden);

/// <summary>
/// Same strict binding as the menu request, but for module identifiers.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ModuleAccessRequest(
    [property: JsonRequired] string ConnectionId,
    [property: JsonRequired] string UserId,
    [property: JsonRequired] string ConfigurationUserId,
    [property: JsonRequired] string Revision,
    [property: JsonRequired] IReadOnlyList<string> HiddenModules);

public sealed record ModuleAccessPerson(string Id, string Name);

public sealed record ModuleAccessState(
    string ConnectionId,
    string UserId,
    string ConfigurationUserId,
    string Revision,
    IReadOnlyList<ModuleAccessPerson> Users,
    IReadOnlyList<ModuleAccessEntry> Entries);
