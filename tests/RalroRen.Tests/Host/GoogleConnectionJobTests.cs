using System.Net;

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

        var forged = await services.Web.Client.GetAsync("/oauth/google-calendar/callback?state=" + new string('A', 43) + "&code=obcy");
        Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);
    }
}
