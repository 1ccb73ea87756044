using System.Text;
using System.Xml.Linq;
using RalroRen.Web.Printing;

namespace RalroRen.Tests.Runtime;

// Invoice and document prints fill legacy templates; their barcode and QR modifiers go through
// the code adapter the invoice print service wraps around the format adapter.
public sealed class LegacyTemplateCodesTests
{
    private static string Render(string template, XElement data, string barcodeType = "code39") =>
        new LegacyTemplateRenderer().Render(new LegacyTemplateSource("tpl/test.tpl", template), new LegacyTemplateContext
        {
            Data = data,
            Formatting = new LegacyTemplateCodeAdapter(new LegacyTemplateImageAdapter(
                new LegacyTemplateFormatAdapter(new LegacyTemplateFormatSettings { ThousandsSeparator = " ", CurrencyDecimals = 2 })), barcodeType),
        }).Html;

    [Fact]
    public void DrawsBarcodesAsImagesAndQrCodesAsAddresses()
    {
        var html = Render("<p>{kod|barcode}</p><a href=\"{nrdok|qrcode_src}\">x</a>",
            new XElement("faktura", new XElement("kod", "ABC-1"), new XElement("nrdok", "FV 1/2026")));

        // The barcode comes out as an SVG inlined as a base64 data address inside an img tag with
        // an empty alt.
        var image = System.Text.RegularExpressions.Regex.Match(html, "<p><img src=\"data:image/svg\\+xml;base64,([^\"]+)\" alt=\"\"></p>");
        Assert.True(image.Success, html);
        Assert.Contains("<svg ", Encoding.UTF8.GetString(Convert.FromBase64String(image.Groups[1].Value)));
        // qrcode_src yields only the data address, which makes it usable inside an href.
        Assert.Contains("<a href=\"data:image/svg+xml;base64,", html);
    }

    [Fact]
    public void RefusesATextTheBarcodeTypeCannotHold()
    {
        var error = Assert.Throws<LegacyTemplateException>(() =>
            Render("{kod|barcode}", new XElement("faktura", new XElement("kod", "ABC")), "codeean13"));

        Assert.Equal("UnsupportedFormatterInput", error.Code);
    }
}
