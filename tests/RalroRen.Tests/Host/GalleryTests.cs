using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// The gallery of a saved record by HTTP. An upload runs in the save's mutation scope, and one that
// is no photo ends in the program's own refusal, storing nothing; a photo kept in the
// gallery folder and row as the program keeps them is listed and downloaded with its bytes.
[Collection("web host")]
public sealed class GalleryTests(WebHostFixture host)
{
    [Fact]
    public async Task AStoredPhotoIsListedAndDownloaded()
    {
        var (database, _) = await host.LoginAsync();
        var record = (await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa = "Z galerią" } }))
            .Body.GetProperty("recordId").GetString()!;
        var target = new { module = "01_przyklad", formKey = "dk_przyklad:default", recordId = record, sourceIdentity = "01_przyklad/dk_przyklad:default/table[1]/object[1]" };
        Assert.Equal("gallery_object", (await host.PostAsync("/api/gallery/list", new { target = target with { sourceIdentity = (string?)null } })).Body.GetProperty("errorCode").GetString());
        var scope = (await host.PostAsync("/api/gallery/list", new { target })).Body.GetProperty("scope");

        byte[] photo = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];
        using var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(new { scope, target, title = "Nowe" }, JsonSerializerOptions.Web)), "metadata" },
            { new ByteArrayContent(photo), "file", "nowe.jpg" },
        };
        using (var upload = await host.Client.PostAsync("/api/gallery/upload", form))
            Assert.Contains("gallery_image", await upload.Content.ReadAsStringAsync());

        var folder = Path.Combine(host.Data, "documents", "Meteoryt", "databases", $"@{database}#mysql#127.0.0.1", "gallery", $"dk_przyklad-{record}-0");
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(folder).FullName, "stare.jpg"), photo);
        await using (var connection = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};Database={database};User ID={WebHostFixture.User};Password={WebHostFixture.Password}"))
        {
            await connection.OpenAsync();
            await new MySqlCommand($"INSERT INTO dk_gallery(tabela,idr,folder,nazwa,tytul,opis,url,status) VALUES ('dk_przyklad',{record},0,'stare.jpg','Stare','','',0)", connection).ExecuteNonQueryAsync();
        }
        var items = (await host.PostAsync("/api/gallery/list", new { scope, target })).Body.GetProperty("items");
        Assert.Equal(["Stare"], items.EnumerateArray().Select(i => i.GetProperty("title").GetString()));
        using var download = await host.Client.PostAsJsonAsync($"/api/gallery/{items[0].GetProperty("id").GetString()}/download", new { scope, target });
        Assert.Equal(photo, await download.Content.ReadAsByteArrayAsync());
    }
}
