/*
 * Reads profile fields stored either as plain text or as '@' followed by hex bytes XORed with a
 * single-byte mask. ReadProtocol finds that mask by trying every byte against the known protocol
 * names and returns it. Decode then unmasks the other fields with that mask.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Database;

internal static class LegacyProfileCodec
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly string[] Protocols =
    [
        "MySQL", "MariaDB", "SQLite", "sqlite-uni", "Lokalna meteoryt", "local", "lokalna",
        "Firebird", "PostgreSQL", "MSSQL", "MSSQL-ADO", "Oracle"
    ];

    public static (string Text, byte? Mask) ReadProtocol(string raw, Func<byte, bool>? validateMask = null)
    {
        if (!raw.StartsWith('@'))
        {
            return (NormalizeProtocol(raw), null);
        }
        byte[] bytes = Hex(raw);
        List<(string Text, byte Mask)> matches = [];
        // Each of the 256 masks is tried, and one that yields invalid UTF-8 throws inside
        // DecodeBytes and is skipped.
        for (int mask = 0; mask < 256; mask++)
        {
            try
            {
                string value = DecodeBytes(bytes, (byte)mask);
                if (Protocols.Any(protocol => protocol.Equals(value, StringComparison.OrdinalIgnoreCase))
                    && (validateMask?.Invoke((byte)mask) ?? true))
                {
                    matches.Add((NormalizeProtocol(value), (byte)mask));
                }
            }
            catch (DecoderFallbackException)
            {
            }
        }
        // Zero candidate masks and several candidate masks are both rejected. A bare "@" decodes
        // to an empty string under every mask and so matches nothing.
        if (matches.Count != 1)
        {
            throw new FormatException("Nie rozpoznano kodowania protokołu.");
        }
        return matches[0];
    }

    public static string Decode(string raw, byte? mask)
    {
        if (!raw.StartsWith('@'))
        {
            return raw;
        }
        return mask is null
            ? throw new FormatException("Brak maski starego profilu.")
            : DecodeBytes(Hex(raw), mask.Value);
    }

    private static byte[] Hex(string raw)
    {
        if (raw == "@")
        {
            return [];
        }
        // An odd total length leaves an even digit count after '@'. For example, "@4D1F" gives two
        // bytes, and at most 4096 bytes are accepted.
        if (raw.Length is < 3 or > 8193 || raw.Length % 2 is not 1)
        {
            throw new FormatException("Nieprawidłowe kodowanie starego profilu.");
        }
        return Convert.FromHexString(raw.AsSpan(1));
    }

    private static string DecodeBytes(byte[] bytes, byte mask)
    {
        byte[] plain = new byte[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            plain[i] = (byte)(bytes[i] ^ mask);
        }
        try
        {
            return Utf8.GetString(plain);
        }
        finally
        {
            // The unmasked buffer is cleared after the string is built, even if decoding threw.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static string NormalizeProtocol(string raw)
    {
        // Returns the list's own spelling, so input casing and surrounding whitespace map to one
        // canonical name.
        string normalized = raw.Trim();
        string? protocol = Protocols.FirstOrDefault(
            candidate => candidate.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        return protocol ?? throw new FormatException("Nieobsługiwany protokół starego profilu.");
    }
}
