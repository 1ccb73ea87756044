using System.Net;
using MySqlConnector;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Database;

// Jobs of the open database against the private MariaDB of the web host: a refused login is
// reported by the server's own cause, and a SQL backup of the open database brings its rows
// back when restored over it.
[Collection("web host")]
public sealed class DatabaseBackupJobTests(WebHostFixture host)
{
    private object Connection(string database, string password = WebHostFixture.Password) => new
    {
        host = "127.0.0.1", port = host.MariaDbPort, database, username = WebHostFixture.User, password
    };

    private async Task<MySqlConnection> OpenAsync(string database = "")
    {
        var connection = new MySqlConnection(
            $"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password};Database={database}");
        await connection.OpenAsync();
        return connection;
    }

    private async Task<List<string>> RowsAsync(string database)
    {
        await using var connection = await OpenAsync(database);
        await using var command = new MySqlCommand("SELECT CONCAT_WS('|', id, IFNULL(tresc, 'NULL'), HEX(dane), kwota) FROM dk_notatki ORDER BY id", connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync()) rows.Add(reader.GetString(0));
        return rows;
    }

    [Fact]
    public async Task AWrongPasswordIsReportedAsARefusedLogin()
    {
        var (status, body) = await host.PostAsync("/api/databases/test", Connection("mysql", "nie-to-haslo"));

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.StartsWith("Serwer odrzucił logowanie do bazy.", body.GetProperty("error").GetString());
        Assert.EndsWith("(kod 1045).", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ABackupRestoredOverTheOpenDatabaseBringsItsRowsBack()
    {
        await using (var server = await OpenAsync())
        {
            await using var setup = new MySqlCommand("""
                CREATE DATABASE g5_kopia CHARACTER SET utf8mb4;
                CREATE TABLE g5_kopia.dk_notatki (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, tresc VARCHAR(80), dane LONGBLOB, kwota DOUBLE) ENGINE=InnoDB;
                INSERT INTO g5_kopia.dk_notatki (tresc, dane, kwota) VALUES ('Zażółć ''gęślą'' \\ jaźń', X'00FF27', 0.1), (NULL, NULL, NULL), ('', X'', -2.5);
                """, server);
            await setup.ExecuteNonQueryAsync();
        }
        var before = await RowsAsync("g5_kopia");
        Assert.Equal(HttpStatusCode.OK, (await host.PostAsync("/api/connect", Connection("g5_kopia"))).Status);
        try
        {
            var connectionId = (await host.GetAsync("/api/login/options")).Body.GetProperty("connectionId").GetString();
            var (exported, job) = await host.PostAsync("/api/backup", new { connectionId });
            Assert.Equal(HttpStatusCode.OK, exported);
            Assert.True(job.GetProperty("restorable").GetBoolean());

            await using (var server = await OpenAsync("g5_kopia"))
                await new MySqlCommand("DELETE FROM dk_notatki WHERE id < 3; UPDATE dk_notatki SET tresc = 'zmiana'", server).ExecuteNonQueryAsync();
            var (restored, result) = await host.PostAsync("/api/restore",
                new { jobId = job.GetProperty("jobId").GetString(), connectionId, confirmReplacement = true });

            Assert.Equal(HttpStatusCode.OK, restored);
            Assert.True(result.GetProperty("restored").GetBoolean());
            Assert.Equal(before, await RowsAsync("g5_kopia"));
        }
        finally { await host.PostAsync("/api/disconnect"); }
    }
}
