using System.Net;
using System.Net.Http.Json;

namespace RalroRen.Tests.Host;

// Menu access by HTTP: the Administrator reads the example's menu entries, hides the list for his
// profile and reads it back hidden; a save on a revision read before that is refused.
[Collection("web host")]
public sealed class MenuAccessTests(WebHostFixture host)
{
    private const string Path = "/api/settings/menu-access", List = "01_przyklad/menu1/lista";

    private async Task<HttpStatusCode> SaveAsync(string connectionId, string revision, params string[] hidden)
    {
        using var response = await host.Client.PutAsJsonAsync(Path, new { connectionId, userId = "1", configurationUserId = "1", revision, hidden });
        return response.StatusCode;
    }

    [Fact]
    public async Task AHiddenMenuEntryIsSavedAndReadBack()
    {
        var (_, connectionId) = await host.LoginAsync();
        var state = (await host.GetAsync(Path + "?userId=1")).Body;
        Assert.Contains(List, state.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("key").GetString()));
        var revision = state.GetProperty("revision").GetString()!;

        Assert.Equal(HttpStatusCode.OK, await SaveAsync(connectionId, revision, List));
        Assert.Equal(HttpStatusCode.Conflict, await SaveAsync(connectionId, revision));
        var saved = (await host.GetAsync(Path + "?userId=1")).Body;
        Assert.Equal([List], saved.GetProperty("hidden").EnumerateArray().Select(e => e.GetString()));
        Assert.True(saved.GetProperty("entries").EnumerateArray().Single(e => e.GetProperty("key").GetString() == List).GetProperty("hidden").GetBoolean());
    }
}
