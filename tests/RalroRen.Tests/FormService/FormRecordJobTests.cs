using System.Net;
using System.Text.Json;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.FormService;

// The record jobs of FormService through the running host (/api/forms/...): a save that the
// request itself rules out is answered before any record work starts.
[Collection("web host")]
public sealed class FormRecordJobTests(WebHostFixture host)
{
    private const string Record = "/api/forms/01_przyklad/dk_przyklad:default/records/";

    private static string Text(JsonElement body, string name) => body.GetProperty(name).GetString()!;

    [Fact]
    public async Task SaveRefusesARequestWithoutValuesAndARecordIdThatIsNoNumber()
    {
        var empty = await host.PostAsync(Record + "0", new { });
        Assert.Equal((HttpStatusCode.BadRequest, "form_save_request"), (empty.Status, Text(empty.Body, "errorCode")));
        var id = await host.PostAsync(Record + "-1", new { values = new { nazwa = "A" } });
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_id"), (id.Status, Text(id.Body, "errorCode")));
    }
}
