using System.Drawing.Imaging;
using RalroRen.Web.Printing;
using ZXing;
using ZXing.Aztec;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.QrCode;
using ZXing.Rendering;

namespace RalroRen.Web.Printing;

/// <summary>
/// Adds the barcode and QR modifiers on top of the wrapped adapter and passes every other modifier
/// through to it.
/// </summary>
public sealed class LegacyTemplateCodeAdapter(
    ILegacyTemplateFormattingAdapter inner, string barcodeType = "code39")
    : ILegacyTemplateFormattingAdapter
{
    public bool Supports(string modifier) => modifier
        is "barcode" or "barcode_src" or "qrcode" or "qrcode_src"
        || inner.Supports(modifier);

    /// <summary>
    /// "barcode" and "qrcode" give an img element, the "_src" forms only its data address. The
    /// code is drawn as SVG, so no image library of the system is needed. An empty value gives
    /// an empty text.
    /// </summary>
    public string Format(LegacyTemplateFormatRequest request)
    {
        if (request.Modifier is not ("barcode" or "barcode_src" or "qrcode" or "qrcode_src"))
            return inner.Format(request);
        if (request.Value.Length == 0) return "";
        var qr = request.Modifier.StartsWith("qrcode", StringComparison.Ordinal);
        var writer = new BarcodeWriterSvg
        {
            Format = qr ? BarcodeFormat.QR_CODE : Format(barcodeType),
            Options = qr
                ? new QrCodeEncodingOptions { Width = 150, Height = 150, Margin = 1, CharacterSet = "UTF-8" }
                : new EncodingOptions { Width = 300, Height = 60, Margin = 2, PureBarcode = false },
        };
        string svg;
        try { svg = writer.Write(request.Value).Content; }
        catch (Exception exception) when (exception is ArgumentException or WriterException)
        { throw new NotSupportedException("Tekstu nie można zapisać jako kod " + (qr ? "QR." : barcodeType + "."), exception); }
        var source = "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg));
        return request.Modifier.EndsWith("_src", StringComparison.Ordinal)
            ? source
            : "<img src=\"" + source + "\" alt=\"\">";
    }

    /// <summary>
    /// The barcode type names of the print settings; an unknown name is refused.
    /// </summary>
    private static BarcodeFormat Format(string type) => type.ToLowerInvariant() switch
    {
        "code39" => BarcodeFormat.CODE_39,
        "code93" => BarcodeFormat.CODE_93,
        "code128a" or "code128b" or "codeean128a" or "codeean128b" => BarcodeFormat.CODE_128,
        "codeean8" => BarcodeFormat.EAN_8,
        "codeean13" => BarcodeFormat.EAN_13,
        _ => throw new NotSupportedException("Nieobsługiwany typ kodu kreskowego: " + type),
    };
}
