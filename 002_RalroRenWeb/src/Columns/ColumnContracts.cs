using System.Text.Json.Serialization;

namespace RalroRen.Web.Columns;

/// <summary>Request body that saves a column layout, with its sort order.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SaveColumnLayout(
    [property: JsonRequired] string ConnectionId,
    [property: JsonRequired] string UserId,
    [property: JsonRequired] string Key,
    [property: JsonRequired] IReadOnlyList<ColumnValue> Columns,
    string? SortColumn,
    bool SortDescending)
{
    /// <summary>
    /// Optional body members stay out of the positional constructor, so omitting them yields null,
    /// while any unknown JSON member still fails deserialization.
    /// </summary>
    public ColumnNavigationOrigin? Origin
    {
        get; init;
    }

    public string? SettingsKind
    {
        get; init;
    }
}

/// <summary>A legacy column layout: columns, widths and positions as text, with the sort.</summary>
public sealed record LegacyColumnValues(
    string Columns,
    string Widths,
    string Positions,
    int SortIndex,
    bool SortDescending);

/// <summary>One named column view with its caption and columns.</summary>
internal sealed record ColumnView(
    string Key,
    string Caption,
    IReadOnlyList<ColumnValue> Columns,
    string? ModuleCaption = null)
{
    internal ColumnTableMetadata? TableMetadata
    {
        get; init;
    }

    /// <summary>
    /// Defaults to an empty list, so a view built without warnings never exposes null.
    /// </summary>
    public IReadOnlyList<string> Warnings
    {
        get; init;
    } = [];

    internal string? SourceModule
    {
        get; init;
    }

    /// <summary>
    /// Starts as "default" rather than null, so readers always get a variant unless an initializer
    /// sets one.
    /// </summary>
    internal string SourceVariant
    {
        get; init;
    } = "default";

    /// <summary>
    /// Empty unless set by an object initializer, since the positional constructor does not take
    /// it.
    /// </summary>
    internal IReadOnlyList<string> Projected
    {
        get; init;
    } = [];
}

/// <summary>Column layouts for one table, with its physical columns and legacy layouts.</summary>
internal sealed record ColumnContext(
    string Table,
    string ConnectionId,
    string UserId,
    bool Locked,
    string Scope,
    IReadOnlyList<string> PhysicalColumns,
    IReadOnlyList<ColumnView> Views,
    IReadOnlyDictionary<string, LegacyColumnValues> Legacy)
{
    /// <summary>
    /// Set only through an initializer; false unless assigned.
    /// </summary>
    internal bool PartialViews
    {
        get; init;
    }

    internal bool ConfigurationLocked
    {
        get; init;
    }
}
