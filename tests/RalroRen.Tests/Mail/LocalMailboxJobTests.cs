using System.Net;
using System.Text.Json;
using MimeKit;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Mail;

// The local mailbox (/api/local-mail) through the running host on the mail servers of scripts/mail:
// an account is added and tested, a wrong password is refused with the program's message; the
// messages placed on the server are listed and read back; a message sent arrives at the SMTP server.
[Collection("web host")]
public sealed class LocalMailboxJobTests(WebHostFixture host, MailServers mail) : IClassFixture<MailServers>
{
    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    private async Task<string> AddAccountAsync()
    {
        var account = Ok(await host.PostAsync($"/api/local-mail/accounts/{Guid.Empty}", new { revision = 0, settings = mail.Account() }));
        var id = account.GetProperty("id").GetString()!;
        Assert.True(Ok(await host.PostAsync($"/api/local-mail/accounts/{id}/test")).GetProperty("ok").GetBoolean());
        return id;
    }

    [Fact]
    public async Task MessagesPlacedOnTheServerAreListedAndReadBack()
    {
        var id = await AddAccountAsync();
        var wrong = await host.PostAsync($"/api/local-mail/accounts/{id}/test-settings", new { revision = 1, settings = mail.Account("zle") });
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "mail_authentication"), (wrong.Status, wrong.Body.GetProperty("errorCode").GetString()));
        Assert.Contains("Serwer odrzucił login lub hasło", wrong.Body.GetProperty("error").GetString());

        var invoice = new BodyBuilder { TextBody = "W załączeniu faktura." };
        invoice.Attachments.Add("faktura.pdf", "%PDF-1.4 faktura"u8.ToArray());
        mail.Place(new MimeMessage([new MailboxAddress("Jan Nowak", "jan@example.com")], [MailboxAddress.Parse(MailServers.Email)], "Faktura 7/2026", invoice.ToMessageBody()));
        mail.Place(new MimeMessage([new MailboxAddress("Anna Kowalska", "anna@example.com")], [MailboxAddress.Parse(MailServers.Email)], "Spotkanie", new TextPart("plain") { Text = "Do zobaczenia o 10." }));

        var folders = Ok(await host.GetAsync($"/api/local-mail/{id}/folders")).EnumerateArray().Select(folder => folder.GetProperty("kind").GetString()).ToArray();
        Assert.Equal(["inbox", "drafts", "sent", "trash"], folders);
        var page = Ok(await host.GetAsync($"/api/local-mail/{id}/messages?folder=INBOX"));
        var validity = page.GetProperty("uidValidity").GetUInt32();
        var listed = page.GetProperty("messages").EnumerateArray().ToDictionary(row => row.GetProperty("subject").GetString()!);
        Assert.Equal((false, true, false), (listed["Faktura 7/2026"].GetProperty("seen").GetBoolean(),
            listed["Faktura 7/2026"].GetProperty("hasAttachments").GetBoolean(), listed["Spotkanie"].GetProperty("hasAttachments").GetBoolean()));

        var message = $"/api/local-mail/{id}/body?folder=INBOX&validity={validity}&uid=";
        var body = Ok(await host.GetAsync(message + listed["Faktura 7/2026"].GetProperty("uid")));
        Assert.Equal(("\"Jan Nowak\" <jan@example.com>", MailServers.Email, "W załączeniu faktura.", "faktura.pdf"), (body.GetProperty("from").GetString(),
            body.GetProperty("to").GetString(), body.GetProperty("text").GetString()!.Trim(), body.GetProperty("attachments")[0].GetProperty("name").GetString()));
        Assert.Equal("Do zobaczenia o 10.", Ok(await host.GetAsync(message + listed["Spotkanie"].GetProperty("uid"))).GetProperty("text").GetString()!.Trim());
        var attachment = await host.Client.GetByteArrayAsync($"/api/local-mail/{id}/attachment?folder=INBOX&validity={validity}&index=0&uid={listed["Faktura 7/2026"].GetProperty("uid")}");
        Assert.Equal("%PDF-1.4 faktura"u8.ToArray(), attachment);
    }

    [Fact]
    public async Task AMessageSentArrivesAtTheSmtpServerWithItsRecipients()
    {
        var id = await AddAccountAsync();
        object Draft(string to) => new
        {
            requestId = Guid.NewGuid(), revision = 1, to, cc = "", bcc = "ukryty@example.com", subject = "Oferta grudniowa",
            text = "Dzień dobry, przesyłam ofertę.", inReplyTo = "", attachments = new[] { new { name = "oferta.txt", content = Convert.ToBase64String("cena 100 zł"u8) } },
        };
        var refused = await host.PostAsync($"/api/local-mail/{id}/send", Draft("nie adres"));
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "mail_recipient"), (refused.Status, refused.Body.GetProperty("errorCode").GetString()));

        var sent = Ok(await host.PostAsync($"/api/local-mail/{id}/send", Draft("jan@example.com; Anna <anna@example.com>")));
        Assert.Equal(("sent", ""), (sent.GetProperty("status").GetString(), sent.GetProperty("warning").GetString()));
        var received = Assert.Single(mail.Received("Oferta grudniowa"));
        Assert.Equal(("jan@example.com, anna@example.com, ukryty@example.com", MailServers.Email, "Dzień dobry, przesyłam ofertę."),
            (received.Headers["X-RcptTo"], received.From.Mailboxes.Single().Address, received.TextBody.Trim()));
        Assert.Equal("oferta.txt", received.Attachments.Single().ContentDisposition.FileName);
    }
}
