using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// What the program sends out, through the running host to the stand-in's receivers: an error
// report (recorded, previewed, sent; the receiver's code comes back), the developer logs, and a
// bulk SMS through the gateway with each message recorded in dk_sms under the gateway's id. A
// phone number the draft cannot hold is refused before anything is sent.
[Collection("web host")]
public sealed class SubmissionJobTests(WebHostFixture host)
{
    /// <summary>
    /// Reads the receivers' record at /_log and keeps the items of one kind in their recorded
    /// order, so [0] is the first of that kind.
    /// </summary>
    private async Task<JsonElement> SentAsync(string kind) =>
        JsonSerializer.SerializeToElement((await host.StubAsync("/_log")).EnumerateArray().Where(item => item.GetProperty("kind").GetString() == kind));

    [Fact]
    public async Task AnErrorReportAndTheLogsReachTheirReceivers()
    {
        // The answer carries the report id and a submission token. Preview and send each require
        // that token in X-Error-Report-Token.
        var report = (await host.PostAsync("/api/errors/client", new { source = "ui", operation = "GET /api/workspace", message = "Próba" })).Body;
        var id = report.GetProperty("id").GetString()!;
        using var preview = new HttpRequestMessage(HttpMethod.Post, $"/api/errors/{id}/submission/preview") { Content = JsonContent.Create(new { email = "jan@example.com" }) };
        preview.Headers.Add("X-Error-Report-Token", report.GetProperty("submissionToken").GetString());
        // Preview returns the previewToken that the send must present.
        var token = JsonDocument.Parse(await (await host.Client.SendAsync(preview)).Content.ReadAsStringAsync()).RootElement.GetProperty("previewToken").GetString();
        using var send = new HttpRequestMessage(HttpMethod.Post, $"/api/errors/{id}/submission/send") { Content = JsonContent.Create(new { previewToken = token }) };
        send.Headers.Add("X-Error-Report-Token", report.GetProperty("submissionToken").GetString());
        var result = JsonDocument.Parse(await (await host.Client.SendAsync(send)).Content.ReadAsStringAsync()).RootElement;
        // The send reports status "sent" and passes back the receiver's response code, 0 here.
        Assert.Equal(("sent", 0), (result.GetProperty("status").GetString(), result.GetProperty("responseCode").GetInt32()));
        Assert.Equal(id, (await SentAsync("error"))[0].GetProperty("id").GetString());

        // The number of lines the host reports sending must equal the number the receiver
        // recorded.
        var lines = (await host.PostAsync("/api/help/logs/send")).Body.GetProperty("lines").GetInt32();
        Assert.Equal(lines, (await SentAsync("logs"))[0].GetProperty("lines").GetInt32());
    }

    [Fact]
    public async Task ABulkSmsGoesThroughTheGatewayAndIsRecorded()
    {
        var (database, _) = await host.LoginAsync();
        await using var sql = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password};Database={database}");
        await sql.OpenAsync();
        // The gateway login, password and sender are read from dk_configs, so they are written
        // before the draft is prepared.
        await new MySqlCommand("INSERT INTO dk_configs(nazwa,wartosc) VALUES ('SMSLogin','firma'),('SMSPassword','tajne'),('SMSNadawca','FIRMA')", sql).ExecuteNonQueryAsync();
        var scope = (await host.GetAsync("/api/addons/delivery/context")).Body.GetProperty("scope").GetString();
        object Draft(string recipients) => new { sender = "", recipients, subject = "", body = "Wizyta jutro o 10:00." };
        object Send(string recipients, string? token = null) => token is null
            ? new { scope, kind = "bulk-sms", mailboxId = 0, draft = Draft(recipients) }
            : new { scope, kind = "bulk-sms", mailboxId = 0, draft = Draft(recipients), token };

        // "12345" is a number the draft cannot hold, so the whole prepare is refused. No SMS
        // reaches the gateway and the log below holds only the later send.
        var refused = await host.PostAsync("/api/addons/delivery/prepare", Send("601234567\n12345"));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_addon_draft"), (refused.Status, refused.Body.GetProperty("errorCode").GetString()));
        // Send repeats the same draft with the token from prepare. Send builds the request without
        // a token for prepare and with one for send.
        var token = (await host.PostAsync("/api/addons/delivery/prepare", Send("601234567\n+48 602 345 678"))).Body.GetProperty("token").GetString();
        var receipt = (await host.PostAsync("/api/addons/delivery/send", Send("601234567\n+48 602 345 678", token))).Body;
        Assert.Equal((2, 2), (receipt.GetProperty("total").GetInt32(), receipt.GetProperty("sent").GetInt32()));

        var sms = await SentAsync("sms");
        // The gateway gets numbers with the country prefix and no "+" or spaces, e.g. "601234567"
        // → "48601234567". dk_sms keeps each number as entered minus spaces, with the gateway ids
        // in send order.
        Assert.Equal(["48601234567", "48602345678"], sms.EnumerateArray().Select(item => item.GetProperty("to").GetString()));
        await using var rows = await new MySqlCommand("SELECT CONCAT(telefon,' ',uid) FROM dk_sms ORDER BY id", sql).ExecuteReaderAsync();
        var stored = new List<string>();
        while (await rows.ReadAsync()) stored.Add(rows.GetString(0));
        Assert.Equal(["601234567 sms-1", "+48602345678 sms-2"], stored);
    }
}
