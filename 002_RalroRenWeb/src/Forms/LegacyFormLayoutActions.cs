/*
 * Immutable records that hold a form layout with its sections, fields and actions, where each
 * action also keeps an XML element as its Source.
 */
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public sealed record LegacyFormLayoutAction(
    string SourceIdentity,
    string Kind,
    string Name,
    string Caption,
    int Order,
    string? Handler,
    string? SectionIdentity,
    string? SectionName,
    string? PageIdentity,
    string? PageName,
    bool Hidden,
    bool Supported,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<LegacyLayoutCondition> Conditions)
{
    /// <summary>
    /// JsonIgnore keeps the XML element out of JSON output; null! only silences the nullability
    /// warning, so Source stays null unless set.
    /// </summary>
    [JsonIgnore]
    public XElement Source { get; init; } = null!;

    /// <summary>
    /// Internal and JSON-ignored, so this text is never serialized.
    /// </summary>
    [JsonIgnore]
    internal string? CommandDiagnostic { get; init; }
}

public sealed record LegacyFormLayout(
    string Module,
    string Key,
    string Table,
    string? Variant,
    string SourceIdentity,
    string? Caption,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<LegacyFormSection> Sections,
    IReadOnlyList<LegacyFormPanel> Panels,
    IReadOnlyList<LegacyFormLayoutField> Fields,
    IReadOnlyList<LegacyFormShowTable> ShowTables,
    IReadOnlyList<LegacyFormLayoutAction> Actions,
    IReadOnlyList<LegacyLayoutDiagnostic> Diagnostics)
{
    /// <summary>
    /// Defaults to an empty array, not null, so callers can always enumerate it.
    /// </summary>
    public IReadOnlyList<LegacyStandardButton> StandardButtons { get; init; } = Array.Empty<LegacyStandardButton>();

    public LegacyStandardButton? OptionsButton { get; init; }

    public IReadOnlyList<LegacyFormPrintTemplate> PrintTemplates { get; init; } = Array.Empty<LegacyFormPrintTemplate>();

    public bool PrintTemplatesRequired { get; init; }

    /// <summary>
    /// As with Source, null! supplies no value.
    /// </summary>
    public LegacyVerticalLayout Vertical { get; init; } = null!;
}
