using System.Net;
using System.Net.Http.Json;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Navigation;

// Column settings of a table (/api/columns/{table}, here the example's currency table): the layout
// of the module XML, a user's saved layout merged over it (order, sort) and kept in the local
// store, a reset back to the XML layout, and a page of the table's rows.
[Collection("web host")]
public sealed class ColumnSettingsTests(WebHostFixture host)
{
    [Fact]
    public async Task SavesAndResetsTheLayoutOfAModuleTable()
    {
        await host.LoginAsync();
        var (status, layout) = await host.GetAsync("/api/columns/dk_waluty");
        // The body is the assertion message, so a failing status shows the server's error.
        Assert.True(status == HttpStatusCode.OK, layout.ToString());
        Assert.Equal("xml", layout.GetProperty("source").GetString());
        var columns = layout.GetProperty("columns").EnumerateArray().ToArray();
        // The save echoes connectionId, userId and key from the layout just read, which ties it to
        // that layout and user.
        var save = new
        {
            connectionId = layout.GetProperty("connectionId").GetString(), userId = layout.GetProperty("userId").GetString(),
            key = layout.GetProperty("key").GetString(), sortColumn = "nazwa", sortDescending = true,
            columns = columns.Select(c => new
            {
                name = c.GetProperty("name").GetString(), width = 200, visible = true,
                position = c.GetProperty("name").GetString() == "nazwa" ? 1 : 2 + Array.IndexOf(columns, c),
            }).ToArray(),
        };
        using (var saved = await host.Client.PutAsJsonAsync("/api/columns/dk_waluty", save))
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        (status, var read) = await host.GetAsync("/api/columns/dk_waluty");
        // After a save the source turns "local", and the saved sort and nazwa's position come back
        // merged over the XML layout.
        Assert.Equal(("local", "nazwa", true, 1), (read.GetProperty("source").GetString(), read.GetProperty("sortColumn").GetString(),
            read.GetProperty("sortDescending").GetBoolean(), read.GetProperty("columns").EnumerateArray().First(c => c.GetProperty("name").GetString() == "nazwa").GetProperty("position").GetInt32()));
        (status, var reset) = await host.PostAsync("/api/columns/dk_waluty/reset", save);
        Assert.Equal((HttpStatusCode.OK, "xml"), (status, reset.GetProperty("source").GetString()));
    }

    [Fact]
    public async Task ReadsAPageOfTheTableAndRefusesAnOversizedOne()
    {
        await host.LoginAsync();
        var (status, page) = await host.GetAsync("/api/columns/dk_waluty/rows?limit=1&offset=0&sortColumn=nazwa&descending=true");
        Assert.True(status == HttpStatusCode.OK, page.ToString());
        // Each row is an array in the order of "columns", so nazwa's index is looked up by name
        // rather than assumed.
        var name = page.GetProperty("columns").EnumerateArray().Select(c => c.GetString()).ToList().IndexOf("nazwa");
        // The first run seeds the one currency PLN.
        Assert.Equal(["PLN"], page.GetProperty("rows").EnumerateArray().Select(r => r[name].GetString()));
        // Only one row exists, so a page of one leaves nothing more.
        Assert.False(page.GetProperty("hasMore").GetBoolean());
        (status, var error) = await host.GetAsync("/api/columns/dk_waluty/rows?limit=201");
        Assert.Equal((HttpStatusCode.BadRequest, "columns_page_invalid"), (status, error.GetProperty("errorCode").GetString()));
    }
}
