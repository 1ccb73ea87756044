using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Tests.Host;
using RalroRen.Web.Database;
using RalroRen.Web.Printing;
using SkiaSharp;

namespace RalroRen.Tests.Runtime;

// A record printed through the example's PDF template (01_przyklad/karta.pdf and its PDFEditor
// layout karta.xml): PDFium renders the template's page, and the record's name stands on it.
[Collection("web host")]
public sealed class PdfTemplatePrintJobTests(WebHostFixture host)
{
    private const string Record = "/api/forms/01_przyklad/dk_przyklad:default/records/";

    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    [Fact]
    public async Task ARecordPrintsOnThePdfTemplatePageWithItsFields()
    {
        await host.LoginAsync();
        // Record id 0 creates a record, and the answer carries the new id.
        var id = Ok(await host.PostAsync(Record + "0", new { values = new { nazwa = "Karta z PDF" } })).GetProperty("recordId").GetString();
        // Opening the record yields the session id that the print and events calls both need.
        var session = Ok(await host.GetAsync(Record + id)).GetProperty("sessionId").GetString();

        // The print call only sets the request. The document itself comes back from the events
        // call sent with print = true.
        Assert.True(Ok(await host.PostAsync(Record + id + "/print", new { sessionId = session, templateId = "karta" }))
            .GetProperty("printRequested").GetBoolean());
        var html = Ok(await host.PostAsync(Record + id + "/events", new { sessionId = session, values = new { }, print = true, printTemplateId = "karta" }))
            .GetProperty("printDocument").GetProperty("html").GetString()!;

        Assert.Contains(">Karta z PDF</span>", html);
        // The template page is embedded as a base64 raster, and the first base64 match in the HTML
        // is that page.
        using var page = SKBitmap.Decode(Convert.FromBase64String(Regex.Match(html, "base64,([^\"]+)").Groups[1].Value));
        Assert.Equal((1190, 1684), (page.Width, page.Height));
        // A pixel with a low red channel shows that something was drawn on the page, so it is not
        // blank white.
        Assert.Contains(page.Pixels, pixel => pixel.Red < 100);
    }

    // The template sample (the developer's preview) shows the layout's test values; a template
    // file that is not a PDF is refused.
    [Fact]
    public void TheSampleShowsTheTestValuesAndAFileThatIsNotAPdfIsRefused()
    {
        var folder = Path.Combine(WebHostFixture.Repository(), "examples", "modules", "01_przyklad");
        var layout = File.ReadAllBytes(Path.Combine(folder, "karta.xml"));
        // The sample fills the layout from its own test values and needs no record.
        Assert.Contains(">Nazwa przykładowa</span>", LegacyPdfTemplate.RenderSample(File.ReadAllBytes(Path.Combine(folder, "karta.pdf")), layout, "karta.pdf").Html);

        var refused = Assert.Throws<ApiException>(() => LegacyPdfTemplate.Render(
            Encoding.UTF8.GetBytes("To nie jest PDF."), layout, "karta.pdf", new Dictionary<string, string>()));
        // The message starts with the template's file name, then " · ", then the reason.
        Assert.Equal((422, "karta.pdf · Nie można otworzyć PDF."), (refused.StatusCode, refused.Message));
    }
}
