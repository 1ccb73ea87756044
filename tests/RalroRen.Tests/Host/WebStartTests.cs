using System.Net;

namespace RalroRen.Tests.Host;

// The web app started as src/Program.cs starts it: the status endpoints answer before any database
// is connected.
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
        Assert.Equal(System.Text.Json.JsonValueKind.Null, status.Body.GetProperty("connection").ValueKind);
    }
}
