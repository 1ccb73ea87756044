/*
 * Decodes Aztec text captured as Base64 into a "name=value!@#" list of registration fields. Decode
 * strips whitespace, checks the alphabet, pads and converts the Base64. It then reads a
 * little-endian 32-bit size header and has Expand unpack the rest, a bit-flagged stream of literal
 * bytes and back-references, into exactly that many bytes. The bytes are read as UTF-16LE, checked
 * for XML-legal characters and split on '|'. Fields then picks values by index. Invoke is the host
 * entry point: it checks for a single string argument and calls Decode. Every decoding failure
 * surfaces as a FormatException built by Invalid.
 */
using System.Buffers.Binary;
using System.Text;
using System.Xml;

namespace RalroRen.Web.Pascal;

/// <summary>
/// Native helper used by TAZTECDecoder. It converts an already captured Base64 Aztec code text
/// into the fixed list of named registration fields expected by host-contract scripts.
/// </summary>
public static class PascalAztecDecoder
{
    public const int MaximumInputCharacters = 65536;
    public const int MaximumOutputBytes = 128 * 1024;
    public static PascalHostFunctionSignature Signature { get; } = new("string", 1, 1, true);
    /// <summary>
    /// Invalid UTF-16 throws instead of being replaced, so a damaged payload is reported at the
    /// GetString call rather than yielding replacement characters.
    /// </summary>
    private static readonly UnicodeEncoding Unicode = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Each entry gives the output name, an index into the '|'-split values, a unit suffix, and an
    /// optional second index (-1 for none) whose value is concatenated. For example,
    /// Posiadacz_Nazwisko joins values[18] and values[19]. The highest index used is 63.
    /// </summary>
    private static readonly (string Name, int First, string Suffix, int Second)[] Fields =
    {
        ("Numer_DR", 1, "", -1), ("Rodzaj_pojazdu", 54, "", -1), ("Przeznaczenie", 55, "", -1),
        ("Rok_produkcji", 56, "", -1), ("Dopuszczalna_ladownosc", 57, "kg", -1),
        ("Dopuszczalny_nacisk_na_os", 58, "kN", -1), ("Numer_karty_pojazdu", 59, "", -1),
        ("F.1", 38, "kg", -1), ("F.2", 39, "kg", -1), ("F.3", 40, "kg", -1), ("G", 41, "kg", -1),
        ("J", 42, "", -1), ("K", 43, "", -1), ("L", 44, "", -1), ("O.1", 45, "kg", -1),
        ("O.2", 46, "kg", -1), ("P.1", 48, "cm3", -1), ("P.2", 49, "KW", -1),
        ("P.3", 50, "", -1), ("Q", 47, "KW/kg", -1), ("S.1", 52, "", -1), ("S.2", 53, "", -1),
        ("Organ_wydajacy1", 3, "", -1), ("Organ_wydajacy2", 4, "", -1),
        ("Organ_wydajacy3", 5, "", -1), ("Organ_wydajacy4", 6, "", -1), ("A", 7, "", -1),
        ("D1", 8, "", -1), ("D2", 9, "", -1), ("D3", 10, "", -1), ("D4", 11, "", -1),
        ("D5", 12, "", -1), ("E", 13, "", -1), ("B", 51, "", -1), ("I", 14, "", -1),
        ("H", 15, "", -1), ("Posiadacz_Dowodu", 16, "", -1), ("Posiadacz_Imie", 17, "", -1),
        ("Posiadacz_Nazwisko", 18, "", 19), ("Posiadacz_Pesel", 20, "", -1),
        ("Posiadacz_Kod", 21, "", -1), ("Posiadacz_Gmina", 22, "", -1),
        ("Posiadacz_Miasto", 23, "", -1), ("Posiadacz_Ulica", 24, "", -1),
        ("Posiadacz_Dom", 25, "", -1), ("Posiadacz_Klatka", 26, "", -1),
        ("Wlasciciel_Dowodu", 27, "", -1), ("Wlasciciel_Imie", 28, "", -1),
        ("Wlasciciel_Nazwisko", 29, "", 30), ("Wlasciciel_Pesel", 31, "", -1),
        ("Wlasciciel_Kod", 32, "", -1), ("Wlasciciel_Gmina", 33, "", -1),
        ("Wlasciciel_Miasto", 34, "", -1), ("Wlasciciel_Ulica", 35, "", -1),
        ("Wlasciciel_Dom", 36, "", -1), ("Wlasciciel_Klatka", 37, "", -1),
        ("Identyfikator_ITS", 60, "", -1), ("Rodzaj_pojazdu_kod_ITS", 61, "", -1),
        ("Podrodzaj_pojazdu_kod_ITS", 62, "", -1), ("Przeznaczenie_pojazdu_kod_ITS", 63, "", -1)
    };

