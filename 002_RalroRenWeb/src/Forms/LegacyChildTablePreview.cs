/*
 * Holds what is needed to show one child table under a parent record of a legacy form. The
 * positional constructor supplies the identity, table definition, physical columns, row data,
 * writability and diagnostics. Init-only properties, set in an object initializer or a with
 * expression, describe what the user may do with the rows.
 */
using RalroRen.Web.Database;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// DisplayValues may be omitted and defaults to null, which is still written to JSON unless the
/// serializer options skip nulls.
/// </summary>
public sealed record LegacyChildTablePreview(
    string Module,
    string FormKey,
    string ParentId,
    LegacyFormShowTable Definition,
    IReadOnlyList<LegacyChildPhysicalColumn> PhysicalColumns,
    RowPreview Data,
    bool Writable,
    IReadOnlyList<string> Diagnostics,
    IReadOnlyList<PascalDiagnostic> PascalDiagnostics,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? DisplayValues = null)
{
    /// <summary>
    /// Nullable properties with this attribute are left out of the serialized JSON when null,
    /// rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourceChildSelection? LastModifiedSelection { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Search { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourceChildSearchOptions? SearchOptions { get; init; }
    /// <summary>
    /// The version maps and lists start empty, so a preview that never sets them still serializes
    /// them as {} or [].
    /// </summary>
    public IReadOnlyDictionary<string, string> DraftVersions { get; init; } = new Dictionary<string, string>();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? RemovableDraftIds { get; init; }
    /// <summary>
    /// The capability flags default to false, so a preview that sets none of them offers no
    /// actions.
    /// </summary>
    public bool CanAdd { get; init; }
    public string? AddButtonName { get; init; }
    public bool CanSelect { get; init; }
    public bool CanBrowseSelection { get; init; }
    public string? SelectButtonName { get; init; }
    public bool CanRemove { get; init; }
    public bool CanOpenForm { get; init; }
    public bool CanAddAfterParentSave { get; init; }
    public string? EditorReason { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AddUnavailableReason { get; init; }
    public bool CanEdit { get; init; }
    public bool CanDoubleClick { get; init; }
    public bool CanEditShopFile { get; init; }
    public bool CanDoubleClickShopFile { get; init; }
    public bool CanPrint { get; init; }
    public IReadOnlyList<NavigationPrintTemplate> PrintTemplates { get; init; } = [];
    public bool CanMap { get; init; }
    public string? DraftKind { get; init; }
    public IReadOnlyList<string> Actions { get; init; } = [];
    public IReadOnlyList<NavigationContextAction> ContextMenu { get; init; } = [];
    public IReadOnlyDictionary<string, string> RecordVersions { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<NavigationContextAction> ScriptButtons { get; init; } = [];
    public IReadOnlyList<PascalMessage> InitializationMessages { get; init; } = [];
    public IReadOnlyList<string> InlineFields { get; init; } = [];
}
