using System.Net;
using System.Text.Json;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Runtime;

// The print of a saved record through the running host: a form without a template or print hooks
// of its own prints the record's stored values as a print job, which the print preview reads back.
[Collection("web host")]
public sealed class RecordPrintJobTests(WebHostFixture host)
{
    private const string Record = "/api/forms/01_przyklad/dk_przyklad:default/records/";

    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    [Fact]
    public async Task ASavedRecordPrintsItsValuesIntoThePreviewJob()
    {
        await host.LoginAsync();
        var id = Ok(await host.PostAsync(Record + "0", new { values = new { nazwa = "Rekord do wydruku" } }))
            .GetProperty("recordId").GetString();

        var printed = Ok(await host.PostAsync(Record + id + "/print", new { }));
        Assert.Equal("source-record", printed.GetProperty("mode").GetString());

        using var preview = await host.Client.GetAsync("/print-preview/" + printed.GetProperty("jobId").GetString());
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        Assert.Contains("Rekord do wydruku", await preview.Content.ReadAsStringAsync());
    }
}
