using System.Text;

namespace RalroRen.Web.Forms;

/// <summary>
/// Base64 of the scripts' AnsiString: text is turned into bytes with the Windows-1250 code page
/// (the scripts' ANSI), so Polish letters take one byte each as in the original data.
/// </summary>
internal static class PascalNativeBase64
{
    private static Encoding Ansi
    {
        get
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1250);
        }
    }

    internal static byte[] AnsiBytes(string text) => Ansi.GetBytes(text);

    internal static string AnsiText(byte[] bytes) => Ansi.GetString(bytes);

    internal static string Encode(string text) => Convert.ToBase64String(AnsiBytes(text));

    internal static string EncodeBytes(byte[] bytes) => Convert.ToBase64String(bytes);

    /// <summary>
    /// Surrounding whitespace and line breaks are ignored; text that is no Base64 throws
    /// FormatException.
    /// </summary>
    internal static string Decode(string text) => AnsiText(Convert.FromBase64String(text.Trim()));
}
