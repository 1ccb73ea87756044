/*
 * Request, found-server and result records for IMAP and SMTP discovery.
 */
namespace RalroRen.Web.Mail;

public sealed record MailDiscoveryRequest(string Email, string ImapHost = "", string SmtpHost = "")
{
    /// <summary>
    /// Replaces the generated ToString, so printing the request hides the email and hosts.
    /// </summary>
    public override string ToString() => "Mail discovery (private)";
}

public sealed record MailDiscoveredServer(string Host, int Port, int Security, string Source);

public sealed record MailDiscoveryResult(
    MailDiscoveredServer? Imap,
    MailDiscoveredServer? Smtp,
    string Message,
    int Attempts);
