using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Browser command emitted by a confirmation node and resumed after a positive answer.
/// </summary>
/// <param name="Token">Opaque browser-held continuation token.</param>
/// <param name="Text">Question displayed to the user.</param>
/// <param name="Caption">Confirmation dialog caption.</param>
/// <param name="Buttons">Symbolic button group selected by the source command.</param>
public sealed record FormConfirmationCommand(string Token, string Text, string Caption, string Buttons)
{
    /// <summary>Symbolic message icon such as <c>Information</c>, when the source supplied one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MessageIcon { get; init; }

    /// <summary>Negative answer code used when the confirmation is skipped or dismissed.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CloseAnswer { get; init; }

    /// <summary>Resolved native choice table such as reminder duration, escalation, or snooze.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourceChoiceTable? ChoiceTable { get; init; }

    /// <summary>Positive button caption for the yes/no and yes/no/cancel button groups.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PositiveCaption { get; init; }

    /// <summary>Seconds before the confirmation times out with the negative answer.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TimeoutSeconds { get; init; }

    /// <summary>Non-null when this command is the outer renderer for an inline native `MsgBox` loop.</summary>
    public string? ResumeToken { get; init; }

    /// <summary>Source prompt type used to suppress confirmation buttons for input forms.</summary>
    public string? InputType { get; init; }

    /// <summary>Evaluated default value for input prompts.</summary>
    public string? DefaultValue { get; init; }

    /// <summary>Bitmap resource name attached to the confirmation message.</summary>
    public string? Image { get; init; }

    /// <summary>Evaluated copy count used by print-confirmation continuations.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Copies { get; init; }

    /// <summary>Source print request targets a concrete module printer instead of an office document.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DirectPrint { get; init; }
}
