using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RalroRen.Tests.Host;

// The BioSys import through the reader's stand-in (odbicia.txt in the SDK folder), as the README
// sets it up: two employees saved through the form of 05_kadry, view_karta_pracy created in the SQL
// console; seven punches (one of an unknown card) land in dk_wejscia and give one work card per
// employee and day, the same file again adds nothing, a later punch widens its day's card, an earlier
// punch rewritten is refused, and without the file the reader is unavailable.
[Collection("web host")]
public sealed class BioSysImportJobTests(WebHostFixture host) : IDisposable
{
    private readonly List<(string Key, string? Value)> previous = [];

    // The shared host's settings are given back as they were.
    public void Dispose()
    {
        var configuration = host.Services.GetRequiredService<IConfiguration>();
        foreach (var (key, value) in previous) configuration[key] = value;
    }

    [Fact]
    public async Task ThePunchFileIsImportedIntoEntriesAndWorkCards()
    {
        var (database, connectionId) = await host.LoginAsync();
        var sdk = Directory.CreateDirectory(Path.Combine(host.Root, "biosys-" + database)).FullName;
        var configuration = host.Services.GetRequiredService<IConfiguration>();
        foreach (var (name, value) in new[] { ("Enabled", "true"), ("DatabaseHost", "127.0.0.1"), ("DatabasePort", host.MariaDbPort.ToString()),
            ("Database", database), ("DatabaseUsername", WebHostFixture.User), ("Reader", "127.0.0.1"), ("Serial", "BS-1"), ("SdkDirectory", sdk) })
        {
            previous.Add(("SourceBioSys:" + name, configuration["SourceBioSys:" + name]));
            configuration["SourceBioSys:" + name] = value;
        }
        Task<(HttpStatusCode Status, JsonElement Body)> Sql(string sql, string mode = "read") =>
            host.PostAsync("/api/tools/admin/sql/execute", new { connectionId, sql, mode, confirmed = mode == "write" });
        foreach (var (imie, karta) in new[] { ("Anna", "101"), ("Jan", "102") })
            Assert.Equal(HttpStatusCode.OK, (await host.PostAsync("/api/forms/05_kadry/dk_akta_os:default/records/0",
                new { values = new { imie, nazwisko = "Nowak", nr_karty_rcp = karta } })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Sql("""
            CREATE VIEW view_karta_pracy AS SELECT w.nr_karty, w.data, a.id, MIN(w.add_time) AS data_start, MAX(w.add_time) AS data_finish
            FROM dk_wejscia w JOIN dk_akta_os a ON a.nr_karty_rcp = w.nr_karty GROUP BY w.nr_karty, w.data, a.id
            """, "write")).Status);
        var scope = (await host.GetAsync("/api/devices/biosys/import")).Body.GetProperty("scope").GetString();
        async Task<(HttpStatusCode, string)> Import(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(sdk, "odbicia.txt"), lines);
            var (status, body) = await host.PostAsync("/api/devices/biosys/import", new { scope });
            return (status, status == HttpStatusCode.OK ? body.GetProperty("count").ToString() : body.GetProperty("errorCode").GetString()!);
        }

        var missing = await host.PostAsync("/api/devices/biosys/import", new { scope });
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "biosys_reader_unavailable"), (missing.Status, missing.Body.GetProperty("errorCode").GetString()));
        string[] punches = ["2026-03-02 06:00;102;0;1", "2026-03-02 07:58;101;0;1", "2026-03-02 09:00;999;0;1", "2026-03-02 14:00;102;1;1",
            "2026-03-02 16:05;101;1;1", "2026-03-03 08:00;101;0;1", "2026-03-03 15:30;101;1;1"];
        Assert.Equal((HttpStatusCode.OK, "7"), await Import(punches));
        Assert.Equal("""[["7"]]""", (await Sql("SELECT COUNT(*) FROM dk_wejscia")).Body.GetProperty("rows").GetRawText());
        Assert.Equal((HttpStatusCode.OK, "0"), await Import(punches));
        Assert.Equal((HttpStatusCode.OK, "1"), await Import([.. punches, "2026-03-03 17:45;101;1;1"]));
        var cards = await Sql("SELECT CONCAT_WS(' ', imie, DATE_FORMAT(data_od, '%d %H:%i'), DATE_FORMAT(data_do, '%d %H:%i'), czas_h, ROUND(czas, 2)) FROM dk_karta_pracy ORDER BY imie, data_od");
        Assert.Equal("""[["Anna 02 07:58 02 16:05 08:07 8.12"],["Anna 03 08:00 03 17:45 09:45 9.75"],["Jan 02 06:00 02 14:00 08:00 8.00"]]""",
            cards.Body.GetProperty("rows").GetRawText());
        Assert.Equal((HttpStatusCode.Conflict, "biosys_import_history"),
            await Import(["2026-03-02 06:01;102;0;1", .. punches[1..], "2026-03-03 17:45;101;1;1"]));
    }
}
