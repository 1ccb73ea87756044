using System.Net;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// The web app started as src/Program.cs starts it: the status endpoints answer before any database
// is connected, the licence runs the live trial, and the selected program's catalogue lists the
// example's modules.
[Collection("web host")]
public sealed class WebStartTests(WebHostFixture host)
{
    [Fact]
    public async Task HealthAndStatusAnswerWithoutADatabase()
    {
        var health = await host.GetAsync("/health");
        Assert.Equal((HttpStatusCode.OK, "ok"), (health.Status, health.Body.GetProperty("status").GetString()));
        var status = await host.GetAsync("/api/status");
        Assert.Equal(HttpStatusCode.OK, status.Status);
        Assert.Contains(status.Body.GetProperty("connected").ValueKind, new[] { JsonValueKind.True, JsonValueKind.False });
    }

    [Fact]
    public async Task AFreshLicenceStoreRunsTheTrial()
    {
        var license = await host.GetAsync("/api/license");
        Assert.Equal(HttpStatusCode.OK, license.Status);
        Assert.Equal(("trial", true, 7), (license.Body.GetProperty("mode").GetString(), license.Body.GetProperty("canUse").GetBoolean(),
            license.Body.GetProperty("trialDays").GetInt32()));
        Assert.Equal(JsonValueKind.Null, license.Body.GetProperty("maskedSerial").ValueKind);
    }

    [Fact]
    public async Task TheSelectedProgramListsTheExampleModules()
    {
        // The program's restrictions come from the example's data/restrictions.xml.
        var selected = await host.PostAsync("/api/programs/1");
        Assert.Equal((HttpStatusCode.OK, 1), (selected.Status, selected.Body.GetProperty("selectedId").GetInt32()));
        var modules = await host.GetAsync("/api/modules");
        Assert.Equal(["00_system", "01_przyklad", "02_dane_kontaktowe", "02_zaplanowane_zadania", "02_zaplanowane_zadania_markpro", "03_magazyn", "04_sprzedaz", "05_kadry", "99_creator"], modules.Body.EnumerateArray().Select(module => module.GetProperty("name").GetString()));
    }
}
