/*
 * Request bodies for the administration endpoints, each naming the SQL connection profile the
 * operation targets.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Printing;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Tools;

/// <summary>
/// Disallow makes deserialization fail when the JSON body carries a property this record does not
/// declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AdministrationConnectionRequest(string ConnectionId);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AdministrationPlanRequest(string ConnectionId, int? RebuildMode = null, string? Table = null, string? MissingColumn = null, string? BrokenView = null);
