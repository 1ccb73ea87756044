using System.Net;
using System.Text;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// A backup of chosen tables by HTTP: the dump holds just those tables with their rows, a name the
// database does not hold is refused, and the dump restores the chosen table over the open database.
[Collection("web host")]
public sealed class TableSelectionBackupTests(WebHostFixture host)
{
    /// <summary>
    /// Each call opens its own connection straight to the logged-in database, outside the host.
    /// </summary>
    private async Task<object?> ScalarAsync(string database, string sql)
    {
        await using var connection = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};Database={database};User ID={WebHostFixture.User};Password={WebHostFixture.Password}");
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }

    [Fact]
    public async Task ABackupOfChosenTablesHoldsThemAndRestores()
    {
        var (database, connectionId) = await host.LoginAsync();
        await ScalarAsync(database, "INSERT INTO dk_przyklad(nazwa) VALUES ('pierwszy'),('drugi')");
        // One name the database does not hold refuses the whole backup with 409.
        var missing = await host.PostAsync("/api/backup", new { connectionId, tables = new[] { "dk_przyklad", "nie_ma_takiej" } });
        Assert.Equal(HttpStatusCode.Conflict, missing.Status);

        var created = await host.PostAsync("/api/backup", new { connectionId, tables = new[] { "dk_przyklad", "dk_logs" } });
        // The body is printed if the status is not OK.
        Assert.True(created.Status == HttpStatusCode.OK, created.Body.ToString());
        var dump = await host.Client.GetByteArrayAsync($"/api/backup/{created.Body.GetProperty("jobId").GetString()}/download");
        var text = Encoding.UTF8.GetString(dump);
        Assert.Contains("CREATE TABLE `dk_przyklad`", text);
        Assert.Contains("CREATE TABLE `dk_logs`", text);
        // dk_users exists but was not chosen, so the dump must not create it.
        Assert.DoesNotContain("CREATE TABLE `dk_users`", text);

        // A row is deleted after the dump, so the restore must bring it back: the count is 2
        // again.
        await ScalarAsync(database, "DELETE FROM dk_przyklad WHERE nazwa='drugi'");
        using var form = new MultipartFormDataContent { { new StringContent(connectionId), "connectionId" }, { new ByteArrayContent(dump), "file", "kopia.sql" } };
        using var upload = await host.Client.PostAsync("/api/restore/upload", form);
        var jobId = System.Text.Json.JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement.GetProperty("jobId").GetString();
        var restored = await host.PostAsync("/api/restore", new { jobId, connectionId, confirmReplacement = true });
        // Both chosen tables are restored. dk_users, absent from the dump, keeps its one row.
        Assert.Equal((HttpStatusCode.OK, 2), (restored.Status, restored.Body.GetProperty("tables").GetInt32()));
        Assert.Equal(2L, Convert.ToInt64(await ScalarAsync(database, "SELECT COUNT(*) FROM dk_przyklad")));
        Assert.Equal(1L, Convert.ToInt64(await ScalarAsync(database, "SELECT COUNT(*) FROM dk_users")));
    }
}
