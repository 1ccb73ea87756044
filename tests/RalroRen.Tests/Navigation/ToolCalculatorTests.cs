using System.Net;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Navigation;

// The interest and cashier calculators of /api/tools/interest and /api/tools/cashier: simple
// interest on the exact day count, rounded half away from zero, and change or shortfall in PLN.
[Collection("web host")]
public sealed class ToolCalculatorTests(WebHostFixture host)
{
    [Fact]
    public async Task InterestSkipsTheStartDayAndRoundsTheHalfGroszUp()
    {
        // 3650 at 1.25% for the one day 29 February 2024: 3650 * 1.25 / 100 / 365 = 0.125 exactly.
        var (status, result) = await host.PostAsync("/api/tools/interest",
            new { principal = 3650m, annualRate = 1.25m, startDate = "2024-02-28", endDate = "2024-02-29" });
        Assert.Equal(HttpStatusCode.OK, status);
        // The start day is not counted, so 28 to 29 February is one day.
        Assert.Equal(1, result.GetProperty("days").GetInt32());
        Assert.Equal(0.125m, result.GetProperty("exactInterest").GetDecimal());
        // Rounding half away from zero turns 0.125 into 0.13. Rounding half to even would give
        // 0.12. The total due is then 3650 + 0.13.
        Assert.Equal(0.13m, result.GetProperty("roundedInterest").GetDecimal());
        Assert.Equal(3650.13m, result.GetProperty("totalDue").GetDecimal());
    }

    /// <summary>
    /// A backward span and a 360-day basis are both refused with the same error code.
    /// </summary>
    [Theory]
    [InlineData("2024-03-01", "2024-02-01", 365)] // end before start
    [InlineData("2024-03-01", "2024-04-01", 360)] // no 360-day basis
    public async Task InterestRefusesABackwardSpanOrAnotherBasis(string start, string end, int basis)
    {
        var (status, error) = await host.PostAsync("/api/tools/interest",
            new { principal = 100m, annualRate = 5m, startDate = start, endDate = end, daysInYear = basis });
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_interest"), (status, error.GetProperty("errorCode").GetString()));
    }

    [Fact]
    public async Task CashierGivesChangeAndRefusesFractionsOfAGrosz()
    {
        var (status, result) = await host.PostAsync("/api/tools/cashier", new { due = 10.50m, paid = 20m });
        Assert.Equal(HttpStatusCode.OK, status);
        // Paying 20 against 10.50 gives 9.50 change, and the shortfall is 0 when the payment
        // covers the amount due.
        Assert.Equal((9.50m, 0m), (result.GetProperty("change").GetDecimal(), result.GetProperty("shortfall").GetDecimal()));
        (status, var error) = await host.PostAsync("/api/tools/cashier", new { due = 10.005m, paid = 20m });
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_cashier"), (status, error.GetProperty("errorCode").GetString()));
    }
}
