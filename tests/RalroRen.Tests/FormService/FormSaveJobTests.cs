using System.Net;
using System.Text.Json;
using MySqlConnector;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.FormService;

// The save jobs of the example form (01_przyklad, dk_przyklad) through the running host: an empty
// required field is refused with the form's own message; the form's script (przyklad.pas) computes
// wartosc = ilosc * cena before the row is written, its ShowMessage comes back in the save's
// answer, and a new row carries its creation time and user; an open form saved twice in a row
// keeps both saves.
[Collection("web host")]
public sealed class FormSaveJobTests(WebHostFixture host)
{
    /// <summary>
    /// Record id 0 means a new row.
    /// </summary>
    private const string Record = "/api/forms/01_przyklad/dk_przyklad:default/records/";

    private static string Text(JsonElement body, string name) => body.GetProperty(name).GetString()!;

    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        // The message carries status and body, so a failure shows the server's answer.
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    [Fact]
    public async Task AnEmptyRequiredFieldIsRefusedWithTheFormsMessage()
    {
        await host.LoginAsync();
        // A name of only spaces counts as empty.
        var empty = await host.PostAsync(Record + "0", new { values = new { nazwa = " ", ilosc = "2" } });
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "required_field", "Uzupełnij pole: Nazwa"),
            (empty.Status, Text(empty.Body, "errorCode"), Text(empty.Body, "error")));
        // Only the complete save writes a row, so the list holds exactly one.
        Ok(await host.PostAsync(Record + "0", new { values = new { nazwa = "Pełna" } }));
        var rows = Ok(await host.GetAsync("/api/navigation/01_przyklad/menu1/lista/rows")).GetProperty("data").GetProperty("rows");
        Assert.Equal(1, rows.GetArrayLength());
    }

    [Fact]
    public async Task TheFormScriptComputesItsFieldAndTheNewRowCarriesItsCreation()
    {
        var (database, _) = await host.LoginAsync();
        var saved = Ok(await host.PostAsync(Record + "0", new { values = new { nazwa = "Wyliczony", ilosc = "3", cena = "2.5" } }));
        var message = Assert.Single(saved.GetProperty("messages").EnumerateArray());
        // wartosc = 3 * 2.5 = 7.5, returned with six decimals. The script's ShowMessage comes back
        // as a single info message.
        Assert.Equal(("7.500000", "info", "Wartość: 7.5"), (Text(saved.GetProperty("values"), "wartosc"), Text(message, "kind"), Text(message, "text")));
        // A quantity that is not a number is refused as number_format.
        var wrong = await host.PostAsync(Record + "0", new { values = new { nazwa = "Zły", ilosc = "trzy", cena = "2.5" } });
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "number_format"), (wrong.Status, Text(wrong.Body, "errorCode")));

        await using var db = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};Database={database};User ID={WebHostFixture.User};Password={WebHostFixture.Password}");
        await db.OpenAsync();
        // The row is read directly: wartosc, the creating user's id 1, and a creation year equal
        // to the current year.
        var row = await new MySqlCommand("SELECT CONCAT(wartosc, '/', add_id_users, '/', YEAR(add_time) = YEAR(NOW())) FROM dk_przyklad", db).ExecuteScalarAsync();
        Assert.Equal("7.500000/1/1", row);
    }

    [Fact]
    public async Task AnOpenFormSavedTwiceInARowKeepsBothSaves()
    {
        await host.LoginAsync();
        var id = Text(Ok(await host.PostAsync(Record + "0", new { values = new { nazwa = "Dwa zapisy" } })), "recordId");
        var opened = Ok(await host.GetAsync(Record + id));
        // The first save sends the version from opening. The second sends the version the first
        // returned, with the same session, so both are accepted.
        var first = Ok(await host.PostAsync(Record + id, new
        {
            values = new { nazwa = "Raz", ilosc = "4", cena = "2.5" }, version = Text(opened, "version"), sessionId = Text(opened, "sessionId"),
        }));
        var second = Ok(await host.PostAsync(Record + id, new
        {
            values = new { nazwa = "Dwa", ilosc = "5", cena = "2.5" }, version = Text(first, "version"), sessionId = Text(opened, "sessionId"),
        }));
        var stored = Ok(await host.GetAsync(Record + id));
        // 5 * 2.5 = 12.5. The stored version equals the one the second save returned.
        Assert.Equal(("Dwa", "12.500000", Text(second, "version")),
            (Text(stored.GetProperty("values"), "nazwa"), Text(stored.GetProperty("values"), "wartosc"), Text(stored, "version")));
    }
}
