/*
 * Sends queued outbound e-mail one message at a time and records each outcome. Sending runs either
 * on demand through SourceMailDelivery.SendAsync or repeatedly from a background worker. Activate
 * hands a scope and session token to the worker through a one-slot channel. ExecuteAsync then runs
 * planner-only passes a minute apart until a pass sends fewer than ten messages with no notice, or
 * the session or host stops. Each pass lists due ids, claims each in turn, loads its MIME, sends
 * it over SMTP and writes back a status code, stopping at the first message that doesn't end as
 * Sent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace RalroRen.Web.Tools;

/// <summary>
/// Counts from one SendAsync pass plus the last user-facing notice, which is null when nothing went
/// wrong.
/// </summary>
internal sealed record SourceMailQueueResult(int Accepted, int Rejected, int Uncertain, string? Notice);

internal sealed record SourceMailClaim(long Id, OutboundAccount Account, byte[] Mime)
{
    /// <summary>
    /// Returns fixed text so string formatting of a claim never includes the account or the raw
    /// MIME bytes.
    /// </summary>
    public override string ToString() => "SourceMailClaim (private)";
}

public sealed class SourceTaskReminderDelivery : BackgroundService
{
    private readonly ILogger<SourceTaskReminderDelivery> _logger;
    /// <summary>
    /// Capacity one with DropOldest means a new activation replaces any pending one instead of
    /// queuing, so a burst of Activate calls yields a single pending pass with the latest scope and
    /// session.
    /// </summary>
    private readonly Channel<Activation> _wake = Channel.CreateBounded<Activation>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly SourceMailDelivery _queue;

    private sealed record Activation(string Scope, CancellationToken Session);

    public SourceTaskReminderDelivery(
        DatabaseSession database,
        IConfiguration configuration,
        ILogger<SourceTaskReminderDelivery> logger)
    {
        _logger = logger;
        _queue = new SourceMailDelivery(database, configuration);
    }

    internal void Activate(string scope, CancellationToken session)
    {
        // An already-cancelled session would end its cycle at once, so it is not queued and cannot
        // displace a pending activation.
        if (!session.IsCancellationRequested)
        {
            _wake.Writer.TryWrite(new Activation(scope, session));
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var active in _wake.Reader.ReadAllAsync(stoppingToken))
        {
            // The cycle ends when either the host stops or the activating session is cancelled.
            using var cycle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, active.Session);
            string? lastNotice = null;
            while (!cycle.IsCancellationRequested)
            {
                try
                {
                    // Passing long.MaxValue as the upper bound makes every due id eligible, and
                    // plannerOnly restricts the pass to reminder mail.
                    var result = await _queue.SendAsync(
                        new SourceMailQueueSend(active.Scope, long.MaxValue.ToString(CultureInfo.InvariantCulture)),
                        cycle.Token,
                        plannerOnly: true);
                    if (result.Notice is not null && result.Notice != lastNotice)
                    {
                        _logger.LogInformation("Wysyłka przypomnień o zadaniach: {Notice}", result.Notice);
                    }
                    // A pass that sent fewer than ten (the BatchSize value) with no notice is
                    // taken as having drained the queue. Otherwise the worker waits a minute and
                    // runs another pass, e.g. ten accepted means more may be waiting.
                    if (result is { Accepted: < 10, Notice: null })
                    {
                        break;
                    }
                    lastNotice = result.Notice;
                    await Task.Delay(TimeSpan.FromMinutes(1), cycle.Token);
                }
                catch (OperationCanceledException) when (cycle.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception) when (exception is ApiException or MySqlException or OperationCanceledException)
                {
                    // Anything other than an ApiException, including a timeout, is logged under
                    // the code "database".
                    _logger.LogInformation("Wysyłkę przypomnień odłożono ({Code}).", exception is ApiException api ? api.Code : "database");
                    break;
                }
            }
            lastNotice = null;
        }
    }
}

internal sealed class SourceMailDelivery(DatabaseSession database, IConfiguration configuration)
{
    private readonly OutboundTransport _transport = new(configuration, null);

    /// <summary>
    /// Status codes written back by CompleteSourceMailAsync; -95 is also written, for a connection
    /// lost before transmission.
    /// </summary>
    internal const int Sent = 2;
    internal const int InFlight = -96;
    internal const int Uncertain = -97;
    internal const int Rejected = -98;
    internal const int BatchSize = 10;

    internal Task<SourceMailQueueView> ViewAsync(CancellationToken ct) => database.SourceMailQueueViewAsync(configuration, ct);

    internal Task<SourceMailQueueResult> SendAsync(SourceMailQueueSend input, CancellationToken ct)
        => SendAsync(input, ct, false);

    internal async Task<SourceMailQueueResult> SendAsync(SourceMailQueueSend input, CancellationToken ct, bool plannerOnly)
    {
        // NumberStyles.None rejects signs, whitespace and separators, and the check rejects zero,
        // so only a positive plain digit string passes.
        if (!long.TryParse(input.Through, NumberStyles.None, CultureInfo.InvariantCulture, out var through) || through <= 0)
        {
            throw new ApiException(400, "source_mail_queue_selection", "Odśwież kolejkę e-mail i wybierz partię do wysłania.", null);
        }
        // The whole pass is capped at 45 seconds and also stops when the database session's
        // continuation token is cancelled.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct, database.SourceContinuationCancellation);
        operation.CancelAfter(TimeSpan.FromSeconds(45));
        var token = operation.Token;
        var ids = await database.SourceMailDueIdsAsync(configuration, input.Scope, through, token, plannerOnly);
        int accepted = 0;
        int rejected = 0;
        int uncertain = 0;
        string? notice = null;
        foreach (var id in ids)
        {
            if (token.IsCancellationRequested)
            {
                break;
            }
            SourceMailClaim claim;
            try
            {
                claim = await database.ClaimSourceMailAsync(configuration, input.Scope, id, token, plannerOnly);
            }
            catch (ApiException exception) when (exception.Code is "smtp_configuration" or "smtp_password" or "delivery_mailbox" or "delivery_sender" or "source_mail_mime")
            {
                notice = exception.Message;
                break;
            }
            if (claim is null)
            {
                // No claim for this id means nothing was locked, so there is nothing to complete
                // and the next id is tried.
                continue;
            }
            var transmissionStarted = false;
            // Starts as Uncertain so that a failure after transmission began, which leaves this
            // value untouched, is recorded as unknown rather than unsent.
            var status = Uncertain;
            try
            {
                using var inputMime = new MemoryStream(claim.Mime, writable: false);
                using var message = DatabaseSession.LoadSourceMime(inputMime, token);
                await _transport.SendMimeAsync(claim.Account, message, () =>
                {
                    // Runs just before the transport begins transmitting; after this point a
                    // failure can no longer show the message was not delivered.
                    token.ThrowIfCancellationRequested();
                    transmissionStarted = true;
                    return Task.CompletedTask;
                }, token);
                status = Sent;
            }
            catch (OutboundRejected exception)
            {
                status = Rejected;
                notice = exception.Code switch
                {
                    "smtp_authentication" => "Serwer SMTP odrzucił logowanie. Sprawdź hasło skrzynki.",
                    "smtp_authentication_method" => "Serwer SMTP nie udostępnia wybranej metody logowania.",
                    "smtp_security" => "Serwer SMTP nie obsługuje wybranego zabezpieczenia.",
                    _ => "Serwer SMTP odrzucił wiadomość. Sprawdź adresy i ustawienia wysyłki."
                };
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException or SslHandshakeException or SmtpProtocolException or SmtpCommandException or ServiceNotConnectedException or ServiceNotAuthenticatedException)
            {
                if (!transmissionStarted)
                {
                    // Nothing was transmitted, so a separate code distinguishes this from the
                    // Uncertain case.
                    status = -95;
                    notice = "Połączenie z SMTP przerwano przed przekazaniem wiadomości. Sprawdź ustawienia i spróbuj ponownie.";
                }
                else
                {
                    notice = "Nie otrzymano potwierdzenia SMTP. Sprawdź wynik na serwerze poczty.";
                }
            }
            // Recording uses its own five-second token rather than the pass token, so an outcome
            // is still written after the pass was cancelled or timed out.
            using var record = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                await database.CompleteSourceMailAsync(configuration, input.Scope, claim.Id, status, record.Token);
            }
            catch (Exception exception) when (exception is ApiException or MySqlException or OperationCanceledException)
            {
                // The message may have gone out without its status being saved, so it counts as
                // uncertain and the pass stops.
                uncertain++;
                notice = "Nie zapisano wyniku wysyłki. Sprawdź wynik na serwerze poczty.";
                break;
            }
            // Only Sent continues the loop. For ids A, B and C where A is sent and B rejected, the
            // result is one accepted and one rejected, and C stays untouched. A -95 outcome stops
            // without being counted.
            if (status == Sent)
            {
                accepted++;
            }
            else if (status == Rejected)
            {
                rejected++;
                break;
            }
            else if (status == Uncertain)
            {
                uncertain++;
                break;
            }
            else
            {
                break;
            }
        }
        return new SourceMailQueueResult(accepted, rejected, uncertain, notice);
    }
}

internal sealed record SourceSmsQueueView(string Scope, string Through, long Ready, long Waiting, long Uncertain, long Rejected, bool Configured)
{
    /// <summary>
    /// Set separately from the positional values, so callers that omit it get false.
    /// </summary>
    public bool Automatic { get; init; }
}

/// <summary>
/// System.Text.Json fails deserialization when the JSON carries any member beyond Scope and
/// Through.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record SourceSmsQueueSend(string Scope, string Through);
