using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Operator working the session. Starts and Ends are nullable, so a missing value stays null
/// instead of becoming zero.
/// </summary>
internal sealed record CallCenterOperator
(
  string Name,
  string Login,
  string Phone,
  string Email,
  int? Starts,
  int? Ends
);

/// <summary>
/// One action of a call-center campaign card.
///
/// Unknown properties are rejected on purpose: a misspelled or unsupported
/// member must fail loud instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record CallCenterCampaignRequest
(
  string SessionId,
  string Ticket,
  string Operation,
  string? Client = null,
  string? Conversation = null,
  string? CurrentStep = null,
  string? Answer = null,
  int? Status = null,
  string? After = null,
  string? HistoryEntry = null,
  string? Product = null,
  string? Search = null,
  IReadOnlyList<CallCenterBasketLine>? Basket = null,
  string? HistoryDeleteToken = null
);

/// <summary>
/// A client listed in a campaign, with the phone to call and its campaign status as an integer.
/// </summary>
internal sealed record CallCenterCampaignClient
(
  string Id,
  string Name,
  string Phone,
  int Status
);

/// <summary>
/// Rendered step card: Step names the step, Html is its body, and Answers lists the choices
/// offered.
/// </summary>
internal sealed record CallCenterCampaignCard
(
  string Step,
  string Html,
  IReadOnlyList<CallCenterStep> Answers
);

internal sealed record CallCenterHistoryEntry
(
  string Id,
  string Date,
  string Author,
  string Title
);
