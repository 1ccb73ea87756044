/*
 * Describes the JSON body for setting global interface colors, and optionally typography, for one
 * connection and user.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Interface;

/// <summary>
/// Any JSON property without a matching member makes deserialization fail.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GlobalInterfaceRequest(
    [property: JsonRequired] string ConnectionId,
    [property: JsonRequired] string UserId,
    [property: JsonRequired] string GlobalRevision,
    [property: JsonRequired] InterfaceColors Colors,
    InterfaceTypography? Typography = null);
