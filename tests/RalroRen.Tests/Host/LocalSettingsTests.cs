using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// Settings: the local preferences (page size, form layout splits, row height) are saved and read
// back, a page size the program doesn't offer is refused; the interface colours shared in the
// database's dk_configs and the user's own colours are saved and read back, a save on a stale
// shared revision is refused.
[Collection("web host")]
public sealed class LocalSettingsTests(WebHostFixture host)
{
    /// <summary>
    /// Returns the status and the parsed body. An empty body gives a default JsonElement, so 204
    /// answers are checked by status only. Clone detaches the root from the parsed document.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> PutAsync(string path, object body)
    {
        using var response = await host.Client.PutAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    [Fact]
    public async Task LocalPreferencesAreSavedAndReadBack()
    {
        // 250 is not an offered page size and is refused. The put with 100 that follows is the
        // value read back below.
        Assert.Equal(HttpStatusCode.BadRequest, (await PutAsync("/api/settings/local", new { pageSize = 250, confirmPrint = false, showTechnicalNames = true })).Status);
        Assert.Equal(HttpStatusCode.OK, (await PutAsync("/api/settings/local", new { pageSize = 100, confirmPrint = false, showTechnicalNames = true })).Status);
        // Two keys are saved by separate puts and both are read back, so saving one key must not
        // drop another.
        Assert.Equal(HttpStatusCode.NoContent, (await PutAsync("/api/settings/local/layout-splits", new { key = "ustawienia.a", value = new[] { 30.0, 70 } })).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await PutAsync("/api/settings/local/layout-splits", new { key = "ustawienia.b", value = new[] { 25.0, 75 } })).Status);
        Assert.Equal(HttpStatusCode.OK, (await PutAsync("/api/settings/local/row-height", new { rowHeight = 28 })).Status);

        var saved = (await host.GetAsync("/api/settings/local")).Body;
        Assert.Equal((100, false, true, 28), (saved.GetProperty("pageSize").GetInt32(), saved.GetProperty("confirmPrint").GetBoolean(),
            saved.GetProperty("showTechnicalNames").GetBoolean(), saved.GetProperty("rowHeight").GetInt32()));
        var splits = (await host.GetAsync("/api/settings/local/layout-splits")).Body;
        // Compared as raw JSON text. The 30.0 sent comes back as 30, so "[30,70]" expects whole
        // numbers written without a fraction.
        Assert.Equal("[30,70][25,75]", splits.GetProperty("ustawienia.a").GetRawText() + splits.GetProperty("ustawienia.b").GetRawText());
    }

    [Fact]
    public async Task SharedAndOwnInterfaceColoursAreSavedAndReadBack()
    {
        var (_, connectionId) = await host.LoginAsync();
        object Colors(string accent) => new { accent, background = "#f6f8fb", surface = "#ffffff", text = "#1f2937", sidebar = "#111c2f", sidebarText = "#d7e0ec" };
        // The shared colours are saved first with no revision. The revision in the answer is the
        // one a later save must carry.
        var shared = await PutAsync("/api/interface/global-colors", new { connectionId, userId = "1", globalRevision = (string?)null, colors = Colors("#aa2200") });
        var revision = shared.Body.GetProperty("globalRevision").GetString();
        object Own(string? globalRevision) => new { connectionId, userId = "1", language = "pl", colors = Colors("#006633"), useGlobalColors = false, globalRevision };

        // A save carrying no revision while a shared revision exists is stale and refused with
        // 409. The save with the current revision passes.
        Assert.Equal(HttpStatusCode.Conflict, (await PutAsync("/api/interface/preferences", Own(null))).Status);
        Assert.Equal(HttpStatusCode.OK, (await PutAsync("/api/interface/preferences", Own(revision))).Status);
        var read = (await host.GetAsync("/api/interface/preferences")).Body;
        // Both accents are read back separately: the user's own, the shared one, and the flag that
        // the own colours are in use.
        Assert.Equal(("#006633", "#aa2200", false), (read.GetProperty("colors").GetProperty("accent").GetString(),
            read.GetProperty("globalColors").GetProperty("accent").GetString(), read.GetProperty("usesGlobalColors").GetBoolean()));
    }
}
