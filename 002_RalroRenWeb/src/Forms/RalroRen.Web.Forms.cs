using System.Collections.Generic;
using RalroRen.Web;

namespace RalroRen.Web.Forms;

/// <summary>
/// Search request for source hints of a Branch form field.
/// </summary>
/// <param name="SessionId">Branch form session identifier.</param>
/// <param name="Values">Complete current Branch form values.</param>
/// <param name="Field">Branch form field identifier.</param>
/// <param name="Query">Search text for the field.</param>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceHintSearchRequest(
    string SessionId,
    Dictionary<string, string> Values,
    string Field,
    string Query);

/// <summary>
/// Selection of a source hint, optionally with a confirmation answer and free text.
/// </summary>
/// <param name="SessionId"><c>branchMainForm</c> or <c>branchChildForm</c> session identifier.</param>
/// <param name="Values">Complete current form values.</param>
/// <param name="ChoiceId">Opaque id of the selected choice.</param>
/// <param name="ConfirmationToken">Token that ties the answer to the original decision.</param>
/// <param name="ConfirmationAnswer">Answer to the confirmation prompt.</param>
/// <param name="InputAnswer">Free text entered for the prompt.</param>
/// <param name="InputCancelled">True when the prompt was cancelled.</param>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceHintSelectRequest(
    string SessionId,
    Dictionary<string, string> Values,
    string? ChoiceId,
    string? ConfirmationToken = null,
    int? ConfirmationAnswer = null,
    string? InputAnswer = null,
    bool? InputCancelled = null);

/// <summary>
/// Requests the sources for a Branch/ChildBranch field.
/// </summary>
/// <param name="Origin">Context of the form that opened the picker.</param>
/// <param name="Field">Requested field; empty on open.</param>
/// <param name="Tab">Catalog tab.</param>
/// <param name="Search">Search text; empty for the initial snapshot.</param>
/// <param name="Offset">Row offset for paging.</param>
/// <param name="Button">Button that committed the picker; empty on open.</param>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record BranchFieldPickerRequest(
    BranchFormOrigin Origin,
    string Field = "",
    int Tab = 0,
    string Search = "",
    int Offset = 0,
    string? Button = null);

/// <summary>
/// Selects one ChildBranch from a lookup result list.
/// </summary>
/// <param name="Origin">Context of the form that opened the picker.</param>
/// <param name="SourceIdentity">Opaque row identity of the selected child.</param>
/// <param name="Search">Search text of the result list.</param>
/// <param name="Offset">Requested page offset.</param>
/// <param name="Tab">Catalog tab where the selected child was found.</param>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record BranchChildSelectionRequest(
    BranchFormOrigin Origin,
    string SourceIdentity,
    string Search = "",
    int Offset = 0,
    int Tab = 0);

/// <summary>
/// Outbound call-center mail as shown in the browser.
/// </summary>
internal sealed record CallCenterMailDraft(
    string Id,
    string Recipient,
    string Subject,
    string Html);
