using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using PDFiumCore;
using RalroRen.Tests.Host;
using RalroRen.Web.Printing;
using SkiaSharp;

namespace RalroRen.Tests.Runtime;

// Photos added to a record's attachments through the example form's source collector
// (01_przyklad/zdjecia.pas): each JPEG becomes a one-page PDF attachment that PDFium opens again;
// a file that is not a photo is refused.
[Collection("web host")]
public sealed class PhotoAttachmentPdfJobTests(WebHostFixture host)
{
    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    private static byte[] Jpeg(int width, int height, SKColor color)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        return bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
    }

    /// <summary>
    /// Open returns the page count and first page size, or all zeros when PDFium cannot load the
    /// file or read the page.
    /// </summary>
    private static (int Pages, double Width, double Height) Open(byte[] pdf) => LegacyPdfTemplate.WithPdfium(() =>
    {
        // The bytes are pinned because PDFium reads the buffer in place. It must stay fixed until
        // the document is closed.
        var pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        var document = fpdfview.FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), pdf.Length, null);
        // The document is closed before the pin is freed, since closing may still touch the
        // buffer.
        try
        {
            double width = 0, height = 0;
            if (document is null || fpdfview.FPDF_GetPageSizeByIndex(document, 0, ref width, ref height) == 0) return (0, 0, 0);
            return (fpdfview.FPDF_GetPageCount(document), width, height);
        }
        finally { fpdfview.FPDF_CloseDocument(document); pin.Free(); }
    });

    [Fact]
    public async Task TwoPhotosBecomePdfAttachmentsThatPdfiumOpens()
    {
        await host.LoginAsync();
        var id = Ok(await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa = "Rekord ze zdjęciami" } }))
            .GetProperty("recordId").GetString();
        var scope = Ok(await host.GetAsync("/api/settings/attachments")).GetProperty("scope");
        // sourceIdentity names the collector object on the example form, and the upload must
        // repeat it.
        var target = new { module = "01_przyklad", formKey = "dk_przyklad:default", recordId = id, sourceIdentity = "01_przyklad/dk_przyklad:default/table[1]/form[1]/object[1]" };
        // The token issued here must come with every upload to this collector.
        var token = Ok(await host.PostAsync("/api/attachments/photo-collector", new { scope, target })).GetProperty("options").GetProperty("token").GetString();

        async Task<(HttpStatusCode, string)> Upload(params (string Name, byte[] Bytes)[] files)
        {
            // Each file gets a metadata entry with a fresh uploadId, in the same order as the
            // files.
            var photos = files.Select(file => new { title = file.Name, description = "", uploadId = Guid.NewGuid() });
            using var form = new MultipartFormDataContent { { new StringContent(JsonSerializer.Serialize(new { scope, target, token, photos })), "metadata" } };
            foreach (var (name, bytes) in files) form.Add(new ByteArrayContent(bytes), "files", name);
            using var answer = await host.Client.PostAsync("/api/attachments/photo-collector/upload", form);
            return (answer.StatusCode, await answer.Content.ReadAsStringAsync());
        }

        var (status, body) = await Upload(("czerwone.jpg", Jpeg(640, 480, SKColors.Red)), ("zielone.jpg", Jpeg(300, 500, SKColors.Green)));
        Assert.True(status == HttpStatusCode.OK, body);
        var sizes = new List<(int, double, double)>();
        foreach (var item in JsonDocument.Parse(body).RootElement.EnumerateArray())
        {
            using var download = await host.Client.PostAsJsonAsync($"/api/attachments/{item.GetProperty("id").GetString()}/download", new { scope, target });
            sizes.Add(Open(await download.Content.ReadAsByteArrayAsync()));
        }
        // Each photo becomes one page whose size equals its pixel size, in upload order: 640×480
        // and 300×500.
        Assert.Equal([(1, 640d, 480d), (1, 300d, 500d)], sizes);

        (status, body) = await Upload(("notatka.jpg", Encoding.UTF8.GetBytes("To nie jest zdjęcie.")));
        // The ".jpg" name does not help. The content is checked, so a text file is refused with
        // 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, status);
        Assert.Contains("Plik nie jest poprawnym zdjęciem JPEG, PNG, BMP lub GIF.", body);
    }
}
