using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// The web app started as the README does (WebHostFixture), with the addresses of the outside
// services pointed at the stand-in of stubs/OutsideServices, run as its own process on loopback.
// The settings go in as environment variables, which the host's configuration reads at its start.
public sealed class OutsideServicesHost : IAsyncLifetime
{
    private Process? _stub;
    public WebHostFixture Web { get; } = new();
    public HttpClient Stub { get; private set; } = null!;
    public string Url => Stub.BaseAddress!.ToString().TrimEnd('/');

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(WebHostFixture.Repository(), "stubs", "OutsideServices", "outside_services.py"));
        _stub = Process.Start(start)!;
        Stub = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{await _stub.StandardOutput.ReadLineAsync()}") };
        var settings = new Dictionary<string, string>
        {
            ["GoogleAuthorizationEndpoint"] = "/o/oauth2/v2/auth", ["GoogleTokenEndpoint"] = "/token",
            ["GoogleUserInfoEndpoint"] = "/v1/userinfo", ["GoogleCalendarEndpoint"] = "/calendar/v3/", ["GooglePeopleEndpoint"] = "/v1/",
            ["Assistant__LocalOllamaUrl"] = "", ["Assistant__OpenAiUrl"] = "", ["NbpApiEndpoint"] = "/api/", ["InterestRatesEndpoint"] = "/odsetki.xml",
            ["VatStatusEndpoint"] = "/vat/", ["CeidgEndpoint"] = "/ceidg/index.php", ["ErrorSubmission__Endpoint"] = "/api/desktop/errors.php",
            ["DeveloperLogEndpoint"] = "/api/desktop/logs.php", ["LegacySmsSendEndpoint"] = "/smsmaxapi/smsmaxapi.php",
        };
        foreach (var (name, path) in settings) Environment.SetEnvironmentVariable(name, Url + path);
        try { await Web.InitializeAsync(); }
        finally { foreach (var name in settings.Keys) Environment.SetEnvironmentVariable(name, null); }
    }

    public async Task DisposeAsync()
    {
        await Web.DisposeAsync();
        _stub?.Kill();
        Stub?.Dispose();
    }

    // Sends to the stand-in as the provider's own clients would (a rate table published, a model
    // pulled), or reads what its receivers took (GET /_log).
    public async Task<JsonElement> StubAsync(string path, object? body = null)
    {
        using var response = body is null ? await Stub.GetAsync(path) : await Stub.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}

[CollectionDefinition("outside services")]
public sealed class OutsideServicesCollection : ICollectionFixture<OutsideServicesHost>;
