using System.Net;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.FormService;

// The record read of the MCP tool query_module_source (mode record) through the running host, by
// an MCP client with the token of the signed-in session: the form opens with the example's list
// (01_przyklad, menu1, lista) as its navigation origin and answers with the stored record.
[Collection("web host")]
public sealed class AssistantRecordReadJobTests(WebHostFixture host)
{
    [Fact]
    public async Task TheMcpRecordReadReturnsTheStoredRecordOfTheList()
    {
        await host.LoginAsync();
        var saved = await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa = "Z listy" } });
        var id = saved.Body.GetProperty("recordId").GetString()!;
        var scope = (await host.GetAsync("/api/mcp/status")).Body.GetProperty("scope");
        var token = (await host.PostAsync("/api/mcp/settings", new { scope, enabled = true })).Body.GetProperty("token").GetString();
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(host.Client.BaseAddress!, "/mcp"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        }));
        async Task<CallToolResult> ReadAsync(string recordId) => await client.CallToolAsync("query_module_source",
            new Dictionary<string, object?> { ["module"] = "01_przyklad", ["menu"] = "menu1", ["item"] = "lista", ["mode"] = "record", ["recordId"] = recordId });

        var record = JsonDocument.Parse(((TextContentBlock)(await ReadAsync(id)).Content.Single()).Text).RootElement;
        Assert.Equal((id, saved.Body.GetProperty("version").GetString()), (record.GetProperty("recordId").GetString(), record.GetProperty("version").GetString()));
        Assert.Contains(record.GetProperty("fields").EnumerateArray(), field => field.GetProperty("value").GetString() == "Z listy");
        Assert.True((await ReadAsync("999")).IsError);
    }
}
