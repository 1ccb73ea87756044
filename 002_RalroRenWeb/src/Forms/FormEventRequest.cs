using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Remote client slot event.
/// SessionId + Values są wymagane; pozostałe opcjonalne — UI wysyła tylko te relevantne
/// do zdarzenia (np. Field+Button, KeyCode, Page+Confirmation).
/// </summary>
public sealed record FormEventRequest(
    string SessionId,
    Dictionary<string, string> Values,
    string? Field = null,
    string? Page = null,
    string? Section = null,
    string? Button = null,
    int? ButtonItem = null,
    string? EventKind = null,
    int? KeyCode = null,
    string? ConfirmationToken = null,
    int? ConfirmationAnswer = null,
    string? SelectionToken = null,
    string? SelectedId = null,
    int? CaretStart = null,
    string? ResumeToken = null,
    bool Print = false,
    string? PrintTemplateId = null,
    string? PrintVersion = null,
    string? Lifecycle = null,
    string? InputAnswer = null,
    bool? InputCancelled = null,
    int SelectedTab = 0)
{
    /// <summary>
    /// Optional and null when the client omits it, so readers must handle a missing dictionary, not
    /// just an empty one.
    /// </summary>
    public Dictionary<string, string>? DynamicValues { get; init; }

    /// <summary>Pre-action button multi-checkbox selection.
    ///  Each value is `<section>.<field>` canonical name.</summary>
    public IReadOnlyList<string>? ButtonSelectedIds { get; init; }

    /// <summary>Generic record source for table widgets.</summary>
    public FormTableFocusView? ActiveTable { get; init; }

    /// <summary>
    /// Kept out of JSON by the attribute, so a remote client can never supply it; it can only be
    /// set in server code through the init accessor, for example with a with-expression on the
    /// received record.
    /// </summary>
    [JsonIgnore]
    internal ScannerFormEntry? ScannerEntry { get; init; }

    /// <summary>
    /// Also excluded from JSON, so it is always null after deserialising a client request.
    /// </summary>
    [JsonIgnore]
    internal FormPreviewEntry? PreviewEntry { get; init; }
}
