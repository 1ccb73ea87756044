using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// One tab choice in the shared field picker.
/// </summary>
public sealed record FormFieldPickerTab(
    int Index,
    string Caption,
    bool Supported,
    string? Diagnostic);

/// <summary>
/// The resolved structure of the picker&apos;s active tab.
/// </summary>
public sealed record FormFieldPickerResult(
    string Caption,
    string Fingerprint,
    IReadOnlyList<FormFieldPickerTab> Tabs,
    FormSelectionPage? Data = null,
    FormEventResult? Applied = null)
{
    /// <summary>
    /// Position of the active tab; it has no ignore condition, so zero is still written.
    /// </summary>
    public int ActiveTab { get; init; }

    /// <summary>
    /// Optional picker context; left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PickerToken { get; init; }

    /// <summary>
    /// Secondary row in the popup’s selection summary.
    /// </summary>
    public string? Subtitle { get; init; }

    /// <summary>
    /// Image-set index of the selected item’s record type, for the
    /// selection summary’s leading icon.
    /// </summary>
    public int? IconIndex { get; init; }

    /// <summary>
    /// Left out of the JSON when null, so the browser sees no key at all rather than an explicit
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyFieldChoice? ListLoaderOption { get; init; }

    /// <summary>
    /// Omitted from the JSON when null, like the other optional picker members.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SmsAction { get; init; }

    /// <summary>
    /// Omitted from the JSON when null; Subtitle and IconIndex, by contrast, are always written,
    /// even as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PickerSmsDraft? SmsDraft { get; init; }
}
