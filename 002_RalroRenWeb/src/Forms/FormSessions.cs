namespace RalroRen.Web.Forms;

/// <summary>Payload posted when a web form saves.</summary>
public sealed record SaveFormRequest(
    Dictionary<string, string> Values,
    string Version,
    string? SessionId = null,
    bool CloseAfterSave = false)
{
    /// <summary>
    /// Set alongside CloseAfterSave; the positional flag and this one are separate, so neither
    /// implies the other.
    /// </summary>
    public bool CompleteClose { get; init; }

    /// <summary>Values outside the modelled fields.</summary>
    public Dictionary<string, string>? DynamicValues { get; init; }

    /// <summary>
    /// Pairs with ConfirmationAnswer: the token names the pending question and the answer carries
    /// the user's choice.
    /// </summary>
    public string? ConfirmationToken { get; init; }

    public int? ConfirmationAnswer { get; init; }

    /// <summary>
    /// Null with InputCancelled true means the user dismissed the input prompt rather than entering
    /// an empty answer.
    /// </summary>
    public string? InputAnswer { get; init; }

    public bool? InputCancelled { get; init; }

    public string? ResumeToken { get; init; }

    /// <summary>
    /// Pairs with SelectedId, which holds the chooser's pick; both stay null when no chooser was
    /// shown.
    /// </summary>
    public string? SelectionToken { get; init; }

    public string? SelectedId { get; init; }

    public int SelectedTab { get; init; }
}

/// <summary>Save outcome for a related parent form.</summary>
public sealed record RelatedParentVersion(
    string SessionId,
    string Module,
    string FormKey,
    string RecordId,
    string Version)
{
    /// <summary>
    /// Set when the parent's record id changed during the save.
    /// </summary>
    public string? PreviousRecordId { get; init; }
    public long SaveRevision { get; init; }
    public bool Saved { get; init; }
    public bool CloseRequested { get; init; }
    public IReadOnlyList<FormScriptButton>? ScriptButtons { get; init; }
    public RalroRen.Web.Printing.SourcePrintDocument? PrintDocument { get; init; }
    public IReadOnlyDictionary<string, string>? Values { get; init; }

    public IReadOnlyDictionary<string, string>? HostEffects { get; init; }
}

/// <summary>A hook that ran, with its script and result.</summary>
public sealed record HookRun(string Hook, string Script, string Result);

/// <summary>Request to keep a form's session alive.</summary>
public sealed record FormKeepAliveRequest(string? SessionId);
