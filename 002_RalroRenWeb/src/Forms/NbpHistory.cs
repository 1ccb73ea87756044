/*
 * Turns form values into a checked query for the NBP rate history: an optional currency code plus
 * a date range that defaults to the 92 days before today through today. Any bad input throws
 * ApiException with status 422.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public sealed record NbpHistoryRange(string Code, DateOnly Start, DateOnly End) {
    public static readonly DateOnly Earliest = new(2002, 1, 2);

    public static NbpHistoryRange From(IReadOnlyDictionary<string, string> values, DateOnly today) {
        var code = values.GetValueOrDefault("nazwa", "").Trim().ToUpperInvariant();
        // An empty code passes through unchecked; otherwise the trimmed, upper-cased text must be
        // exactly three letters, so " eur " becomes "EUR".
        if (code.Length > 0 && !Regex.IsMatch(code, "^[A-Z]{3}$", RegexOptions.CultureInvariant)) {
            throw new ApiException(422, "nbp_currency", "Podaj trzyliterowy kod waluty, np. EUR.", null);
        }
        var start = Date("nbp_od", today.AddDays(-92));
        var end = Date("nbp_do", today);
        // A single-day range, where start equals end, is accepted.
        if (start < Earliest || end > today || start > end) {
            throw new ApiException(422, "nbp_period", "Historia kursów NBP jest dostępna od 2 stycznia 2002 r. do dzisiaj. Sprawdź kolejność dat.", null);
        }
        return new NbpHistoryRange(code, start, end);

        DateOnly Date(string field, DateOnly fallback) {
            var text = values.GetValueOrDefault(field, "");
            if (text.Length == 0) {
                return fallback;
            }
            // A 19-character timestamp keeps only its day; anything else must be a plain date or
            // the request fails.
            if (text.Length == 19 && DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var publishedAt)) {
                return DateOnly.FromDateTime(publishedAt);
            }
            if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var day)) {
                return day;
            }
            throw new ApiException(422, "nbp_period", "Podaj prawidłowe daty historii kursów NBP.", null);
        }
    }
}

public sealed record NbpHistoryRate(string Code, decimal Rate, DateOnly Date, string Number);

public sealed record NbpHistoryPage(IReadOnlyList<NbpHistoryRate> Rows, bool HasMore);

internal sealed record NbpHistoryAuthorization(NbpHistoryRange Range, bool CanPrint);
