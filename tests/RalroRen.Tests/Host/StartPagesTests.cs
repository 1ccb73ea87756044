using System.Net;

namespace RalroRen.Tests.Host;

// The pages the desktop window opens, the start page and the service monitor, served from the
// program's own folder whatever the content root, each reading the answers it shows.
[Collection("web host")]
public sealed class StartPagesTests(WebHostFixture host)
{
    [Theory]
    [InlineData("/", "/api/license")]
    [InlineData("/live-monitor.html", "/api/tools/service/monitor")]
    public async Task ThePageAnswersAndReadsItsEndpoint(string path, string endpoint)
    {
        using var response = await host.Client.GetAsync(path);
        Assert.Equal((HttpStatusCode.OK, "text/html"), (response.StatusCode, response.Content.Headers.ContentType?.MediaType));
        Assert.Contains(endpoint, await response.Content.ReadAsStringAsync());
    }
}
