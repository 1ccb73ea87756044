using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.FormService;

// A record's XML export through the running host: two saved records of the example form are
// opened and each is exported with its stored values (wartosc as the form's script computed it),
// under a file name of its table and id; a form session that does not exist is refused.
[Collection("web host")]
public sealed class RecordXmlExportJobTests(WebHostFixture host)
{
    private const string Records = "/api/forms/01_przyklad/dk_przyklad:default/records/";

    [Fact]
    public async Task EachOpenedRecordIsExportedWithItsStoredValues()
    {
        await host.LoginAsync();
        foreach (var (nazwa, ilosc) in new[] { ("Pierwszy", 2), ("Drugi", 3) })
        {
            var id = (await host.PostAsync(Records + "0", new { values = new { nazwa, ilosc = $"{ilosc}", cena = "1.5" } })).Body.GetProperty("recordId").GetString();
            var sessionId = (await host.GetAsync(Records + id)).Body.GetProperty("sessionId").GetString();
            using var response = await host.Client.PostAsJsonAsync(Records + id + "/export-xml", new { sessionId });
            Assert.Equal($"dk_przyklad-{id}.xml", response.Content.Headers.ContentDisposition?.FileName);
            var fields = XDocument.Parse(await response.Content.ReadAsStringAsync()).Descendants("field").ToDictionary(field => (string)field.Attribute("name")!, field => field.Value);
            Assert.Equal((id, nazwa, ilosc * 1.5m), (fields["id"], fields["nazwa"], decimal.Parse(fields["wartosc"], System.Globalization.CultureInfo.InvariantCulture)));
        }
        var expired = await host.PostAsync(Records + "1/export-xml", new { sessionId = "nie-ma" });
        Assert.Equal((HttpStatusCode.Conflict, "form_session_expired"), (expired.Status, expired.Body.GetProperty("errorCode").GetString()));
    }
}
