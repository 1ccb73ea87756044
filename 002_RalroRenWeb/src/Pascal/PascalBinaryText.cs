using System.Text;

namespace RalroRen.Web.Pascal;

/// <summary>Czyta i zapisuje jawne teksty bitowe UTF-8 używane przez moduły Pascal.</summary>
public static class PascalBinaryText
{
    /// <summary>
    /// Marks text stored as hex bytes; text without it is treated as plain.
    /// </summary>
    public const string Prefix = "%binary%";

    /// <summary>Zapisuje tekst w trwałej postaci szesnastkowej.</summary>
    public static string Encode(string text) =>
        Prefix + Convert.ToHexString(Utf8.GetBytes(text));

    /// <summary>Zwraca bajty z jawnego tekstu %binary%.</summary>
    public static byte[] Bytes(string text)
    {
        // Unlike the decode methods, this rejects unmarked text and lets a hex format error pass
        // through unchanged.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            throw new FormatException("Brak znacznika danych %binary%.");
        return Convert.FromHexString(text[Prefix.Length..]);
    }

    /// <summary>Czyta szablon; tekst bitowy musi być UTF-8, a starsze nieoznaczone szablony cp1250.</summary>
    public static string DecodeTemplate(string text)
    {
        if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return text;
        var bytes = Bytes(text);
        // The strict UTF-8 decoder throws on invalid bytes, which is what sends legacy templates
        // to code page 1250.
        try { return Utf8.GetString(bytes); }
        catch (DecoderFallbackException)
        {
            // Code page 1250 is only available after the provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1250).GetString(bytes);
        }
    }

    /// <summary>Dekoduje jawny tekst bitowy UTF-8; pozostałym tekstom zwraca wartość bez zmian.</summary>
    public static string Decode(string text)
    {
        if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return text;
        try { return Utf8.GetString(Convert.FromHexString(text[Prefix.Length..])); }
        catch (Exception error) when (error is FormatException or DecoderFallbackException)
        {
            throw new InvalidOperationException(
                "Niepoprawny zapis tekstu %binary%: wymagane są pary cyfr szesnastkowych i tekst UTF-8.",
                error);
        }
    }

    /// <summary>
    /// Joins a prefix (such as an SMS signature) and a text, each plain or %binary%, into plain
    /// text.
    /// </summary>
    public static string Concat(object? prefix, string? text) =>
        Decode(Convert.ToString(prefix, System.Globalization.CultureInfo.InvariantCulture) ?? "") + Decode(text ?? "");

    /// <summary>
    /// No BOM on encode, and invalid bytes throw rather than being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
}
