/*
 * Immutable records that describe a legacy form: layout fields with their page, section and panel
 * placement, links between parent and child table fields, and show-table columns. Each is built
 * through its positional constructor, with optional extras set by init.
 */
namespace RalroRen.Web.Forms;

using System.Text.Json.Serialization;
using RalroRen.Web.Navigation;

public sealed record LegacyFormLayoutField(
    string Name,
    string SourceIdentity,
    int Order,
    string PanelIdentity,
    string Target,
    string SectionIdentity,
    string SectionName,
    string PageIdentity,
    string PageName,
    string Type,
    string Editor,
    bool Hidden,
    bool EditorSupported,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<LegacyLayoutCondition> Conditions
);

public sealed record LegacyParentLink(
    string ParentTable,
    string ParentField,
    string ChildTable,
    string ChildField,
    string ParentToken,
    string? DefaultToken = null)
{
    /// <summary>
    /// Query, ReadQuery and DraftRead are optional and stay null unless set in an initializer.
    /// </summary>
    public SourceJoinedRelation? Query { get; init; }

    public SourceReadTableQuery? ReadQuery { get; init; }

    internal SourceRawNavigation? DraftRead { get; init; }
}

public sealed record LegacyFormShowTableColumn(
    string SourceIdentity,
    string Name,
    string Caption,
    int Order,
    string Type,
    string Editor,
    IReadOnlyDictionary<string, string> Attributes)
{
    /// <summary>
    /// Not serialized to JSON; a column built without setting this counts as present.
    /// </summary>
    [JsonIgnore]
    internal bool NativePresent { get; init; } = true;

    /// <summary>
    /// Also not serialized; it defaults to an empty list, not null.
    /// </summary>
    [JsonIgnore]
    internal IReadOnlyList<NavigationFieldOption> NativeOptions { get; init; } = Array.Empty<NavigationFieldOption>();
}
