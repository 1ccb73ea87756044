using System.Net;
using System.Net.Http.Headers;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// The backup and restore jobs by HTTP on the connected database: a SQL backup is made, its job read
// and its dump downloaded with a row written before it; the dump, uploaded again, is restored over
// the open database and brings back the row deleted after the backup.
[Collection("web host")]
public sealed class WebBackupTests(WebHostFixture host)
{
    private async Task<int> ExecuteAsync(string database, string sql)
    {
        await using var connection = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = "127.0.0.1", Port = (uint)host.MariaDbPort, Database = database,
            UserID = WebHostFixture.User, Password = WebHostFixture.Password,
        }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        return Convert.ToInt32(await command.ExecuteScalarAsync() ?? 0);
    }

    // Logs into a new database holding one marker row, backs it up and returns the dump.
    private async Task<(string Database, string ConnectionId, byte[] Dump)> BackupAsync()
    {
        var (database, connectionId) = await host.LoginAsync();
        await ExecuteAsync(database, "CREATE TABLE kopia_probna (id INT PRIMARY KEY, nazwa VARCHAR(40)); INSERT INTO kopia_probna VALUES (7, 'przed kopią')");
        var created = await host.PostAsync("/api/backup", new { connectionId });
        Assert.True(created.Status == HttpStatusCode.OK, created.Body.ToString());
        var jobId = created.Body.GetProperty("jobId").GetString();
        var job = await host.GetAsync($"/api/backup/{jobId}");
        Assert.Equal((database, true), (job.Body.GetProperty("sourceDatabase").GetString(), job.Body.GetProperty("restorable").GetBoolean()));
        using var download = await host.Client.GetAsync($"/api/backup/{jobId}/download");
        Assert.Equal("application/sql", download.Content.Headers.ContentType?.MediaType);
        return (database, connectionId, await download.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ABackupOfTheOpenDatabaseIsDownloadedWithItsRows()
    {
        var (_, _, dump) = await BackupAsync();
        var text = System.Text.Encoding.UTF8.GetString(dump);
        // Text values are written as utf8mb4 hex literals.
        Assert.Contains("INSERT INTO `kopia_probna`", text);
        Assert.Contains("_utf8mb4 0x" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes("przed kopią")), text);
    }

    [Fact]
    public async Task AnUploadedBackupRestoresTheOpenDatabase()
    {
        var (database, connectionId, dump) = await BackupAsync();
        await ExecuteAsync(database, "DELETE FROM kopia_probna");

        using var form = new MultipartFormDataContent
        {
            { new StringContent(connectionId), "connectionId" },
        };
        var file = new ByteArrayContent(dump);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/sql");
        form.Add(file, "file", "kopia.sql");
        using var upload = await host.Client.PostAsync("/api/restore/upload", form);
        var uploaded = System.Text.Json.JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement;
        Assert.True(upload.IsSuccessStatusCode, uploaded.ToString());

        var restored = await host.PostAsync("/api/restore", new { jobId = uploaded.GetProperty("jobId").GetString(), connectionId, confirmReplacement = true });
        Assert.Equal((HttpStatusCode.OK, true), (restored.Status, restored.Body.GetProperty("restored").GetBoolean()));
        Assert.Equal(7, await ExecuteAsync(database, "SELECT id FROM kopia_probna WHERE nazwa = 'przed kopią'"));
    }
}
