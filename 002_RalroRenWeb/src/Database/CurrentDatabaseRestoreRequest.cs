/*
 * Names the job and connection for a restore, plus a replacement confirmation flag.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

/// <summary>
/// Extra JSON properties make deserialization throw instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CurrentDatabaseRestoreRequest(
    string JobId,
    string ConnectionId,
    bool ConfirmReplacement);
