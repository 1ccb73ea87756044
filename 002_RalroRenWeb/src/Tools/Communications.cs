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

    /// <summary>
    /// The campaign as it will go out: the draft without the recipients on the blacklist, the
    /// branded HTML, the mailbox account it is sent from and the fingerprint a confirmation token
    /// binds. Mail always needs its account; SMS settings are read only when the plan must be
    /// sendable, and their hash joins the fingerprint.
    /// </summary>
    private async Task<Plan> ReadPlan(CampaignDraft request, CancellationToken ct, bool requireTransport = true)
    {
        if (request is null || string.IsNullOrEmpty(request.Scope)) throw new ApiException(409, "workspace_changed", "Otwórz okno ponownie.");
        (string scope, CampaignBrand brand, string binding) = await database.CampaignIdentityAsync(configuration, request.Scope, ct);
        bool mail = request.Kind is "mail" or "mailing";
        MailAccountView? account = null;
        if (mail)
            account = (await store.ListAsync(ct)).FirstOrDefault(a => a.Id == request.AccountId)
                ?? throw new ApiException(422, "campaign_account", "Wybierz konto poczty, z którego wyjdzie kampania.");
        AddonDraftRequest Draft(string recipients) => new(account?.Email ?? "", recipients, mail ? request.Subject : "", request.Body);
        AddonDraftPreview draft = AddonDrafts.Preview(request.Kind, Draft(request.Recipients));
        // Blacklisted addresses are left out of the send and listed for the preview.
        IReadOnlyList<string> excluded = await database.CampaignBlacklistAsync(configuration, scope, draft.Recipients, ct);
        if (excluded.Count > 0)
        {
            var blocked = excluded.ToHashSet(StringComparer.OrdinalIgnoreCase);
            draft = AddonDrafts.Preview(request.Kind, Draft(string.Join('\n', draft.Recipients.Where(r => !blocked.Contains(r)))));
        }
        string html = mail ? CampaignContent.Render(request.Template, request.Html, request.Subject, brand) : "";
        string smsHash = !mail && requireTransport
            ? SmsHash((await database.OutboundPlanAsync(configuration, scope, request.Kind, 0, draft, ct)).Sms)
            : "";
        string fingerprint = OutboundJournal.Fingerprint(new
        {
            request.Kind, account = account?.Id, account?.Revision, draft.Sender, draft.Subject, draft.Body, draft.Recipients,
            html, request.DelaySeconds, request.DailyLimit, files = request.Files, smsHash
        });
        return new(draft, html, account, fingerprint, binding, excluded, smsHash);
    }

    /// <summary>
    /// Sends a prepared campaign, recipient by recipient, through the journal its token opened;
    /// a later call with the same token resumes where it stopped. Mail goes out from the chosen
    /// mailbox with a request id per recipient, so a retry is never delivered twice; SMS settings
    /// are read again for each message and must be the ones the plan was confirmed with.
    /// </summary>
    public async Task<OutboundReceipt> SendAsync(CampaignSend request, CancellationToken ct)
    {
        Plan plan = await ReadPlan(request.Draft, ct);
        AddonDraftPreview draft = plan.Draft;
        bool mail = plan.Account is not null;
        OutboundReceipt receipt = await journal.Send(request.Token, plan.Binding, plan.Fingerprint,
            async (index, beforeTransmit, token) =>
            {
                if (index > 0 && request.Draft.DelaySeconds > 0) await Task.Delay(TimeSpan.FromSeconds(request.Draft.DelaySeconds), token);
                if (mail)
                {
                    Guid requestId = new(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(request.Token + "\n" + index))[..16]);
                    MailDelivery delivery = await client.SendCampaignAsync(plan.Account!.Id, new MailDraft(requestId, plan.Account.Revision,
                        draft.Recipients[index], "", "", draft.Subject, draft.Body, "", request.Draft.Files ?? [], plan.Html), beforeTransmit, token);
                    // A message whose copy could not be kept in the Sent folder carries the copy
                    // marker, which the journal counts against the day's limit.
                    return delivery.Warning.Length == 0 ? delivery.MessageId : delivery.MessageId + "\tmail_sent_copy";
                }
                OutboundSms sms = (await database.OutboundPlanAsync(configuration, request.Draft.Scope, request.Draft.Kind, 0, draft, token)).Sms;
                if (SmsHash(sms) != plan.SmsHash)
                    throw new ApiException(409, "delivery_changed", "Konfiguracja wysyłki zmieniła się. Przygotuj podgląd ponownie.");
                return await smsTransport.SmsAsync(sms, draft, draft.Recipients[index], beforeTransmit, token);
            },
            (index, sent, token) => mail ? Task.CompletedTask
                : database.RecordOutboundAsync(configuration, request.Draft.Scope, request.Draft.Kind, 0, draft, index, request.Token, sent, token),
            ct, dailyLimit: request.Draft.DailyLimit);
        // The saved campaign keeps its progress, so the list shows how many recipients got it.
        if (request.CampaignId is Guid id)
            await saved.Save(plan.Binding, new(id, request.Draft, request.Token, DateTimeOffset.UtcNow, receipt.Sent, receipt.Total), ct);
        return receipt;
    }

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
