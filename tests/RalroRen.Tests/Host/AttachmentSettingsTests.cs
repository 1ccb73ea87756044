using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// Attachment settings by HTTP: a folder chosen as the attachments' place is read back under the
// revision its save answered and holds the next upload; a save on the older revision is refused.
[Collection("web host")]
public sealed class AttachmentSettingsTests(WebHostFixture host)
{
    [Fact]
    public async Task TheChosenFolderIsReadBackAndHoldsTheNextUpload()
    {
        await host.LoginAsync();
        var opened = (await host.GetAsync("/api/settings/attachments")).Body;
        var scope = opened.GetProperty("scope");
        // The folder is given with a trailing separator, and the check below expects it back
        // exactly like that.
        var folder = Directory.CreateDirectory(Path.Combine(host.Data, "zalaczniki-firmy")).FullName + Path.DirectorySeparatorChar;
        async Task<(HttpStatusCode Status, JsonElement Body)> Save(string revision)
        {
            // Only localDirectory is filled in. The remote fields stay empty or at their plain
            // values.
            using var answer = await host.Client.PutAsJsonAsync("/api/settings/attachments", new
            {
                scope, revision,
                settings = new { mode = "3", host = "", port = 21, username = "", remoteDirectory = "", localDirectory = folder, tls = false, verify = true },
            });
            return (answer.StatusCode, await answer.Content.ReadFromJsonAsync<JsonElement>());
        }
        var first = opened.GetProperty("revision").GetString()!;
        var saved = await Save(first);
        var read = (await host.GetAsync("/api/settings/attachments")).Body;
        // The read returns the revision that the save answered, along with the saved mode and
        // folder.
        Assert.Equal((saved.Body.GetProperty("revision").GetString(), "3", folder),
            (read.GetProperty("revision").GetString(), read.GetProperty("settings").GetProperty("mode").GetString(), read.GetProperty("settings").GetProperty("localDirectory").GetString()));
        // The first revision is stale after the save, so saving on it again is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Save(first)).Status);

        // Record id 0 creates a new record, and the answer gives its real id.
        var record = (await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa = "W katalogu firmy" } }))
            .Body.GetProperty("recordId").GetString();
        var target = new { module = "01_przyklad", formKey = "dk_przyklad:default", recordId = record };
        using var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(new { scope, target, name = "umowa.txt", category = "", description = "" }, JsonSerializerOptions.Web)), "metadata" },
            { new ByteArrayContent("umowa"u8.ToArray()), "file", "umowa.txt" },
        };
        using var upload = await host.Client.PostAsync("/api/attachments/upload", form);
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        // Exactly one file ends up anywhere under the chosen folder, holding the uploaded bytes.
        Assert.Equal("umowa", File.ReadAllText(Assert.Single(Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))));
    }
}
