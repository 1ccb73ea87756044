using System.Net;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// The reference-data import of currencies through the running host: the NBP stand-in publishes an
// A table and the interest feed its rates, and /api/settings/reference-data/import, given the
// workspace scope, writes each currency's mid rate and date into dk_waluty. A currency the table
// lacks is reported, and a scope of another session is refused.
[Collection("web host")]
public sealed class ReferenceRatesJobTests(WebHostFixture host)
{
    [Fact]
    public async Task TheCurrenciesTakeThePublishedRatesAndAMissingOneIsReported()
    {
        var (database, _) = await host.LoginAsync();
        var day = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        await host.StubAsync("/api/exchangerates/tables/a", new
        {
            effectiveDate = day,
            rates = new[] { new { currency = "euro", code = "EUR", mid = 4.2211m }, new { currency = "dolar amerykański", code = "USD", mid = 3.6102m } },
        });
        await host.StubAsync("/odsetki.xml", new[] { new { kind = 0, date = "2025-10-09", rate = 9.25m }, new { kind = 1, date = "2025-10-09", rate = 11.25m } });
        await using var sql = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password};Database={database}");
        await sql.OpenAsync();
        await new MySqlCommand("INSERT INTO dk_waluty(nazwa,kurs) VALUES ('EUR',1),('USD',1),('NOK',1)", sql).ExecuteNonQueryAsync();

        var wrong = await host.PostAsync("/api/settings/reference-data/import", new { scope = "inny" });
        Assert.Equal((HttpStatusCode.Conflict, "workspace_changed"), (wrong.Status, wrong.Body.GetProperty("errorCode").GetString()));
        var scope = (await host.GetAsync("/api/workspace/features")).Body.GetProperty("scope").GetString();
        var currencies = (await host.PostAsync("/api/settings/reference-data/import", new { scope })).Body.GetProperty("currencies");
        Assert.Equal((2, "NOK"), (currencies.GetProperty("updated").GetInt32(), currencies.GetProperty("unavailable")[0].GetString()));

        await using var rows = await new MySqlCommand("SELECT CONCAT(nazwa,' ',kurs,' ',IFNULL(z_dnia,'-')) FROM dk_waluty ORDER BY id", sql).ExecuteReaderAsync();
        var stored = new List<string>();
        while (await rows.ReadAsync()) stored.Add(rows.GetString(0));
        Assert.Equal(["PLN 1.000000 -", $"EUR 4.221100 {day}", $"USD 3.610200 {day}", "NOK 1.000000 -"], stored);
    }
}
