using System.Net;
using MySqlConnector;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Database;

// An application user whose password term (dk_users.haslotermin) has passed is refused at login
// until the password is renewed; the renewal checks the current password before it changes it
// and clears the passed term with it.
[Collection("web host")]
public sealed class ApplicationLoginExpiryTests(WebHostFixture host)
{
    [Fact]
    public async Task AnExpiredPasswordIsRefusedUntilRenewed()
    {
        await using var server = new MySqlConnection(
            $"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password}");
        await server.OpenAsync();
        await new MySqlCommand("""
            CREATE DATABASE g5_hasla CHARACTER SET utf8mb4;
            CREATE TABLE g5_hasla.dk_users (id INT NOT NULL PRIMARY KEY, login VARCHAR(40), haslo VARCHAR(32), status INT, haslotermin DATE) ENGINE=InnoDB;
            INSERT INTO g5_hasla.dk_users VALUES (1, 'Kasia', MD5('stare1'), 0, '2020-01-31');
            """, server).ExecuteNonQueryAsync();
        var connection = new { host = "127.0.0.1", port = host.MariaDbPort, database = "g5_hasla", username = WebHostFixture.User, password = WebHostFixture.Password };
        Assert.Equal(HttpStatusCode.OK, (await host.PostAsync("/api/connect", connection)).Status);
        try
        {
            var connectionId = (await host.GetAsync("/api/login/options")).Body.GetProperty("connectionId").GetString();
            object Login(string password) => new { userId = "1", password, branchId = "", connectionId };

            var expired = await host.PostAsync("/api/login", Login("stare1"));
            Assert.Equal((HttpStatusCode.BadRequest, "Hasło wygasło. Ustaw nowe hasło, aby się zalogować."), (expired.Status, expired.Body.GetProperty("error").GetString()));
            var wrong = await host.PostAsync("/api/login/password", new { userId = "1", connectionId, currentPassword = "inne", newPassword = "nowe22", repeatPassword = "nowe22" });
            Assert.Equal(HttpStatusCode.BadRequest, wrong.Status);

            var renewed = await host.PostAsync("/api/login/password", new { userId = "1", connectionId, currentPassword = "stare1", newPassword = "nowe22", repeatPassword = "nowe22" });
            Assert.Equal(HttpStatusCode.OK, renewed.Status);
            // The new password is stored with the passed term cleared; the old one is now wrong.
            var row = await new MySqlCommand("SELECT CONCAT(haslo = MD5('nowe22'), IFNULL(haslotermin, '-')) FROM g5_hasla.dk_users", server).ExecuteScalarAsync();
            Assert.Equal("1-", row);
            Assert.Equal("Niepoprawny użytkownik lub hasło.", (await host.PostAsync("/api/login", Login("stare1"))).Body.GetProperty("error").GetString());
        }
        finally { await host.PostAsync("/api/disconnect"); }
    }
}
