using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Database;

namespace RalroRen.Web.Mail;

/// <summary>
/// Finds the IMAP and SMTP servers of an address: the given host, or else imap./smtp./mail. and
/// the bare domain of the address, each on its SSL/TLS port and then on its STARTTLS port. A
/// server counts as found when it greets and agrees to TLS; nothing is logged in.
/// </summary>
public sealed class LocalMailboxDiscovery
{
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(6);

    public async Task<MailDiscoveryResult> DiscoverAsync(MailDiscoveryRequest request, CancellationToken ct)
    {
        var at = request.Email.LastIndexOf('@');
        // The domain is taken after the last '@'. A missing '@', or one in first place, leaves it
        // empty, and the check below refuses it.
        var domain = at > 0 ? request.Email[(at + 1)..].Trim().ToLowerInvariant() : "";
        // Only a DNS name passes, so an IP literal or a malformed host gives a 400 validation
        // error before any connection is tried.
        if (domain.Length == 0 || Uri.CheckHostName(domain) != UriHostNameType.Dns)
            throw new ApiException(400, "mail_discovery_address", "Podaj poprawny adres e-mail.") { IsValidation = true };
        var attempts = 0;
        // Tries hosts in order, and each host on all its ports, stopping at the first that
        // answers. Every probe adds to the attempts reported to the caller.
        async Task<MailDiscoveredServer?> Find(string given, string prefix, (int Port, int Security)[] ports, bool smtp)
        {
            // A given host replaces guessing entirely and is the only host probed.
            string[] hosts = given.Trim().Length > 0 ? [given.Trim()] : [prefix + domain, "mail." + domain, domain];
            foreach (var host in hosts)
                foreach (var (port, security) in ports)
                {
                    attempts++;
                    if (await AnswersAsync(host, port, security, smtp, ct))
                        return new(host, port, security, given.Trim().Length > 0 ? "given" : "guess");
                }
            return null;
        }
        // IMAP and SMTP run one after the other. With no given host that is up to 3 hosts × 2
        // ports = 6 probes of at most 6 s each, so 36 s per protocol.
        var imap = await Find(request.ImapHost, "imap.", [(993, 1), (143, 2)], false);
        var smtp = await Find(request.SmtpHost, "smtp.", [(465, 1), (587, 2)], true);
        var message = (imap, smtp) switch
        {
            (not null, not null) => "Znaleziono serwery IMAP i SMTP.",
            (null, null) => "Nie znaleziono serwerów poczty. Wpisz adresy serwerów ręcznie.",
            (null, _) => "Nie znaleziono serwera IMAP. Wpisz jego adres ręcznie.",
            _ => "Nie znaleziono serwera SMTP. Wpisz jego adres ręcznie.",
        };
        return new(imap, smtp, message, attempts);
    }

    /// <summary>
    /// Security 1 is SSL/TLS on connect, 2 STARTTLS, as the account settings store them.
    /// </summary>
    private static async Task<bool> AnswersAsync(string host, int port, int security, bool smtp, CancellationToken ct)
    {
        // Linked so the caller's cancellation still stops the attempt, while the timeout ends only
        // this one probe.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(AttemptTimeout);
        var options = security == 1 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
        // A probe's own timeout or a network, TLS or protocol failure counts as "not answering".
        // Cancellation by the caller is not caught and ends the whole discovery.
        try
        {
            if (smtp)
            {
                using var client = new SmtpClient { Timeout = (int)AttemptTimeout.TotalMilliseconds };
                await client.ConnectAsync(host, port, options, attempt.Token);
                await client.DisconnectAsync(true, attempt.Token);
            }
            else
            {
                using var client = new ImapClient { Timeout = (int)AttemptTimeout.TotalMilliseconds };
                await client.ConnectAsync(host, port, options, attempt.Token);
                await client.DisconnectAsync(true, attempt.Token);
            }
            return true;
        }
        catch (Exception exception) when (!ct.IsCancellationRequested && exception is IOException or OperationCanceledException
            or System.Net.Sockets.SocketException or SslHandshakeException or MailKit.ProtocolException
            or MailKit.CommandException or TimeoutException)
        { return false; }
    }
}
