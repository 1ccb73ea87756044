using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;

namespace RalroRen.Web.Tools;

/// <summary>
/// Everything the campaign tab needs to render: the brand, the sending
/// accounts, the SMS settings, the message templates and the saved campaigns.
/// </summary>
public sealed record CampaignContext(
    string Scope,
    CampaignBrand? Brand,
    IReadOnlyList<CampaignAccount> Accounts,
    bool SmsConfigured,
    string SmsSender,
    IReadOnlyList<CampaignTemplate> Templates,
    IReadOnlyList<CampaignSaved> Saved);

/// <summary>
/// A built campaign: the draft preview, its HTML and its SMS parts.
/// </summary>
public sealed record CampaignPreview(AddonDraftPreview Draft, string Html, SmsParts Sms)
{
    /// <summary>Recipients the send will leave out.</summary>
    public IReadOnlyList<string> Excluded { get; init; } = Array.Empty<string>();

    /// <summary>The URL baked into this send.</summary>
    public string? Url { get; init; }
}

/// <summary>
/// What the tab posts back to send: the draft and the preview token it was
/// received with, optionally naming the campaign it belongs to.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record CampaignSend(
    CampaignDraft Draft,
    string Token,
    Guid? CampaignId = null);

/// <summary>
/// "Load" on a row of the tab's own campaign list, naming the scope.
/// </summary>
public sealed record CampaignRestore(string Scope);

/// <summary>
/// What that row loads into the tab: the draft that campaign was sent with,
/// the preview token kept with it and the campaign's id.
/// </summary>
public sealed record CampaignRestored(CampaignDraft Draft, string Token, Guid CampaignId);
