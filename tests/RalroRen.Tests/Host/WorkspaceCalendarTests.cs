using System.Net;

namespace RalroRen.Tests.Host;

// The workspace calendar over the example's planned tasks (02_zaplanowane_zadania): a task opened
// from the calendar is saved through its form, listed in its week and moved to a new time; a move
// that still expects the old time is refused.
[Collection("web host")]
public sealed class WorkspaceCalendarTests(WebHostFixture host)
{
    [Fact]
    public async Task ATaskIsListedAndMovedAndAStaleMoveIsRefused()
    {
        await host.LoginAsync();
        var scope = (await host.GetAsync("/api/workspace/features")).Body.GetProperty("scope").GetString();
        foreach (var (day, title) in new[] { ("14", "Przegląd"), ("15", "Spotkanie") })
        {
            // Opening from the calendar yields the version and sessionId that the form save must
            // carry.
            var opened = (await host.PostAsync("/api/workspace/calendar/open",
                new { scope, start = $"2026-12-{day}T09:00:00", end = $"2026-12-{day}T10:00:00" })).Body;
            var saved = await host.PostAsync("/api/forms/02_zaplanowane_zadania/dk_planner:default/records/0", new
            {
                values = new { tytul = title, data_od = $"2026-12-{day} 09:00:00", data_do = $"2026-12-{day} 10:00:00" },
                version = opened.GetProperty("version").GetString(), sessionId = opened.GetProperty("sessionId").GetString(),
            });
            Assert.Equal(HttpStatusCode.OK, saved.Status);
        }

        // id 2 is expected to be the second task saved above ("Spotkanie"). The expected times are
        // its times before the move.
        var move = new { scope, id = 2, start = "2026-12-16T11:00:00", end = "2026-12-16T12:00:00",
            expectedStart = "2026-12-15T09:00:00", expectedEnd = "2026-12-15T10:00:00" };
        Assert.Equal(HttpStatusCode.OK, (await host.PostAsync("/api/workspace/calendar/move", move)).Status);
        // The same expected times, now out of date because the task sits on the 16th, so the move
        // is refused as changed.
        var stale = await host.PostAsync("/api/workspace/calendar/move", move with { start = "2026-12-17T11:00:00", end = "2026-12-17T12:00:00" });
        Assert.Equal((HttpStatusCode.Conflict, "calendar_task_changed"), (stale.Status, stale.Body.GetProperty("errorCode").GetString()));

        var week = (await host.GetAsync($"/api/workspace/calendar?scope={scope}&month=2026-12&day=2026-12-14&period=week")).Body;
        // The week from the 14th shows the first task at its saved time and the second at its
        // moved time. The refused move left nothing behind.
        Assert.Equal(["Przegląd 2026-12-14T09:00:00", "Spotkanie 2026-12-16T11:00:00"], week.GetProperty("tasks").EnumerateArray()
            .Select(task => task.GetProperty("title").GetString() + " " + task.GetProperty("start").GetString()));
    }
}
