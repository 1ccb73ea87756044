/*
 * Holds a manual import request's scope and resume flag, plus a separate scope-only options
 * record.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

/// <summary>
/// Unknown JSON properties make deserialization throw instead of being silently ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record BioSysManualImportRequest(string Scope, bool ResumeEmpty = false);

internal sealed record BioSysManualImportOptions(string Scope);
