using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// Help and diagnostics: a help report is made, read and downloaded (an unknown one is not found).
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
        // The report lists this session's requests, including the login's POST with its 200.
        Assert.Contains("| POST | /api/login | 200", report.GetProperty("previewText").GetString());

        Assert.Equal(report.GetProperty("previewText").GetString(), (await host.GetAsync($"/api/help/reports/{id}")).Body.GetProperty("previewText").GetString());
        using var file = await host.Client.GetAsync($"/api/help/reports/{id}/download");
        Assert.Equal(report.GetProperty("fileName").GetString(), file.Content.Headers.ContentDisposition!.FileName);
        // The download is the preview's text under the report's file name.
        Assert.Equal(report.GetProperty("previewText").GetString(), await file.Content.ReadAsStringAsync());
        // A fresh random id matches no report.
        Assert.Equal(HttpStatusCode.NotFound, (await host.GetAsync("/api/help/reports/" + Guid.NewGuid().ToString("N"))).Status);
    }
}
