/*
 * Immutable snapshot of one child table: its physical columns, previewed row data, display text in
 * a two-level string map, diagnostics, plus optional init-only metadata set by whoever builds it.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

internal sealed record LegacyChildSnapshot(
    IReadOnlyList<LegacyChildPhysicalColumn> PhysicalColumns,
    RowPreview Data,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> DisplayValues,
    IReadOnlyList<string> Diagnostics)
{
    public string? LastModifiedId { get; init; }

    public string? LastModifiedDiagnostic { get; init; }

    public bool CanWrite { get; init; }

    public bool CanPrint { get; init; }

    /// <summary>
    /// Defaults to an empty map, so readers need no null check when no record versions were
    /// supplied.
    /// </summary>
    public IReadOnlyDictionary<string, string> RecordVersions { get; init; } =
        new Dictionary<string, string>();

    public NavigationPermissionContext SummaryPermissions { get; init; } =
        NavigationPermissionContext.Unbound;
}
