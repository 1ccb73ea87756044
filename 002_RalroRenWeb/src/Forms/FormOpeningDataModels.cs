using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Reply submitted into an open pseudo-form. Confirmation forms use
/// <see cref="ConfirmationAnswer"/>; input forms use <see cref="InputAnswer"/> or
/// <see cref="InputCancelled"/>.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormOpeningReply(
    string Token,
    string QuestionToken,
    int? ConfirmationAnswer = null,
    string? InputAnswer = null,
    bool? InputCancelled = null);

/// <summary>
/// Origin description supplied by a branch client.
/// </summary>
public sealed record BranchFormOrigin(
    string Module,
    string Menu,
    string Item,
    string Fingerprint);
