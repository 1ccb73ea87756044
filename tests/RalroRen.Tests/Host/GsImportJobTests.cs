using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// The GS import through the running host into the example's gs_konta and gs_pliki: two account
// files (kontafk*, 59-byte records, the first and last one skipped) are previewed, applied with
// the preview's review and then previewed as current; a file cut short is refused.
[Collection("web host")]
public sealed class GsImportJobTests(WebHostFixture host)
{
    /// <summary>
    /// One length byte, then the value padded with zero bytes to size, so Text("14", 2) takes 3
    /// bytes.
    /// </summary>
    private static byte[] Text(string value, int size) => [(byte)value.Length, .. Encoding.ASCII.GetBytes(value.PadRight(size, '\0'))];

    /// <summary>
    /// A record is 4 + 13 + 25 + 3 + 14 = 59 bytes. The zeroed records at both ends are the first
    /// and last ones, which the import skips.
    /// </summary>
    private static byte[] Accounts(params string[] names) => [.. new byte[59], .. names.SelectMany((name, index) =>
        new byte[4].Concat(Text($"20{index}", 12)).Concat(Text(name, 24)).Concat(Text("14", 2)).Concat(Text("", 13))), .. new byte[59]];

    private async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string path, string? review, params (string Name, byte[] Bytes)[] files)
    {
        using var form = new MultipartFormDataContent();
        foreach (var (name, bytes) in files)
        {
            form.Add(new ByteArrayContent(bytes), "files", name);
            // One modified value is sent with each file.
            form.Add(new StringContent("1765000000000"), "modified");
        }
        if (review is not null) form.Add(new StringContent(review), "review");
        using var response = await host.Client.PostAsync(path, form);
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    private static string[] States(JsonElement review) => [.. review.GetProperty("files").EnumerateArray()
        .Select(file => $"{file.GetProperty("name")}:{file.GetProperty("records")}:{file.GetProperty("status")}")];

    [Fact]
    public async Task AccountFilesArePreviewedAppliedAndThenCurrent()
    {
        await host.LoginAsync();
        (string, byte[])[] files = [("kontafk.dat", Accounts("Odbiorcy", "Dostawcy")), ("kontafk2.dat", Accounts("Kasa"))];
        var preview = (await PostAsync("/api/imports/gs/preview", null, files)).Body;
        Assert.Equal(["kontafk.dat:2:ready", "kontafk2.dat:1:ready"], States(preview));
        var applied = (await PostAsync("/api/imports/gs/apply", preview.GetProperty("review").GetString(), files)).Body;
        // Both files are imported, with 2 + 1 = 3 records.
        Assert.Equal((2, 3), (applied.GetProperty("imported").GetInt32(), applied.GetProperty("records").GetInt32()));
        // The same files previewed again are reported current, not ready.
        Assert.Equal(["kontafk.dat:2:current", "kontafk2.dat:1:current"], States((await PostAsync("/api/imports/gs/preview", null, files)).Body));
        // 58 bytes, one short of a single record, is refused with gs_file_format.
        var cut = await PostAsync("/api/imports/gs/preview", null, ("kontafk3.dat", new byte[58]));
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "gs_file_format"), (cut.Status, cut.Body.GetProperty("errorCode").GetString()));
    }
}
