using System.Text;
using RalroRen.Web.Database;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace RalroRen.Web.Printing;

/// <summary>
/// Barcode images of the utility prints, drawn as SVG so that any size prints sharp.
/// </summary>
public static partial class UtilityPrinting
{
    /// <summary>
    /// Code 39 of the value as an SVG data address, without the text line.
    /// </summary>
    public static string BarcodeImageUri(string value) => SvgDataUri(value, BarcodeFormat.CODE_39, 400, 100);

    /// <summary>
    /// The code as an SVG data address; a value the format cannot hold gives a 422.
    /// </summary>
    internal static string SvgDataUri(string value, BarcodeFormat format, int width, int height)
    {
        var writer = new BarcodeWriterSvg
        {
            Format = format,
            Options = format == BarcodeFormat.QR_CODE
                ? new QrCodeEncodingOptions { Width = width, Height = height, Margin = 1, CharacterSet = "UTF-8" }
                : new EncodingOptions { Width = width, Height = height, Margin = 0, PureBarcode = true },
        };
        string svg;
        try { svg = writer.Write(value).Content; }
        catch (Exception exception) when (exception is ArgumentException or WriterException)
        {
            throw new ApiException(422, "barcode_value", "Tekstu „" + value + "” nie można zapisać jako wybrany kod.", exception);
        }
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
    }
}
