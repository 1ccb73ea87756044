/*
 * Turns an uploaded company JPEG into an inline data URI and a matching img tag for the "logo" or
 * "papier_firmowy" field, and recognises such a tag when it is handed back as stored bytes.
 * Prepare validates and encodes. TryPreparedSource parses the tag, decodes the payload and runs
 * Prepare again, accepting the input only if the rebuilt HTML is identical.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Printing;

public readonly record struct LegacyCompanyPrintImage(string Html, string Source);

/// <summary>
/// A non-empty upload must self-identify its field and retain verbatim HTML/source bytes.
/// </summary>
public static class LegacyCompanyPrintImages
{
    public static LegacyCompanyPrintImage Prepare(string field, byte[] bytes)
    {
        if (field is not "logo" and not "papier_firmowy") throw new ArgumentException("Unknown native company image field.", nameof(field));
        // An empty upload yields empty HTML and source rather than an error, but only after the
        // field name has passed the check above.
        if (bytes.Length == 0) return new LegacyCompanyPrintImage("", "");
        // Accepts 101 to 1,000,000 bytes that begin with the JPEG start-of-image marker FF D8 FF;
        // anything else is rejected.
        if (bytes.Length is <= 100 or > 1000000 || !bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }))
            throw new NotSupportedException("Grafika firmy wymaga źródłowego obrazu JPEG do 1 MB.");
        var source = "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
        return new LegacyCompanyPrintImage($"<img src=\"{source}\" id=\"{field}\" />", source);
    }

    internal static bool TryPreparedSource(byte[] bytes, out string source)
    {
        source = "";
        // This cheap first-byte check skips UTF-8 decoding and regex matching for raw image
        // uploads, which never start with '<'.
        if (bytes.Length == 0 || bytes[0] != (byte)'<') return false;
        var html = System.Text.Encoding.UTF8.GetString(bytes);
        var match = Regex.Match(html, """\A<img src="(?<uri>data:image/jpeg;base64,(?<bytes>[A-Za-z0-9+/]+={0,2}))" id="(?<field>logo|papier_firmowy)" />\z""", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        if (!match.Success) return false;
        try
        {
            var prepared = Prepare(match.Groups["field"].Value, Convert.FromBase64String(match.Groups["bytes"].Value));
            // The HTML must rebuild exactly, so any payload that decodes but re-encodes
            // differently is refused.
            if (prepared.Html != html) return false;
            source = prepared.Source;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException) { return false; }
    }
}
