/*
 * Sends one drafted message either as email over SMTP through MailKit or as an SMS through an HTTP
 * form post to a configured gateway. Each path runs under its own overall deadline linked to the
 * caller's token. Each calls the caller's beforeTransmit callback after setup and just before the
 * payload goes out. Recognised failures become OutboundRejected with a short code, while transport
 * trouble surfaces as IOException or the library's own exceptions. The SMS path uses an injected
 * HttpClient when one is given, and otherwise a shared static client that does not follow
 * redirects.
 */
namespace RalroRen.Web.Tools;

using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using MimeKit;
using System.Text;

internal sealed record OutboundAccount(string Host, int Port, int Security, int Authentication, string Login, string Password, string Email, string Name, string Footer)
{
    /// <summary>
    /// Records generate a ToString that lists every property, which would print Password, so this
    /// override returns fixed text instead.
    /// </summary>
    public override string ToString() => "OutboundAccount (private)";
}

internal sealed record OutboundSms(string Login, string Password, string Sender, int Type)
{
    /// <summary>
    /// As with OutboundAccount, this keeps Login and Password out of the generated ToString.
    /// </summary>
    public override string ToString() => "OutboundSms (private)";
}

/// <summary>
/// Carries a short code such as "smtp_rejected" or "sms_configuration" for the caller to map, and
/// sets no message text.
/// </summary>
internal sealed class OutboundRejected(string code) : Exception
{
    internal string Code { get; } = code;
}

