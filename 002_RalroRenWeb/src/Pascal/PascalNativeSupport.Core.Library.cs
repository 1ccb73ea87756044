/*
 * Provides helpers for a Pascal runtime, each as a static class with no shared state. One class
 * turns Polish text into ASCII and spells money amounts as Polish words. Another holds a table of
 * type-name aliases. Others percent-encode and decode URLs within a size limit, and parse integers
 * that may be written in hex. The last does Variant arithmetic, logic, comparison and conversion
 * on Windows through oleaut32. Its methods first limit operands to plain strings, booleans, dates
 * and numbers, and they turn failing result codes into .NET exceptions.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace RalroRen.Web.Pascal;

internal static class PascalNativeText
{
    /// <summary>
    /// Builds a string of the same length, mapping each Polish diacritic to the letter at the same
    /// index in the second string, so "Łódź" becomes "Lodz"; other characters are copied unchanged.
    /// </summary>
    internal static string TrimPolish(string text) => string.Create(text.Length, text, (span, value) =>
    {
        for (var i = 0; i < value.Length; i++)
        {
            var index = "ąęśćżźńółĄĘŚĆŻŹŃÓŁ".IndexOf(value[i]);
            span[i] = index < 0 ? value[i] : "aesczznolAESCZZNOL"[index];
        }
    });

    /// <summary>
    /// Parses a loosely written amount, for example from a text field, and spells it in words.
    /// Signs and spaces are dropped and a decimal comma becomes a dot. Only the leading run of
    /// digits and dots is kept, so "1 234,5 zł" becomes "1234.5": 1234 whole units and 50 minor
    /// units.
    /// </summary>
    internal static string AmountWords(string value, string currency)
    {
        value = value.Replace("-", "", StringComparison.Ordinal).Trim().Replace(" ", "", StringComparison.Ordinal).Replace(',', '.');
        var numberEnd = 0;
        while (numberEnd < value.Length && (char.IsAsciiDigit(value[numberEnd]) || value[numberEnd] == '.')) numberEnd++;
        value = value[..numberEnd];
        var separator = value.IndexOf('.');
        var integerText = separator < 0 ? value : value[..separator];
        // If the integer part is missing or does not fit an int, TryParse fails and whole stays 0.
        int.TryParse(integerText, NumberStyles.None, CultureInfo.InvariantCulture, out var whole);
        var fraction = 0;
        if (separator >= 0)
        {
            // Parses the fraction digits as their own decimal, so a bare trailing dot gives "0."
            // and a fraction of zero.
            var decimalValue = decimal.Parse("0." + value[(separator + 1)..], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            // Rounds to whole minor units with banker's rounding, so ",994" gives 99 and ",995"
            // gives 100.
            fraction = decimal.ToInt32(decimal.Round(decimalValue, 2, MidpointRounding.ToEven) * 100);
            // Carries a rounded-up fraction into the whole part, so "12,995" is spelled as 13
            // units and zero minor units.
            if (fraction == 100)
            {
                whole++;
                fraction = 0;
            }
        }
        return WordsFromParts(whole, fraction, currency);
    }

    /// <summary>
    /// Picks six word forms for the currency, with case ignored. For the main unit and then the
    /// minor unit, the forms are used for one, for many and for two to four. Any unknown code falls
    /// back to the złoty forms.
    /// </summary>
    internal static string WordsFromParts(int whole, int cents, string currency)
    {
        var names = currency.ToLowerInvariant() switch
        {
            "eur" => new[] { "euro", "euro", "euro", "cent", "centów", "centy" },
            "usd" => new[] { "dolar", "dolarów", "dolary", "cent", "centów", "centy" },
            "gbp" => new[] { "funt", "funtów", "funty", "pens", "pensów", "pensy" },
            "rub" => new[] { "rubel", "rubli", "ruble", "kopiejka", "kopiejek", "kopiejki" },
            "chf" => new[] { "frank", "franków", "franki", "centym", "centymów", "centymy" },
            "nok" => new[] { "korona", "koron", "korony", "øre", "øre", "øre" },
            _ => new[] { "złoty", "złotych", "złote", "grosz", "groszy", "grosze" },
        };
        return Spell(whole) + " " + Inflect(whole, names[0], names[1], names[2]) + " " + Spell(cents) + " " + Inflect(cents, names[3], names[4], names[5]);
    }

    /// <summary>
    /// Returns the singular form only for exactly 1. It returns the "many" form for 11–19, for
    /// values above 100 whose last two digits are 5–19, and for any last digit of 0, 1 or 5–9. All
    /// other values get the two-to-four form. For example, 22 gives the two-to-four form, while 12
    /// and 0 give the "many" form.
    /// </summary>
    private static string Inflect(int value, string singular, string plural, string few) =>
        value == 1 ? singular : value > 10 && value < 20 || value > 100 && value % 100 > 4 && value % 100 < 20 || value % 10 <= 1 || value % 10 >= 5 ? plural : few;

    /// <summary>
    /// Spells a non-negative int in Polish words by recursion on its hundreds, thousands and
    /// millions. When zero is false, a zero remainder adds nothing, so 2000 is not followed by
    /// "zero". From one billion upward it returns plain digits.
    /// </summary>
    private static string Spell(int value, bool zero = true)
    {
        string[] ones = { "", "jeden", "dwa", "trzy", "cztery", "pięć", "sześć", "siedem", "osiem", "dziewięć", "dziesięć", "jedenaście", "dwanaście", "trzynaście", "czternaście", "piętnaście", "szesnaście", "siedemnaście", "osiemnaście", "dziewiętnaście" };
        string[] tens = { "", "", "dwadzieścia", "trzydzieści", "czterdzieści", "pięćdziesiąt", "sześćdziesiąt", "siedemdziesiąt", "osiemdziesiąt", "dziewięćdziesiąt" };
        string[] hundreds = { "", "sto", "dwieście", "trzysta", "czterysta", "pięćset", "sześćset", "siedemset", "osiemset", "dziewięćset" };
        if (value == 0) return zero ? "zero" : "";
        if (value < 20) return ones[value];
        // Joins the tens and units words, so 25 gives "dwadzieścia pięć".
        if (value < 100) return tens[value / 10] + " " + ones[value % 10];
        if (value < 1000) return hundreds[value / 100] + " " + Spell(value % 100, false);
        if (value >= 1_000_000_000) return value.ToString(CultureInfo.InvariantCulture);
        // Splits the value into a count of thousands or millions plus a remainder. For 2500, the
        // count is 2 and the remainder is 500.
        var scale = value < 1_000_000 ? 1000 : 1_000_000;
        var count = value / scale;
        var head = Spell(count);
        // A count of exactly one is spelled by the scale word alone, without a "jeden" before it.
        if (head == "jeden") return (scale == 1000 ? " tysiąc " : " milion ") + Spell(value % scale, false);
        // Counts ending in 2–4, but not 12–14, take the two-to-four plural. So 2500 gives "dwa
        // tysiące pięćset", while 12000 takes the "tysięcy" form.
        var few = count % 10 is >= 2 and <= 4 && (count % 100 < 10 || count % 100 >= 20);
        return head + (scale == 1000 ? few ? " tysiące " : " tysięcy " : few ? " miliony " : " milionów ") + Spell(value % scale, false);
    }
}

public static class PascalNativeTypes
{
    /// <summary>
    /// Maps each type name on the left, with case ignored, to the type name used in its place. The
    /// dictionary is wrapped read-only, so callers cannot change the table.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ValueAliases { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["TColor"]="integer", ["TStrings"]="TStringList", ["date"]="variant", ["dobule"]="variant", ["tstriglist"]="variant", ["Datetime"]="variant",
        ["tabintable"]="variant", ["tibintable"]="variant", ["Float"]="variant", ["UnicodeString"]="variant", ["bolead"]="variant", ["Sting"]="variant",
        ["TBinInsert"]="variant", ["ActiveTableName"]="variant", ["TextFile"]="variant", ["TMenuItem"]="variant", ["TInspectorBar"]="variant", ["TClientDataSet"]="variant",
        ["Word"]="smallint", ["Cardinal"]="variant", ["AnsiString"]="string",
    });
}

internal static class PascalNativeUrl
{
    /// <summary>
    /// Caps both the input length in chars and the encoded output length.
    /// </summary>
    private const int Limit = 500_000;
    private const string Hex = "0123456789ABCDEF";
    /// <summary>
    /// The second constructor argument makes encoding and decoding throw on invalid data, such as
    /// lone surrogates or bad byte sequences, instead of quietly replacing it.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Encodes the UTF-8 bytes of the text in form style. Letters, digits and the listed
    /// punctuation stay as they are, a space becomes '+', and every other byte becomes %XX in
    /// uppercase hex.
    /// </summary>
    internal static string Encode(string value)
    {
        // Checks the char count first, so the byte count is only computed for text within the
        // limit.
        Validate(value);
        byte[] bytes;
        try
        {
            if (Utf8.GetByteCount(value) > Limit) throw TooLong();
            bytes = Utf8.GetBytes(value);
        }
        catch (EncoderFallbackException)
        {
            throw InvalidUnicode();
        }
        var builder = new StringBuilder(Math.Min(Limit, bytes.Length * 3));
        foreach (var b in bytes)
        {
            var unreserved = b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9' || "!$'()*-.@_".Contains((char)b);
            // Makes room for the 1 or 3 chars this byte adds, so the output never passes Limit.
            // For example, at length 499,998 a byte that needs "%XX" throws.
            if (builder.Length > Limit - (unreserved || b == ' ' ? 1 : 3)) throw TooLong();
            if (unreserved) builder.Append((char)b);
            else if (b == ' ') builder.Append('+');
            else builder.Append('%').Append(Hex[b >> 4]).Append(Hex[b & 15]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reverses Encode: %XX becomes that byte and '+' becomes a space, then the bytes are read back
    /// as strict UTF-8.
    /// </summary>
    internal static string Decode(string value)
    {
        Validate(value);
        byte[] input;
        try { input = Utf8.GetBytes(value); }
        catch (EncoderFallbackException) { throw InvalidUnicode(); }
        var output = 0;
        // Writes decoded bytes back into the same array. This works because the write index never
        // passes the read index, since each escape reads three bytes and writes one.
        for (var i = 0; i < input.Length; i++)
        {
            var b = input[i];
            if (b == '%')
            {
                // Needs two hex digits after '%'; a '%' near the end or a non-hex digit throws.
                if (i + 2 >= input.Length || Digit(input[i + 1]) is not { } high || Digit(input[i + 2]) is not { } low) throw Failure("invalid_url_escape", "urlDecode: niepoprawna sekwencja procentowa. Po % podaj dwie cyfry szesnastkowe.");
                b = (byte)(high << 4 | low);
                i += 2;
            }
            else if (b == '+') b = (byte)' ';
            input[output++] = b;
        }
        try { return Utf8.GetString(input, 0, output); }
        catch (DecoderFallbackException) { throw Failure("invalid_url_utf8", "urlDecode: wynik nie jest poprawnym tekstem UTF-8."); }
    }

    /// <summary>
    /// Gives the value of one hex digit in either case, or null when the byte is not one.
    /// </summary>
    private static int? Digit(byte c) => c switch { >= (byte)'0' and <= (byte)'9' => c - '0', >= (byte)'A' and <= (byte)'F' => c - 'A' + 10, >= (byte)'a' and <= (byte)'f' => c - 'a' + 10, _ => null };
    private static void Validate(string value)
    {
        if (value.Length > Limit) throw TooLong();
    }
    private static PascalRuntimeException TooLong() => Failure("value_limit", "Kodowanie URL przekracza limit 500 000 znaków tekstu.");
    private static PascalRuntimeException InvalidUnicode() => Failure("invalid_url_unicode", "Kodowanie URL wymaga poprawnego tekstu Unicode.");
    private static PascalRuntimeException Failure(string code, string message) => new([new PascalDiagnostic(code, message, 0, 0)]);
}

internal static class PascalNumbers
{
    /// <summary>
    /// Like TryStrToInt, but throws FormatException when the text is not a valid 32-bit integer.
    /// </summary>
    internal static int StrToInt(string text)
    {
        if (!TryStrToInt(text, out var result)) throw new FormatException("Niepoprawna liczba Integer (32 bity).");
        return result;
    }

    /// <summary>
    /// Accepts surrounding whitespace and an optional sign. Hex is marked by "$", "0x" or "x" with
    /// case ignored; without such a prefix the trimmed text goes to int.TryParse with the sign
    /// intact.
    /// </summary>
    internal static bool TryStrToInt(string text, out int value)
    {
        var span = text.AsSpan().Trim();
        ReadOnlySpan<char> digits = span;
        var isNegative = false;
        if (digits.Length > 0 && (digits[0] == '+' || digits[0] == '-'))
        {
            isNegative = digits[0] == '-';
            digits = digits[1..];
        }
        var prefix = digits.StartsWith("$", StringComparison.Ordinal) ? 1 : digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 2 : digits.StartsWith("x", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        if (prefix == 0) return int.TryParse(span, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        digits = digits[prefix..];
        value = 0;
        // Takes from one to eight hex digits, read as unsigned, so "-$80000000" can still reach
        // int.MinValue.
        if (digits.Length is 0 or > 8 || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var result)) return false;
        if (isNegative)
        {
            // Allows a magnitude up to 2^31 for negatives. It negates through long, because
            // negating the uint directly would not give the right signed value.
            if (result > 2147483648u) return false;
            value = (int)-(long)result;
        }
        else value = (int)result;
        return true;
    }

    internal static decimal StrToFloat(string text) => decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// A numeric argument of a native function: numbers and dates as the evaluator reads them,
    /// text as an invariant number that may use a decimal comma, so "2,5" gives 2.5.
    /// </summary>
    internal static decimal NativeArgument(object? value) => value is string text
        ? decimal.Parse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture)
        : PascalEvaluator.Number(value);
}

/// <summary>
/// Runs Pascal Variant semantics through the Windows oleaut32 Variant functions. Each method checks
/// its operands, calls the native routine and treats a negative result code as failure.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PascalOleVariants
{
    [DllImport("oleaut32.dll")]
    private static extern int VarAdd([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarSub([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarMul([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarDiv([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarIdiv([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarMod([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VariantChangeTypeEx([MarshalAs(UnmanagedType.Struct)] out object result, [In, MarshalAs(UnmanagedType.Struct)] ref object value, uint locale, ushort flags, ushort type);
    [DllImport("oleaut32.dll")]
    private static extern int VarDateFromStr([MarshalAs(UnmanagedType.LPWStr)] string text, uint locale, uint flags, out double date);
    [DllImport("oleaut32.dll")]
    private static extern int VarNot([In, MarshalAs(UnmanagedType.Struct)] ref object value, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarAnd([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarOr([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarXor([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, [MarshalAs(UnmanagedType.Struct)] out object result);
    [DllImport("oleaut32.dll")]
    private static extern int VarCmp([In, MarshalAs(UnmanagedType.Struct)] ref object left, [In, MarshalAs(UnmanagedType.Struct)] ref object right, uint locale, uint flags);

    /// <summary>
    /// Maps PascalNil to a null (empty) variant. When both operands are text, or text is added to
    /// nil, '+' keeps them as strings so VarAdd joins them. In every other case, text operands are
    /// first turned into numbers.
    /// </summary>
    internal static object Arithmetic(string operation, object left, object right)
    {
        if (left is not PascalNil) Validate(left);
        if (right is not PascalNil) Validate(right);
        var variantLeft = left is PascalNil ? null : left;
        var variantRight = right is PascalNil ? null : right;
        if (operation != "+" || !(left is string && right is string || left is PascalNil && right is string || left is string && right is PascalNil))
        {
            if (variantLeft is not null) variantLeft = ArithmeticOperand(variantLeft);
            if (variantRight is not null) variantRight = ArithmeticOperand(variantRight);
        }
        object result;
        var code = operation switch
        {
            "+" => VarAdd(ref variantLeft, ref variantRight, out result),
            "-" => VarSub(ref variantLeft, ref variantRight, out result),
            "*" => VarMul(ref variantLeft, ref variantRight, out result),
            "/" => VarDiv(ref variantLeft, ref variantRight, out result),
            "div" => VarIdiv(ref variantLeft, ref variantRight, out result),
            "mod" => VarMod(ref variantLeft, ref variantRight, out result),
            _ => throw new InvalidCastException(),
        };
        // This result code is mapped to DivideByZeroException so callers can tell it apart from a
        // type mismatch.
        if (code == unchecked((int)0x80020012)) throw new DivideByZeroException();
        if (code < 0) throw new InvalidCastException("Niezgodne argumenty działania wariantów Pascal.");
        // An empty variant result goes back to the runtime as PascalNil.
        if (result is null) return PascalNil.Instance;
        Validate(result);
        return result;
    }

    /// <summary>
    /// Parses text as an invariant number and passes it on as a double, so "2.5" * 2 works on 2.5.
    /// Text that is not a number throws rather than reaching the native call.
    /// </summary>
    private static object ArithmeticOperand(object value)
    {
        if (value is not string text) return value;
        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) throw new InvalidCastException("Niezgodny tekst liczbowy wariantu Pascal.");
        return (double)number;
    }

    internal static bool Boolean(object value)
    {
        Validate(value);
        // Asks oleaut32 to convert to a boolean variant, and accepts the result only if it really
        // comes back as a bool.
        if (VariantChangeTypeEx(out var converted, ref value, 0x400, 0, 11) >= 0 && converted is bool result) return result;
        throw new InvalidCastException("Niezgodny warunek wariantu Pascal.");
    }

    internal static decimal SmallInt(object value)
    {
        Validate(value);
        // Returns the value as a decimal, but only after a native conversion that must produce a
        // short, so values out of the short range throw.
        if (VariantChangeTypeEx(out var converted, ref value, 0x400, 0, 2) >= 0 && converted is short result) return result;
        throw new InvalidCastException("Wartość poza zakresem natywnego SmallInt/Word wariantu Pascal.");
    }

    internal static int LongInt(object value)
    {
        // Treats nil as 0 before the native conversion to a 32-bit int.
        object source = value is PascalNil ? 0 : value;
        Validate(source);
        if (VariantChangeTypeEx(out var converted, ref source, 0x400, 0, 3) >= 0 && converted is int result) return result;
        throw new InvalidCastException("Wartość poza zakresem natywnego Integer wariantu Pascal.");
    }

    internal static DateTime DateFromText(string text)
    {
        // Parses date or time text with oleaut32 and turns the OLE date number into a DateTime.
        if (VarDateFromStr(text, 0x400, 0, out var date) < 0) throw new FormatException("Niepoprawny tekst daty lub czasu dla TimeToDec.");
        return DateTime.FromOADate(date);
    }

    internal static double DateNumber(object value)
    {
        // Reads nil as day zero, and reads text as an invariant number through ArithmeticOperand.
        // The result must be a finite double.
        object source = value is PascalNil ? 0d : ArithmeticOperand(value);
        Validate(source);
        if (VariantChangeTypeEx(out var converted, ref source, 0x409, 0, 5) >= 0 && converted is double days && double.IsFinite(days)) return days;
        throw new InvalidCastException("Niepoprawna liczba daty OLE wariantu Pascal.");
    }

    internal static object Not(object value)
    {
        Validate(value);
        var code = VarNot(ref value, out var result);
        if (code < 0) throw new InvalidCastException("Niezgodny operand not wariantu Pascal.");
        // Boolean results stay bool, and numeric results are widened to decimal for the evaluator.
        // Bitwise below does the same.
        return result is bool ? result : Convert.ToDecimal(result, CultureInfo.InvariantCulture);
    }

    internal static object Bitwise(string operation, object left, object right)
    {
        Validate(left);
        Validate(right);
        object result;
        var code = operation switch
        {
            "and" => VarAnd(ref left, ref right, out result),
            "or" => VarOr(ref left, ref right, out result),
            "xor" => VarXor(ref left, ref right, out result),
            _ => throw new InvalidCastException(),
        };
        if (code < 0) throw new InvalidCastException("Niezgodne typy wariantów Pascal.");
        return result is bool ? result : Convert.ToDecimal(result, CultureInfo.InvariantCulture);
    }

    internal static int Compare(object left, object right)
    {
        Validate(left);
        Validate(right);
        // Maps the native less, equal and greater codes to -1, 0 and 1. Any other code, such as
        // when an operand is null, throws.
        return VarCmp(ref left, ref right, 0x400, 0) switch { 0 => -1, 1 => 0, 2 => 1, _ => throw new InvalidCastException("Niezgodne typy wariantów Pascal.") };
    }

    private static void Validate(object value)
    {
        // Allows only strings, booleans, DateTime and the built-in numeric types as native
        // operands, and throws for anything else, including PascalNil.
        if (value is not string and not bool and not DateTime and not decimal and not double and not float and not sbyte and not byte and not short and not ushort and not int and not uint and not long and not ulong) throw new InvalidCastException();
    }
}
