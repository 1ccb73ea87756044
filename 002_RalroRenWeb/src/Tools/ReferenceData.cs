/*
 * Validates and indexes the exchange rates and interest rates that the application looks up by
 * date. `ReferenceDataParser.Parse` turns the raw JSON table download and the XML interest feed
 * into rows, mapping any parse error to one invalid-data `ApiException`. The snapshot constructor
 * then checks every row, rejects duplicates and sorts the rows. It builds per-code and per-kind
 * lookups, which `Currency` and `InterestRate` search for the row in force on a date. `Merge`
 * combines a stored snapshot with a fresh one and runs the result through the same constructor, so
 * a merged snapshot obeys the same rules.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

public sealed class ReferenceDataSnapshot
{
    /// <summary>
    /// Upper bounds on row counts. A merge that grows past them fails validation instead of
    /// producing an oversized snapshot.
    /// </summary>
    internal const int MaxRates = 100_000;
    internal const int MaxInterest = 8_192;
    private readonly FrozenDictionary<string, ImmutableArray<ReferenceCurrencyRate>> _currencies;
    private readonly FrozenDictionary<int, ImmutableArray<ReferenceInterestRate>> _interest;
    internal ReferenceDataDocument Document { get; } public DateTimeOffset DownloadedAt => Document.DownloadedAt; public ImmutableArray<ReferenceCurrencyRate> Currencies => Document.Currencies; public ImmutableArray<ReferenceInterestRate> Interest => Document.Interest;
    internal ReferenceDataSnapshot(ReferenceDataDocument data, DateOnly today)
    {
        // The download time may be at most one day past today, measured on its UTC date, and no
        // earlier than 2002.
        if (data.Version != 1 || data.Currencies.IsDefaultOrEmpty || data.Interest.IsDefaultOrEmpty || data.Currencies.Length > MaxRates || data.Interest.Length > MaxInterest || data.DownloadedAt == default || DateOnly.FromDateTime(data.DownloadedAt.UtcDateTime) > today.AddDays(1) || data.DownloadedAt.Year < 2002) throw Invalid();
        var currencyKeys = new HashSet<(string Code, DateOnly Date)>();
        // Rows carry rates against PLN, so a PLN row is rejected. The table number's year must
        // match the rate date, so a 2024 row needs a number like 123/A/NBP/2024. The same code and
        // date appearing twice is rejected.
        foreach (var row in data.Currencies) if (row is null || row.Code is null || row.Number is null || !Regex.IsMatch(row.Code, "^[A-Z]{3}$", RegexOptions.CultureInvariant) || row.Code == "PLN" || string.IsNullOrWhiteSpace(row.Name) || row.Name.Length > 200 || row.Name.Any(char.IsControl) || row.Date < new DateOnly(2002, 1, 2) || row.Date > today || row.Rate <= 0m || row.Rate > 1_000_000m || !Regex.IsMatch(row.Number, "^[0-9]{3}/A/NBP/[0-9]{4}$", RegexOptions.CultureInvariant) || !row.Number.EndsWith("/" + row.Date.Year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) || !currencyKeys.Add((row.Code, row.Date))) throw Invalid();
        var interestKeys = new HashSet<(int Kind, DateOnly Date)>();
        // Kind 0 and kind 1 are the only accepted kinds. Interest dates may run up to a year
        // ahead, so announced future rates are allowed.
        foreach (var row in data.Interest) if (row is null || row.Kind is not (0 or 1) || row.Date < new DateOnly(1900, 1, 1) || row.Date > today.AddYears(1) || row.Rate < 0m || row.Rate > 1000m || !interestKeys.Add((row.Kind, row.Date))) throw Invalid();
        // Both kinds must be present, so that `InterestRate` can answer for either one.
        if (!data.Interest.Any(r => r.Kind == 0) || !data.Interest.Any(r => r.Kind == 1)) throw Invalid();
        // Sorting by key then date is required, because `AsOf` binary-searches each group on the
        // assumption that dates ascend.
        Document = data with { Currencies = [.. data.Currencies.OrderBy(r => r.Code, StringComparer.Ordinal).ThenBy(r => r.Date)], Interest = [.. data.Interest.OrderBy(r => r.Kind).ThenBy(r => r.Date)] };
        // `GroupBy` keeps the sorted order within each group. The lookup ignores case, so "usd"
        // finds the USD rows.
        _currencies = Document.Currencies.GroupBy(r => r.Code).ToFrozenDictionary(g => g.Key, g => g.ToImmutableArray(), StringComparer.OrdinalIgnoreCase);
        _interest = Document.Interest.GroupBy(r => r.Kind).ToFrozenDictionary(g => g.Key, g => g.ToImmutableArray());
    }
    /// <summary>
    /// A null date means `DateOnly.MaxValue`, which returns the latest row for the code. An unknown
    /// code returns null.
    /// </summary>
    public ReferenceCurrencyRate? Currency(string code, DateOnly? date = null) => _currencies.TryGetValue(code, out var rows) ? AsOf(rows, date ?? DateOnly.MaxValue, r => r.Date) : null;
    public ReferenceInterestRate? InterestRate(int kind, DateOnly date) => _interest.TryGetValue(kind, out var rows) ? AsOf(rows, date, r => r.Date) : null;
    /// <summary>
    /// Finds the last row dated on or before `date`. For rows dated 1st, 5th and 9th, the 7th
    /// returns the 5th row, and the 3rd returns the 1st. A date before the first row returns null.
    /// </summary>
    private static T? AsOf<T>(ImmutableArray<T> rows, DateOnly date, Func<T, DateOnly> key) where T : class { int lo = 0, hi = rows.Length - 1, answer = -1; while (lo <= hi) { int mid = lo + (hi - lo) / 2; if (key(rows[mid]) <= date) { answer = mid; lo = mid + 1; } else hi = mid - 1; } return answer < 0 ? null : rows[answer]; }
    /// <summary>
    /// A row in `newer` replaces the stored row with the same key. Stored rows absent from `newer`
    /// are kept, and the result takes `newer`'s download time.
    /// </summary>
    internal ReferenceDataSnapshot Merge(ReferenceDataSnapshot newer, DateOnly today)
    {
        // Refuses the merge if the fresh download's latest currency date is earlier than the
        // stored one.
        if (newer.Currencies.Max(r => r.Date) < Currencies.Max(r => r.Date)) throw new ApiException(502, "reference_data_stale", "Usługa zwróciła starsze kursy niż zapisane. Zachowano poprzednie dane.");
        var currencies = Currencies.ToDictionary(r => (r.Code, r.Date)); foreach (var r in newer.Currencies) currencies[(r.Code, r.Date)] = r;
        var interest = Interest.ToDictionary(r => (r.Kind, r.Date)); foreach (var r in newer.Interest) interest[(r.Kind, r.Date)] = r;
        return new(new(1, newer.DownloadedAt, currencies.Values.ToImmutableArray(), interest.Values.ToImmutableArray()), today);
    }
    internal static ApiException Invalid() => new(502, "reference_data_invalid", "Nieprawidłowe lub niepełne dane kursów/odsetek. Nie zastąpiono poprzedniego magazynu.");
}

internal static class ReferenceDataParser
{
    /// <summary>
    /// Makes legacy code-page encodings resolvable, so an XML declaration naming one can be
    /// decoded.
    /// </summary>
    static ReferenceDataParser()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
    /// <summary>
    /// Builds one snapshot from the two downloads: the NBP A tables (JSON: table number,
    /// effectiveDate and mid rates per code) and the interest feed (XML: one element per rate with
    /// kind 0 or 1, date and rate attributes, in the encoding its declaration names). Anything
    /// else in either document makes the whole snapshot invalid.
    /// </summary>
    internal static ReferenceDataSnapshot Parse(byte[] currencies, byte[] interest, DateTimeOffset downloadedAt, DateOnly today)
    {
        var rates = ImmutableArray.CreateBuilder<ReferenceCurrencyRate>();
        var interestRates = ImmutableArray.CreateBuilder<ReferenceInterestRate>();
        try
        {
            // The expected shape is only a few levels deep: an array of tables, each holding a
            // rates array of objects.
            using var document = JsonDocument.Parse(currencies, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Array) throw ReferenceDataSnapshot.Invalid();
            foreach (var table in document.RootElement.EnumerateArray())
            {
                // Objects with repeated property names are rejected, even names differing only in
                // case, so that an ambiguous value is never silently chosen.
                Unique(table);
                // A null table number or null strings pass through here. The snapshot constructor
                // then rejects them as null fields.
                var number = table.GetProperty("no").GetString();
                var date = DateOnly.ParseExact(table.GetProperty("effectiveDate").GetString() ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (var rate in table.GetProperty("rates").EnumerateArray())
                {
                    Unique(rate);
                    rates.Add(new ReferenceCurrencyRate(rate.GetProperty("code").GetString()!, rate.GetProperty("currency").GetString()!,
                        date, number!, rate.GetProperty("mid").GetDecimal()));
                }
            }
            var feed = System.Xml.Linq.XDocument.Load(new MemoryStream(interest), System.Xml.Linq.LoadOptions.None);
            // Only elements that carry a kind attribute become rows. All other elements are
            // skipped.
            foreach (var element in feed.Descendants().Where(element => element.Attribute("kind") is not null))
                interestRates.Add(new ReferenceInterestRate(
                    int.Parse((string)element.Attribute("kind")!, NumberStyles.None, CultureInfo.InvariantCulture),
                    DateOnly.ParseExact((string?)element.Attribute("date") ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    decimal.Parse((string?)element.Attribute("rate") ?? "", NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)));
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException
            or FormatException or OverflowException or System.Xml.XmlException or ArgumentException)
        {
            throw ReferenceDataSnapshot.Invalid();
        }
        // The constructor performs all range and duplicate checks and may still throw `Invalid`.
        return new ReferenceDataSnapshot(new ReferenceDataDocument(1, downloadedAt, rates.ToImmutable(), interestRates.ToImmutable()), today);
    }
    private static void Unique(JsonElement element) { if (element.ValueKind != JsonValueKind.Object) throw ReferenceDataSnapshot.Invalid(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var p in element.EnumerateObject()) if (!names.Add(p.Name)) throw ReferenceDataSnapshot.Invalid(); }
}
