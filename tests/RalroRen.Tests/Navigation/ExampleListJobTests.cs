using System.Net;
using System.Text.Json;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Navigation;

// The list jobs through the running host on the example module's menu (01_przyklad, menu1, list
// "lista" over dk_przyklad): the menu lists the item, the list reads the table's rows, and a row
// selected on the list is deleted.
[Collection("web host")]
public sealed class ExampleListJobTests(WebHostFixture host)
{
    private const string List = "/api/navigation/01_przyklad/menu1/lista/";

    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    // A record saved through the example's form, as a user adds one; returns its id.
    private async Task<string> AddAsync(string name)
    {
        const string record = "/api/forms/01_przyklad/dk_przyklad:default/records/0";
        var opened = Ok(await host.GetAsync(record));
        var saved = Ok(await host.PostAsync(record, new
        {
            values = new { nazwa = name }, version = opened.GetProperty("version").GetString(),
            sessionId = opened.GetProperty("sessionId").GetString(),
        }));
        return saved.GetProperty("recordId").GetString()!;
    }

    private async Task<List<string?>> NamesAsync()
    {
        var data = Ok(await host.GetAsync(List + "rows")).GetProperty("data");
        var name = data.GetProperty("columns").EnumerateArray().Select(c => c.GetString()).ToList().IndexOf("nazwa");
        return data.GetProperty("rows").EnumerateArray().Select(row => row[name].GetString()).ToList();
    }

    [Fact]
    public async Task TheMenuListsTheExampleList()
    {
        await host.LoginAsync();
        var menus = Ok(await host.GetAsync("/api/navigation"));
        var menu = Assert.Single(menus.EnumerateArray(), m => m.GetProperty("module").GetString() == "01_przyklad");
        var item = Assert.Single(menu.GetProperty("items").EnumerateArray());
        Assert.Equal(("menu1", "lista", "dk_przyklad", true, true), (menu.GetProperty("name").GetString(), item.GetProperty("name").GetString(),
            item.GetProperty("table").GetString(), item.GetProperty("supported").GetBoolean(), item.GetProperty("tableAvailable").GetBoolean()));
    }

    [Fact]
    public async Task TheListReadsTheRowsOfItsTable()
    {
        await host.LoginAsync();
        await AddAsync("Pierwszy");
        Assert.Equal(["Pierwszy"], await NamesAsync());
    }

    [Fact]
    public async Task ARowSelectedOnTheListIsDeleted()
    {
        await host.LoginAsync();
        var id = await AddAsync("Do usunięcia");
        // The first call asks for a confirmation of the one selected row, the second deletes it.
        var asked = Ok(await host.PostAsync(List + "delete", new { selectedIds = new[] { id } }));
        Assert.Equal((false, 1), (asked.GetProperty("completed").GetBoolean(), asked.GetProperty("count").GetInt32()));
        var deleted = Ok(await host.PostAsync(List + "delete", new
        {
            selectedIds = new[] { id }, confirmationToken = asked.GetProperty("confirmationToken").GetString(),
        }));
        Assert.Equal((true, 1), (deleted.GetProperty("completed").GetBoolean(), deleted.GetProperty("deleted").GetInt32()));
        Assert.Empty(await NamesAsync());
    }
}
