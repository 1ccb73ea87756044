using System.Net;
using System.Text.Json;
using MimeKit;
using MySqlConnector;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Mail;

// The mail jobs through the running host on the mail servers of scripts/mail. The local mailbox
// (/api/local-mail): an account is added and tested, a wrong password is refused with the program's
// message, the messages placed on the server are listed and read back, a message sent arrives at the
// SMTP server. The company mailbox (dk_mailbox): the example form's "Wyślij e-mail" button queues a
// message that the add-ons' queue (/api/addons/delivery/source-mail) sends, and the add-ons' delivery
// (/api/addons/delivery/prepare, /send) sends a mailing from it; a campaign goes out from
// the local account of the same mailbox; the workspace's mail (/api/workspace/mail*) reads them back.
[Collection("web host")]
public sealed class MailJobTests(WebHostFixture host, MailServers mail) : IClassFixture<MailServers>
{
    private const string Record = "/api/forms/01_przyklad/dk_przyklad:default/records/0";

    /// <summary>
    /// Fails with status and body in the message unless the answer is 200, and returns the body.
    /// </summary>
    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    /// <summary>
    /// ToString gives strings unquoted and numbers as their text, so counts are compared as "1" or
    /// "2".
    /// </summary>
    private static string Text(JsonElement body, string name) => body.GetProperty(name).ToString();

    private async Task<string> AddAccountAsync()
    {
        // Posted under Guid.Empty with revision 0; the new account's id is taken from the answer.
        // The test must pass before the account is used.
        var account = Ok(await host.PostAsync($"/api/local-mail/accounts/{Guid.Empty}", new { revision = 0, settings = mail.Account() }));
        var id = account.GetProperty("id").GetString()!;
        Assert.True(Ok(await host.PostAsync($"/api/local-mail/accounts/{id}/test")).GetProperty("ok").GetBoolean());
        return id;
    }

    [Fact]
    public async Task MessagesPlacedOnTheServerAreListedAndReadBack()
    {
        var id = await AddAccountAsync();
        // Revision 1 follows the add. The wrong password is refused with 422, mail_authentication
        // and the program's Polish message.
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
        // uidValidity must accompany every uid used below for bodies and attachments.
        var validity = page.GetProperty("uidValidity").GetUInt32();
        // Filtered by subject, because other tests deliver into the same inbox.
        var listed = page.GetProperty("messages").EnumerateArray().Where(row => Text(row, "subject") is "Faktura 7/2026" or "Spotkanie").ToDictionary(row => Text(row, "subject"));
        // The invoice is unseen and has an attachment. The meeting message has none.
        Assert.Equal((false, true, false), (listed["Faktura 7/2026"].GetProperty("seen").GetBoolean(),
            listed["Faktura 7/2026"].GetProperty("hasAttachments").GetBoolean(), listed["Spotkanie"].GetProperty("hasAttachments").GetBoolean()));

        var message = $"/api/local-mail/{id}/body?folder=INBOX&validity={validity}&uid=";
        var body = Ok(await host.GetAsync(message + listed["Faktura 7/2026"].GetProperty("uid")));
        // The sender's display name comes back quoted. The text is trimmed because the body can
        // end in a line break.
        Assert.Equal(("\"Jan Nowak\" <jan@example.com>", MailServers.Email, "W załączeniu faktura.", "faktura.pdf"), (body.GetProperty("from").GetString(),
            body.GetProperty("to").GetString(), body.GetProperty("text").GetString()!.Trim(), body.GetProperty("attachments")[0].GetProperty("name").GetString()));
        Assert.Equal("Do zobaczenia o 10.", Ok(await host.GetAsync(message + listed["Spotkanie"].GetProperty("uid"))).GetProperty("text").GetString()!.Trim());
        // Index 0 is the first attachment of the invoice. The bytes must equal those placed on the
        // server.
        var attachment = await host.Client.GetByteArrayAsync($"/api/local-mail/{id}/attachment?folder=INBOX&validity={validity}&index=0&uid={listed["Faktura 7/2026"].GetProperty("uid")}");
        Assert.Equal("%PDF-1.4 faktura"u8.ToArray(), attachment);
    }

