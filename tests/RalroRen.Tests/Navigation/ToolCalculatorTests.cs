using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Tools;

namespace RalroRen.Tests.Navigation;

// The interest and cashier calculators behind /api/tools/interest and /api/tools/cashier: simple
// interest on the exact day count, rounded half away from zero, and change or shortfall in PLN.
public sealed class ToolCalculatorTests
{
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    [Fact]
    public void InterestSkipsTheStartDayAndRoundsTheHalfCentUp()
    {
        // 3650 at 1.25% for the one day 29 February 2024: 3650 * 1.25 / 100 / 365 = 0.125 exactly.
        var result = Json(UtilityTools.Interest(new InterestRequest(3650m, 1.25m, "2024-02-28", "2024-02-29")));
        Assert.Equal(1, result.GetProperty("days").GetInt32());
        Assert.Equal(0.125m, result.GetProperty("exactInterest").GetDecimal());
        Assert.Equal(0.13m, result.GetProperty("roundedInterest").GetDecimal());
        Assert.Equal(3650.13m, result.GetProperty("totalDue").GetDecimal());
    }

    [Theory]
    [InlineData("2024-03-01", "2024-02-01", 365)] // end before start
    [InlineData("2024-03-01", "2024-04-01", 360)] // no 360-day basis
    public void InterestRefusesABackwardSpanOrAnotherBasis(string start, string end, int basis)
    {
        var error = Assert.Throws<ApiException>(() => UtilityTools.Interest(new InterestRequest(100m, 5m, start, end, basis)));
        Assert.Equal((400, "invalid_interest"), (error.StatusCode, error.Code));
    }

    [Fact]
    public void CashierGivesChangeAndRefusesFractionsOfAGrosz()
    {
        var result = Json(UtilityTools.Cashier(new CashierRequest(10.50m, 20m)));
        Assert.Equal((9.50m, 0m), (result.GetProperty("change").GetDecimal(), result.GetProperty("shortfall").GetDecimal()));
        var error = Assert.Throws<ApiException>(() => UtilityTools.Cashier(new CashierRequest(10.005m, 20m)));
        Assert.Equal((400, "invalid_cashier"), (error.StatusCode, error.Code));
    }
}
