using System.Net;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// The task counter of the example's task list (02_zaplanowane_zadania/menu1/item1) through the
// running host: it counts the tasks other users added since the last check, and its clear
// (functions_liczniki.pas) zeroes it.
[Collection("web host")]
public sealed class NavigationCounterJobTests(WebHostFixture host)
{
    [Fact]
    public async Task TheTaskCounterCountsOtherUsersNewTasksAndItsClearZeroesIt()
    {
        var (database, _) = await host.LoginAsync();
        var session = (await host.GetAsync("/api/status")).Body.GetProperty("sourceThreadScope").GetString();
        async Task<int> CountAsync() =>
            (await host.PostAsync("/api/navigation/counters/tasks", new { session })).Body.GetProperty("count").GetInt32();
        // The first refresh makes the user's counter row.
        Assert.Equal(0, await CountAsync());

        // Since the last check a minute ago another user added two tasks, the user himself one.
        await using (var sql = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password};Database={database}"))
        {
            await sql.OpenAsync();
            await new MySqlCommand("UPDATE dk_liczniki_mod SET check_time=NOW()-INTERVAL 1 MINUTE; " +
                "INSERT INTO dk_planner(tytul,add_id_users,add_time) VALUES ('Telefon',2,NOW()),('Oferta',2,NOW()),('Moje',1,NOW())", sql).ExecuteNonQueryAsync();
        }
        Assert.Equal(2, await CountAsync());

        var cleared = await host.PostAsync("/api/navigation/02_zaplanowane_zadania/menu1/item1/counter/clear", new { session });
        Assert.Equal(HttpStatusCode.OK, cleared.Status);
        Assert.Equal(0, cleared.Body.GetProperty("count").GetInt32());
        Assert.Equal(0, await CountAsync());
    }
}
