/*
 * Converts Pascal date values (DateTime, OLE Automation day numbers given as decimal or double,
 * and ISO-like text) to DateTime and renders them back as text. It also implements the date
 * routines built on that conversion. The arithmetic routines parse their input through
 * PascalDates.Convert, which clears the DateTime kind, so they work on wall-clock values. Text
 * results use the invariant culture and the fixed yyyy-MM-dd or yyyy-MM-dd HH:mm:ss layouts.
 * PascalDateFormatting.Format renders a custom pattern token by token and rejects any token
 * outside its fixed set with a PascalRuntimeException. The Add and Inc routines keep a date-only
 * result when the input text was date-only.
 */
using System.Globalization;
using System.Text;

namespace RalroRen.Web.Pascal;

/// <summary>Jawna arytmetyka dat wykorzystywana przez semantykę frameworka Pascal.</summary>
public static class PascalDateFormatting
{
    /// <summary>Formatuje datę zgodnie z udokumentowaną składnią Selsalin DateTime Asystent.</summary>
    public static string Format(string pattern, object value)
    {
        // An empty pattern, or one longer than 2048 characters, is rejected before the value is
        // converted.
        if (string.IsNullOrEmpty(pattern) || pattern.Length > 2048) throw Unsupported();
        var date = PascalDates.Convert(value);
        StringBuilder rendered = new(pattern.Length + 20);
        char month = '\0';
        for (int index = 0; index < pattern.Length;)
        {
            var quote = pattern[index];
            // Text inside single or double quotes is copied without its quotes, and an unclosed
            // quote rejects the whole pattern.
            if (quote is '"' or '\'')
            {
                var close = pattern.IndexOf(quote, index + 1);
                if (close < 0) throw Unsupported();
                rendered.Append(pattern, index + 1, close - index - 1);
                index = close + 1;
                continue;
            }
            // Any non-letter is copied as is, except '/', which becomes '-'.
            if (!char.IsLetter(quote))
            {
                rendered.Append(quote == '/' ? '-' : quote);
                index++;
                continue;
            }
            var token = char.ToLowerInvariant(quote);
            // Consecutive letters that match case-insensitively form one token whose width is the
            // run length, so "YYyy" is a single four-wide year token.
            int start = index++;
            while (index < pattern.Length && char.ToLowerInvariant(pattern[index]) == token) index++;
            var width = index - start;
            // An m token means minutes when the previous letter token was h, and months otherwise.
            // For example, "hh:mm" prints hour then minute, because ':' does not reset the tracked
            // token. Every combination not listed yields -1.
            var value2 = token switch
            {
                'y' when width == 2 => date.Year % 100,
                'y' when width == 4 => date.Year,
                'm' when width is 1 or 2 => month == 'h' ? date.Minute : date.Month,
                'd' when width is 1 or 2 => date.Day,
                'h' when width is 1 or 2 => date.Hour,
                'n' when width is 1 or 2 => date.Minute,
                's' when width is 1 or 2 => date.Second,
                'z' when width is 1 or 3 => date.Millisecond,
                _ => -1,
            };
            if (value2 >= 0)
            {
                // Width 1 prints without padding, while wider tokens are zero-padded to their
                // width: yy gives Year % 100 as two digits, yyyy gives four, and zzz gives
                // milliseconds as three digits.
                rendered.Append(value2.ToString(width == 1 ? "0" : new('0', width), CultureInfo.InvariantCulture));
            }
            else if (token == 'd' && width == 5) rendered.Append(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            else if (token == 't' && width == 1) rendered.Append(date.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            else throw Unsupported();
            // Only letter tokens update this, which is what makes the m/minute rule above work.
            month = token;
        }
        return rendered.ToString();
    }

    private static PascalRuntimeException Unsupported() =>
        new([new PascalDiagnostic("unsupported_date_format", "Format daty zawiera token spoza jawnego profilu Asystenta.", 0, 0)]);
}

/// <summary>Daje lokalny lub natywny kalendarz bez zgadywania kalendarza po nazwie projektu.</summary>
internal static class PascalDates
{
    /// <summary>
    /// The tick difference is a long divided by a long, so partial minutes are truncated before the
    /// conversion to decimal. A gap of 90 seconds yields 1.
    /// </summary>
    internal static decimal MinutesBetween(object first, object second) =>
        Math.Abs(Convert(first).Ticks - Convert(second).Ticks) / TimeSpan.TicksPerMinute;
    /// <summary>
    /// Each value is cut to whole milliseconds before subtracting, so sub-millisecond ticks never
    /// count.
    /// </summary>
    internal static decimal MilliSecondsBetween(object first, object second) =>
        Math.Abs(Convert(first).Ticks / TimeSpan.TicksPerMillisecond - Convert(second).Ticks / TimeSpan.TicksPerMillisecond);

    /// <summary>
    /// Counts whole 365.25-day years, truncated toward zero.
    /// </summary>
    internal static decimal YearsBetween(object first, object second) =>
        decimal.Truncate(Math.Abs(Convert(first).Ticks - Convert(second).Ticks) / (TimeSpan.TicksPerDay * 365.25m));
    internal static DateTime StartOfTheWeek(object value)
    {
        var date = Convert(value).Date;
        // Steps back to Monday at midnight: Sunday (0) maps to 6 days back, Monday (1) maps to 0.
        return date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
    }
    internal static decimal ToUnix(object value, bool inputIsUtc = true)
    {
        var date = Convert(value);
        // The kind decides how the value is read: Utc reads it as UTC, Local shifts it by the
        // machine's local offset.
        return new DateTimeOffset(DateTime.SpecifyKind(date, inputIsUtc ? DateTimeKind.Utc : DateTimeKind.Local))
            .ToUnixTimeSeconds();
    }

    internal static DateTime FromUnix(object value, bool returnUtc = true)
    {
        var seconds = PascalEvaluator.Number(value);
        if (seconds != decimal.Truncate(seconds)) throw new FormatException(
            "UnixToDateTime wymaga całkowitej liczby sekund.");
        // Fractional seconds were rejected above, so the cast to long loses nothing. When UTC is
        // requested, the result keeps the UTC clock but with Unspecified kind.
        var utc = DateTimeOffset.FromUnixTimeSeconds((long)seconds).UtcDateTime;
        return returnUtc ? DateTime.SpecifyKind(utc, DateTimeKind.Unspecified) : utc.ToLocalTime();
    }

    internal static DateTime Encode(IReadOnlyList<object?> arguments)
    {
        // Accepts either year, month, day or the full seven parts down to milliseconds. Each part
        // must be a whole number from 0 to 65535, and the DateTime constructor then enforces the
        // real calendar ranges.
        if (arguments.Count is not (3 or 7)) throw new ArgumentException("Niepoprawna liczba składników daty.");
        var numbers = arguments.Select(PascalEvaluator.Number).ToArray();
        if (numbers.Any(value => value != decimal.Truncate(value) || value < 0 || value > ushort.MaxValue))
            throw new ArgumentOutOfRangeException();
        return numbers.Length is 3
            ? new((int)numbers[0], (int)numbers[1], (int)numbers[2])
            : new((int)numbers[0], (int)numbers[1], (int)numbers[2], (int)numbers[3], (int)numbers[4], (int)numbers[5], (int)numbers[6], DateTimeKind.Unspecified);
    }
    /// <summary>
    /// Numbers are OLE Automation day counts. Text must match one of SourceFormats exactly, and
    /// anything else throws a FormatException.
    /// </summary>
    internal static DateTime Convert(object value) => value switch
    {
        DateTime d => DateTime.SpecifyKind(d, DateTimeKind.Unspecified),
        decimal n => DateTime.FromOADate((double)n),
        double n => DateTime.FromOADate(n),
        string s when DateTime.TryParseExact(s.Trim(), SourceFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d,
        _ => throw new FormatException("Niepoprawna wartość daty Pascal."),
    };

    /// <summary>
    /// A DateTime or non-numeric text passes through unchanged. Numbers and numeric text become an
    /// OLE date through PascalOleVariants.DateNumber, which works only on Windows.
    /// </summary>
    internal static object? NativeArgument(object? value) =>
        value is DateTime || (value is string text && !double.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out _))
            ? value
            : OperatingSystem.IsWindows()
                ? DateTime.FromOADate(PascalOleVariants.DateNumber(value))
                : throw new PlatformNotSupportedException(
                    "Natywna konwersja daty Variant wymaga Windows OLE.");

    internal static DateTime ConvertOrDefault(object? value, object? fallback)
    {
        // Text that does not parse falls back directly. Other values fall back when Convert throws
        // a format, argument or overflow error. The fallback itself is converted with Convert and
        // may still throw.
        if (value is string text)
            return DateTime.TryParseExact(
                text.Trim(),
                SourceFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed)
                ? parsed
                : Convert(fallback);
        try { return Convert(value); }
        catch (Exception error) when (error is FormatException or ArgumentException or OverflowException) { return Convert(fallback); }
    }
    /// <summary>
    /// A value at exact midnight prints as a date only.
    /// </summary>
    internal static string Text(DateTime date) => date.ToString(
        date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
        CultureInfo.InvariantCulture);
    internal static string NowText(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    internal static string DateText(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal static string AddDays(object value, object? amount)
    {
        if (value is not DateTime and not string) throw new InvalidCastException();
        var source = value is DateTime date ? Text(date) : (string)value;
        // An amount that is not an integer counts as 0 days rather than failing.
        int days = int.TryParse(PascalEvaluator.Text(amount), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? count : 0;
        var result = Convert(value).AddDays(days);
        // Only a 10-character source text, such as a Text result for a midnight DateTime, keeps
        // the date-only layout.
        return result.ToString(source.Length == 10 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    internal static DateTime AddMonths(object value, object? amount)
    {
        var count = PascalEvaluator.Number(amount);
        if (count != decimal.Truncate(count)) throw new FormatException(
            "IncMonth wymaga całkowitej liczby miesięcy.");
        return Convert(value).AddMonths((int)count);
    }

    public static object Increment(string name, object? value, object? amount)
    {
        if (value is not (DateTime or string)) throw new InvalidCastException("Inc* wymaga daty lub tekstu daty.");
        int count = int.TryParse(PascalEvaluator.Text(amount), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var date = Convert(value);
        date = name.ToLowerInvariant() switch
        {
            "incd" => date.AddDays(count),
            "incm" => date.AddMonths(count),
            "incy" => date.AddYears(count),
            "inch" => date.AddHours(count),
            "incmin" => date.AddMinutes(count),
            "incsec" => date.AddSeconds(count),
            "incms" => date.AddMilliseconds(count),
            _ => throw new ArgumentException("Nieznany przyrost daty."),
        };
        string source = value is DateTime d ? Text(d) : (string)value;
        // Only day, month and year increments on a 10-character source stay date-only. Hour,
        // minute, second and millisecond increments always include the time.
        return date.ToString(((name.ToLowerInvariant() is "incd" or "incm" or "incy") && source.Length == 10) ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds date text from optional year, month, day, hour, minute and second arguments. Missing
    /// or non-integer arguments read as 0.
    /// </summary>
    internal static string Generate(bool time, IReadOnlyList<object?> args, DateTime now)
    {
        int N(int i) => i < args.Count && int.TryParse(PascalEvaluator.Text(args[i]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var year = N(0) is 0 ? now.Year : N(0); var month = N(1) is 0 ? now.Month : N(1); var day = N(2) is 0 ? now.Day : N(2);
        // A zero time part takes now's value only when that argument was supplied. With just three
        // arguments the time is 00:00:00.
        var hour = args.Count > 3 && N(3) is 0 ? now.Hour : N(3);
        var minute = args.Count > 4 && N(4) is 0 ? now.Minute : N(4);
        var second = args.Count > 5 && N(5) is 0 ? now.Second : N(5);
        // Day -1 means the last day of the month, e.g. 28 for month 2 of a non-leap year. When
        // time is included, it also forces 23:59:59. Other parts are formatted without calendar
        // validation.
        if (day is -1) { day = DateTime.DaysInMonth(year, month); if (time) { hour = 23; minute = 59; second = 59; } }
        var date = string.Create(CultureInfo.InvariantCulture, $"{year:D4}-{month:D2}-{day:D2}");
        return time ? string.Create(CultureInfo.InvariantCulture, $"{date} {hour:D2}:{minute:D2}:{second:D2}") : date;
    }

    internal static string Duration(IReadOnlyList<object?> args)
    {
        int N(int i) => i < args.Count && int.TryParse(PascalEvaluator.Text(args[i]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var seconds = N(0); bool daysOnly = N(1) is not 0;
        // Integer division throughout: 3700 seconds gives "1 h 1 min", 90000 gives "1 dni 1 h",
        // and with the days-only flag 90000 gives "1 dni".
        if (daysOnly) return $"{seconds / 86400} dni"; if (seconds < 60) return $"{seconds} s"; if (seconds < 3600) return $"{seconds / 60} m";
        return seconds < 86400 ? $"{seconds / 3600} h {seconds % 3600 / 60} min" : $"{seconds / 86400} dni {seconds % 86400 / 3600} h";
    }
    /// <summary>
    /// Single-digit month, day, hour, minute and second are accepted, and the fraction may have up
    /// to seven digits.
    /// </summary>
    private static readonly string[] SourceFormats = ["yyyy-M-d", "yyyy-M-d H:m", "yyyy-M-d H:m:s", "yyyy-M-d H:m:s.FFFFFFF"];
    internal static readonly DateTime InvalidDefault = new(1900, 12, 30);
}
