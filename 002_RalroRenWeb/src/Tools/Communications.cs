using RalroRen.Web.Database;
using RalroRen.Web.Mail;

namespace RalroRen.Web.Tools;

/// Shared business service for campaigns and one-message delivery.
public sealed partial class CampaignCommunications(DatabaseSession database,
    Microsoft.Extensions.Configuration.IConfiguration configuration, LocalMailboxStore store,
    LocalMailboxClient client, MailPreviewStore previews)
{
    private readonly OutboundJournal journal = new(configuration);
    private readonly IOutboundTransport smsTransport = new OutboundTransport(configuration);
    private readonly CampaignStore saved = new(configuration);

    /// <summary>
    /// The fingerprint covers SMS credentials, sender, type and the configured send endpoint, so
    /// changing any of them yields a different value.
    /// </summary>
    private string SmsHash(OutboundSms sms) => OutboundJournal.Fingerprint(new { sms.Login, sms.Password, sms.Sender, sms.Type, Endpoint = configuration["LegacySmsSendEndpoint"] });

    /// Current mailing/brand/SMS data for one campaign window or page.
    public async Task<CampaignContext> ContextAsync(CancellationToken ct)
    {
        (string scope, CampaignBrand brand, string binding) = await database.CampaignIdentityAsync(configuration, null, ct);
        OutboundContext sms = await database.OutboundContextAsync(configuration, ct);
        // The campaign scope and the SMS context are read separately; if they differ the
        // connection changed in between, so the caller must reopen instead of mixing two
        // workspaces.
        if (scope != sms.Scope) throw new ApiException(409, "campaign_scope", "Zmieniono połączenie. Otwórz okno ponownie.");
        IReadOnlyList<MailAccountView> accounts = await store.ListAsync(ct);
        IReadOnlyList<CampaignAccount> mailboxes = [.. accounts.Select(a => new CampaignAccount(a.Id, a.Name, a.Email))];
        IReadOnlyList<CampaignSaved> stored = await saved.List(binding, ct);
        return new(scope, brand, mailboxes, sms.SmsConfigured, sms.SmsSender, CampaignContent.Templates, stored);
    }

    private sealed record Plan(
        AddonDraftPreview Draft,
        string Html,
        MailAccountView? Account,
        string Fingerprint,
        string Binding,
        IReadOnlyList<string> Excluded,
        string SmsHash);

    /// Exact companion preview and confirmation-bound outbound preparation.
    public async Task<CampaignPreview> PreviewAsync(CampaignDraft request, CancellationToken ct)
    {
        // Preview and draft saving read the plan with the flag off, which unlike PrepareAsync does
        // not demand a usable transport.
        Plan plan = await ReadPlan(request, ct, false);
        AddonDraftPreview draft = plan.Draft;
        string html = plan.Html;
        CampaignPreview result = new(draft, html, request.Kind is "mail" or "mailing" ? null : CampaignContent.MeasureSms(plan.Draft.Body)) { Excluded = plan.Excluded };
        MailAccountView? account = plan.Account;
        // A preview link exists only when a mailbox account was resolved; it is tied to that
        // account's revision and shows the campaign's own images.
        return result with { Url = account is null ? null : previews.Create(account.Id, account.Revision, plan.Html, true) };
    }

    /// Prepare the confirmation token and store the campaign checkpoint.
    public async Task<OutboundPrepared> PrepareAsync(CampaignDraft request, CancellationToken ct)
    {
        Plan plan = await ReadPlan(request, ct);
        Guid id = Guid.NewGuid();
        // The token binds the workspace binding, the content fingerprint and the recipient count;
        // it is stored with the checkpoint so a restore returns the same token.
        string token = journal.Prepare(plan.Binding, plan.Fingerprint, plan.Draft.RecipientCount);
        await saved.Save(plan.Binding, new(id, request, token, DateTimeOffset.UtcNow,
            0, plan.Draft.RecipientCount), ct);
        return new(token, plan.Draft.RecipientCount){ CampaignId = id };
    }

    /// Save the campaign draft without requiring a configured transport.
    public async Task<Guid> SaveDraftAsync(CampaignDraft request, CancellationToken ct)
    {
        Plan plan = await ReadPlan(request, ct, false);
        Guid id = Guid.NewGuid();
        await saved.Save(plan.Binding, new(id, request, null, DateTimeOffset.UtcNow,
            0, plan.Draft.RecipientCount), ct);
        return id;
    }

    /// Read a saved campaign for the given scope.
    public async Task<CampaignRestored> RestoreAsync(Guid id, string scope, CancellationToken ct)
    {
        // An empty scope is refused before any lookup, so drafts are never read from an unnamed
        // workspace.
        if (string.IsNullOrEmpty(scope)) throw new ApiException(409, "workspace_changed", "Otwórz okno ponownie.");
        (string current, CampaignBrand _, string binding) = await database.CampaignIdentityAsync(configuration, scope, ct);
        CampaignCheckpoint saved = await this.saved.Get(binding, id, ct);
        // The restored draft takes the requested scope, not the one it was saved with.
        return new(saved.Draft with { Scope = scope }, saved.Token, saved.Id);
    }

    public async Task DeleteAsync(Guid id, string scope, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(scope)) throw new ApiException(409, "workspace_changed", "Otwórz okno ponownie.");
        (string current, CampaignBrand _, string binding) = await database.CampaignIdentityAsync(configuration, scope, ct);
        await saved.Delete(binding, id, ct);
    }

    internal static string CanonicalPhone(string text)
    {
        // Drops spaces, parentheses and hyphens only; other characters stay, so "+48 (12)
        // 345-67-89" becomes "+48123456789".
        string raw = new(text.Where(c => c is not (' ' or '(' or ')' or '-')).ToArray());
        // A leading international "00" prefix becomes "+": "0048123456789" gives "+48123456789".
        if (raw.StartsWith("00", StringComparison.Ordinal)) raw = "+" + raw[2..];
        string digits = raw.TrimStart('+');
        // Exactly nine ASCII digits, with or without a plus, are read as a national number and get
        // "+48": "123456789" gives "+48123456789".
        if (digits.Length == 9 && digits.All(char.IsAsciiDigit)) return "+48" + digits;
        // Anything else keeps its digits and only gains a leading "+" if it lacks one; empty input
        // returns "+".
        return raw.StartsWith('+') ? raw : "+" + raw;
    }
}

/// Brand shown in campaign messages.
public sealed record CampaignBrand(string Name, string Logo, string Warning = "");
