/*
 * Produces and reads connection keys for the script GenerateKey function. The text is converted to
 * ANSI bytes, encrypted by ModuleCipher under a fixed 16-byte key taken from a SHA-1 hash,
 * Base64-encoded, and written as uppercase hexadecimal in lines of 50 characters. Emit encodes its
 * argument, writes the key through SourceClipboard.Write, and adds an info message that shows it.
 * Decode reverses these steps after stripping line breaks and spaces, and reports format or cipher
 * errors as a connection_key diagnostic.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Forms;

/// <summary>
/// Natywny klucz TIniFile.GenerateKey: stały klucz szyfru i zapis Base64 w postaci szesnastkowej.
/// </summary>
internal static class SourceConnectionKey
{
    private static readonly byte[] Key =
        SHA1.HashData(Encoding.ASCII.GetBytes("<connection-key-passphrase>"))[..16];

    internal const int MaximumBytes = 250_000;

    internal static PascalHostFunctionSignature Signature { get; } = new("variant", 1, 1, true);

    internal static object Emit(PascalExecutionContext context, IReadOnlyList<object> args)
    {
        if (args.Count != 1)
            throw Failure("GenerateKey wymaga jednego argumentu.");
        var text = PascalDatabaseHost.Text(args[0]);
        // The message limit is checked before encoding, so no clipboard write happens once the
        // script already has 100 messages.
        if (context.Messages.Count >= 100)
            throw Failure("Przekroczono limit komunikatów skryptu.");
        var key = Encode(text);
        // Write also enforces the clipboard limit of 1 000 000 characters on the finished key.
        SourceClipboard.Write(context, [key]);
        context.Messages.Add(new PascalMessage(
            "info",
            "Klucz został wygenerowany i zapisany w systemowym schowku. Wklej go do dowolnego programu używając kombinacji CTRL+V.\r\n\r\nKlucz:\r\n" + key));
        return PascalNil.Instance;
    }

    private static PascalRuntimeException Failure(string message) =>
        new(new PascalDiagnostic(
            "connection_key",
            message));
    internal static string Encode(string text, byte[] fixedNonce = null)
    {
        if (text.Length > MaximumBytes)
            throw Failure("Dane klucza przekraczają dozwolony limit pamięci.");
        var plain = PascalNativeBase64.AnsiBytes(text);
        byte[] encrypted = null;
        try
        {
            // The limit is checked again on the converted byte array, not only on the character
            // count.
            if (plain.Length > MaximumBytes)
                throw Failure("Dane klucza przekraczają dozwolony limit pamięci.");
            // Without fixedNonce, 8 random bytes are used, so encoding the same text twice gives
            // different keys.
            var nonce = fixedNonce ?? RandomNumberGenerator.GetBytes(8);
            encrypted = ModuleCipher.EncryptWithKey(plain, Key, nonce);
            var hex = Convert.ToHexString(Encoding.ASCII.GetBytes(Convert.ToBase64String(encrypted)));
            // Splits the hex into lines of 50 joined by CRLF. For example, 120 hex characters give
            // (120 + 49) / 50 = 3 lines of 50, 50 and 20.
            return string.Join("\r\n",
                Enumerable.Range(0, (hex.Length + 49) / 50)
                    .Select(i => hex.Substring(i * 50, Math.Min(50, hex.Length - i * 50))));
        }
        finally
        {
            // The plaintext and ciphertext buffers are zeroed even when encryption throws.
            CryptographicOperations.ZeroMemory(plain);
            if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
        }
    }

    internal static string Decode(string value)
    {
        if (value.Length > 1_000_000)
            throw Failure("Klucz przekracza dozwolony limit pamięci.");
        // Removes the CR, LF and space characters that Encode's line splitting or copying can add,
        // before hex parsing.
        var hex = value.Replace("\r","",StringComparison.Ordinal)
            .Replace("\n","",StringComparison.Ordinal).Replace(" ","",StringComparison.Ordinal).Trim();
        byte[] plain = null;
        try
        {
        var base64 = Encoding.ASCII.GetString(Convert.FromHexString(hex));
        plain = ModuleCipher.DecryptWithKey(Convert.FromBase64String(base64), Key, MaximumBytes);
        return PascalNativeBase64.AnsiText(plain);
        }
        catch (Exception exception) when (exception is FormatException or InvalidDataException
            or System.Security.Cryptography.CryptographicException)
        {
            // Only format, data and cryptographic errors are mapped here, and any other exception
            // propagates unchanged.
            throw Failure("Nieprawidłowy format klucza połączenia.");
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }
}
