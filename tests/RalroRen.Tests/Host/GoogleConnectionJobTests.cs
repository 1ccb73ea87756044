using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;

namespace RalroRen.Tests.Host;

// Google calendar and contacts through the running host against the stand-in: the client's
// credentials are saved, the consent page the program opens gives a code back to the program's
// return page, the code is exchanged for tokens (PKCE) and the calendar list is read with them; the
// contacts connection reads the account's subject. A return the program did not start is refused.
[Collection("outside services")]
public sealed class GoogleConnectionJobTests(OutsideServicesHost services)
{
    private async Task<HttpStatusCode> ConnectAsync(string service, string clientId)
    {
        var web = services.Web;
        Assert.Equal(HttpStatusCode.NoContent, (await web.PostAsync($"/api/local-google-{service}/credentials",
            new { clientId, clientSecret = "sekret" })).Status);
        var consent = (await web.PostAsync($"/api/local-google-{service}/authorize")).Body.GetProperty("url").GetString()!;
        using var browser = new HttpClient();
        return (await browser.GetAsync(consent)).StatusCode;
    }

    // A token of the same Google account for another client, as a phone adding a contact has.
    private async Task<string> PhoneTokenAsync(string clientId)
    {
        const string Verifier = "telefon-telefon-telefon-telefon-telefon-tel";
        var challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(Verifier)));
        using var phone = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = services.Stub.BaseAddress };
        var consent = await phone.GetAsync($"/o/oauth2/v2/auth?response_type=code&client_id={clientId}&redirect_uri=http://127.0.0.1:1/&code_challenge={challenge}&code_challenge_method=S256");
        var code = QueryHelpers.ParseQuery(consent.Headers.Location!.Query)["code"].ToString();
        var token = await phone.PostAsync("/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = Verifier, ["client_id"] = clientId,
            ["client_secret"] = "telefon", ["redirect_uri"] = "http://127.0.0.1:1/",
        }));
        return (await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
    }

    [Fact]
    public async Task TheCalendarAndContactsConnectAndTheCalendarListIsRead()
    {
        await services.Web.LoginAsync();
        Assert.Equal(HttpStatusCode.OK, await ConnectAsync("calendar", "101-kalendarz.apps.googleusercontent.com"));
        var calendars = (await services.Web.GetAsync("/api/local-google-calendar/calendars")).Body;
        var primary = calendars[0];
        Assert.Equal((1, true, "owner"), (calendars.GetArrayLength(), primary.GetProperty("primary").GetBoolean(), primary.GetProperty("role").GetString()));
        Assert.Matches("^konto[0-9]+@gmail.com$", primary.GetProperty("id").GetString());

        Assert.Equal(HttpStatusCode.OK, await ConnectAsync("contacts", "202-kontakty.apps.googleusercontent.com"));
        Assert.True((await services.Web.GetAsync("/api/local-google-contacts/status")).Body.GetProperty("connected").GetBoolean());
        var phone = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await PhoneTokenAsync("202-kontakty.apps.googleusercontent.com"));
        foreach (var name in new[] { "Jan Nowak", "Anna Lis" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/people:createContact") { Content = JsonContent.Create(new { names = new[] { new { displayName = name } } }) };
            request.Headers.Authorization = phone;
            (await services.Stub.SendAsync(request)).EnsureSuccessStatusCode();
        }
        var contacts = services.Web.Services.GetRequiredService<GoogleContactsConnection>();
        var scope = FormSessionScope.From(await services.Web.Services.GetRequiredService<DatabaseSession>().GetStatusAsync(default), "00_system", "google-contacts", "0");
        var read = await contacts.ReadAsync(null, scope, (await contacts.StatusAsync(default, scope)).GrantStamp!, default);
        Assert.Equal((2, "s2", true), (read.Batch.Contacts.Count, read.Batch.NextSyncToken, read.Batch.FullSync));
        Assert.Equal("Anna Lis", read.Batch.Contacts[1].Data.GetProperty("names")[0].GetProperty("displayName").GetString());

        var forged = await services.Web.Client.GetAsync("/oauth/google-calendar/callback?state=" + new string('A', 43) + "&code=obcy");
        Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);
    }
}
