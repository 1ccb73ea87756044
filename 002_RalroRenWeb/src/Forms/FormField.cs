/*
 * Describes one form field as an immutable record whose positional values are always serialized to
 * JSON. The optional settings that follow are left out of the JSON while unset, so a field only
 * carries the extras it actually uses.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

public sealed record FormField(string Name, string Caption, string Type, string Editor, bool Required, bool Visible, bool ReadOnly, bool Persist, string Section, string? Default, IReadOnlyList<FormOption> Options)
{
    /// <summary>
    /// Has no ignore condition, so it is always written, as 1 when no initializer sets it.
    /// </summary>
    public int ChoiceColumns { get; init; } = 1;
    public bool ChoiceBehaviorSupported { get; init; } = true;
    /// <summary>
    /// Starts as SourceFieldRule.Empty instead of null when no initializer supplies rules.
    /// </summary>
    public SourceFieldRule Rules { get; init; } = SourceFieldRule.Empty;
    /// <summary>
    /// A null value drops the key from the JSON entirely, so clients see absence rather than null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? BindingId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? BinaryButtons { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ImagePreviewWidth { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ImagePreviewHeight { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? ImageAutoSize { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? SpellCheck { get; init; }
    /// <summary>
    /// WhenWritingDefault omits false, so only true ever appears in the output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool CssSource { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool SaveOnExit { get; init; }
    /// <summary>
    /// Being nullable with WhenWritingNull, an explicit false is still written, unlike CssSource
    /// and SaveOnExit.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? InitialFocus { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? InitialFocusOrder { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ImageStorageWidth { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ImageStorageHeight { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public FormChecklist? Checklist { get; init; }
    /// <summary>
    /// Name of the XML panel that holds the field, for the native host only; never sent.
    /// </summary>
    [JsonIgnore] public string? NativePanel { get; init; }
}
