using System.Net;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// The lookups of the example form through the running host: the NIP field's button asks the
// company register (CEIDG gateway, after its session negotiation) and the form's fonget_ceidg
// fills the name; leaving the field runs fonexit_donip, whose GetVatStatus reads the VAT white
// list. A NIP with a wrong check digit is not found in the register.
[Collection("web host")]
public sealed class FormLookupJobTests(WebHostFixture host)
{
    private const string Record = "/api/forms/01_przyklad/dk_przyklad:default/records/0";

    private async Task<(HttpStatusCode Status, JsonElement Body)> LookupAsync(string session, string nip, bool register) => register
        ? await host.PostAsync(Record + "/field-actions", new { sessionId = session, field = "nip", values = new { nip } })
        : await host.PostAsync(Record + "/events", new { sessionId = session, field = "nip", eventKind = "exit", values = new { nip } });

    [Fact]
    public async Task TheRegisterFillsTheNameAndTheWhiteListTheVatStatus()
    {
        await host.LoginAsync();
        var session = (await host.GetAsync(Record)).Body.GetProperty("sessionId").GetString()!;

        var found = await LookupAsync(session, "526-104-08-28", true);
        Assert.Equal(("registry", "PODMIOT 5261040828"), (found.Body.GetProperty("kind").GetString(),
            found.Body.GetProperty("applied").GetProperty("values").GetProperty("nazwa").GetString()));
        var status = await LookupAsync(session, "5261040828", false);
        Assert.Equal("Czynny", status.Body.GetProperty("values").GetProperty("status_vat").GetString());

        var missing = await LookupAsync(session, "5261040829", true);
        Assert.Equal((HttpStatusCode.NotFound, "registry_not_found"), (missing.Status, missing.Body.GetProperty("errorCode").GetString()));
    }
}
