using System.Text.Json.Serialization;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Immutable record; positional members always serialize, while the [JsonIgnore] members stay
/// server-side and are never sent to clients.
/// </summary>
public sealed record NavigationContextAction(
    string Key,
    string Caption,
    string Parent,
    bool Visible,
    bool Supported,
    string? UnsupportedReason,
    IReadOnlyList<NavigationCondition> Conditions)
{
    // Render state beyond Key/Caption/Parent for the dock/context menu. Defaults: toolbar off,
    // no colour, no confirmation.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Toolbar { get; init; }

    /// <summary>
    /// Omitted from JSON while null, so clients see no key rather than a null colour.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ColorType { get; init; }

    /// <summary>
    /// Always serialized, even when empty, unlike Toolbar and ColorType.
    /// </summary>
    public string Confirmation { get; init; } = "";

    // The cell field an action addresses; working state only, kept out of JSON.
    [JsonIgnore]
    public string? CellField { get; init; }

    // The opaque handler marker; kept out of JSON.
    [JsonIgnore]
    public string Handler { get; init; } = "";

    // The SQL statements the action runs; kept out of JSON like Handler.
    [JsonIgnore]
    public IReadOnlyList<string> SqlStatements { get; init; } = [];

    // Where in the navigation definition XML this entry comes from; kept out of JSON.
    [JsonIgnore]
    public XmlDefinitionDiagnostic XmlSource { get; init; }

    // `Kind` defaults to "pascal".
    public string Kind { get; init; } = "pascal";

    /// <summary>
    /// Serialized even when false, since no ignore condition applies.
    /// </summary>
    public bool ReadOnly { get; init; }

    public bool SingleSelection { get; init; }

    /// <summary>
    /// Written only when true; false is the default and is omitted.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SelectionOptional { get; init; }

    public bool LabelTemplateAvailable { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool LabelSourcePreview { get; init; }

    /// <summary>
    /// Always written, including the empty default.
    /// </summary>
    public string PrintFormat { get; init; } = "";

    // The menu position; null when unset.
    public int? Position { get; init; }

    // The generic grid envelope; kept out of JSON.
    [JsonIgnore]
    public NavigationEnvelope? Envelope { get; init; }
}
