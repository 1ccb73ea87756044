/*
 * Turns a previewed mail or SMS draft into a per-recipient send that is prepared once and then
 * run, resumed or retried under a token. PrepareAsync hashes the draft and its resolved delivery
 * plan into a fingerprint, and OutboundJournal writes a JSON file with every recipient "pending".
 * SendAsync rebuilds that fingerprint, and the journal refuses the token unless it matches. It
 * then transmits to each remaining recipient, persisting state before and after every attempt, and
 * records results through the database.
 */
using RalroRen.Web.Database;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRen.Web.Tools;

public sealed class OutboundCommunications(DatabaseSession database, Microsoft.Extensions.Configuration.IConfiguration configuration)
{ readonly OutboundJournal _journal = new(configuration); readonly IOutboundTransport _transport = new OutboundTransport(configuration);
    /// <summary>
    /// Chains to the public constructor, so the journal is still built from configuration and only
    /// the transport is replaced.
    /// </summary>
    internal OutboundCommunications(DatabaseSession database, Microsoft.Extensions.Configuration.IConfiguration configuration, IOutboundTransport transport) : this(database, configuration) => _transport = transport;
    public Task<OutboundContext> ContextAsync(CancellationToken ct)
        => database.OutboundContextAsync(configuration, ct, true);

    /// <summary>
    /// Fingerprints match only if kind, mailbox, sender, subject, body, recipients and the mail or
    /// SMS settings all match. Those settings are hashed first, so the outer hash holds only their
    /// digests. The SMS part includes the configured send endpoint or its default, so changing it
    /// invalidates prepared tokens.
    /// </summary>
    string Fingerprint(string kind, long mailbox, AddonDraftPreview draft, OutboundPlan plan)
        => OutboundJournal.Fingerprint(new { kind, mailbox, sender = draft.Sender, subject = draft.Subject, body = draft.Body, recipients = draft.Recipients, mail = plan.Mail is { } a ? OutboundJournal.Fingerprint(new { a.Host, a.Port, a.Security, a.Authentication, a.Login, a.Email, a.Name, a.Footer }) : null, sms = plan.Sms is { } s ? OutboundJournal.Fingerprint(new { s.Login, s.Sender, s.Type, endpoint = configuration["LegacySmsSendEndpoint"] ?? "https://api100.asystentchmura.com.pl/smsmaxapi/smsmaxapi.php" }) : null });
    public async Task<OutboundPrepared> PrepareAsync(OutboundPrepare request, CancellationToken ct)
    {
        var draft = AddonDrafts.Preview(request.Kind, request.Draft);
        var plan = await database.OutboundPlanAsync(configuration, request.Scope, request.Kind, request.MailboxId, draft, ct);
        // For SMS the plan's sender overrides the draft's before hashing, so Prepare and Send hash
        // the same sender.
        if (plan.Sms is { } smsPlan) draft = draft with { Sender = smsPlan.Sender };
        return new(_journal.Prepare(request.Scope, Fingerprint(request.Kind, request.MailboxId, draft, plan), draft.RecipientCount), draft.RecipientCount);
    }
    public async Task<OutboundReceipt> SendAsync(OutboundSend request, CancellationToken ct)
    {
        var draft = AddonDrafts.Preview(request.Kind, request.Draft);
        var plan = await database.OutboundPlanAsync(configuration, request.Scope, request.Kind, request.MailboxId, draft, ct);
        if (plan.Sms is { } smsPlan) draft = draft with { Sender = smsPlan.Sender };
        var fingerprint = Fingerprint(request.Kind, request.MailboxId, draft, plan);
        return await _journal.Send(request.Token, request.Scope, fingerprint,
            async (index, beforeTransmit, token) =>
            {
                // The plan is reloaded before every recipient, so a settings change mid-run stops
                // the remaining sends. The 409 is an ApiException, which the journal stores as
                // "failed" and retries on a later run.
                var current = await database.OutboundPlanAsync(configuration, request.Scope, request.Kind, request.MailboxId, draft, token);
                if (Fingerprint(request.Kind, request.MailboxId, draft, current) != fingerprint)
                    throw new ApiException(409, "delivery_changed", "Konfiguracja wysyłki zmieniła się. Przygotuj podgląd ponownie.");
                // Mail gets a Message-ID derived from token and index, so a retry to the same
                // recipient reuses the same identifier.
                return current.Mail is { } mail
                    ? await _transport.MailAsync(mail, draft, draft.Recipients[index], MessageId(request.Token, index), beforeTransmit, token)
                    : await _transport.SmsAsync(current.Sms!, draft, draft.Recipients[index], beforeTransmit, token);
            },
            (index, receipt, token) => database.RecordOutboundAsync(configuration, request.Scope, request.Kind, request.MailboxId, draft, index, request.Token, receipt, token),
            ct);
    }
    /// <summary>
    /// The first 32 hex characters of the SHA-256 of token and index, lowercased, under a fixed
    /// .invalid domain.
    /// </summary>
    internal static string MessageId(string token, int index)
        => $"md-{OutboundJournal.Fingerprint(new { token, index})[..32].ToLowerInvariant()}@desktop.meteoryt.invalid";
}

