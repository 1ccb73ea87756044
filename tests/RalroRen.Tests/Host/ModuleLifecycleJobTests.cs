using System.Text.Json;

namespace RalroRen.Tests.Host;

// The example's modules folder through the running host: the login runs system.pas's fopendatabase
// (ready, the cron waiting, nothing journaled), cron.pas's toast reaches /api/status after the
// cron's minute, and the logout runs fonclosedatabase.
[Collection("web host")]
public sealed class ModuleLifecycleJobTests(WebHostFixture host)
{
    static JsonElement Execution(JsonElement lifecycle, int @event) =>
        lifecycle.GetProperty("executions").EnumerateArray().Last(e => e.GetProperty("event").GetInt32() == @event);

    [Fact]
    public async Task TheLoginOpensTheModulesTheCronShowsItsToastAndTheLogoutClosesThem()
    {
        await host.LoginAsync();
        var lifecycle = (await host.GetAsync("/api/database/lifecycle")).Body;
        Assert.True(lifecycle.GetProperty("ready").GetBoolean());
        Assert.Equal("waiting", lifecycle.GetProperty("cron").GetString());
        var opened = Execution(lifecycle, 2);
        Assert.Equal("executed", opened.GetProperty("status").GetString());
        Assert.Equal(JsonValueKind.Null, opened.GetProperty("errorId").ValueKind);

        // The cron runs a minute after the login; its toast is shown for 20 seconds.
        string? toast = null;
        for (var deadline = DateTime.UtcNow.AddMinutes(2); toast is null && DateTime.UtcNow < deadline; await Task.Delay(2000))
            toast = (await host.GetAsync("/api/status")).Body.GetProperty("cronToasts").EnumerateArray()
                .Select(t => t.GetProperty("message").GetProperty("text").GetString()).FirstOrDefault();
        Assert.Equal("Cron modułów\nZadania cykliczne modułów zostały uruchomione.", toast);

        await host.PostAsync("/api/logout");
        var closed = (await host.GetAsync("/api/database/lifecycle")).Body;
        Assert.Equal("stopped", closed.GetProperty("cron").GetString());
        Assert.Equal("executed", Execution(closed, 3).GetProperty("status").GetString());
    }
}
