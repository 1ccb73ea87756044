using System.Net;

namespace RalroRen.Tests.Host;

// The request log: every API request the host handles is entered with its method, path and the
// status it ended with, and the tools' log endpoint reads them back newest first.
[Collection("web host")]
public sealed class RequestLogTests(WebHostFixture host)
{
    [Fact]
    public async Task HandledRequestsAreReadBackFromTheLog()
    {
        await host.LoginAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await host.GetAsync("/api/nie-ma-takiej-sciezki")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.GetAsync("/api/tools/logs?limit=0")).Status);

        var entries = (await host.GetAsync("/api/tools/logs?limit=200")).Body.GetProperty("entries").EnumerateArray()
            .Select(e => (Method: e.GetProperty("method").GetString(), Route: e.GetProperty("route").GetString(),
                Status: e.GetProperty("status").GetInt32(), Level: e.GetProperty("level").GetString())).ToList();
        Assert.Equal(("GET", "/api/tools/logs", 400, "warning"), entries[0]);
        Assert.Equal(("GET", "/api/nie-ma-takiej-sciezki", 404, "warning"), entries[1]);
        Assert.Contains(("POST", "/api/login", 200, "info"), entries);
    }
}
