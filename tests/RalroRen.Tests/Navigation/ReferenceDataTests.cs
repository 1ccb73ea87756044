using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Tools;

namespace RalroRen.Tests.Navigation;

// Reference data (currency rates from the NBP A tables, statutory interest rates) is parsed from
// the two downloads, looked up by the last rate on or before a date, and merged into the store
// only when the download is not older than what is stored.
public sealed class ReferenceDataTests
{
    private static readonly DateOnly Today = new(2024, 1, 10);

    private static ReferenceDataSnapshot Parse(params (string No, string Date, decimal Mid)[] tables) => ReferenceDataParser.Parse(
        Encoding.UTF8.GetBytes("[" + string.Join(',', tables.Select(t =>
            $$"""{"table":"A","no":"{{t.No}}","effectiveDate":"{{t.Date}}","rates":[{"currency":"euro","code":"EUR","mid":{{t.Mid.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}]}""")) + "]"),
        Encoding.UTF8.GetBytes("""<?xml version="1.0" encoding="utf-8"?><odsetki><r kind="0" date="2023-10-05" rate="11.25"/><r kind="1" date="2023-10-05" rate="15.25"/></odsetki>"""),
        new DateTimeOffset(2024, 1, 10, 12, 0, 0, TimeSpan.Zero), Today);

    [Fact]
    public void FindsTheLastRateOnOrBeforeTheDate()
    {
        var data = Parse(("005/A/NBP/2024", "2024-01-09", 4.37m), ("003/A/NBP/2024", "2024-01-05", 4.36m));
        Assert.Equal(4.36m, data.Currency("eur", new DateOnly(2024, 1, 8))!.Rate);
        Assert.Equal(4.37m, data.Currency("EUR")!.Rate);
        Assert.Null(data.Currency("EUR", new DateOnly(2024, 1, 4)));
        Assert.Equal(15.25m, data.InterestRate(1, Today)!.Rate);
    }

    [Fact]
    public void RefusesATableNumberOfAnotherYearAndAnOlderDownload()
    {
        var error = Assert.Throws<ApiException>(() => Parse(("005/A/NBP/2023", "2024-01-09", 4.37m)));
        Assert.Equal("reference_data_invalid", error.Code);
        var stored = Parse(("005/A/NBP/2024", "2024-01-09", 4.37m));
        error = Assert.Throws<ApiException>(() => stored.Merge(Parse(("003/A/NBP/2024", "2024-01-05", 4.36m)), Today));
        Assert.Equal((502, "reference_data_stale"), (error.StatusCode, error.Code));
    }
}
