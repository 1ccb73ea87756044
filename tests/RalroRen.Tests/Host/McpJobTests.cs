using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace RalroRen.Tests.Host;

// The local MCP server through the running host, talked to as AssistantRecordReadJobTests does: the
// signed-in session's token lists the tools and the example's list sources and counts the list's
// records; a wrong token is refused 401.
[Collection("web host")]
public sealed class McpJobTests(WebHostFixture host)
{
    [Fact]
    public async Task TheMcpTokenListsToolsAndSourcesAndCountsTheListsRecords()
    {
        // The MCP token belongs to the signed-in session, so the login comes first.
        await host.LoginAsync();
        // The count asserted below is 3, so exactly these three records are expected in the list.
        foreach (var name in new[] { "A", "B", "C" })
            await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa = name } });
        var scope = (await host.GetAsync("/api/mcp/status")).Body.GetProperty("scope");
        // Enabling MCP for the scope from the status answer returns the bearer token the client
        // sends.
        var token = (await host.PostAsync("/api/mcp/settings", new { scope, enabled = true })).Body.GetProperty("token").GetString();
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(host.Client.BaseAddress!, "/mcp"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        }));
        // Each tool answer is expected to be a single text block holding JSON. Single throws on
        // none or more.
        async Task<JsonElement> CallAsync(string tool, Dictionary<string, object?> arguments) =>
            JsonDocument.Parse(((TextContentBlock)(await client.CallToolAsync(tool, arguments)).Content.Single()).Text).RootElement;

        var tools = (await client.ListToolsAsync()).Select(tool => tool.Name).ToArray();
        Assert.Contains("list_module_sources", tools);
        Assert.Contains("query_module_source", tools);
        var sources = (await CallAsync("list_module_sources", [])).GetProperty("sources").EnumerateArray()
            .Select(source => source.GetProperty("module").GetString() + "/" + source.GetProperty("name").GetString()).ToArray();
        Assert.Contains("01_przyklad/lista", sources);
        Assert.Contains("03_magazyn/item1", sources);
        // The count mode answers with rows whose first row's first cell is the number of records.
        var count = await CallAsync("query_module_source", new() { ["module"] = "01_przyklad", ["menu"] = "menu1", ["item"] = "lista", ["mode"] = "count" });
        Assert.Equal(3, count.GetProperty("rows")[0][0].GetInt32());

        using var wrong = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/list" }) };
        // The request is built by hand, without the MCP client, with a bearer of the issued
        // token's length that is not the issued token.
        wrong.Headers.Authorization = new("Bearer", new string('0', token!.Length));
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.SendAsync(wrong)).StatusCode);
    }
}
