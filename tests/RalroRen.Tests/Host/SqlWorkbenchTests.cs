using System.Net;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// The SQL workbench of the administration tools: a change runs only in write mode once confirmed
// (in read mode it is refused), a SELECT then reads the changed rows, and SQL the database can't
// run is refused with its reason.
[Collection("web host")]
public sealed class SqlWorkbenchTests(WebHostFixture host)
{
    [Fact]
    public async Task AnUpdateRunsInWriteModeAndASelectReadsItBack()
    {
        var (_, connectionId) = await host.LoginAsync();
        Task<(HttpStatusCode Status, JsonElement Body)> Run(string sql, string mode = "read") =>
            host.PostAsync("/api/tools/admin/sql/execute", new { connectionId, sql, mode, confirmed = mode == "write" });
        Assert.Equal(HttpStatusCode.OK, (await Run("INSERT INTO dk_przyklad (nazwa, ilosc) VALUES ('A', 1), ('B', 2)", "write")).Status);

        const string update = "UPDATE dk_przyklad SET ilosc = ilosc * 10";
        Assert.Equal("sql_read_only", (await Run(update)).Body.GetProperty("errorCode").GetString());
        Assert.Equal(2, (await Run(update, "write")).Body.GetProperty("affectedRows").GetInt32());
        var read = (await Run("SELECT nazwa, ilosc FROM dk_przyklad ORDER BY nazwa")).Body;
        Assert.Equal("""[["A","10"],["B","20"]]""", read.GetProperty("rows").GetRawText());
        var bad = await Run("SELECT nazwa FROM dk_przyklad_nie_ma");
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "sql_execution_failed"), (bad.Status, bad.Body.GetProperty("errorCode").GetString()));
    }
}
