/*
 * Turns Base64 stored in legacy text columns with the migration-from-Base64 editors back into
 * UTF-8 text. Read returns the input unchanged whenever it does not decode cleanly as canonical
 * Base64 and strict UTF-8, so ordinary text passes through. Only an over-long value that looks
 * like Base64 raises an error.
 */
using System.Text;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public static class SourceLegacyBase64Text
{
    /// <summary>
    /// No byte-order mark is emitted, and invalid bytes throw, which Read catches so it can return
    /// the original value.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static bool Supports(string type, string editor) =>
        (type is "varchar" or "text" or "longtext" or "mediumtext")
        && editor is "migrationFromBase64" or "migrationFromBase64wysiwyg";

    public static string? Read(FormField field, string? value)
    {
        // The 422 error names the field both in its message and as a field error keyed by the
        // field's name.
        ApiException Invalid(string code, string message) => new(422, code,
            message + " Pole: " + field.Caption + " (" + field.Name + ").")
        {
            FieldErrors = new Dictionary<string, string> { [field.Name] = message },
        };
        if (value is null || !Supports(field.Type, field.Editor))
            return value;
        ReadOnlySpan<char> trimmed = value.AsSpan().Trim(" \t\n\r\0\u000B");
        // After whitespace and NUL are trimmed, the text must be non-empty, a multiple of 4 long
        // and made only of Base64 characters. For example, "aGk=" qualifies.
        if (trimmed.Length == 0 || trimmed.Length % 4 != 0)
            return value;
        foreach (char character in trimmed)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character is not ('+' or '/' or '='))
                return value;
        }

        if (trimmed.Length > 2000000)
            throw Invalid("legacy_text_limit",
                "Treść Base64 przekracza limit odczytu pola. Oryginalnych danych nie zmieniono.");
        // Four characters decode to at most three bytes, so this buffer always fits, and "aGk="
        // writes 2 bytes.
        byte[] bytes = new byte[trimmed.Length / 4 * 3];
        // Re-encoding must give back exactly the same text, which rejects misplaced padding and
        // non-zero leftover bits.
        if (!Convert.TryFromBase64Chars(trimmed, bytes, out int written)
            || !trimmed.SequenceEqual(Convert.ToBase64String(bytes, 0, written)))
            return value;

        try { return Utf8.GetString(bytes, 0, written); }
        catch (DecoderFallbackException) { return value; }
    }
}
