/*
 * Immutable records describe a navigation field's display, editing and value settings, along with
 * its selectable options and name/value conditions, in a shape that System.Text.Json serializes.
 * Members marked JsonIgnore stay in the objects but are skipped when converting to or from JSON,
 * so they never appear in the serialized form.
 */
namespace RalroRen.Web.Navigation;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using RalroRen.Web.Forms;

public sealed record NavigationField(
    string Name,
    string Caption,
    string Type,
    bool Visible,
    bool Computed,
    string PhysicalColumn)
{
    public string? DataColumn { get; init; }

    /// <summary>
    /// Binary for a field whose XML type is blob or longblob (a text kept in a blob column), text
    /// for every other field.
    /// </summary>
    [JsonIgnore]
    public string TransportType => Type.ToLowerInvariant() is "blob" or "longblob" ? NavigationCatalog.BinaryTransport : "text";

    /// <summary>
    /// Defaults to true, so a field built without setting it counts as present.
    /// </summary>
    [JsonIgnore]
    public bool NativePresent { get; init; } = true;

    /// <summary>
    /// Written to JSON only when it has a value, so a null is left out instead of being emitted as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DefaultVisible { get; init; }

    [JsonIgnore]
    public LegacyFieldOptionsDefinition? Lookup { get; init; }

    public string? Alignment { get; init; }

    public string? DisplayFormat { get; init; }

    public string? DateFormat { get; init; }

    public string? ShowTemplate { get; init; }

    public NavigationCellPresentation? CellButton { get; init; }

    public int? FixedWidth { get; init; }

    public int? MaxWidth { get; init; }

    public int? MinWidth { get; init; }

    public bool InlineEditor { get; init; }

    public bool InlineRefreshAll { get; init; }

    public bool ReadOnly { get; init; }

    /// <summary>
    /// Searchable and Sortable both start as true, so a field opts out only by setting false.
    /// </summary>
    public bool Searchable { get; init; } = true;

    public bool Sortable { get; init; } = true;

    public bool AllowHash { get; init; }

    public bool HtmlCode { get; init; }

    [JsonIgnore]
    public bool NoSum { get; init; }

    [JsonIgnore]
    public string? Sum { get; init; }

    /// <summary>
    /// Starts as SourceFieldRule.Empty rather than null.
    /// </summary>
    public SourceFieldRule FieldRules { get; init; } = SourceFieldRule.Empty;

    /// <summary>
    /// Starts as an empty list, so a field without options serializes an empty array.
    /// </summary>
    public IReadOnlyList<NavigationFieldOption> Options { get; init; } = [];

    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];
}

public sealed record NavigationFieldOption(
    string Value,
    string Caption)
{
    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];
}

/// <summary>
/// A name/value pair; the condition lists that hold these on fields and options are skipped by
/// JSON.
/// </summary>
public sealed record NavigationCondition(
    string Name,
    string Value);
