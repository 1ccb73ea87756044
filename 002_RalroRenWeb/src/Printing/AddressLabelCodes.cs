using System.Text.Json.Serialization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Printing;

/// <summary>Request body for address barcode generation; unknown JSON members are rejected.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AddressBarcodeRequest(string Value, string Format = "code39",
    decimal Width = 1300, decimal Height = 1300);

/// <summary>Supported barcode formats and validation of the barcode box on a label.</summary>
public static class AddressLabelCodes
{
    public static readonly string[] Formats = ["code39", "code128a", "code128b", "code93", "ean13", "ean8", "qr"];

    public static void ValidateBox(string format, decimal width, decimal height)
    {
        // Format names match case-sensitively, so "QR" is rejected.
        if (!Formats!.Contains(format))
            throw new ApiException(400, "address_barcode_format", "Wybierz Code 39, Code 128 A/B, Code 93, EAN-13, EAN-8 lub QR.");
        // Sizes are 2 to 1300 on each side; linear codes also need a height of at least 12 and a
        // height minus 4 of at least 15% of the width, e.g. width 100 needs a height of at least
        // 19.
        if (width is < 2m or > 1300m || height is < 2m or > 1300m || (format != "qr" && (height < 12m ||
            height - 4m < width *0.15m)))
            throw new ApiException(400, "address_barcode_size", "Zwiększ obszar kodu. Kod liniowy: minimum 12 mm wysokości i 15% szerokości dla kresek.");
    }

    /// <summary>
    /// The code of the value in one of the Formats, sized to its box (millimetres, drawn at four
    /// points a millimetre), as an SVG data address.
    /// </summary>
    public static string Image(string value, string format, decimal width, decimal height)
    {
        ValidateBox(format, width, height);
        var kind = format switch
        {
            "code39" => ZXing.BarcodeFormat.CODE_39,
            "code128a" or "code128b" => ZXing.BarcodeFormat.CODE_128,
            "code93" => ZXing.BarcodeFormat.CODE_93,
            "ean13" => ZXing.BarcodeFormat.EAN_13,
            "ean8" => ZXing.BarcodeFormat.EAN_8,
            _ => ZXing.BarcodeFormat.QR_CODE,
        };
        return UtilityPrinting.SvgDataUri(value, kind, (int)Math.Ceiling(width * 4), (int)Math.Ceiling(height * 4));
    }
}
