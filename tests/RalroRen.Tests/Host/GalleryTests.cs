using System.Net.Http.Json;
using System.Text.Json;
using SkiaSharp;

namespace RalroRen.Tests.Host;

// The gallery of a saved record by HTTP: a PNG and a JPEG are uploaded and listed, each downloads as
// the JPEG the program stored, a thumbnail is scaled to the preview's 400 pixels; a file that is no
// photo is refused.
[Collection("web host")]
public sealed class GalleryTests(WebHostFixture host)
{
    [Fact]
    public async Task UploadedPhotosAreListedDownloadedAndThumbnailed()
    {
        var (database, _) = await host.LoginAsync();
        var record = (await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa = "Z galerią" } }))
            .Body.GetProperty("recordId").GetString()!;
        var target = new { module = "01_przyklad", formKey = "dk_przyklad:default", recordId = record, sourceIdentity = "01_przyklad/dk_przyklad:default/table[1]/object[1]" };
        // The first list call hands out a scope, which every later call sends back with the
        // target.
        var scope = (await host.PostAsync("/api/gallery/list", new { target })).Body.GetProperty("scope");
        async Task<string> Upload(string name, byte[] bytes)
        {
            using var form = new MultipartFormDataContent
            {
                { new StringContent(JsonSerializer.Serialize(new { scope, target, title = name }, JsonSerializerOptions.Web)), "metadata" },
                { new ByteArrayContent(bytes), "file", name },
            };
            using var answer = await host.Client.PostAsync("/api/gallery/upload", form);
            return await answer.Content.ReadAsStringAsync();
        }
        // An 800 by 600 picture, so a thumbnail 400 wide keeps the 4:3 ratio at 400 by 300.
        using var bitmap = new SKBitmap(800, 600);
        bitmap.Erase(SKColors.Red);
        await Upload("czerwone.png", bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        using var small = new SKBitmap(300, 500);
        small.Erase(SKColors.Green);
        await Upload("zielone.jpg", small.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
        // A text file is refused, and its answer carries gallery_image.
        Assert.Contains("gallery_image", await Upload("notatka.txt", "tekst"u8.ToArray()));

        var items = (await host.PostAsync("/api/gallery/list", new { scope, target })).Body.GetProperty("items").EnumerateArray().ToArray();
        // The refused file is not listed, and the photos are listed in upload order.
        Assert.Equal(["czerwone.png", "zielone.jpg"], items.Select(i => i.GetProperty("title").GetString()));
        var folder = Path.Combine(host.Data, "documents", "Meteoryt", "databases", $"@{database}#mysql#127.0.0.1", "gallery", $"dk_przyklad-{record}-0");
        foreach (var item in items)
        {
            using var download = await host.Client.PostAsJsonAsync($"/api/gallery/{item.GetProperty("id").GetString()}/download", new { scope, target });
            // The download equals the stored file's bytes, so the PNG comes back as the JPEG the
            // program wrote, not as uploaded.
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, item.GetProperty("fileName").GetString()!)), await download.Content.ReadAsByteArrayAsync());
        }
        using var thumbnail = await host.Client.PostAsJsonAsync($"/api/gallery/{items[0].GetProperty("id").GetString()}/download", new { scope, target, thumbnail = true });
        using var codec = SKCodec.Create(new SKMemoryStream(await thumbnail.Content.ReadAsByteArrayAsync()));
        // 800 by 600 scaled to 400 wide gives 400 by 300, still a JPEG.
        Assert.Equal((SKEncodedImageFormat.Jpeg, 400, 300), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
    }
}
