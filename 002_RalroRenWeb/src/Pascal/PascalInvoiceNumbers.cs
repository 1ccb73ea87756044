/*
 * Formats and parses invoice money and quantity values to a fixed number of decimal places using
 * exact rational arithmetic (Fraction) instead of floating-point rounding. Most text entry points
 * strip spaces and no-break spaces. They then check length, DecimalSyntax and a ±1e9 magnitude,
 * and parse the text into an exact Fraction. Most paths then round it to 64 significant bits
 * before StableFixed renders it, and numeric results are that rendered text parsed back to double.
 * Money paths get their places from MoneyPrecision, while quantity paths map precision 0 to 4
 * places and use a negative precision to ask for trimmed output. Text failing the syntax check
 * yields zero, while out-of-profile input throws the PascalRuntimeException built by Failure.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Pascal;

/// <summary>
/// Invoice money and quantity number formatting with exact decimal rounding to a fixed number of places.
/// </summary>
public static partial class PascalInvoiceNumbers
{
    /// <summary>
    /// Upper bound for ValidatePrecision, so places always run from 0 to 8.
    /// </summary>
    private const int MaximumPrecision = 8;
    /// <summary>
    /// Largest absolute value ValidateMagnitude accepts, so values beyond one billion in either
    /// sign are rejected.
    /// </summary>
    private const double MaximumMagnitude = 1_000_000_000.0;

    /// <summary>
    /// Formats a number, or invariant number text, as money. The value becomes a double, is
    /// rendered with the round-trip "R" format, parsed exactly, rounded to 64 significant bits and
    /// passed through Correct, so exact halves round away from zero instead of being rejected by
    /// StableFixed. For example 0.125 at 2 places is 1/8, Correct nudges it to 0.126, and the
    /// result is "0.13".
    /// </summary>
    public static string MoneyText(object value, int precision, int? currentCurrencyDecimals = null)
    {
        var places = MoneyPrecision(precision, currentCurrencyDecimals);
        // Decimal values are converted to double first, so only the double's round-trip digits
        // survive; the string branch goes straight to double.Parse without the DecimalSyntax check
        // the other text methods use.
        double number = value switch
        {
            double doubleValue => doubleValue,
            float floatValue => floatValue,
            decimal decimalValue => (double)decimalValue,
            int integerValue => integerValue,
            long integerValue => integerValue,
            short smallInteger => smallInteger,
            byte smallInteger => smallInteger,
            string text => double.Parse(Trim(text), NumberStyles.Float, CultureInfo.InvariantCulture),
            _ => throw Failure("unsupported_number_type", "Kwota wymaga jawnej wartości liczbowej Double."),
        };
        // Runs before any exact arithmetic, so NaN, infinities and values beyond ±1e9 never reach
        // ParseDecimal.
        ValidateMagnitude(number);
        // Going through the shortest round-trip string recovers the decimal the double prints as
        // (0.1 stays 1/10 rather than its binary expansion) before the 64-bit rounding.
        var corrected = Correct(RoundBinary(ParseDecimal(number.ToString("R", CultureInfo.InvariantCulture)), 64), places);
        return StableFixed(corrected, places);
    }

    /// <summary>
    /// Parses money text to a double at the money places: empty or malformed text returns 0.0, and
    /// valid text goes through the same 64-bit rounding, Correct and StableFixed steps as MoneyText
    /// before being parsed back. For example "1 234.567" at 2 places becomes 1234.567, Correct
    /// nudges it to 1234.568, and the result is 1234.57.
    /// </summary>
    public static double MoneyNumber(string value, int precision, int? currentCurrencyDecimals = null)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The raw length cap bounds the work of the Replace calls before any parsing starts.
        if (value.Length > 500_000)
            throw Failure("value_limit", "Przekroczono limit długości liczby.");
        var places = MoneyPrecision(precision, currentCurrencyDecimals);
        var text = Trim(value.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal));
        if (text.Length == 0 || !DecimalSyntax().IsMatch(text))
            return 0.0;
        // Measured after stripping, so removed spaces don't count; overlong but well-formed text
        // is refused rather than read as zero.
        if (text.Length > 128)
            throw Failure("unsupported_number_range", "Liczba przekracza jawny profil długości cyfr.");
        // ParseDecimal runs before the magnitude check, so its own ±400 exponent cap and the
        // 128-character cap are what bound this step.
        var exact = RoundBinary(ParseDecimal(text), 64);
        ValidateMagnitude(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
        return double.Parse(StableFixed(Correct(exact, places), places), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Moves a value that lies at or past a rounding half away from zero by one unit in the first
    /// dropped decimal place, so StableFixed sees it clearly past the half and rounds it up instead
    /// of throwing. The magnitude is scaled by 10^places, and ten times its fractional part is
    /// compared with 5; smaller values pass unchanged. Example: −2.5 at 0 places gives 2.5, tenth
    /// 5, so 0.1 is subtracted giving −2.6, which StableFixed renders as "-3".
    /// </summary>
    private static Fraction Correct(Fraction original, int places)
    {
        var fixedValue = RoundBinary(new Fraction(BigInteger.Abs(original.Numerator), original.Denominator) * PowerOfTen(places), 64);
        // fixedValue is non-negative, so integer division floors and this is the fractional part
        // in [0, 1).
        var fraction = RoundBinary(fixedValue - Fraction.Integer(fixedValue.Numerator / fixedValue.Denominator), 64);
        var tenth = RoundBinary(fraction * Fraction.Integer(10), 64);
        if (tenth.CompareTo(Fraction.Integer(5)) >= 0)
        {
            // One unit in the first dropped decimal place, e.g. 0.001 for 2 places.
            var smallest = RoundBinary(Fraction.One / PowerOfTen(places + 1), 64);
            original = RoundBinary(original.Numerator.Sign < 0 ? original - smallest : original + smallest, 64);
        }
        return original;
    }

    /// <summary>
    /// Parses quantity text to a double at the quantity places; precision 0 means 4 places and the
    /// sign of precision is ignored. There is no Correct step, so an exact half such as "0.125" at
    /// 2 places makes StableFixed throw the rounding failure.
    /// </summary>
    public static double QuantityNumber(string value, int precision)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length > 500_000)
            throw Failure("value_limit", "Przekroczono limit długości liczby.");
        // int.MinValue is rejected first because Math.Abs(int.MinValue) throws OverflowException.
        var absolutePrecision = precision == int.MinValue
            ? throw Failure("unsupported_number_precision", "Nieobsługiwana precyzja liczby.")
            : Math.Abs(precision);
        var places = absolutePrecision == 0 ? 4 : absolutePrecision;
        ValidatePrecision(places);
        var text = Trim(value.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal));
        // Empty text, the literal NULL and anything failing DecimalSyntax all give 0.0.
        if (text.Length == 0 || text == "NULL" || !DecimalSyntax().IsMatch(text))
            return 0.0;
        if (text.Length > 128)
            throw Failure("unsupported_number_range", "Liczba przekracza jawny profil długości cyfr.");
        var exact = ParseDecimal(text);
        var number = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        ValidateMagnitude(number);
        var rounded = RoundBinary(exact, 64);
        return double.Parse(StableFixed(rounded, places), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns quantity text at the resolved places; empty or NULL text becomes "0", and malformed
    /// text becomes "0.0000" whatever the places. A negative precision trims trailing zeros and a
    /// bare point: precision −3 turns "2.5" into "2.500" and then "2.5", and turns "3" into "3.000"
    /// and then "3".
    /// </summary>
    public static string QuantityString(string value, int precision)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length > 500_000)
            throw Failure("value_limit", "Przekroczono limit długości liczby.");
        if (precision == int.MinValue)
            throw Failure("unsupported_number_precision", "Nieobsługiwana precyzja liczby.");
        var absolutePrecision = Math.Abs(precision);
        var places = absolutePrecision == 0 ? 4 : absolutePrecision;
        ValidatePrecision(places);
        var text = Trim(value.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal));
        if (text.Length == 0 || text == "NULL")
            text = "0";
        string fixedText;
        if (!DecimalSyntax().IsMatch(text))
        {
            fixedText = "0.0000";
        }
        else
        {
            if (text.Length > 128)
                throw Failure("unsupported_number_range", "Liczba przekracza jawny profil długości cyfr.");
            ValidateMagnitude(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
            fixedText = StableFixed(RoundBinary(ParseDecimal(text), 64), places);
        }
        // Trimming applies only to negative precision, and the point guard keeps integer text such
        // as "10" from losing its zero.
        if (precision >= 0 || !fixedText.Contains('.', StringComparison.Ordinal))
            return fixedText;
        return fixedText.TrimEnd('0').TrimEnd('.');
    }

    /// <summary>
    /// Formats a double from its exact binary value via FromDouble, with no round-trip string and
    /// no 64-bit rounding. 0.1 is exactly 0.1000000000000000055511151231257827…, which at 4 places
    /// scales to 1000.0000000000000555…; both ends of StableFixed's 1e-18 window round to 1000,
    /// giving "0.1000".
    /// </summary>
    public static string QuantityDoubleString(double value, int precision)
    {
        if (precision == int.MinValue)
            throw Failure("unsupported_number_precision", "Nieobsługiwana precyzja liczby.");
        var absolutePrecision = Math.Abs(precision);
        var places = absolutePrecision == 0 ? 4 : absolutePrecision;
        ValidatePrecision(places);
        // Rejects NaN and infinities before FromDouble, which would otherwise decode their bit
        // patterns as ordinary numbers.
        ValidateMagnitude(value);
        var exact = FromDouble(value);
        var fixedText = StableFixed(exact, places);
        if (precision >= 0 || !fixedText.Contains('.', StringComparison.Ordinal))
            return fixedText;
        return fixedText.TrimEnd('0').TrimEnd('.');
    }

    /// <summary>
    /// Parses QuantityDoubleString's text back, so the double carries the same rounding and
    /// trimming.
    /// </summary>
    public static double QuantityDoubleNumber(double value, int precision)
    {
        var text = QuantityDoubleString(value, precision);
        return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Renders text at exactly the given places (0–8, with no precision mapping) from its exact
    /// decimal value without 64-bit rounding, so StableFixed's ambiguity failure cannot occur. A
    /// comma is accepted as the decimal point and malformed text renders as zero. Halves round away
    /// from zero: "-1,25" at 1 place scales to 12.5, rounds to 13 and gives "-1.3"; with trim,
    /// "1.50" at 2 places gives "1.5".
    /// </summary>
    internal static string CloudQuantityText(string value, int places, bool trim)
    {
        ValidatePrecision(places);
        if (value.Length > 500_000)
            throw Failure("value_limit", "Przekroczono limit długości liczby.");
        var text = Trim(value.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal).Replace(',', '.'));
        var exact = Fraction.Zero;
        if (DecimalSyntax().IsMatch(text))
        {
            if (text.Length > 128)
                throw Failure("unsupported_number_range", "Liczba przekracza jawny profil długości cyfr.");
            ValidateMagnitude(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
            exact = ParseDecimal(text);
        }
        var negative = exact.Numerator.Sign < 0;
        var magnitude = negative ? Fraction.Zero - exact : exact;
        var scaled = magnitude * PowerOfTen(places);
        // NearestInteger rounds the non-negative scaled value half up, and FixedText restores the
        // sign.
        var integer = NearestInteger(scaled);
        var rendered = FixedText(integer, places, negative);
        if (!trim || places <= 0)
            return rendered;
        rendered = rendered.TrimEnd('0');
        return rendered.TrimEnd('.');
    }

    /// <summary>
    /// Accepts an optional sign, then digits with an optional point or a point followed by digits,
    /// then an optional exponent; commas and group separators fail, and NonBacktracking keeps
    /// matching linear in the input length.
    /// </summary>
    [GeneratedRegex(@"^[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex DecimalSyntax();

    /// <summary>
    /// Converts text already matched by DecimalSyntax into an exact Fraction by reading the
    /// exponent, removing the point and scaling the integer digits by ten to the exponent minus the
    /// count of fraction digits. For example "-1.5e2" gives exponent 2, digits −15 and one fraction
    /// digit, so −15 × 10^1 = −150; ".5" gives 5 × 10^−1.
    /// </summary>
    private static Fraction ParseDecimal(string text)
    {
        var exponentPosition = text.IndexOfAny(new[] { 'e', 'E' });
        var exponent = 0;
        if (exponentPosition >= 0)
        {
            // Exponents beyond ±400 or outside the int range are refused so PowerOfTen never
            // builds huge integers; the long cast keeps Math.Abs from overflowing.
            if (!int.TryParse(text.AsSpan(exponentPosition + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent) || Math.Abs((long)exponent) > 400)
                throw Failure("unsupported_number_range", "Wykładnik liczby przekracza jawny profil.");
            text = text[..exponentPosition];
        }
        var index = text.IndexOf('.');
        var fractionDigits = index >= 0 ? text.Length - index - 1 : 0;
        if (index >= 0)
            text = text.Remove(index, 1);
        var digits = BigInteger.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return Fraction.Integer(digits) * PowerOfTen(exponent - fractionDigits);
    }

    /// <summary>
    /// Decodes the IEEE 754 binary64 bits of a double into its exact rational value: the 52
    /// fraction bits, plus the implicit leading bit for normal numbers, scaled by two to the
    /// unbiased exponent minus 52, with subnormals using −1074 and no implicit bit. For example 1.5
    /// has exponent bits 1023 and fraction 2^51, so the significand is 3·2^51 and the exponent −52,
    /// giving 3/2.
    /// </summary>
    private static Fraction FromDouble(double value)
    {
        var bits = BitConverter.DoubleToUInt64Bits(value);
        var fraction = bits & 0xFFFFFFFFFFFFFul;
        var exponentBits = (int)((bits >> 52) & 0x7FFul);
        var significand = new BigInteger(exponentBits == 0 ? fraction : fraction | 0x10000000000000ul);
        if ((bits >> 63) != 0)
            significand = -significand;
        var exponent = exponentBits == 0 ? -1074 : exponentBits - 1023 - 52;
        if (exponent < 0)
            return new Fraction(significand, BigInteger.One << -exponent);
        return new Fraction(significand << exponent, BigInteger.One);
    }

    /// <summary>
    /// Rounds a Fraction to the given number of significant binary digits with ties to even, like a
    /// binary float with that many significand bits but no exponent limit. It finds e = floor(log2
    /// |value|) from bit lengths and scales so the quotient has exactly that many bits. For example
    /// 1/3 with 4 bits has e = −2 and shift 5, and 32/3 = 10 remainder 2, which rounds up to 11/32.
    /// </summary>
    private static Fraction RoundBinary(Fraction value, int precision)
    {
        if (value.Numerator.IsZero)
            return Fraction.Zero;
        var numerator = BigInteger.Abs(value.Numerator);
        var denominator = value.Denominator;
        var exponent = checked((int)(numerator.GetBitLength() - denominator.GetBitLength()));
        // The bit-length difference overshoots by one when the numerator's leading bits are below
        // the denominator's, so it is lowered here.
        if (exponent >= 0 ? numerator < denominator << exponent : numerator << -exponent < denominator)
            exponent--;
        var shift = precision - 1 - exponent;
        var scaledNumerator = shift >= 0 ? numerator << shift : numerator;
        var scaledDenominator = shift < 0 ? denominator << -shift : denominator;
        var quotient = BigInteger.DivRem(scaledNumerator, scaledDenominator, out var remainder);
        var comparison = (remainder * 2).CompareTo(scaledDenominator);
        // Exact halves go to the even quotient, as in IEEE round-to-nearest-even.
        if (comparison > 0 || (comparison == 0 && !quotient.IsEven))
            quotient++;
        if (value.Numerator.Sign < 0)
            quotient = -quotient;
        return shift < 0
            ? new Fraction(quotient << -shift, BigInteger.One)
            : new Fraction(quotient, BigInteger.One << shift);
    }

    /// <summary>
    /// Renders a value at the given places, rounding half away from zero, only when the answer
    /// doesn't hang on the final digits. A whole scaled value of at most 18 digits is used
    /// directly; otherwise the value is widened by one unit in its 18th significant digit both
    /// ways, and the two rounded ends must agree. An exact half such as 0.125 at 2 places scales to
    /// 12.5, its ends round to 12 and 13, and it throws.
    /// </summary>
    private static string StableFixed(Fraction value, int places)
    {
        var magnitude = new Fraction(BigInteger.Abs(value.Numerator), value.Denominator);
        var scale = PowerOfTen(places);
        var scaled = magnitude * scale;
        if (scaled.Denominator.IsOne && scaled.Numerator.ToString(CultureInfo.InvariantCulture).Length <= 18)
            return FixedText(scaled.Numerator, places, value.Numerator.Sign < 0);
        // DecimalExponent counts digits before the point (0.126 gives 0, 5 gives 1), so the step
        // is 1e-18 below one and 1e-17 from 1 up to 10.
        var ulp = magnitude.Numerator.IsZero ? Fraction.Zero : PowerOfTen(DecimalExponent(magnitude) - 18);
        var lower = magnitude - ulp;
        // Clamped at zero so NearestInteger only ever sees non-negative inputs.
        if (lower.Numerator.Sign < 0)
            lower = Fraction.Zero;
        var upper = magnitude + ulp;
        var lowerRounded = NearestInteger(lower * scale);
        var upperRounded = NearestInteger(upper * scale);
        if (lowerRounded != upperRounded)
            throw Failure("unsupported_number_rounding", "Wartość wymaga potwierdzenia granicznego zaokrąglenia native FormatFloat.");
        return FixedText(lowerRounded, places, value.Numerator.Sign < 0);
    }

    /// <summary>
    /// Turns a scaled non-negative integer into fixed-point text; padding to places + 1 digits
    /// keeps a digit before the point, e.g. 5 at 2 places gives "005" and then "0.05". The minus
    /// sign is added only to a non-zero integer, so values rounding to zero never print as "-0.00".
    /// </summary>
    private static string FixedText(BigInteger number, int places, bool negative)
    {
        var digits = number.ToString(CultureInfo.InvariantCulture).PadLeft(places + 1, '0');
        var text = places == 0 ? digits : digits.Insert(digits.Length - places, ".");
        return negative && !number.IsZero ? "-" + text : text;
    }

    /// <summary>
    /// Returns floor(log10 magnitude) + 1 for a positive Fraction. The digit-count difference is
    /// that floor or one more, and the comparison lowers it when needed; e.g. 63/500 gives 2 − 3 =
    /// −1, 0.126 is not below 0.1, so the result is 0.
    /// </summary>
    private static int DecimalExponent(Fraction magnitude)
    {
        var exponent = magnitude.Numerator.ToString(CultureInfo.InvariantCulture).Length - magnitude.Denominator.ToString(CultureInfo.InvariantCulture).Length;
        if (magnitude.CompareTo(PowerOfTen(exponent)) < 0)
            exponent--;
        return exponent + 1;
    }

    /// <summary>
    /// Computes floor((2n + d) / 2d) for non-negative input, so halves round up; 25/2 gives 52/4 =
    /// 13.
    /// </summary>
    private static BigInteger NearestInteger(Fraction positive)
        => (positive.Numerator * 2 + positive.Denominator) / (positive.Denominator * 2);

    /// <summary>
    /// Negative exponents produce one over a power of ten, keeping every result exact.
    /// </summary>
    private static Fraction PowerOfTen(int exponent)
    {
        if (exponent < 0)
            return new Fraction(BigInteger.One, BigInteger.Pow(10, -exponent));
        return new Fraction(BigInteger.Pow(10, exponent), BigInteger.One);
    }

    /// <summary>
    /// Exact rational kept in lowest terms by its constructor, with the sign carried by the
    /// numerator. Comparison cross-multiplies, which relies on positive denominators, and as long
    /// as they stay positive, equal values have equal fields, so record equality matches numeric
    /// equality.
    /// </summary>
    private readonly record struct Fraction : IComparable<Fraction>
    {
        internal Fraction(BigInteger numerator, BigInteger denominator)
        {
            // The GCD of zero and d is d, so every zero reduces to 0/1.
            var divisor = BigInteger.GreatestCommonDivisor(BigInteger.Abs(numerator), denominator);
            Numerator = numerator / divisor;
            Denominator = denominator / divisor;
        }

        internal BigInteger Numerator { get; }
        internal BigInteger Denominator { get; }

        internal static Fraction Zero => new(BigInteger.Zero, BigInteger.One);
        internal static Fraction One => new(BigInteger.One, BigInteger.One);
        internal static Fraction Integer(BigInteger number) => new(number, BigInteger.One);
        public int CompareTo(Fraction other) => (Numerator * other.Denominator).CompareTo(other.Numerator * Denominator);
        public static Fraction operator +(Fraction left, Fraction right)
            => new(left.Numerator * right.Denominator + right.Numerator * left.Denominator, left.Denominator * right.Denominator);
        public static Fraction operator -(Fraction left, Fraction right)
            => new(left.Numerator * right.Denominator - right.Numerator * left.Denominator, left.Denominator * right.Denominator);
        public static Fraction operator *(Fraction left, Fraction right)
            => new(left.Numerator * right.Numerator, left.Denominator * right.Denominator);
        public static Fraction operator /(Fraction left, Fraction right)
            => new(left.Numerator * right.Denominator, left.Denominator * right.Numerator);
    }
    private static void ValidatePrecision(int places)
    {
        if (places < 0 || places > MaximumPrecision)
            throw Failure("unsupported_number_precision", "Precyzja liczby przekracza jawny profil 0–8 miejsc.");
    }

    /// <summary>
    /// Resolves money places: a positive precision is used as given, zero takes
    /// currentCurrencyDecimals and fails if that is null, and a negative precision means 2. The
    /// result must still lie in 0–8, so precision 0 with currency decimals 3 gives 3 places.
    /// </summary>
    private static int MoneyPrecision(int precision, int? currentCurrencyDecimals)
    {
        var places = precision >= 0 ? precision == 0
            ? currentCurrencyDecimals ?? throw Failure("unsupported_number_precision", "Precyzja zero wymaga bieżącego CurrencyDecimals.")
            : precision : 2;
        ValidatePrecision(places);
        return places;
    }

    private static void ValidateMagnitude(double number)
    {
        if (!double.IsFinite(number) || Math.Abs(number) > MaximumMagnitude)
            throw Failure("unsupported_number_range", "Liczba przekracza jawny skończony zakres wartości faktury.");
    }

    /// <summary>
    /// Strips characters at or below the space character from both ends, covering tabs, newlines
    /// and other ASCII controls but not other Unicode white space.
    /// </summary>
    private static string Trim(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && text[start] <= ' ') start++;
        while (end > start && text[end - 1] <= ' ') end--;
        return text[start..end];
    }

    /// <summary>
    /// Builds, without throwing, an exception carrying a single diagnostic with the given code and
    /// message; callers throw it.
    /// </summary>
    private static PascalRuntimeException Failure(string code, string message)
        => new([new PascalDiagnostic(code, message, 0, 0)], null);

    /// <summary>
    /// Formats money text at the money places without the Correct step MoneyText uses, so exact
    /// halves are rejected: "0.125" at 2 places throws the rounding failure, while MoneyText(0.125,
    /// 2) gives "0.13". Empty, whitespace-only or NULL text reads as zero, and malformed text
    /// returns "0.00" whatever the places.
    /// </summary>
    public static string MoneyStringText(string value, int precision, int? currentCurrencyDecimals = null)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length > 500_000)
            throw Failure("value_limit", "Przekroczono limit długości liczby.");
        var places = MoneyPrecision(precision, currentCurrencyDecimals);
        // Checked on the raw value; whitespace-only input is caught by the empty check after Trim.
        if (value.Length == 0 || value == "NULL")
            value = "0";
        var text = Trim(value.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal));
        if (text.Length == 0)
            text = "0";
        if (!DecimalSyntax().IsMatch(text))
            return "0.00";
        if (text.Length > 128)
            throw Failure("unsupported_number_range", "Liczba przekracza jawny profil długości cyfr.");
        var exact = RoundBinary(ParseDecimal(text), 64);
        ValidateMagnitude(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
        return StableFixed(exact, places);
    }
}
