using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Runtime;

// Printing through the running host: the example list's chosen rows as one print job, the invoice
// template saved, read back and shown on the sample invoice, and barcodes printed from the tools
// menu and as labels of a chosen size; each refuses one request out of its limits.
[Collection("web host")]
public sealed class PrintingJobTests(WebHostFixture host)
{
    /// <summary>
    /// On error the body carries the errorCode read here.
    /// </summary>
    private static string Code(JsonElement body) => body.GetProperty("errorCode").GetString()!;

    /// <summary>
    /// Each label is one "address-page" block. Splitting leaves one more piece than there are
    /// blocks.
    /// </summary>
    private static int Labels(JsonElement document) => document.GetProperty("html").GetString()!.Split("class=address-page").Length - 1;

    [Fact]
    public async Task TheChosenRowsOfTheListPrintAsOneJob()
    {
        await host.LoginAsync();
        const string path = "/api/forms/01_przyklad/dk_przyklad:default/list/print";
        // Only the chosen rows are sent, each with its id and one cell per column. The job keeps
        // their ids in order.
        var job = (await host.PostAsync(path, new { columns = new[] { "Nazwa", "Ilość" }, rows = new[] { new { id = "2", cells = new[] { "Beta", "1" } }, new { id = "3", cells = new[] { "Gamma", "2" } } } })).Body;
        Assert.Equal(["2", "3"], job.GetProperty("rowIds").EnumerateArray().Select(id => id.GetString()));
        Assert.Contains("Gamma", job.GetProperty("html").GetString());
        // One column but two cells in a row is an uneven selection and is refused.
        var uneven = await host.PostAsync(path, new { columns = new[] { "Nazwa" }, rows = new[] { new { id = "2", cells = new[] { "Beta", "1" } } } });
        Assert.Equal((HttpStatusCode.BadRequest, "list_print_selection"), (uneven.Status, Code(uneven.Body)));
    }

    [Fact]
    public async Task TheInvoiceTemplateIsSavedReadBackAndShownOnTheSampleInvoice()
    {
        const string path = "/api/tools/templates/invoice";
        // copyLabel is trimmed on save. The footer note is kept raw and escaped only in the HTML
        // preview.
        using (var saved = await host.Client.PutAsJsonAsync(path, new { copyLabel = " KOPIA ", footerNote = "Dziękujemy <za> zakupy" }))
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var read = (await host.GetAsync(path)).Body;
        Assert.Equal(("KOPIA", "Dziękujemy <za> zakupy"), (read.GetProperty("copyLabel").GetString(), read.GetProperty("footerNote").GetString()));
        // The label and the note close the sample invoice, just before the closing tags.
        Assert.EndsWith("<p class=\"invoice-custom-label\">KOPIA</p><p class=\"invoice-custom-note\">Dziękujemy &lt;za&gt; zakupy</p></main></body></html>",
            (await host.PostAsync(path + "/preview")).Body.GetProperty("html").GetString());
        // An 81-character label is refused.
        using var tooLong = await host.Client.PutAsJsonAsync(path, new { copyLabel = new string('x', 81), footerNote = "" });
        Assert.Equal(HttpStatusCode.BadRequest, tooLong.StatusCode);
    }

    [Fact]
    public async Task BarcodesPrintInTheirCopiesAndAsLabelsOfTheChosenSize()
    {
        await host.LoginAsync();
        // Three copies give three label pages.
        Assert.Equal(3, Labels((await host.PostAsync("/api/tools/barcode/print", new { value = "ABC-123", copies = 3 })).Body));
        Assert.Equal(2, Labels((await host.PostAsync("/api/tools/barcode/labels", new { value = "590123", copies = 2, width = 50, height = 30 })).Body.GetProperty("printDocument")));
        var design = (await host.PostAsync("/api/tools/barcode/labels", new { value = "590123", width = 50, height = 30, design = true })).Body;
        // In the design layout the first element is 46 wide on a label 50 wide.
        Assert.Equal(46, design.GetProperty("design").GetProperty("layout").GetProperty("elements")[0].GetProperty("width").GetDecimal());
        var none = await host.PostAsync("/api/tools/barcode/print", new { value = "ABC-123", copies = 0 });
        // Zero copies is out of range and is refused with barcode_label.
        Assert.Equal((HttpStatusCode.BadRequest, "barcode_label"), (none.Status, Code(none.Body)));
    }
}
