using System.Net;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// The first run of the example module tree makes the tables that the program's own jobs read by
// name (settings, attachments, workspace, add-ons, imports, creator), and those jobs then find them.
[Collection("web host")]
public sealed class ExampleSchemaTests(WebHostFixture host)
{
    [Fact]
    public async Task TheFirstRunMakesTheTablesThatTheJobsRead()
    {
        var (database, _) = await host.LoginAsync();
        await using var connection = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = "127.0.0.1", Port = (uint)host.MariaDbPort, Database = database,
            UserID = WebHostFixture.User, Password = WebHostFixture.Password,
        }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=DATABASE()", connection);
        var tables = new HashSet<string>();
        await using (var reader = await command.ExecuteReaderAsync())
            while (await reader.ReadAsync()) tables.Add(reader.GetString(0));
        string[] expected = ["dk_configs", "dk_permopt", "dk_attachments", "dk_gallery", "dk_notes", "dk_messages", "dk_reports",
            "dk_harmonogram", "dk_mailbox", "dk_mails", "dk_maildata", "dk_blacklist", "dk_sms", "dk_extdb", "dk_wejscia",
            "gs_pliki", "gs_konta", "dk_planner", "dk_magazyn", "dk_sprzedaz", "dk_sprzedaz_pr", "dk_creator", "dk_creator_field"];
        Assert.Empty(expected.Except(tables));
        // The VAT rates block is unique on idstawki, so of its three VAT_G queries only the first is seeded.
        await using var rates = new MySqlCommand("SELECT CONCAT(idstawki,'=',nazwa) FROM dk_stawki_vat ORDER BY id", connection);
        var seeded = new List<string>();
        await using (var reader = await rates.ExecuteReaderAsync())
            while (await reader.ReadAsync()) seeded.Add(reader.GetString(0));
        Assert.Equal(["VAT_A=23", "VAT_B=8", "VAT_C=5", "VAT_D=0", "VAT_E=zw", "VAT_G=np"], seeded);

        var features = await host.GetAsync("/api/workspace/features");
        Assert.All(new[] { "cart", "messages", "calendar", "mail", "notifications", "notes", "schedule" },
            name => Assert.True(features.Body.GetProperty(name).GetBoolean(), name));
        Assert.True((await host.GetAsync("/api/creator/context")).Body.GetProperty("canCreate").GetBoolean());
        // A kind that the add-on previews do not know is still refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.GetAsync("/api/addons/data/nieznane")).Status);
    }
}
