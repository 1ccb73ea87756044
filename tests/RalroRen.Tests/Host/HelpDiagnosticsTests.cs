using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Tests.Host;

// Help and diagnostics: a help report is made, read and downloaded (an unknown one is not found); a
// failing request (a report asked for with a body) is entered in the error journal, and its
// submission goes to the receiver that ErrorSubmission:Endpoint names (a listener on loopback here).
[Collection("web host")]
public sealed class HelpDiagnosticsTests(WebHostFixture host)
{
    [Fact]
    public async Task AHelpReportIsMadeReadAndDownloaded()
    {
        await host.LoginAsync();
        using var made = await host.Client.PostAsync("/api/help/reports", null);
        var report = await made.Content.ReadFromJsonAsync<JsonElement>();
        var id = report.GetProperty("id").GetString();
        Assert.Contains("| POST | /api/login | 200", report.GetProperty("previewText").GetString());

        Assert.Equal(report.GetProperty("previewText").GetString(), (await host.GetAsync($"/api/help/reports/{id}")).Body.GetProperty("previewText").GetString());
        using var file = await host.Client.GetAsync($"/api/help/reports/{id}/download");
        Assert.Equal(report.GetProperty("fileName").GetString(), file.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal(report.GetProperty("previewText").GetString(), await file.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await host.GetAsync("/api/help/reports/" + Guid.NewGuid().ToString("N"))).Status);
    }

    [Fact]
    public async Task AFailedRequestIsJournalledAndItsSubmissionSentToTheReceiver()
    {
        await host.LoginAsync();
        var failed = (await host.PostAsync("/api/help/reports", new { dni = 7 })).Body;
        var (id, token) = (failed.GetProperty("errorId").GetString()!, failed.GetProperty("submissionToken").GetString());
        var incident = host.Services.GetRequiredService<ErrorJournal>().Get(id);
        Assert.Equal(("POST /api/help/reports", "help_report_parameters_invalid", 400), (incident.Operation, incident.Code, incident.Status));

        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        using var receiver = new HttpListener { Prefixes = { url } };
        receiver.Start();
        var configuration = host.Services.GetRequiredService<IConfiguration>();
        var endpoint = configuration["ErrorSubmission:Endpoint"];
        configuration["ErrorSubmission:Endpoint"] = url;
        try
        {
            async Task<(HttpStatusCode, JsonElement)> Post(string step, object body)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/errors/{id}/submission/{step}") { Content = JsonContent.Create(body) };
                request.Headers.Add("X-Error-Report-Token", token);
                using var response = await host.Client.SendAsync(request);
                return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
            }
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("preview", new { company = "Firma", email = "jan@" })).Item1);
            var preview = (await Post("preview", new { company = "Firma", email = "jan@firma.pl" })).Item2;
            var sent = Post("send", new { previewToken = preview.GetProperty("previewToken").GetString() });

            // The receiver takes one form post and answers the code 1 (a fix is under way).
            var received = await receiver.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var form = HttpUtility.ParseQueryString(await new StreamReader(received.Request.InputStream).ReadToEndAsync());
            received.Response.Close("1"u8.ToArray(), false);
            Assert.Equal(("Firma", "jan@firma.pl", incident.Message), (form["company"], form["email"], form["oes"]));
            Assert.Contains(id, form["code"]);
            var result = (await sent).Item2;
            Assert.Equal(("sent", 1), (result.GetProperty("status").GetString(), result.GetProperty("responseCode").GetInt32()));
        }
        finally { configuration["ErrorSubmission:Endpoint"] = endpoint; }
    }
}
