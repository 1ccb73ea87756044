using System;
using System.Collections.Generic;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Remote save payload for one invoice item detail form.</summary>
public sealed record InvoiceChildSaveRequest(
    string SessionId,
    string ChildSessionId,
    Dictionary<string, string> ParentValues,
    Dictionary<string, string> Values,
    string? Version = null)
{
    /// <summary>Additional live values returned by the child form for custom-field dependencies.</summary>
    public Dictionary<string, string>? DynamicValues { get; init; }

    /// <summary>Optional JavaScript dialog token returned by a child confirmation.</summary>
    public string? ConfirmationToken { get; init; }

    /// <summary>Optional JavaScript dialog answer returned by a child confirmation.</summary>
    public int? ConfirmationAnswer { get; init; }

    /// <summary>Optional JavaScript input dialog answer returned by a child input prompt.</summary>
    public string? InputAnswer { get; init; }

    /// <summary>Indicates whether a child JavaScript input dialog was cancelled.</summary>
    public bool? InputCancelled { get; init; }

    /// <summary>Optional XML button of the child form that started this save, and its menu item.</summary>
    public string? Button { get; init; }
    public int? ButtonItem { get; init; }
}

/// <summary>Loaded child form snapshot for dynamic remote rendering.</summary>
public sealed record InvoiceChildRecord(
    string ChildSessionId,
    FormRecord Record,
    LegacyFormLayout Layout,
    long RowId,
    string Version)
{
    /// <summary>Indicates whether the child has a product-selection helper.</summary>
    public bool ProductSelectionSupported { get; init; }

    /// <summary>Live parent fields used by child item hooks and custom-field dependencies.</summary>
    public IReadOnlyDictionary<string, string> ParentValues { get; init; }
}

/// <summary>Hidden state mutations produced by saving an invoice item detail form.</summary>
public sealed record InvoiceChildResult(
    bool Saved,
    long RowId,
    string Version,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyDictionary<string, string> ParentValues,
    IReadOnlyList<HookRun> Hooks,
    IReadOnlyList<PascalMessage> Messages)
{
    /// <summary>Optional signed parent version after child item save applied row-total side effects.</summary>
    public RelatedParentVersion? ParentSaved { get; init; }

    /// <summary>Host state mutations to persist onto the hidden parent form.</summary>
    public IReadOnlyDictionary<string, string> ParentHostEffects { get; init; }

    /// <summary>Host state mutations to persist after the child item save.</summary>
    public IReadOnlyDictionary<string, string> HostEffects { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Client-only Pascal script buttons produced by child save hooks.</summary>
    public IReadOnlyList<FormScriptButton> ScriptButtons { get; init; } = Array.Empty<FormScriptButton>();

    /// <summary>Child form requested after save.</summary>
    public FormOpenCommand? OpenRequested { get; init; }

    /// <summary>Dynamic JavaScript confirmation requested by child form hooks.</summary>
    public FormConfirmationCommand? ConfirmationRequested { get; init; }
}