    [Fact]
    public async Task AMessageSentArrivesAtTheSmtpServerWithItsRecipients()
    {
        var id = await AddAccountAsync();
        // A new requestId per call. The bcc recipient must receive the message without appearing
        // in To.
        object Draft(string to) => new
        {
            requestId = Guid.NewGuid(), revision = 1, to, cc = "", bcc = "ukryty@example.com", subject = "Oferta grudniowa",
            text = "Dzień dobry, przesyłam ofertę.", inReplyTo = "", attachments = new[] { new { name = "oferta.txt", content = Convert.ToBase64String("cena 100 zł"u8) } },
        };
        // The refused send delivers nothing: only one message with this subject arrives below.
        var refused = await host.PostAsync($"/api/local-mail/{id}/send", Draft("nie adres"));
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "mail_recipient"), (refused.Status, refused.Body.GetProperty("errorCode").GetString()));

        var sent = Ok(await host.PostAsync($"/api/local-mail/{id}/send", Draft("jan@example.com; Anna <anna@example.com>")));
        Assert.Equal(("sent", ""), (sent.GetProperty("status").GetString(), sent.GetProperty("warning").GetString()));
        var received = Assert.Single(mail.Received("Oferta grudniowa"));
        // X-RcptTo holds the envelope recipients, To then Bcc, so the hidden recipient appears
        // only there.
        Assert.Equal(("jan@example.com, anna@example.com, ukryty@example.com", MailServers.Email, "Dzień dobry, przesyłam ofertę."),
            (received.Headers["X-RcptTo"], received.From.Mailboxes.Single().Address, received.TextBody.Trim()));
        Assert.Equal("oferta.txt", received.Attachments.Single().ContentDisposition.FileName);
    }

    [Fact]
    public async Task TheQueueACampaignAndTheWorkspaceGoThroughTheSameMailbox()
    {
        var (database, _) = await host.LoginAsync();
        await using (var connection = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password};Database={database}"))
        {
            await connection.OpenAsync();
            // The company mailbox is written straight into dk_mailbox, pointing at the local IMAP
            // and SMTP ports. mailboxId = 1 below expects it to be the first row.
            await using var command = new MySqlCommand("INSERT INTO dk_mailbox(nazwa,email,podpis,typ,aktywne,domyslne,id_opiekun,imap,imap_port,imap_ssl," +
                $"smtp,smtp_port,smtp_ssl,smtp_auth,login,haslo) VALUES('Biuro','{MailServers.Email}','Biuro',1,1,1,0,'localhost',{mail.Imap},1," +
                $"'localhost',{mail.Smtp},2,1,'{MailServers.Login}','{MailServers.Password}')", connection);
            await command.ExecuteNonQueryAsync();
        }

        var form = Ok(await host.GetAsync(Record));
        // The "wyslij" button event on the example form queues one message for both addresses.
        Ok(await host.PostAsync(Record + "/events", new
        {
            sessionId = Text(form, "sessionId"), button = "wyslij", values = new { nazwa = "Zamówienie 12", email = "jan@example.com; anna@example.com" },
        }));
        var queue = Ok(await host.GetAsync("/api/addons/delivery/source-mail"));
        Assert.Equal("1", Text(queue, "ready"));
        // A "through" of -1 is refused. Only the "through" value the queue reported sends.
        var refused = await host.PostAsync("/api/addons/delivery/source-mail", new { scope = Text(queue, "scope"), through = "-1" });
        Assert.Equal((HttpStatusCode.BadRequest, "source_mail_queue_selection"), (refused.Status, Text(refused.Body, "errorCode")));
        var queued = Ok(await host.PostAsync("/api/addons/delivery/source-mail", new { scope = Text(queue, "scope"), through = Text(queue, "through") }));
        Assert.Equal(("1", ""), (Text(queued, "accepted"), Text(queued, "notice")));
        var order = Assert.Single(mail.Received("Zamówienie 12"));
        // The queued message goes out once to both recipients, from the mailbox's address.
        Assert.Equal(("jan@example.com, anna@example.com", MailServers.Email), (order.Headers["X-RcptTo"], order.From.Mailboxes.Single().Address));
        // A mailing lists its recipients one per line, and each gets its own message. The order of
        // arrival is not fixed, hence Order() below.
        var delivery = new { scope = Text(queue, "scope"), kind = "mailing", mailboxId = 1, draft = new { sender = MailServers.Email, recipients = "jan@example.com\newa@example.com", subject = "Dostawa 5", body = "Paczka wysłana." } };
        var sending = new { delivery.scope, delivery.kind, delivery.mailboxId, delivery.draft, token = Text(Ok(await host.PostAsync("/api/addons/delivery/prepare", delivery)), "token") };
        Assert.Equal("2", Text(Ok(await host.PostAsync("/api/addons/delivery/send", sending)), "sent"));
        Assert.Equal(["ewa@example.com", "jan@example.com"], mail.Received("Dostawa 5").Select(message => message.Headers["X-RcptTo"]).Order());

        // The campaign goes out through a local account with the same address, not through
        // dk_mailbox.
        var account = await AddAccountAsync();
        var draft = new
        {
            scope = Text(Ok(await host.GetAsync("/api/addons/campaigns/context")), "scope"), kind = "mailing", accountId = account,
            recipients = "jan@example.com\nanna@example.com", subject = "Nowości grudnia", body = "Nowości", html = "<p>Nowości</p>", template = "news", delaySeconds = 0,
        };
        var token = Text(Ok(await host.PostAsync("/api/addons/campaigns/prepare", draft)), "token");
        Assert.Equal("2", Text(Ok(await host.PostAsync("/api/addons/campaigns/send", new { draft, token })), "sent"));
        Assert.Equal(["anna@example.com", "jan@example.com"], mail.Received("Nowości grudnia").Select(message => message.Headers["X-RcptTo"]).Order());

        var scope = Text(queue, "scope");
        // Exactly one mailbox, the one inserted above, is visible in the workspace.
        var mailbox = Assert.Single(Ok(await host.GetAsync($"/api/workspace/mailboxes?scope={scope}")).EnumerateArray());
        var box = $"/api/workspace/mail/{Text(mailbox, "id")}";
        Assert.Contains("INBOX", Ok(await host.GetAsync($"{box}/folders?scope={scope}")).EnumerateArray().Select(folder => Text(folder, "name")));
        var page = Ok(await host.GetAsync($"{box}/messages?scope={scope}&folder=INBOX"));
        var listed = page.GetProperty("messages").EnumerateArray().ToArray();
        var subjects = listed.Select(row => Text(row, "subject")).ToArray();
        // The campaign reaches the inbox once per recipient, and the queued order once.
        Assert.Equal((2, 1), (subjects.Count(subject => subject == "Nowości grudnia"), subjects.Count(subject => subject == "Zamówienie 12")));
        var uid = Text(listed.Single(row => Text(row, "subject") == "Zamówienie 12"), "uid");
        // uid and uidValidity from the same page identify the message.
        var body = Ok(await host.GetAsync($"{box}/body?scope={scope}&folder=INBOX&uid={uid}&validity={Text(page, "uidValidity")}"));
        Assert.Equal(("Zamówienie 12", "jan@example.com, anna@example.com"), (Text(body, "text").Trim(), Text(body, "to")));
    }
}
