/*
 * Immutable record describing one column's name, width, position, visibility and display options,
 * bound strictly from JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Columns;

/// <summary>
/// Deserialization throws on any unrecognized property, and the JsonRequired members make a missing
/// Name, Width, Position or Visible throw too.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ColumnValue(
    [property: JsonRequired] string Name,
    string? Caption,
    [property: JsonRequired] int Width,
    [property: JsonRequired] int Position,
    [property: JsonRequired] bool Visible,
    int? FixedWidth = null,
    int? MaxWidth = null)
{
    public int? MinWidth { get; init; }

    public string? Type { get; init; }

    /// <summary>
    /// Empty rather than null when the JSON omits it.
    /// </summary>
    public IReadOnlyList<NavigationFieldOption> Options { get; init; } = Array.Empty<NavigationFieldOption>();

    /// <summary>
    /// True when absent from JSON, as are Configurable and Searchable.
    /// </summary>
    public bool Selectable { get; init; } = true;

    public bool Configurable { get; init; } = true;

    public bool Searchable { get; init; } = true;

    public string? PageCaption { get; init; }

    public string? ChooserCaption { get; init; }

    /// <summary>
    /// Never read from or written to JSON, so only code sets it.
    /// </summary>
    [JsonIgnore]
    public string? SourceName { get; init; }

    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = Array.Empty<NavigationCondition>();
}
