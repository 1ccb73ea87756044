using System.Net;
using System.Text.Json;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Navigation;

// The list plugins of the example's list (01_przyklad, menu1, lista) through the running host, with
// the plugins shipped in examples/legacy/plugins: the duplicates preview, the phone clean-up
// preview, and the replace preview and apply; each refuses one wrong request.
[Collection("web host")]
public sealed class ListPluginJobTests(WebHostFixture host)
{
    private const string List = "/api/navigation/01_przyklad/menu1/lista/";

    private static string Code(JsonElement body) => body.GetProperty("errorCode").GetString()!;

    /// <summary>
    /// Posting to records/0 adds one record per name, as the later previews show. The options must
    /// offer nazwa, and their fingerprint goes back with every preview.
    /// </summary>
    private async Task<string> SeedAsync(string plugin, params string[] names)
    {
        await host.LoginAsync();
        foreach (var nazwa in names)
            await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa } });
        var options = (await host.GetAsync(List + plugin + "/options")).Body;
        Assert.Contains(options.GetProperty("first").EnumerateArray(), option => option.GetProperty("name").GetString() == "nazwa");
        return options.GetProperty("fingerprint").GetString()!;
    }

    private static string[] Changes(JsonElement review) => [.. review.GetProperty("changes").EnumerateArray()
        .Select(change => change.GetProperty("before").GetString() + ">" + change.GetProperty("after").GetString())];

    [Fact]
    public async Task TheDuplicatesPreviewGroupsTheRepeatedNames()
    {
        // Of the five names, A and B appear twice and form groups; C appears once and forms none.
        // Order() keeps the check independent of the server's group order.
        var fingerprint = await SeedAsync("duplicates", "A", "B", "A", "B", "C");
        var preview = await host.PostAsync(List + "duplicates/preview", new { fingerprint, first = "nazwa", second = "" });
        Assert.Equal(["A:2", "B:2"], preview.Body.GetProperty("groups").EnumerateArray()
            .Select(group => group.GetProperty("first").GetString() + ":" + group.GetProperty("count").GetInt64()).Order());
        // An empty second field is accepted, but naming the same field twice is refused with 422
        // duplicates_fields.
        var same = await host.PostAsync(List + "duplicates/preview", new { fingerprint, first = "nazwa", second = "nazwa" });
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "duplicates_fields"), (same.Status, Code(same.Body)));
    }

    [Fact]
    public async Task ThePhoneCleanUpPreviewsTheNumbersWithoutTheirFormatting()
    {
        // "600100300" is already bare digits and yields no change, so only two changes are listed.
        // For example "Tel. 12-345 w.7" becomes "12345 w7".
        var fingerprint = await SeedAsync("plugin-text/phone", "Tel. 12-345 w.7", "tel 600-100-200", "600100300");
        var preview = await host.PostAsync(List + "plugin-text/phone/preview", new { fingerprint, field = "nazwa" });
        Assert.Equal(["Tel. 12-345 w.7>12345 w7", "tel 600-100-200>600100200"], Changes(preview.Body));
        // cena is not a field the phone plugin accepts, so this gives 422 plugin_text_field.
        var other = await host.PostAsync(List + "plugin-text/phone/preview", new { fingerprint, field = "cena" });
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "plugin_text_field"), (other.Status, Code(other.Body)));
    }

    [Fact]
    public async Task TheReplaceIsPreviewedAppliedOnceAndStampedWithItsUser()
    {
        // The search "stary" changes both "Stary dom" and "stary sad", so matching ignores case.
        // "Nowy" contains no match and is not listed.
        var fingerprint = await SeedAsync("plugin-text/replace", "Stary dom", "stary sad", "Nowy");
        var request = new { fingerprint, field = "nazwa", search = "stary", replacement = "Nowy", review = "" };
        var preview = (await host.PostAsync(List + "plugin-text/replace/preview", request)).Body;
        Assert.Equal(["Stary dom>Nowy dom", "stary sad>Nowy sad"], Changes(preview));
        // The apply carries the preview's own fingerprint as review, and exactly the two previewed
        // records are updated.
        var apply = request with { review = preview.GetProperty("fingerprint").GetString()! };
        Assert.Equal(2, (await host.PostAsync(List + "plugin-text/replace/apply", apply)).Body.GetProperty("updated").GetInt32());
        var values = (await host.GetAsync("/api/forms/01_przyklad/dk_przyklad:default/records/2")).Body.GetProperty("values");
        // The apply stamps modyfikowal_nazwa with the logged-in user.
        Assert.Equal(("Nowy sad", "Administrator"), (values.GetProperty("nazwa").GetString(), values.GetProperty("modyfikowal_nazwa").GetString()));
        // Replaying the same review after the rows have changed gives 409 plugin_text_changed, so
        // a reviewed replace applies only once.
        var again = await host.PostAsync(List + "plugin-text/replace/apply", apply);
        Assert.Equal((HttpStatusCode.Conflict, "plugin_text_changed"), (again.Status, Code(again.Body)));
    }
}
