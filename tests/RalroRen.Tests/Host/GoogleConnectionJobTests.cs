using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// Google calendar and contacts through the running host against the stand-in, as the example's
// list options run them. The planner option (02_zaplanowane_zadania_markpro) asks for a login; the
// consent page that the program opens with the option's token grants the events (PKCE), and the
// option given the token again reads the primary calendar's events of its range into dk_planner.
// The contractors' option (02_dane_kontaktowe) opens the contacts sync, which, answered, reads the
// account's contacts into dk_firmy. A login token that no option gave and a return that the program
// did not start are refused.
[Collection("web host")]
public sealed class GoogleConnectionJobTests(WebHostFixture host)
{
    /// <summary>
    /// Two client ids, so the calendar and the contacts are each consented to by their own client.
    /// </summary>
    private const string Calendar = "101-kalendarz.apps.googleusercontent.com", Contacts = "202-kontakty.apps.googleusercontent.com";

    /// <summary>
    /// This stores the credentials, asks for the consent address and opens it as a browser would.
    /// HttpClient follows redirects, so the status returned is that of the final page the program
    /// shows.
    /// </summary>
    private async Task<HttpStatusCode> ConnectAsync(string service, string clientId, string query = "")
    {
        Assert.Equal(HttpStatusCode.NoContent, (await host.PostAsync($"/api/local-google-{service}/credentials",
            new { clientId, clientSecret = "sekret" })).Status);
        var consent = (await host.PostAsync($"/api/local-google-{service}/authorize{query}")).Body.GetProperty("url").GetString()!;
        using var browser = new HttpClient();
        return (await browser.GetAsync(consent)).StatusCode;
    }

    // Adds to the same Google account through another client of it, as a phone does.
    private async Task AddAsync(string clientId, string path, params object[] items)
    {
        // 43 characters, the shortest verifier PKCE allows.
        const string Verifier = "telefon-telefon-telefon-telefon-telefon-tel";
        // An S256 challenge: the SHA-256 of the ASCII verifier in base64url without padding.
        var challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(Verifier)));
        // Redirects are off so the code can be read from the Location header instead of being
        // followed to a redirect address nothing listens on.
        using var phone = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = host.Stub.BaseAddress };
        var consent = await phone.GetAsync($"/o/oauth2/v2/auth?response_type=code&client_id={clientId}&redirect_uri=http://127.0.0.1:1/&code_challenge={challenge}&code_challenge_method=S256");
        var token = await phone.PostAsync("/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = QueryHelpers.ParseQuery(consent.Headers.Location!.Query)["code"].ToString(),
            ["code_verifier"] = Verifier, ["client_id"] = clientId, ["client_secret"] = "telefon", ["redirect_uri"] = "http://127.0.0.1:1/",
        }));
        // The access token then authorises every insert, and EnsureSuccessStatusCode stops the
        // test at the first item that fails.
        phone.DefaultRequestHeaders.Authorization = new("Bearer", (await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString());
        foreach (var item in items) (await phone.PostAsJsonAsync(path, item)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The same option key with no rows selected. inputToken and answer carry on a run that asked
    /// for input.
    /// </summary>
    private async Task<JsonElement> OptionAsync(string list, string? inputToken = null, string? answer = null) =>
        (await host.PostAsync($"/api/navigation/{list}/context", new { key = "m1/google", selectedIds = Array.Empty<string>(), inputToken, answer })).Body;

    [Fact]
    public async Task TheCalendarAndContactsSyncsReadTheAccountsEventsAndContacts()
    {
        const string Planner = "02_zaplanowane_zadania_markpro/menu1/zadania", Cards = "02_dane_kontaktowe/menu1/firmy";
        var (database, _) = await host.LoginAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await host.PostAsync("/api/local-google-calendar/credentials", new { clientId = Calendar, clientSecret = "sekret" })).Status);
        // Without a token the option asks for a login and hands out the token that the consent has
        // to carry.
        var login = (await OptionAsync(Planner)).GetProperty("inputToken").GetString();
        var stranger = await host.PostAsync("/api/local-google-calendar/authorize?listLoginToken=" + new string('A', 64));
        // A token that no option gave is refused with 409 before any consent is opened.
        Assert.Equal((HttpStatusCode.Conflict, "google_calendar_list_login"), (stranger.Status, stranger.Body.GetProperty("errorCode").GetString()));
        Assert.Equal(HttpStatusCode.OK, await ConnectAsync("calendar", Calendar, "?listLoginToken=" + login));
        var calendar = (await host.GetAsync("/api/local-google-calendar/calendars")).Body[0].GetProperty("id").GetString();
        await AddAsync(Calendar, $"/calendar/v3/calendars/{calendar}/events",
            new { summary = "Spotkanie", start = new { dateTime = "2027-03-10T10:00:00+01:00" }, end = new { dateTime = "2027-03-10T11:30:00+01:00" } },
            new { summary = "Urlop", start = new { date = "2027-03-15" }, end = new { date = "2027-03-17" } },
            new { summary = "Poza zakresem", start = new { date = "2031-01-02" }, end = new { date = "2031-01-03" } });
        // The third event lies outside the range the definition sets, so only two are added.
        Assert.Equal("Zakres z definicji: 2020-01-01 – 2029-12-31. Dodano: 2, zaktualizowano: 0.",
            (await OptionAsync(Planner, login)).GetProperty("messages")[0].GetProperty("text").GetString());

        Assert.Equal(HttpStatusCode.OK, await ConnectAsync("contacts", Contacts));
        await AddAsync(Contacts, "/v1/people:createContact", new { names = new[] { new { displayName = "Jan Nowak" } }, emailAddresses = new[] { new { value = "jan@nowak.pl" } } },
            new { names = new[] { new { displayName = "Anna Lis" } }, birthdays = new[] { new { date = new { year = 1990, month = 5, day = 17 } } } });
        // The contacts run also stops for input first. Its token and an answer continue it.
        var run = (await OptionAsync(Cards)).GetProperty("inputToken").GetString();
        Assert.Equal("Kontakty Google. Dodano 2, zaktualizowano lokalnie 0, wysłano 0, potwierdzono 0, konflikty 0, odłączono 0.",
            (await OptionAsync(Cards, run, "6")).GetProperty("messages")[0].GetProperty("text").GetString());

        await using var sql = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password};Database={database}");
        await sql.OpenAsync();
        async Task<List<string>> Rows(string query)
        {
            await using var reader = await new MySqlCommand(query, sql).ExecuteReaderAsync();
            var rows = new List<string>();
            while (await reader.ReadAsync()) rows.Add(reader.GetString(0));
            return rows;
        }
        // The timed event is stored as not all-day and the dated one as all-day, each with the
        // calendar's id.
        Assert.Equal(["Spotkanie 0 " + calendar, "Urlop 1 " + calendar], await Rows("SELECT CONCAT_WS(' ',tytul,caly_dzien,gcid) FROM dk_planner ORDER BY id"));
        // CONCAT yields NULL if any part is NULL, so a missing email or birthday is made empty.
        // That is why both rows have a double space.
        Assert.Equal(["Anna Lis  1990-05-17", "Jan Nowak jan@nowak.pl "], await Rows("SELECT CONCAT(nazwa,' ',COALESCE(email,''),' ',COALESCE(DATE(data_urodzenia),'')) FROM dk_firmy ORDER BY nazwa"));

        var forged = await host.Client.GetAsync("/oauth/google-calendar/callback?state=" + new string('A', 43) + "&code=obcy");
        // A callback whose state the program never issued is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);
    }
}
