/*
 * Carries the outcome of a maintenance diagnostics run: per-check results with checked, passed and
 * failed counts, warnings, and offset, limit and total paging with a HasMore flag, plus init-only
 * extras set after construction.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

/// <summary>
/// Read-only maintenance diagnostics result.
/// </summary>
public sealed record AdministrationMaintenanceResult(
    string Database,
    string ConnectionId,
    DateTimeOffset? CheckedAt,
    bool ReadOnly,
    IReadOnlyList<AdministrationMaintenanceCheck> Checks,
    int Checked,
    int Passed,
    int Failed,
    IReadOnlyList<string> Warnings,
    int Offset,
    int Limit,
    int Total,
    bool HasMore)
{
    /// <summary>
    /// Serialization leaves CatalogOnly out of the JSON while it is false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CatalogOnly { get; init; }
    public AdministrationMaintenanceTableOption? TableRebuild { get; init; }
    public string DefaultsResetCaption { get; init; }
    public string QuickMaintenanceCaption { get; init; }
}
