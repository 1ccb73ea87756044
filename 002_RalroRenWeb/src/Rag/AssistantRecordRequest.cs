using System.Text.Json.Serialization;

namespace RalroRen.Web.Rag;

/// <summary>
/// The arguments of the assistant's read-only record tool. Members the tool
/// does not know are rejected instead of silently ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record AssistantRecordRequest(
    string? Kind,
    string? Query,
    string? Number,
    string? Registration,
    string? Customer,
    string? From,
    string? To,
    long? BranchId,
    string? DateField,
    int? Limit,
    int? Offset,
    string? Metric,
    string? GroupBy,
    string? Mechanic,
    bool? IncludeGross,
    long? WarehouseId);
