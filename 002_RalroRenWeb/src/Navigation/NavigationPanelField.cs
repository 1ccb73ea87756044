namespace RalroRen.Web.Navigation;

using RalroRen.Web.Diagnostics;

/// <summary>One supported or unsupported field declared in <c>CfgSearch.xml</c>.</summary>
/// <param name="Id">The searchable member name.</param>
/// <param name="Caption">The configured visible label.</param>
/// <param name="Kind">The original configuration kind.</param>
/// <param name="Supported">Whether this field can be submitted.</param>
/// <param name="UnsupportedReason">Why the field is visible but disabled.</param>
/// <param name="Options">The supported local options.</param>
public sealed record NavigationPanelField(
    string Id,
    string Caption,
    string Kind,
    bool Supported,
    string UnsupportedReason,
    IReadOnlyList<NavigationPanelOption> Options)
{
    /// <summary>
    /// Never ignored, so Visible is always written to JSON, even where the serializer options would
    /// skip default values.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    public bool Visible { get; init; } = true;

    /// <summary>
    /// The members below are server-side only and are kept out of the JSON sent to the client.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public XmlDefinitionDiagnostic? XmlSource { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string Relation { get; init; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public string DataType { get; init; } = "";

    /// <summary>
    /// Defaults to "OR", the word used to combine this field's conditions unless configuration sets
    /// another.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Join { get; init; } = "OR";

    [System.Text.Json.Serialization.JsonIgnore]
    public string OwnerMembers { get; init; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public string SelectionTemplate { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string OptionsTable { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string OptionsValueColumn { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string OptionsCaptionColumn { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string OptionsWhere { get; init; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    internal string OptionsQuery { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool GroupOptions { get; init; } = false;
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool UsesConfiguredServers { get; init; } = false;
    [System.Text.Json.Serialization.JsonIgnore]
    internal NavigationPanelRelationQuery? RelationQuery { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];
}

/// <summary>Central non-view relation options read through the trusted relation.</summary>
/// <param name="Table">The source table.</param>
/// <param name="Column">The optional visible value column.</param>
/// <param name="SelectionColumn">The stored selection column.</param>
internal sealed record NavigationPanelRelationQuery(string Table, string Column, string SelectionColumn)
{
    internal const string Variable = "relation_subquery";

    internal static bool Enabled(NavigationPermissionContext permissions)
    {
        // A missing variables map, a missing entry or the text "true" all enable the subquery; any
        // other value disables it.
        return permissions.Variables?.GetValueOrDefault(Variable, "true") is null or "true";
    }

    internal string Predicate(string relation, string value)
    {
        // The same FROM and WHERE text serves both the value lookup and the row count, so the two
        // always test the same selection.
        string match = $" FROM {Table} WHERE {Table}.{SelectionColumn}={value}";
        // Matches rows whose relation value is in the table's Column for the given selection; when
        // no row has that selection, UNION ALL adds a single 0 so the relation is compared with 0
        // instead of an empty list.
        return $"{relation} IN (SELECT {Table}.{Column}{match} UNION ALL SELECT 0 WHERE 0=(SELECT COUNT(*){match}))";
    }
}
