/*
 * Immutable records describe the selectable options of legacy form fields: a request naming fields
 * with a result limit, and per-field results carrying choices, data sources and diagnostics. With
 * System.Text.Json, members marked JsonIgnore stay out of serialized output, so query details
 * remain server-side.
 */
using System.Text.Json.Serialization;
using JetBrains.Annotations;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

[UsedImplicitly]
public sealed record LegacyFieldChoice(string Value, string Caption, bool Default = false)
{
    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];
}

/// <summary>
/// Disallow makes deserialization fail when the request JSON has a property other than Fields or
/// Limit; an omitted Limit becomes 200.
/// </summary>
[UsedImplicitly]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LegacyFieldOptionsRequest(
    IReadOnlyList<string> Fields,
    int Limit = 200);

[UsedImplicitly]
public sealed record LegacyFieldOptionSource(
    string Name,
    string Table,
    string IdAs,
    string Template,
    [property: JsonIgnore] string Where = "",
    [property: JsonIgnore] string OrderBy = "")
{
    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];

    [JsonIgnore]
    public bool DistinctValues { get; init; }

    [JsonIgnore]
    public bool DistinctCaption { get; init; }

    [JsonIgnore]
    internal bool NoCheckDepartment { get; init; }

    [JsonIgnore]
    public SourceReadTableQuery? ReadQuery { get; init; }

    public IReadOnlyList<string> Dependencies { get; init; } = [];

    /// <summary>
    /// Being internal, it is skipped by System.Text.Json's default serializer even without
    /// JsonIgnore.
    /// </summary>
    internal IReadOnlyDictionary<string, object?>? EmptyNumericValues { get; init; }
}

[UsedImplicitly]
public sealed record LegacyFieldOptions(
    string Module,
    string FormKey,
    string Field,
    string Editor,
    bool Supported,
    bool AllowsCustomValue,
    bool HasMore,
    string ValueSemantics,
    IReadOnlyList<LegacyFieldChoice> Options,
    IReadOnlyList<LegacyFieldOptionSource> Sources,
    IReadOnlyList<string> Diagnostics)
{
    public bool Deferred { get; init; }
}
