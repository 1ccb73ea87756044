/*
 * Immutable per-field rule record; positional settings plus init-only extras, with a shared
 * default instance.
 */
namespace RalroRen.Web.Forms;

public sealed record SourceFieldRule(
    string Validation,
    bool Unique,
    bool Recommended,
    bool CheckModification,
    int? Precision,
    int? DecimalPlaces,
    bool TabStop,
    string Help,
    bool Enabled
) {
    /// <summary>
    /// Default rule: blank validation and help, no precision limits, modification checks on, tab
    /// stop on, enabled.
    /// </summary>
    public static SourceFieldRule Empty { get; } = new("", false, false, true, null, null, true, "", true);

    public int? MaxLength { get; init; }

    /// <summary>
    /// Repeater is left out of serialized JSON while false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool Repeater { get; init; }

    public string RequiredType { get; init; } = "";

    public SourceSpecificDate SpecificDate { get; init; }
}
