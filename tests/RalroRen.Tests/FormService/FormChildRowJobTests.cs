/*
 * Ok checks that an answer is 200 and hands back its body, and Open and SaveAsync build on it for
 * the child calls. Each child save first opens the row through the parent's open form, then posts
 * its values with the version and session that this open returned. The listing at the end reads
 * rows by the position of the opis column.
 */
using System.Net;
using System.Text.Json;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.FormService;

// The child table of the example form (showtable "pozycje" over dk_przyklad_pr, linked by id_rel)
// through the running host: from the parent's open form two rows are added, one is opened again,
// changed and saved, and the parent's list shows both under it; an id that is no number is refused.
[Collection("web host")]
public sealed class FormChildRowJobTests(WebHostFixture host)
{
    private const string Form = "/api/forms/01_przyklad/dk_przyklad:default/";
    private const string Child = "/api/forms/01_przyklad/dk_przyklad_pr:default/records/";
    /// <summary>
    /// The same identity is sent when opening a child and, escaped, when listing the children, so
    /// both calls address one showtable.
    /// </summary>
    private const string Source = "01_przyklad/dk_przyklad:default/table[1]/showtable[1]";

    private static string Text(JsonElement body, string name) => body.GetProperty(name).GetString()!;

    private static JsonElement Ok((HttpStatusCode Status, JsonElement Body) answer)
    {
        // The message carries the status and body, so a failed call shows the server's answer.
        Assert.True(answer.Status == HttpStatusCode.OK, $"{answer.Status}: {answer.Body}");
        return answer.Body;
    }

    [Fact]
    public async Task ChildRowsAreAddedOpenedSavedAndListedUnderTheirParent()
    {
        await host.LoginAsync();
        var parent = Text(Ok(await host.PostAsync(Form + "records/0", new { values = new { nazwa = "Rodzic" } })), "recordId");
        // The parent's form session; child open and list calls are made within it.
        var session = Text(Ok(await host.GetAsync(Form + "records/" + parent)), "sessionId");
        Task<(HttpStatusCode, JsonElement)> Open(string id) =>
            host.PostAsync(Form + $"children/{parent}/open", new { sourceIdentity = Source, recordId = id, sessionId = session });
        async Task<string> SaveAsync(string id, string text)
        {
            var opened = Ok(await Open(id));
            // An opened child, new or stored, must already carry id_rel set to the parent's id.
            Assert.Equal(parent, Text(opened.GetProperty("values"), "id_rel"));
            return Text(Ok(await host.PostAsync(Child + id, new
            {
                values = new { opis = text }, version = opened.GetProperty("version").GetString(), sessionId = Text(opened, "sessionId"),
            })), "recordId");
        }
        // Id "0" opens a new row, and its save returns the new id.
        var first = await SaveAsync("0", "Pierwsza");
        await SaveAsync("0", "Druga");
        // Saving under an existing id returns that same id, so this call updates the row instead
        // of adding a third.
        Assert.Equal(first, await SaveAsync(first, "Pierwsza zmieniona"));

        var data = Ok(await host.GetAsync(Form + $"children/{parent}?sourceIdentity={Uri.EscapeDataString(Source)}&sessionId={session}")).GetProperty("data");
        // Rows are arrays in column order, so the index of opis picks each row's cell.
        var opis = data.GetProperty("columns").EnumerateArray().Select(c => c.GetString()).ToList().IndexOf("opis");
        // The cells are sorted because the test does not rely on row order.
        Assert.Equal(["Druga", "Pierwsza zmieniona"], data.GetProperty("rows").EnumerateArray().Select(row => row[opis].GetString()).Order());
        var wrong = await Open("pierwsza");
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_id"), (wrong.Item1, Text(wrong.Item2, "errorCode")));
    }
}
