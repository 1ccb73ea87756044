using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// Attachments of a saved record by HTTP: two files are uploaded and listed, one is downloaded with
// its bytes, renamed and the other removed; a file for a record not yet saved is refused.
[Collection("web host")]
public sealed class AttachmentUploadTests(WebHostFixture host)
{
    /// <summary>
    /// Posts the JSON metadata and the file as two multipart parts. Clone keeps the body usable
    /// apart from the parsed document.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> UploadAsync(object scope, string record, string name, byte[] bytes)
    {
        var target = new { module = "01_przyklad", formKey = "dk_przyklad:default", recordId = record };
        using var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(new { scope, target, name, category = "umowy", description = "" }, JsonSerializerOptions.Web)), "metadata" },
            { new ByteArrayContent(bytes), "file", name },
        };
        using var response = await host.Client.PostAsync("/api/attachments/upload", form);
        // Error answers are JSON too, so an errorCode can be read from them.
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    [Fact]
    public async Task UploadedFilesAreListedDownloadedRenamedAndRemoved()
    {
        await host.LoginAsync();
        var record = (await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa = "Z załącznikami" } }))
            .Body.GetProperty("recordId").GetString()!;
        var target = new { module = "01_przyklad", formKey = "dk_przyklad:default", recordId = record };
        // The first list is called without a scope and answers the scope used by every later call.
        var scope = (await host.PostAsync("/api/attachments/list", new { target })).Body.GetProperty("scope");
        // The byte 250 checks that binary content comes back unchanged, not only ASCII text.
        byte[] contract = [1, 2, 3, 250], scan = "skan"u8.ToArray();
        var first = (await UploadAsync(scope, record, "umowa.pdf", contract)).Body.GetProperty("id").GetString();
        var second = (await UploadAsync(scope, record, "skan.txt", scan)).Body.GetProperty("id").GetString();
        // A record id of 0 means a record not saved yet, so no file can belong to it.
        Assert.Equal("attachment_owner_unsaved", (await UploadAsync(scope, "0", "inny.txt", scan)).Body.GetProperty("errorCode").GetString());

        Assert.Equal(2, (await host.PostAsync("/api/attachments/list", new { scope, target })).Body.GetProperty("items").GetArrayLength());
        using (var download = await host.Client.PostAsJsonAsync($"/api/attachments/{first}/download", new { scope, target }))
            Assert.Equal(contract, await download.Content.ReadAsByteArrayAsync());
        // The metadata read gives the revision that the edit must send back.
        var revision = (await host.PostAsync($"/api/attachments/{first}/metadata", new { scope, target })).Body.GetProperty("revision").GetString();
        var renamed = await host.PostAsync($"/api/attachments/{first}/metadata/edit", new { scope, target, revision, name = "umowa-podpisana.pdf" });
        Assert.Equal("umowa-podpisana.pdf", renamed.Body.GetProperty("item").GetProperty("name").GetString());
        // Unlink removes only the second file; the list below still holds the renamed first one.
        Assert.Equal(HttpStatusCode.OK, (await host.PostAsync($"/api/attachments/{second}/unlink", new { scope, target })).Status);

        var items = (await host.PostAsync("/api/attachments/list", new { scope, target })).Body.GetProperty("items");
        Assert.Equal(["umowa-podpisana.pdf"], items.EnumerateArray().Select(i => i.GetProperty("name").GetString()));
    }
}
