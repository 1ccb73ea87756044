using System.Globalization;

namespace RalroRen.Web.Licensing;

/// <summary>Fields recovered from a legacy serial.</summary>
public sealed record LegacySerialInfo(int Series, int Product, int Edition, int Seats, DateOnly? ValidUntil);

/// <summary>
/// Decoder for legacy serial numbers, including the fixed substitution alphabets, checksum,
/// and series expiry checks.
/// </summary>
public static class LegacySerial
{
    public const int ProductId = 63;
    public const int CurrentSeries = 2026;
    private static readonly int[][] Substitutions =
    [
        [1, 5, 3, 4, 0, 9, 8, 7, 2, 6], [5, 7, 1, 9, 3, 6, 8, 0, 4, 2], [2, 9, 4, 7, 0, 6, 8, 3, 1, 5],
        [7, 3, 4, 2, 0, 6, 8, 9, 1, 5], [6, 3, 4, 2, 9, 7, 8, 0, 1, 5], [0, 3, 4, 2, 9, 8, 7, 6, 5, 1],
        [0, 4, 3, 8, 9, 2, 7, 5, 6, 1], [4, 0, 8, 3, 9, 2, 1, 5, 6, 7], [8, 9, 4, 3, 0, 2, 1, 6, 5, 7],
        [1, 9, 4, 0, 3, 2, 8, 6, 7, 5], [5, 9, 4, 0, 3, 2, 8, 6, 7, 1], [5, 2, 4, 1, 3, 9, 8, 6, 7, 0],
        [3, 2, 4, 1, 5, 9, 8, 6, 7, 0], [4, 2, 5, 1, 3, 9, 8, 6, 7, 0], [7, 2, 4, 1, 3, 9, 8, 6, 5, 0],
        [7, 2, 4, 3, 1, 9, 8, 6, 5, 0], [7, 2, 4, 3, 1, 8, 9, 6, 5, 0], [3, 7, 8, 9, 5, 6, 1, 2, 4, 0]
    ];
    public static string Normalize(string? serial) => (serial ?? "").Trim().Replace(" ", "", StringComparison.Ordinal);

    public static LegacySerialInfo? Decode(string serial)
    {
        var s = Normalize(serial);
        // The series year comes from the total length. A 38-character serial gives 2026, and its
        // third group must then be 20 digits long.
        var year = s.Length + 1988;
        if (year is < 2014 or > 2099 || s.Any(c => !char.IsAsciiDigit(c) && c != '-')) return null;
        var groups = s.Split('-');
        if (groups.Length != 4 || groups[0].Length != 2 || groups[1].Length != 7 || groups[2].Length != year - 2006 || groups[3].Length != 6) return null;

        // The last digits of year XOR 281 feed the check against the first group.
        var mappedYear = (year ^ 281).ToString(CultureInfo.InvariantCulture)[1..];
        // The sum uses character codes, not digit values, and skips dashes after the first group.
        var versionDigitSum = s[3..].Where(c => c != '-').Sum(c => c);
        var version = (versionDigitSum ^ int.Parse(mappedYear, CultureInfo.InvariantCulture)) % 100;
        if (version != int.Parse(groups[0], CultureInfo.InvariantCulture)) return null;

        var offset = groups[1][0] - '0';
        var body = (groups[2] + "-" + groups[3]).ToCharArray();
        for (var i = 0; i < body.Length; i++)
        {
            if (body[i] == '-') continue;
            // Each position uses the table (index + first digit of group two) mod 18. The digit's
            // position in that table becomes the decoded digit.
            var replacement = Array.IndexOf(Substitutions[(i + offset) % Substitutions.Length], body[i] - '0');
            if (replacement < 0) return null;
            body[i] = (char)('0' + replacement);
        }

        var normalized = new string(body);
        var seats = int.Parse(normalized[..3], CultureInfo.InvariantCulture);
        if (!int.TryParse(normalized[3..(year - 2008)], NumberStyles.None, CultureInfo.InvariantCulture, out var edition)) return null;
        var month = int.Parse(normalized[(year - 2008)..(year - 2006)], CultureInfo.InvariantCulture) + 1;
        var dateText = normalized[(year - 2005)..];
        DateOnly? until = null;
        if (!dateText.StartsWith("00", StringComparison.Ordinal))
        {
            // A date field starting with "00" means no expiry. Anything else must be a valid
            // yyMMdd date.
            if (!DateOnly.TryParseExact("20" + dateText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return null;
            until = parsed;
        }
        // The value parsed as edition is stored in Product, and the month-derived value is stored
        // in Edition.
        return seats is < 1 or > 999 || month is < 1 or > 5 || edition is < 1 or > 300 ? null : new(year, edition, month, seats, until);
    }

    public static string? InvalidReason(LegacySerialInfo? info, DateOnly today) => InvalidReason(info, today, ProductId);

    /// <summary>Validates a decoded serial against the expected product identifier.</summary>
    public static string? InvalidReason(LegacySerialInfo? info, DateOnly today, int expectedProduct)
    {
        if (info is null) return "Podano błędny numer seryjny.";
        // The checks run in this order, so the first failing rule decides which message is
        // returned.
        if (info.Series > today.Year + 1) return "Numer należy do przyszłej serii programu, której stara walidacja jeszcze nie rozpoznaje.";
        if (info.Product != expectedProduct) return $"Numer jest przeznaczony do innego programu. Wybrany program ma ID {expectedProduct}.";
        if (info.ValidUntil is { } until && until < today) return "Numer seryjny stracił ważność. Wprowadź numer po przedłużeniu.";
        // Serials from other series need an expiry date before 2037-01-01.
        if (info.Series != CurrentSeries && (info.ValidUntil is not { } perpetual || perpetual >= new DateOnly(2037, 1, 1))) return "Numer bezterminowy jest przeznaczony do innej serii programu.";
        if (info.Series != CurrentSeries && info.ValidUntil is { } renewal && renewal <= today) return "Numer z poprzedniej serii wymaga ważnego przedłużenia.";
        return null;
    }
}