/// <summary>
/// CanContinue is true when any recipient is failed or pending, since a later run of the same token
/// tries those again.
/// </summary>
public sealed record OutboundReceipt(string Token, int Total, int Sent, int Failed, int Unknown, int Pending, bool CanContinue, string Message)
{ public int HistoryPending { get; init; } public IReadOnlyList<string> Errors { get; init; } = []; public bool DailyLimitReached { get; init; } }

/// <summary>
/// States, Receipts and History are parallel arrays with one slot per recipient. SentDays holds one
/// local date per counted success and is null until the first one.
/// </summary>
sealed record OutboundEntry(string Scope, string Fingerprint, string[] States, string[] Receipts, bool[] History, DateTimeOffset Created) { public string[] SentDays { get; init; } }
sealed class OutboundJournal(Microsoft.Extensions.Configuration.IConfiguration configuration, TimeProvider? clock = null)
{
    private TimeProvider? clock = clock;
    readonly string _directory = Path.GetFullPath(configuration["CommunicationOutboxDirectory"] ?? ProductIdentity.LocalPath("outbox"));
    internal static string Fingerprint(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    private string PathFor(string token, string extension)
    {
        // Only tokens shaped like Prepare's output are accepted: 64 hex characters from 32 random
        // bytes. The name therefore cannot leave the outbox directory.
        if (string.IsNullOrEmpty(token) || token.Length != 64 || token.Any(ch => !Uri.IsHexDigit(ch))) throw new ApiException(400, "delivery_token", "Niepoprawne potwierdzenie wysyłki.");
        return Path.Combine(_directory, token + extension);
    }
    internal string Prepare(string scope, string fingerprint, int count)
    {
        Directory.CreateDirectory(_directory);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Write(token, new(scope, fingerprint, Enumerable.Repeat("pending", count).ToArray(), new string[count], new bool[count], DateTimeOffset.UtcNow));
        return token;
    }
    private void Write(string token, OutboundEntry value)
    {
        var path = PathFor(token, ".json");
        // A fresh temporary name per write avoids collisions, and CreateNew fails rather than
        // overwrite.
        var temporary = PathFor(token, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Flush(true) forces the bytes to disk before the temporary file replaces the journal;
            // finally removes it if the replace did not consume it.
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(file, value); file.Flush(true); }
            AtomicFilePublication.Replace(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal async Task<OutboundReceipt> Send(string token, string scope, string fingerprint, Func<int, Func<Task>, CancellationToken, Task<string>> transmit, Func<int, string, CancellationToken, Task> record, CancellationToken ct, int maximumRecipients = int.MaxValue, int dailyLimit = 0)
    {
        // One run per token at a time: the lock file is held exclusively for the whole run, and a
        // second run of the same send is refused while it is held.
        FileStream runLock;
        try { runLock = new FileStream(PathFor(token, ".lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None); }
        catch (IOException) { throw new ApiException(409, "delivery_running", "Ta wysyłka jest już w toku."); }
        using var _ = runLock;
        // FileMode.Open makes a token that was never prepared fail before anything is sent.
        using var journal = new FileStream(PathFor(token, ".json"), FileMode.Open, FileAccess.Read, FileShare.Read,
            4096, FileOptions.Asynchronous | FileOptions.WriteThrough);
        using var lockCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var entry = JsonSerializer.Deserialize<OutboundEntry>(journal)!;
        // A token works only for the scope and fingerprint it was prepared with; any draft or
        // settings change needs a new Prepare.
        if (entry.Scope != scope || entry.Fingerprint != fingerprint) throw new ApiException(422, "delivery_mismatch", "Potwierdzenie nie pasuje do aktualnego zgłoszenia.");
        if (entry.States.Length > maximumRecipients) throw new ApiException(422, "delivery_range", $"Jedna wysyłka obejmuje co najwyżej {maximumRecipients} adresów. Uzupełnij kolejne porcje osobnym potwierdzeniem.");
        // Retention is a Polish day, not a UTC day — the operational day cannot reset at 02:00 local.
        var today = TimeZoneInfo.ConvertTime((clock ?? TimeProvider.System).GetUtcNow(), TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw")).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Counts today's SentDays plus every receipt ending in the mail_sent_copy marker. Example:
        // limit 3, two of today's dates and one such receipt give 3, so the run is refused before
        // sending.
        var sentToday = (entry.SentDays ?? []).Count(d => d == today) + entry.Receipts.Count(r => r?.EndsWith("\tmail_sent_copy", StringComparison.Ordinal) == true);
        if (dailyLimit > 0 && sentToday >= dailyLimit) throw new ApiException(422, "delivery_daily_limit", $"Osiągnięto dzienny limit {dailyLimit} adresów. Kontynuuj tę samą wysyłkę pozostałą liczbą w kolejnym dniu.");
        for (var i = 0; i < entry.States.Length;)
        {
            // Inside the loop only SentDays is counted. It grows with each success, so the run
            // stops once today's count reaches the limit and leaves the rest pending.
            if (dailyLimit > 0 && (entry.SentDays ?? []).Count(d => d == today) >= dailyLimit) break;
            ct.ThrowIfCancellationRequested();
            // Sent, sending and unknown slots are skipped, so a rerun never resends to a recipient
            // whose outcome is uncertain.
            if (entry.States[i] is not ("pending" or "failed")) { i++; continue; }
            // Persisting "sending" first means a crash mid-send leaves a slot that later runs
            // skip.
            entry.States[i] = "sending"; Write(token, entry);
            // An ApiException marks the slot failed and retryable. Any other exception marks it
            // unknown, which is never retried. Each stores the message or type after an error:
            // prefix.
            try
            {
                var receipt = await transmit(i, () => { entry.States[i] = "sending"; Write(token, entry); return Task.CompletedTask; }, lockCancel.Token);
                // Saved as sent before recording, so a failing record cannot cause a resend.
                entry.States[i] = "sent"; entry.Receipts[i] = receipt; Write(token, entry);
                var recorded = false;
                // A recording failure is swallowed; the slot stays sent with History false and
                // shows up in HistoryPending.
                try { await record(i, receipt, lockCancel.Token); recorded = true; } catch (Exception) { }
                // Unless the slot was already recorded, a success adds today to SentDays. The new
                // History value is saved only by the next journal write.
                if (!entry.History[i]) { entry = entry with { SentDays = [.. entry.SentDays ?? [], today] }; Write(token, entry); }
                entry.History[i] = recorded;
            }
            catch (ApiException ex) { entry.States[i] = "failed"; entry.Receipts[i] = "error:" + ex.Message; Write(token, entry); }
            catch (Exception ex) { entry.States[i] = "unknown"; entry.Receipts[i] = "error:" + ex.GetType().Name; Write(token, entry); }
            i++;
        }
        var sent = entry.States.Count(value => value == "sent");
        var failed = entry.States.Count(value => value == "failed");
        var unknown = entry.States.Count(value => value == "unknown");
        var pending = entry.States.Count(value => value == "pending");
        // Errors drops the six-character error: prefix. DailyLimitReached repeats the pre-loop
        // count using the updated SentDays.
        return new(token, entry.States.Length, sent, failed, unknown, pending, failed > 0 || pending > 0, "Wysyłka wykonana.")
        { Errors = entry.Receipts.Where(r => r?.StartsWith("error:", StringComparison.Ordinal) == true).Select(r => r![6..]).ToArray(), DailyLimitReached = dailyLimit > 0 && (entry.SentDays ?? []).Count(d => d == today) + entry.Receipts.Count(r => r?.EndsWith("\tmail_sent_copy", StringComparison.Ordinal) == true) >= dailyLimit, HistoryPending = Enumerable.Range(0, entry.States.Length).Count(i => entry.States[i] == "sent" && !entry.History[i]) };
    }
}
