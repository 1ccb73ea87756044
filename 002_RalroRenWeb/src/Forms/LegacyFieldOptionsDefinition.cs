/*
 * Positional record describing the options for one form field: the constructor members are written
 * to JSON, while the init-only properties below hold extra data that System.Text.Json skips.
 */
namespace RalroRen.Web.Forms;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record LegacyFieldOptionsDefinition(string Module,
                                                  string FormKey,
                                                  string Field,
                                                  string Editor,
                                                  bool Supported,
                                                  bool AllowsCustomValue,
                                                  string ValueSemantics,
                                                  string FieldType,
                                                  IReadOnlyList<LegacyFieldChoice> Constants,
                                                  IReadOnlyList<LegacyFieldOptionSource> Sources,
                                                  IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Ignored by JSON, so a deserialized instance keeps the empty default; set it with an object
    /// initializer or a with expression.
    /// </summary>
    [JsonIgnore]
    public string SourceFingerprint { get; init; } = "";

    /// <summary>
    /// Null unless set, and not kept across a JSON round-trip.
    /// </summary>
    [JsonIgnore]
    public string NativeCatalog { get; init; }

    [JsonIgnore]
    public string NativeCatalogTable { get; init; }

    [JsonIgnore]
    public bool DynamicCategoryTree { get; init; }

    /// <summary>
    /// Left at its type's default unless set.
    /// </summary>
    [JsonIgnore]
    public SourceAutoYears AutoYears { get; init; }
}
