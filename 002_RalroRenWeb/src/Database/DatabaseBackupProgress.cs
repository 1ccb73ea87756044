using System.Text.Json.Serialization;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Database;

/// <summary>
/// Externally visible state of one database backup/restore job: which
/// stage it is running, how much of the database it has covered and how
/// close it is to finishing.
/// </summary>
public sealed record DatabaseBackupProgress(
    string Id,
    string ConnectionId,
    string Owner,
    string Stage,
    string? Message,
    int Tables,
    int TotalTables,
    long Rows,
    long Bytes,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Kept out of JSON; it adds the partial share of the current table, so 3 tables done plus 0.5
    /// gives 3.5 of TotalTables.
    /// </summary>
    [JsonIgnore]
    internal double TableFraction { get; init; }

    /// <summary>Overall completion in [0, 100].</summary>
    public int Percent => WorkProgress.Percent(
        Tables + TableFraction,
        total: TotalTables,
        finished: Stage == "completed");
}