    public static string Invoke(IReadOnlyList<object?> arguments)
    {
        if (arguments.Count != 1 || arguments[0] is not string text)
        {
            throw new ArgumentException("AztecDecoder wymaga jednego argumentu tekstowego.");
        }
        return Decode(text);
    }

    public static string Decode(string text)
    {
        // The limit applies to the raw text, whitespace included, before any filtering.
        if (text.Length > MaximumInputCharacters)
        {
            throw Invalid("przekroczono limit długości kodu");
        }
        // Blank input yields an empty result rather than an error.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }
        var payload = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (character is '\t' or '\n' or '\r' or ' ')
            {
                continue;
            }
            if (character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '+' or '/' or '=')
            {
                payload.Append(character);
            }
            else
            {
                throw Invalid("niepoprawny znak Base64");
            }
        }
        // One leftover character carries only 6 bits and cannot form a byte. A remainder of 2 or 3
        // is padded instead, e.g. 10 characters get two '=' to reach 12.
        if (payload.Length % 4 == 1)
        {
            throw Invalid("ucięte dane Base64");
        }
        while (payload.Length % 4 != 0)
        {
            payload.Append('=');
        }
        byte[] frame;
        try { frame = Convert.FromBase64String(payload.ToString()); }
        catch (FormatException) { throw Invalid("niepoprawne dane Base64"); }
        // Four header bytes plus at least one byte of compressed stream.
        if (frame.Length < 5)
        {
            throw Invalid("brak nagłówka danych");
        }
        var outputSize = BinaryPrimitives.ReadUInt32LittleEndian(frame);
        // The size must be an even number of bytes because UTF-16 units are two bytes. The 128 KiB
        // cap also keeps the checked int cast from overflowing.
        if (outputSize is 0 or > MaximumOutputBytes || (outputSize & 1) != 0)
        {
            throw Invalid("niepoprawny rozmiar danych UTF-16");
        }
        var output = new byte[checked((int)outputSize)];
        Expand(frame.AsSpan(4), output);
        string result;
        // Trailing NUL characters are dropped, so padding at the end of the buffer does not become
        // part of the last field.
        try { result = Unicode.GetString(output).TrimEnd('\0'); }
        catch (DecoderFallbackException) { throw Invalid("uszkodzony tekst UTF-16"); }
        try { XmlConvert.VerifyXmlChars(result); }
        catch (XmlException) { throw Invalid("niedozwolony znak w danych dokumentu"); }
        var values = result.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('|');
        // At least 64 values are needed because Fields reads index 63.
        if (values.Length is < 64 or > 256)
        {
            throw Invalid("niekompletna lista pól dokumentu");
        }
        // "!@#" separates fields in the result, so a value containing it would corrupt the output
        // list.
        if (values.Any(static value => value.Contains("!@#", StringComparison.Ordinal)))
        {
            throw Invalid("wartość zawiera separator wyniku dekodera");
        }
        var output121 = new StringBuilder(result.Length + 1500);
        foreach (var (name, first, suffix, second) in Fields)
        {
            var firstValue = values[first];
            var secondValue = second < 0 ? "" : values[second];
            var combined = firstValue + secondValue;
            // An empty value or the "---" placeholder gets no unit suffix, while "1500" with "kg"
            // becomes "1500kg".
            if (combined.Length > 0 && combined != "---")
            {
                combined += suffix;
            }
            output121.Append(name).Append('=').Append(combined).Append("!@#");
        }
        return output121.ToString();
    }

    /// <summary>
    /// Reads literal bytes and single flag bits from one shared position, so control bytes and
    /// literal bytes interleave in the input.
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> _input;
        private int _position;
        private uint _bits;

        public BitReader(ReadOnlySpan<byte> input) => _input = input;

        public bool AtEnd => _position == _input.Length;

        public byte Byte()
        {
            if (_position >= _input.Length)
            {
                throw Invalid("ucięty strumień kompresji");
            }
            return _input[_position++];
        }

        public uint Bit()
        {
            // A freshly loaded byte is stored shifted left with a sentinel 1 at bit 0, and bit 8
            // is returned, so bits come out MSB first. After seven more shifts the sentinel
            // reaches bit 7, the low seven bits are zero and the next call loads a new control
            // byte, giving eight bits per byte.
            _bits = (_bits & 0x7F) != 0 ? _bits << 1 : unchecked((uint)Byte() << 1 | 1);
            return (_bits >> 8) & 1;
        }
    }

    /// <summary>
    /// A 1 flag copies one literal byte. A 0 flag starts a back-reference made of a variable-length
    /// code, an optional distance byte and a length code. The stream ends only at a dedicated
    /// marker with the output exactly full.
    /// </summary>
    private static void Expand(ReadOnlySpan<byte> input, Span<byte> output)
    {
        var reader = new BitReader(input);
        var position = 0;
        // Holds the last distance used; code 2 reuses it, and it starts at 1.
        uint length = 1;
        while (true)
        {
            if (reader.Bit() != 0)
            {
                if (position == output.Length)
                {
                    throw Invalid("strumień przekracza zadeklarowany rozmiar");
                }
                output[position++] = reader.Byte();
                continue;
            }
            // Each step appends a data bit, then a stop bit ends the code; otherwise the code
            // continues as (code - 1) * 2 plus another bit. The bound on code keeps the arithmetic
            // from overflowing.
            uint code = 1;
            do
            {
                code = code * 2 + reader.Bit();
                if (code > 2 + (1u << 24))
                {
                    throw Invalid("niepoprawne odwołanie kompresji");
                }
                if (reader.Bit() != 0)
                {
                    break;
                }
                code = (code - 1) * 2 + reader.Bit();
            } while (code <= 2 + (1u << 24));
            if (code > 2 + (1u << 24))
            {
                throw Invalid("niepoprawne odwołanie kompresji");
            }
            uint distance;
            uint count;
            if (code == 2)
            {
                distance = length;
                count = reader.Bit();
            }
            else
            {
                // The additive operator binds tighter than the shift, so this is ((code - 3) << 8)
                // | byte. For example, code 3 and byte 5 give magnitude 5.
                var magnitude = (code - 3u << 8) | reader.Byte();
                // All ones is reachable only when code equals 2 + 2^24 and the byte is 0xFF. This
                // is the end marker: the output must be exactly filled and no input may remain.
                if (magnitude == uint.MaxValue)
                {
                    if (position != output.Length)
                    {
                        throw Invalid("rozmiar odczytu nie odpowiada nagłówkowi");
                    }
                    if (!reader.AtEnd)
                    {
                        throw Invalid("dodatkowe dane po końcu strumienia");
                    }
                    return;
                }
                // The inverted low bit seeds the length code, and the remaining bits plus one give
                // the distance. Magnitude 5 yields count 0 and distance 3, which is remembered for
                // a later code 2.
                count = ~magnitude & 1u;
                distance = length = (magnitude >> 1) + 1;
            }
            // Lengths: a seeded 1 gives 1 or 2; otherwise a 1 bit gives 3 or 4; otherwise a
            // variable-length code plus 3 gives at least 5.
            if (count != 0)
            {
                count = 1 + reader.Bit();
            }
            else if (reader.Bit() != 0)
            {
                count = 3 + reader.Bit();
            }
            else
            {
                count = 1;
                do
                {
                    count = count * 2 + reader.Bit();
                    // Bounding by the output size stops the doubling loop from overflowing on a
                    // long run of bits.
                    if (count > (uint)output.Length)
                    {
                        throw Invalid("przekroczono rozmiar powtórzenia");
                    }
                } while (reader.Bit() == 0);
                count += 3;
            }
            // Distances above 1280 add one to the length, and every match then gets one more. In
            // the trace above, a 1 bit then a 0 bit give 3, and distance 3 adds nothing, so the
            // final count is 4.
            count += distance > 1280 ? 1u : 0u;
            ++count;
            // The copy may not start before the first output byte, nor run past the declared size.
            if (distance > (uint)position || count > (uint)output.Length - position)
            {
                throw Invalid("odwołanie kompresji poza zakresem danych");
            }
            // Copying one byte at a time lets a match overlap its own output. Distance 1 with
            // count 4 repeats the last byte four times.
            for (uint i = 0; i < count; ++i)
            {
                output[position] = output[position - (int)distance];
                ++position;
            }
        }
    }

    /// <summary>
    /// All decoding errors share this type and prefix. The argument check in Invoke throws
    /// ArgumentException instead.
    /// </summary>
    private static FormatException Invalid(string reason) => new($"AztecDecoder: {reason}.");
}
