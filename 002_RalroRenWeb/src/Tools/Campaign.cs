using RalroRen.Web.Mail;

namespace RalroRen.Web.Tools;

/// <remarks>Strict deserialisation rejects a draft carrying unknown members
/// before it can enter the durable command file.</remarks>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record CampaignDraft(
    string Scope,
    string Kind,
    Guid? AccountId,
    string Recipients,
    string Subject,
    string Body,
    string Html,
    string Template,
    int DelaySeconds,
    IReadOnlyList<MailFile>? Files = null,
    int DailyLimit = 0);

/// <summary>Sending address exposed by the trusted browser connection.</summary>
/// <remarks>The form needs only a stable identifier, the label shown in the
/// picker and the address put in the SMTP envelope. It never carries a
/// mailbox secret.</remarks>
public sealed record CampaignAccount(Guid Id, string Name, string Email);
