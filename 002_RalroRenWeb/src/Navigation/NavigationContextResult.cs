/*
 * Carries the result of a navigation step back to the caller: whether it completed, whether to
 * refresh, the messages to show, an optional input prompt, and many optional follow-up commands.
 * Most members use JSON ignore conditions so the serialized payload holds only what is set. Null
 * references and false flags are dropped, and the internal work items are never written.
 */
using System;
using System.Collections.Generic;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Completed, Refresh and Messages are required positional values. Input and InputToken default to
/// null, and because they carry no ignore condition they are written as JSON nulls when unset.
/// </summary>
public sealed record NavigationContextResult(
    bool Completed,
    bool Refresh,
    IReadOnlyList<PascalMessage> Messages,
    NavigationInput Input = null,
    string InputToken = null)
{
    /// <summary>
    /// WhenWritingNull leaves the property out of the JSON entirely while it is null, so clients
    /// see it only when a selection is requested.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FormSelectionCommand SelectionRequested { get; init; }

    /// <summary>
    /// WhenWritingDefault drops false, so the JSON has Cancelled only when it is true; the same
    /// applies to the other boolean flags below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Cancelled { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourceNoModalRefreshCommand RefreshNoModal { get; init; }

    /// <summary>
    /// RefreshLists uses the same command type as RefreshNoModal but is a separate slot, so both
    /// can be set at once.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourceNoModalRefreshCommand RefreshLists { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OpenSupportToken { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OpenGoogleCalendarSync { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OpenGoogleContactsSync { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ConnectGoogleCalendarOnly { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string NotificationsRevision { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string MailUnreadRevision { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PrintPreviewClose { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string RequiredFieldPreference { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SourceApplicationUpdateCommand> ApplicationUpdates { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OpenMessageToken { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ComposeMessageToken { get; init; }

    /// <summary>
    /// A JsonIgnore with no condition always excludes these members, so this server-side work never
    /// reaches the JSON.
    /// </summary>
    [JsonIgnore]
    internal SourceReferenceListWork ReferenceWork { get; init; }

    [JsonIgnore]
    internal SourceReferenceChildWork ChildReferenceWork { get; init; }

    [JsonIgnore]
    internal SourceMenuSchemaWork SchemaWork { get; init; }

    /// <summary>
    /// PrintDocument has no ignore condition, so it is serialized as null when unset.
    /// </summary>
    public RalroRen.Web.Printing.SourcePrintDocument PrintDocument { get; init; }

    /// <summary>
    /// Starts as an empty array, so it serializes as [] and can be enumerated without a null check
    /// unless an initializer sets it to null.
    /// </summary>
    public IReadOnlyList<RalroRen.Web.Printing.SourcePrintDocument> PrintDocuments { get; init; } = Array.Empty<RalroRen.Web.Printing.SourcePrintDocument>();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RalroRen.Web.Forms.SourceRecordPrintCommand> PrintRequests { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SourceBrowserDocument> ExternalUrls { get; init; }
    /// <summary>
    /// These members have no ignore condition and appear as JSON nulls when unset.
    /// </summary>
    public IReadOnlyList<string> SmsRecipients { get; init; }
    public FormOpenCommand OpenRequested { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RelatedParentVersion SavedForm { get; init; }
    public string DialogToken { get; init; }
    public IReadOnlyDictionary<string, string> Clipboard { get; init; }
    public IReadOnlyDictionary<string, string> ExportEffects { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SourceScannerCommand> Scanners { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourcePhotoListCommand PhotoCollector { get; init; }
}
