/*
 * Describes the JSON body for saving a user's personal interface settings; every field except
 * Typography must be present, and unknown properties are rejected.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Interface;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PersonalInterfaceRequest(
    [property: JsonRequired] string ConnectionId,
    [property: JsonRequired] string UserId,
    [property: JsonRequired] string Language,
    [property: JsonRequired] InterfaceColors Colors,
    [property: JsonRequired] bool UseGlobalColors,
    [property: JsonRequired] string GlobalRevision,
    InterfaceTypography? Typography = null);
