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

    // The password reset (behind developer mode) gives a user of group 0 or 9 a temporary password
    // with a passed term (DatabaseSession.PasswordReset.cs); a group-9 user set so renews it and logs in.
    [Fact]
    public async Task AGroupNineUserRenewsTheResetPasswordAndLogsIn()
    {
        var (database, _) = await host.LoginAsync();
        await using var server = new MySqlConnection(
            $"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password};Database={database}");
        await server.OpenAsync();
        var id = Convert.ToString(await new MySqlCommand(
            "INSERT INTO dk_users (login, haslo, status, haslotermin) VALUES ('Serwis', MD5('T7tymczasowe'), 9, '2001-01-01'); SELECT LAST_INSERT_ID()",
            server).ExecuteScalarAsync());
        // The Administrator logs out (freeing its licence seat) and the login screen connects again.
        await host.PostAsync("/api/logout");
        Assert.Equal(HttpStatusCode.OK, (await host.PostAsync("/api/connect", host.Connection(database))).Status);
        var connectionId = (await host.GetAsync("/api/login/options")).Body.GetProperty("connectionId").GetString();

        var renewed = await host.PostAsync("/api/login/password", new { userId = id, connectionId, currentPassword = "T7tymczasowe", newPassword = "nowe22", repeatPassword = "nowe22" });
        Assert.Equal(HttpStatusCode.OK, renewed.Status);
        var login = await host.PostAsync("/api/login", new { userId = id, password = "nowe22", branchId = "", connectionId });
        Assert.Equal((HttpStatusCode.OK, 9), (login.Status, login.Body.GetProperty("user").GetProperty("role").GetInt32()));
    }
}
