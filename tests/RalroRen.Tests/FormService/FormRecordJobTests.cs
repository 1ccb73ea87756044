using System.Net;
using System.Text.Json;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.FormService;

// The record jobs of FormService through the running host (/api/forms/...) on the example
// module's form: a new record is opened and saved, and opened again as it was stored; a save with
// the version of a record that another session saved since is refused (record_changed); a save that
// the request itself rules out is answered before any record work starts.
[Collection("web host")]
public sealed class FormRecordJobTests(WebHostFixture host)
{
    private const string Record = "/api/forms/01_przyklad/dk_przyklad:default/records/";

    private static string Text(JsonElement body, string name) => body.GetProperty(name).GetString()!;

    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    [Fact]
    public async Task ANewRecordIsOpenedSavedAndOpenedAgainAsStored()
    {
        await host.LoginAsync();
        var opened = Ok(await host.GetAsync(Record + "0"));
        Assert.Equal("0", Text(opened, "recordId"));

        var saved = Ok(await host.PostAsync(Record + "0", new
        {
            values = new { nazwa = "Pierwszy" }, version = Text(opened, "version"), sessionId = Text(opened, "sessionId"),
        }));
        var id = Text(saved, "recordId");
        Assert.True(long.Parse(id) > 0);

        var reopened = Ok(await host.GetAsync(Record + id));
        Assert.Equal(("Pierwszy", Text(saved, "version")), (Text(reopened.GetProperty("values"), "nazwa"), Text(reopened, "version")));
    }

    [Fact]
    public async Task ASaveWithAnOlderVersionThanTheStoredRecordIsRefused()
    {
        await host.LoginAsync();
        var created = Ok(await host.PostAsync(Record + "0", new { values = new { nazwa = "Wspólny" } }));
        var id = Text(created, "recordId");
        var first = Ok(await host.GetAsync(Record + id));
        var second = Ok(await host.GetAsync(Record + id));
        Ok(await host.PostAsync(Record + id, new
        {
            values = new { nazwa = "Pierwsza sesja" }, version = Text(first, "version"), sessionId = Text(first, "sessionId"),
        }));

        var stale = await host.PostAsync(Record + id, new
        {
            values = new { nazwa = "Druga sesja" }, version = Text(second, "version"), sessionId = Text(second, "sessionId"),
        });
        Assert.Equal((HttpStatusCode.Conflict, "record_changed"), (stale.Status, Text(stale.Body, "errorCode")));
        Assert.Equal("Pierwsza sesja", Text(Ok(await host.GetAsync(Record + id)).GetProperty("values"), "nazwa"));
    }

    [Fact]
    public async Task SaveRefusesARequestWithoutValuesAndARecordIdThatIsNoNumber()
    {
        var empty = await host.PostAsync(Record + "0", new { });
        Assert.Equal((HttpStatusCode.BadRequest, "form_save_request"), (empty.Status, Text(empty.Body, "errorCode")));
        var id = await host.PostAsync(Record + "-1", new { values = new { nazwa = "A" } });
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_id"), (id.Status, Text(id.Body, "errorCode")));
    }
}
