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
}
