/*
 * Turns template modifier requests into output text. LegacyTemplateFormatAdapter checks its
 * settings once, builds a number format for money-style output, and sends each request by modifier
 * name to a helper that parses the raw string value. LegacyTemplateImageAdapter wraps another
 * adapter, handles only the image modifier itself and forwards everything else. Values that are
 * out of range or unsupported throw NotSupportedException, while numbers and dates that can't be
 * parsed often fall back to zero or empty text.
 */
using System.Globalization;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Printing;

public sealed record LegacyTemplateFormatSettings
{
    public required string ThousandsSeparator { get; init; }
    public required int CurrencyDecimals { get; init; }
    /// <summary>
    /// -1 means no configured precision; Precision resolves both -1 and 0.
    /// </summary>
    public int AmountPrecision { get; init; } = -1;
    public int QuantityPrecision { get; init; } = -1;
    /// <summary>
    /// Called on each loginuser request; a missing delegate or a null result throws.
    /// </summary>
    public Func<string?>? LoginUser { get; init; }
    public string YesText { get; init; } = "Tak";
    public string NoText { get; init; } = "Nie";
}

public sealed class LegacyTemplateFormatAdapter : ILegacyTemplateFormattingAdapter
{
    private readonly LegacyTemplateFormatSettings settings;
    private readonly NumberFormatInfo output;
    public LegacyTemplateFormatAdapter(LegacyTemplateFormatSettings settings)
    {
        this.settings = settings;
        if (settings.CurrencyDecimals is < 0 or > 16
            || settings.AmountPrecision is < -1 or > 16
            || settings.QuantityPrecision is < -1 or > 16
            || settings.ThousandsSeparator.Length > 2)
            throw new ArgumentOutOfRangeException(nameof(settings), "Unsupported legacy number-format settings.");
        // The invariant format is cloned and given an empty currency symbol, so the C format
        // prints grouped digits with a '.' point: -1234.5 with separator ' ' and two decimals
        // gives -1 234.50.
        output = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        output.CurrencySymbol = "";
        output.CurrencyDecimalSeparator = ".";
        output.CurrencyGroupSeparator = settings.ThousandsSeparator;
        output.CurrencyPositivePattern = 1;
        output.CurrencyNegativePattern = 1;
    }
    public bool Supports(string modifier) => modifier is "price" or "value" or "words" or "qty" or "abs" or "nip" or "date" or "bool" or "datetime" or "strip_tags" or "format" or "loginuser";
    /// <summary>
    /// Supports lists the same twelve names that this switch handles; bool prints YesText only for
    /// the exact value 1.
    /// </summary>
    public string Format(LegacyTemplateFormatRequest request) => request.Modifier switch
    {
        "price" => Money(request.Value, Precision(request.Parameter, settings.AmountPrecision)),
        "qty" => Money(request.Value, Precision(request.Parameter, settings.QuantityPrecision)),
        "value" => Money(request.Value, 2),
        "date" => Date(request.Value),
        "datetime" => UnixDateTime(request.Value, request.Parameter),
        "strip_tags" => StripTags(request.Value),
        "words" => Words(request.Value, request.Parameter),
        "format" => LegacyTemplateDateFormatting.Format(request.Value, request.Parameter),
        "bool" => request.Value == "1" ? settings.YesText : settings.NoText,
        "abs" => Absolute(request.Value),
        "nip" => Nip(request.Value),
        "loginuser" => settings.LoginUser?.Invoke() ?? throw new NotSupportedException("Missing authenticated user snapshot."),
        _ => throw new NotSupportedException($"Legacy host formatter '{request.Modifier}' is not implemented."),
    };

    private static string Absolute(string value)
    {
        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            throw new NotSupportedException("abs requires a finite numeric value in the supported decimal range.");
        return Math.Abs(number).ToString("G29", CultureInfo.InvariantCulture);
    }

    private static string Nip(string value)
    {
        // Hyphens and spaces are removed, and a value containing PL loses its first two
        // characters; a 10-character result is regrouped 3-3-2-2, so 1234567890 becomes
        // 123-456-78-90, while other lengths are returned unformatted.
        value = value.Replace("-", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal);
        if (value.Contains("PL", StringComparison.Ordinal)) value = value.Length <= 2 ? "" : value[2..];
        return value.Length == 10 ? value[..3] + "-" + value.Substring(3, 3) + "-" + value.Substring(6, 2) + "-" + value[8..] : value;
    }

