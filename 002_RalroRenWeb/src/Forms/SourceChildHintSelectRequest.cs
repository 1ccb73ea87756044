using System.Collections.Generic;
using System.Linq;

using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Value-based child-source continuation select request.
/// Unknown JSON members are rejected.
/// </summary>
/// <param name="SessionId">
/// Session id of the classic form.
/// </param>
/// <param name="ChildSessionId">
/// Logical child-source session id (JSON <c>childSessionId</c>), distinct from this classic form's <c>SessionId</c>.
/// </param>
/// <param name="ParentValues">
/// Parent values for this request (<c>parentValues</c>).
/// </param>
/// <param name="Values">
/// Field values for this request (<c>values</c>).
/// </param>
/// <param name="ChoiceId">
/// Id of the chosen child option.
/// </param>
/// <param name="ConfirmationToken">
/// Optional token identifying a pending confirmation from a previous turn.
/// </param>
/// <param name="ConfirmationAnswer">
/// Optional answer to a pending confirmation.
/// </param>
/// <param name="InputAnswer">
/// Optional input text (<c>inputAnswer</c>) for a pending input prompt.
/// </param>
/// <param name="InputCancelled">
/// Optional flag (<c>inputCancelled</c>) signaling the client's input box was cancelled.
/// </param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceChildHintSelectRequest(
	string SessionId,
	string ChildSessionId,
	Dictionary<string, string> ParentValues,
	Dictionary<string, string> Values,
	string ChoiceId,
	string? ConfirmationToken = null,
	int? ConfirmationAnswer = null,
	string? InputAnswer = null,
	bool? InputCancelled = null
	);
