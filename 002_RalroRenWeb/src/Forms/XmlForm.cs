/*
 * Holds one form definition as an immutable record, with fields, script names, warnings and
 * buttons as positional or init-only values; JsonIgnore keeps script bodies and the internal
 * source data out of JSON output.
 */
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public sealed record XmlForm(
    string Key,
    string Module,
    string Table,
    string Variant,
    string Caption,
    IReadOnlyList<FormField> Fields,
    [property: JsonIgnore] IReadOnlyList<string> Scripts,
    IReadOnlyList<string> ScriptNames,
    IReadOnlyList<string> Warnings)
{
    public bool Hidden { get; init; }

    /// <summary>The form element's own type attribute, if it has one.</summary>
    public string? Type { get; init; }

    public bool NewRecordAfterAdd { get; init; }

    /// <summary>
    /// Defaults to true unless an initializer sets it; the other flags default to false.
    /// </summary>
    public bool BufferWindow { get; init; } = true;

    /// <summary>
    /// Starts as an empty list rather than null when no buttons are given.
    /// </summary>
    public IReadOnlyList<LegacyStandardButton> StandardButtons { get; init; } = [];

    [JsonIgnore]
    internal XDocument? RuntimeSource { get; init; }

    [JsonIgnore]
    internal string? AdditionalFieldsVersion { get; init; }

    [JsonIgnore]
    internal IReadOnlySet<string> AdditionalFieldNames { get; init; }

    [JsonIgnore]
    internal IReadOnlySet<string> IncompatibleAdditionalFields { get; init; }
}
