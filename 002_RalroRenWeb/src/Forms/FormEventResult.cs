/*
 * Carries the outcome of one form event: session, field values, messages, hook runs and script
 * buttons, plus optional init-only requests to open, confirm, select, print or close. Members
 * marked JsonIgnore stay out of the JSON output.
 */
using System.Collections.Generic;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

public sealed record FormEventResult(
    string SessionId,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<PascalMessage> Messages,
    IReadOnlyList<HookRun> Hooks,
    IReadOnlyList<FormScriptButton> ScriptButtons)
{
    public RelatedParentVersion? SavedForm { get; init; }
    /// <summary>
    /// Left out of serialized output, like DirectSaveResult below.
    /// </summary>
    [JsonIgnore]
    internal SourceReferenceFormWork? ReferenceWork { get; init; }
    [JsonIgnore]
    internal FormSaveResult? DirectSaveResult { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary, so a result built without host effects serializes an empty
    /// object rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> HostEffects { get; init; } = new Dictionary<string, string>();
    public string? Version { get; init; }
    public string? RecordId { get; init; }
    public RelatedParentVersion? RelatedParent { get; init; }
    public bool CloseRequested { get; init; }
    public bool HasPendingChanges { get; init; }
    public FormOpenCommand? OpenRequested { get; init; }
    public FormConfirmationCommand? ConfirmationRequested { get; init; }
    public FormSelectionCommand? SelectionRequested { get; init; }
    public SourcePrintDocument? PrintDocument { get; init; }
    public IReadOnlyList<SourceBrowserDocument> ExternalUrls { get; init; } =
        System.Array.Empty<SourceBrowserDocument>();
    /// <summary>
    /// Unlike ExternalUrls, which defaults to an empty array, this is omitted from JSON when left
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SourceScannerCommand>? Scanners { get; init; }
}