internal sealed class OutboundTransport(IConfiguration configuration, HttpClient? http = null) : IOutboundTransport
{
    /// <summary>
    /// Used when no client is injected; because redirects are off, a 3xx reply is returned as is
    /// and then fails the success check in SendSmsBodyAsync.
    /// </summary>
    private static readonly HttpClient Gateway = new(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(8) });
    private IConfiguration _configuration = configuration;
    private HttpClient? _http = http;

    public async Task<string> MailAsync(OutboundAccount account, AddonDraftPreview draft, string recipient, string messageId, Func<Task> beforeTransmit, CancellationToken ct)
    {
        using var message = new MimeMessage { Subject = draft.Subject, MessageId = messageId, Date = DateTimeOffset.Now };
        message.From.Add(new MailboxAddress(account.Name, account.Email));
        message.To.Add(MailboxAddress.Parse(recipient));
        var body = new BodyBuilder { TextBody = draft.Body };
        // The HTML part is added only when a footer exists. The body is HTML-encoded and wrapped
        // to keep its line breaks, while the footer is appended as raw markup.
        if (account.Footer.Length > 0) body.HtmlBody = "<div style=\"white-space:pre-wrap\">" + System.Net.WebUtility.HtmlEncode(draft.Body) + "</div><br>" + account.Footer;
        message.Body = body.ToMessageBody();
        return await SendMimeAsync(account, message, beforeTransmit, ct);
    }

    internal async Task<string> SendMimeAsync(OutboundAccount account, MimeMessage message, Func<Task> beforeTransmit, CancellationToken ct)
    {
        // The 30-second deadline covers connect, authentication, send and disconnect together, and
        // each client command is also limited to 20 seconds by Timeout.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        using var client = new SmtpClient { Timeout = 20_000 };
        try
        {
            // Security 1 maps to implicit TLS and 2 to STARTTLS; any other value connects without
            // TLS.
            await client.ConnectAsync(account.Host, account.Port, account.Security switch { 1 => SecureSocketOptions.SslOnConnect, 2 => SecureSocketOptions.StartTls, _ => SecureSocketOptions.None }, deadline.Token);
            if (account.Authentication != 0)
            {
                var mechanism = account.Authentication switch { 1 => "PLAIN", 2 => "LOGIN", 3 => "CRAM-MD5", 4 => "NTLM", _ => throw new OutboundRejected("smtp_configuration") };
                // Removing every other advertised mechanism makes AuthenticateAsync use only the
                // configured one. For example, Authentication 2 against a server offering PLAIN
                // and LOGIN leaves just LOGIN.
                foreach (var advertised in client.AuthenticationMechanisms.Where(value => value != mechanism).ToArray()) client.AuthenticationMechanisms.Remove(advertised);
                if (!client.AuthenticationMechanisms.Contains(mechanism)) throw new OutboundRejected("smtp_authentication_method");
                await client.AuthenticateAsync(account.Login, account.Password, deadline.Token);
            }
            // Runs only after connecting and any login succeed, so failures before this point
            // leave the callback uncalled.
            await beforeTransmit();
            await client.SendAsync(message, deadline.Token);
            // The message has already been sent at this point, so listed errors while closing are
            // swallowed and the id is still returned.
            try { await client.DisconnectAsync(true, deadline.Token); } catch (Exception exception) when (exception is IOException or OperationCanceledException or SmtpProtocolException or System.Net.Sockets.SocketException) { }
            return message.MessageId;
        }
        catch (MailKit.Security.AuthenticationException) { throw new OutboundRejected("smtp_authentication"); }
        catch (SmtpCommandException exception) when (exception.ErrorCode is SmtpErrorCode.MessageNotAccepted or SmtpErrorCode.SenderNotAccepted or SmtpErrorCode.RecipientNotAccepted) { throw new OutboundRejected("smtp_rejected"); }
        catch (NotSupportedException) { throw new OutboundRejected("smtp_security"); }
    }

    public Task<string> SmsAsync(OutboundSms account, AddonDraftPreview draft, string recipient, Func<Task> beforeTransmit, CancellationToken ct) => SendSmsBodyAsync(account, draft.Body, recipient, beforeTransmit, ct);

    internal async Task<string> SendSmsBodyAsync(OutboundSms account, string body, string recipient, Func<Task> beforeTransmit, CancellationToken ct)
    {
        var value = _configuration["LegacySmsSendEndpoint"] ?? "https://api100.sms-gateway.example/smsmaxapi/smsmaxapi.php";
        // The endpoint must be absolute, carry no user info, fragment or query, and use https, or
        // plain http only to a loopback host.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var endpoint) || endpoint.UserInfo.Length > 0 || endpoint.Fragment.Length > 0 || endpoint.Query.Length > 0 || (endpoint.Scheme != "https" && (endpoint.Scheme != "http" || !endpoint.IsLoopback))) throw new OutboundRejected("sms_configuration");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        // Strips leading '+' and then leading zeros, and prefixes exactly nine remaining
        // characters with 48. For example, "+00123456789" becomes "123456789" and then
        // "48123456789".
        var number = recipient.TrimStart('+');
        while (number.StartsWith('0')) number = number[1..];
        if (number.Length == 9) number = "48" + number;
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        var fields = new Dictionary<string, string> { ["login"] = account.Login, ["password"] = account.Password, ["getid"] = "1" };
        // Types 1 and 2 select other commands, and any other value uses the default send command.
        fields["cmd"] = account.Type switch { 1 => "sendpremiumsms", 2 => "sendflashsms", _ => "sendsms" };
        fields["p1"] = number;
        fields["p2"] = body;
        fields["p3"] = account.Sender;
        request.Content = new FormUrlEncodedContent(fields);
        await beforeTransmit();
        // Reading only the headers first lets the body be read in pieces below, under the same
        // deadline.
        using var response = await (_http ?? Gateway).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (!response.IsSuccessStatusCode) throw new IOException("SMS gateway response unavailable.");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        // The buffer is one byte larger than the 4096 accepted, so filling it completely means the
        // reply was too long.
        var bytes = new byte[4097];
        var count = 0;
        while (count < bytes.Length)
        {
            var read = await stream.ReadAsync(bytes.AsMemory(count), deadline.Token);
            if (read == 0) break;
            count += read;
        }
        if (count == bytes.Length) throw new IOException("SMS gateway response too large.");
        var result = Encoding.UTF8.GetString(bytes, 0, count).Trim();
        // A reply starting with "E:" or "T:", or equal to "false", counts as a gateway rejection.
        if (result.StartsWith("E:", StringComparison.Ordinal) || result.StartsWith("T:", StringComparison.Ordinal) || result == "false") throw new OutboundRejected("sms_rejected");
        var fragments = result.Split(';');
        // A valid acknowledgement has exactly two semicolon-separated parts: "002" or "004", then
        // an id of 1 to 40 letters, digits, '-' or '_'. For example, "002;ab-12" passes.
        if (fragments.Length != 2 || fragments[0] is not ("002" or "004") || fragments[1].Length is < 1 or > 40 || fragments[1].Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch is not '-' and not '_')) throw new IOException("SMS gateway acknowledgement unavailable.");
        // The whole trimmed reply, including its status part, is returned as the message
        // reference.
        return result;
    }
}