    /// <summary>
    /// A positive parameter wins, up to 16. Zero or a non-number uses the configured value, where 0
    /// means CurrencyDecimals and -1 means 2, and a negative parameter gives 2. For example, an
    /// empty parameter with AmountPrecision 0 and CurrencyDecimals 3 gives 3.
    /// </summary>
    private int Precision(string parameter, int configured)
    {
        var requested = int.TryParse(parameter, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
        if (requested == 0) return configured >= 0 ? configured == 0 ? settings.CurrencyDecimals : configured : 2;
        if (requested < 0) return 2;
        if (requested > 16) throw new NotSupportedException("Legacy precision greater than 16 needs a numeric host adapter.");
        return requested;
    }

    private string Money(string value, int decimals)
    {
        // Spaces and no-break spaces are removed. Text that is no number at all prints as zero,
        // while text that parses as double but not as decimal is too large and throws.
        value = value.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal).Trim();
        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                throw new NotSupportedException("Numeric value exceeds the supported decimal range.");
            number = 0;
        }
        var scale = decimal.One;
        for (var index = 0; index < decimals; index++) scale *= 10;
        try
        {
            var scaled = number * scale;
            // A digit of 5 or more just past the target scale is pushed up before
            // round-half-to-even, so 2.345 at two places becomes 2.346 and then 2.35, not 2.34.
            if ((scaled - decimal.Truncate(scaled)) * 10 >= 5) number += decimal.One / (scale * 10);
            number = decimal.Round(number, decimals, MidpointRounding.ToEven);
        }
        catch (OverflowException)
        {
            throw new NotSupportedException("Numeric rounding exceeds the supported decimal range.");
        }
        return number.ToString("C" + decimals.ToString(CultureInfo.InvariantCulture), output).Trim();
    }

    private static string Date(string value)
    {
        // Only the listed ISO-like layouts are accepted; anything else prints as empty text, and
        // any time part is dropped.
        if (value.Length == 0) return "";
        return DateTime.TryParseExact(value,
            ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF"],
            CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
    }

    private static string UnixDateTime(string value, string parameter)
    {
        // Non-integer text becomes 0, i.e. 1970-01-01 00:00:00; the UTC time prints in the current
        // culture as a short date, a long time or the general pattern.
        var seconds = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        var local = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        return local.ToString(parameter == "date" ? "d" : parameter == "time" ? "T" : "G", CultureInfo.CurrentCulture);
    }

    private static string StripTags(string value)
    {
        // Paragraph ends and br variants become CRLF first, so they survive the tag removal below.
        foreach (var tag in new[] { "</p>", "<br>", "<br/>", "<br />" })
            value = value.Replace(tag, "\r\n", StringComparison.OrdinalIgnoreCase);
        // Each pass removes the span from the first '<' to the first '>'; the loop stops when no
        // '>' remains or the first '>' comes before the first '<'.
        for (var start = value.IndexOf('<'); start >= 0; start = value.IndexOf('<'))
        {
            var end = value.IndexOf('>');
            if (end < start) break;
            value = value.Remove(start, end - start + 1);
        }
        return value;
    }

    private static string Words(string value, string currency)
    {
        value = value.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal);
        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
        {
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                throw new NotSupportedException("Amount words exceed the supported decimal range.");
            amount = 0;
        }
        // The amount is rounded to cents and made positive, so -12.345 gives 12.34, with whole 12
        // and cents 34; amounts above int.MaxValue throw because both parts go on as int.
        amount = Math.Abs(decimal.Round(amount, 2, MidpointRounding.ToEven));
        if (amount > int.MaxValue) throw new NotSupportedException("Amount words exceed the source's Integer range.");
        var whole = decimal.ToInt32(decimal.Truncate(amount));
        var cents = decimal.ToInt32((amount - whole) * 100);
        return PascalNativeText.WordsFromParts(whole, cents, currency);
    }
}

public sealed class LegacyTemplateImageAdapter : ILegacyTemplateFormattingAdapter
{
    private ILegacyTemplateFormattingAdapter inner;
    public LegacyTemplateImageAdapter(ILegacyTemplateFormattingAdapter inner) => this.inner = inner;
    public bool Supports(string modifier) => modifier == "image" || inner.Supports(modifier);

    public string Format(LegacyTemplateFormatRequest request)
    {
        if (request.Modifier != "image") return inner.Format(request);
        // Empty input prints nothing. A value starting with <img is first offered to
        // TryPreparedSource as UTF-8 text; otherwise it is decoded as binary text and offered
        // again.
        if (request.Value.Length == 0) return "";
        if (request.Value.Length > 4_000_008) throw new NotSupportedException("Grafika wydruku przekracza limit 2 MB.");
        if (request.Value.StartsWith("<img", StringComparison.Ordinal)
            && LegacyCompanyPrintImages.TryPreparedSource(System.Text.Encoding.UTF8.GetBytes(request.Value), out var source))
            return source;
        byte[] bytes;
        try { bytes = PascalBinaryText.Bytes(request.Value); }
        catch (FormatException exception) { throw new NotSupportedException("Grafika wymaga poprawnych bajtów %binary%.", exception); }
        if (LegacyCompanyPrintImages.TryPreparedSource(bytes, out source)) return source;
        // The format is identified by its standard file signature (JPEG, PNG, RIFF WEBP, GIF87a or
        // GIF89a, BMP), and a match is returned as a base64 data URI.
        var mime = bytes.AsSpan() switch
        {
            [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
            [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, ..] => "image/png",
            [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => "image/webp",
            [0x47, 0x49, 0x46, 0x38, 0x37 or 0x39, 0x61, ..] => "image/gif",
            [0x42, 0x4D, ..] => "image/bmp",
            _ => throw new NotSupportedException("Nieobsługiwany format grafiki wydruku. Wymagany JPEG, PNG, GIF, BMP lub WebP."),
        };
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }
}
