/*
 * Records carrying outbound mail and SMS data: the context available for a scope, prepare and send
 * requests, the prepared result, and an internal plan pairing a mail account with SMS settings.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

public sealed record OutboundContext(string Scope, bool CanSend,
    IReadOnlyList<WorkspaceMailbox> Mailboxes, bool SmsConfigured, string SmsSender);

/// <summary>
/// Deserialization throws on any JSON property this record lacks, so a misspelled field is rejected
/// rather than ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record OutboundPrepare(string Scope, string Kind, long MailboxId, AddonDraftRequest Draft);

/// <summary>
/// Send repeats every Prepare field and adds a Token, the same kind of value that OutboundPrepared
/// returns.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record OutboundSend(string Scope, string Kind, long MailboxId, AddonDraftRequest Draft, string Token);

public sealed record OutboundPrepared(string Token, int RecipientCount)
{
    public Guid? CampaignId { get; init; }
}

internal sealed record OutboundPlan(OutboundAccount Mail, OutboundSms Sms);
