/*
 * Request bodies for starting a backup and a restore. Disallow makes deserialization fail on any
 * unknown JSON property.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DatabaseBackupRequest(string ConnectionId)
{
    /// <summary>
    /// Unless the client overrides them, requests ask for SQL format and leave out RAG tables.
    /// </summary>
    public string Format { get; init; } = "sql";
    public IReadOnlyList<string>? Tables { get; init; }
    public bool ExcludeRagTables { get; init; } = true;
    public string? ProgressId { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DatabaseRestoreRequest(string JobId, string TargetDatabase, string ConnectionId, bool TestConfirmation)
{
    public string? TargetProtocol { get; init; }
    public int? TargetProfileId { get; init; }
    public DatabaseProfileTarget TargetProfileTarget { get; init; }
    public string? TargetPassword { get; init; }

    /// <summary>
    /// Returns a fixed text, so the target password and other fields never appear in logs.
    /// </summary>
    public override string ToString() => "DatabaseRestoreRequest { dane ukryte }";
}
