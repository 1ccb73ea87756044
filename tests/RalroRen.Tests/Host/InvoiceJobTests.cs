using System.Globalization;
using System.Net;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using MySqlConnector;

namespace RalroRen.Tests.Host;

// The web app over the example tree with a user's own invoice module (Data/invoices/04_faktury),
// started as the README says for a database that this run did not create.
public sealed class InvoiceHostFixture() : WebHostFixture(
    Path.Combine(Repository(), "tests", "RalroRen.Tests", "Data", "invoices", "04_faktury"), "--DatabaseWriteAccess=ServerPermissions");

// Invoices on a user's existing database: the example's first run makes it (on the "web host"),
// the user's schema.sql adds the invoice tables, and the invoice host connects it without the
// first run.
[Collection("web host")]
public sealed class InvoiceJobTests(WebHostFixture example, InvoiceHostFixture host) : IClassFixture<InvoiceHostFixture>
{
    private const string Form = "/api/forms/04_faktury/dk_faktury:idsprzedazowa";
    private const string Positions = "04_faktury/dk_faktury:idsprzedazowa/table[1]/showtable[1]";

    private async Task<MySqlConnection> ExistingDatabaseAsync()
    {
        var (database, _) = await example.LoginAsync();
        var connection = new MySqlConnection($"Server=127.0.0.1;Port={example.MariaDbPort};User ID={WebHostFixture.User};" +
            $"Password={WebHostFixture.Password};Database={database}");
        await connection.OpenAsync();
        await using var schema = new MySqlCommand(await File.ReadAllTextAsync(Path.Combine(WebHostFixture.Repository(),
            "tests", "RalroRen.Tests", "Data", "invoices", "schema.sql")), connection);
        await schema.ExecuteNonQueryAsync();
        // The example's program leaves the database (and its licence seat) as the README's user stops it.
        WebHostFixture.Require(await example.PostAsync("/api/logout"));
        await host.ConnectAsync(database, example.MariaDbPort, false);
        return connection;
    }

    // A position put in through the invoice's position window (a new one, or the saved row rowId); the save's answer.
    private async Task<JsonElement> PositionAsync(string session, string invoice, object values, long rowId = 0)
    {
        var child = WebHostFixture.Require(await host.PostAsync($"{Form}/children/{invoice}/draft/open",
            new { sessionId = session, sourceIdentity = Positions, parentValues = new { }, rowId }));
        return WebHostFixture.Require(await host.PostAsync($"{Form}/children/{invoice}/draft/save", new
        {
            sessionId = session, childSessionId = child.GetProperty("childSessionId").GetString(), parentValues = new { },
            values, version = rowId == 0 ? null : child.GetProperty("version").GetString(),
        }));
    }

    private static async Task<string[]> LinesAsync(MySqlConnection connection, string invoice)
    {
        await using var command = new MySqlCommand("SELECT CONCAT_WS(' ',nazwa,ROUND(sztuk),stawka_vat) FROM dk_faktury_pr WHERE id_dokumentu=@id ORDER BY nazwa", connection);
        command.Parameters.AddWithValue("@id", invoice);
        var lines = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) lines.Add(reader.GetString(0));
        return [.. lines];
    }

    [Fact]
    public async Task ANewInvoiceIsSavedWithItsPositionsAndASavedOnesChangedPositionLandsInItsPrint()
    {
        await using var connection = await ExistingDatabaseAsync();
        var opened = WebHostFixture.Require(await host.GetAsync($"{Form}/records/0"));
        Assert.StartsWith("FV/1/", opened.GetProperty("values").GetProperty("nrdok").GetString());
        var session = opened.GetProperty("sessionId").GetString()!;
        // The position list of the invoice open in the session: name, quantity and id, by name.
        async Task<(string Name, decimal Quantity, long Id)[]> ListAsync(string invoice)
        {
            var data = WebHostFixture.Require(await host.GetAsync(
                $"{Form}/children/{invoice}?sourceIdentity={Uri.EscapeDataString(Positions)}&sessionId={session}")).GetProperty("data");
            var columns = data.GetProperty("columns").EnumerateArray().Select(column => column.GetString()).ToList();
            string Cell(JsonElement row, string column) => row[columns.IndexOf(column)].ToString();
            return [.. data.GetProperty("rows").EnumerateArray().Select(row => (Cell(row, "nazwa"),
                decimal.Parse(Cell(row, "sztuk"), CultureInfo.InvariantCulture), long.Parse(Cell(row, "id")))).OrderBy(row => row.Item1)];
        }
        await PositionAsync(session, "0", new { nazwa = "Usługa", sztuk = "2", s_cena_netto = "50", stawka_vat = "23" });
        await PositionAsync(session, "0", new { nazwa = "Towar", sztuk = "3", s_cena_netto = "25", stawka_vat = "8" });
        // Before the save the list shows what the window put in, less a position taken out of it.
        var extra = await PositionAsync(session, "0", new { nazwa = "Zbędna", sztuk = "1", stawka_vat = "23" });
        using (var removed = await host.Client.DeleteAsync($"{Form}/children/0/draft/rows/{extra.GetProperty("rowId")}" +
            $"?sessionId={session}&version={extra.GetProperty("version")}"))
            Assert.Equal(HttpStatusCode.NoContent, removed.StatusCode);
        Assert.Equal([("Towar", 3m), ("Usługa", 2m)], (await ListAsync("0")).Select(row => (row.Name, row.Quantity)));
        var saved = WebHostFixture.Require(await host.PostAsync($"{Form}/records/0",
            new { sessionId = session, values = new { a_nazwa = "Nabywca", waluta_kod = "PLN" } }));
        var id = saved.GetProperty("recordId").GetString()!;
        Assert.Equal(["Towar 3 8", "Usługa 2 23"], await LinesAsync(connection, id));
        // Its save reserved the number, so the next new invoice previews the one after it.
        Assert.StartsWith("FV/2/", WebHostFixture.Require(await host.GetAsync($"{Form}/records/0")).GetProperty("values").GetProperty("nrdok").GetString());

        // Reopened, the invoice lists its positions; one changed through its window lands with the next save.
        var reopened = WebHostFixture.Require(await host.GetAsync($"{Form}/records/{id}"));
        session = reopened.GetProperty("sessionId").GetString()!;
        var listed = await ListAsync(id);
        Assert.Equal([("Towar", 3m), ("Usługa", 2m)], listed.Select(row => (row.Name, row.Quantity)));
        await PositionAsync(session, id, new { sztuk = "1" }, listed[1].Id);
        WebHostFixture.Require(await host.PostAsync($"{Form}/records/{id}", new
        {
            sessionId = session, version = reopened.GetProperty("version").GetString(), values = new { a_nazwa = "Nabywca" },
        }));
        Assert.Equal(["Towar 3 8", "Usługa 1 23"], await LinesAsync(connection, id));

        var totals = WebHostFixture.Require(await host.PostAsync($"/api/print/invoices/{id}")).GetProperty("totals");
        Assert.Equal((125m, 17.5m, 142.5m), (totals.GetProperty("net").GetDecimal(), totals.GetProperty("vat").GetDecimal(),
            totals.GetProperty("gross").GetDecimal()));
        Assert.Equal([("23", 50m, 11.5m), ("8", 75m, 6m)], totals.GetProperty("vatRows").EnumerateArray().Select(row =>
            (row.GetProperty("rate").GetString(), row.GetProperty("net").GetDecimal(), row.GetProperty("vat").GetDecimal())));

        // The MCP tool search_records reads the invoice list (menu1/item2) and finds the invoice by its buyer.
        var scope = (await host.GetAsync("/api/mcp/status")).Body.GetProperty("scope");
        var token = (await host.PostAsync("/api/mcp/settings", new { scope, enabled = true })).Body.GetProperty("token").GetString();
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(host.Client.BaseAddress!, "/mcp"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        }));
        var found = await client.CallToolAsync("search_records", new Dictionary<string, object?> { ["kind"] = "faktura", ["customer"] = "Nabywca" });
        var record = JsonDocument.Parse(((TextContentBlock)found.Content.Single()).Text).RootElement.GetProperty("rows").EnumerateArray().Single();
        Assert.Equal((id, "Nabywca"), (record[0].GetInt64().ToString(), record[3].GetString()));
        Assert.StartsWith("FV/1/", record[2].GetString());
    }

    [Fact]
    public async Task TheCartsCheckoutMakesAPrintableInvoiceOfItsProductsAndACartChangedSinceRefusesItsSave()
    {
        await using var connection = await ExistingDatabaseAsync();
        await using (var products = new MySqlCommand("INSERT INTO dk_magazyn (symbol,nazwa,cena_netto,cena_brutto,stawka_vat) " +
            "VALUES ('P1','Produkt 1',40,49.2,'23'),('P2','Produkt 2',10,10.8,'8')", connection))
            await products.ExecuteNonQueryAsync();
        var scope = (await host.GetAsync("/api/workspace/features")).Body.GetProperty("scope").GetString();
        async Task<string> CheckoutAsync(params long[] products)
        {
            foreach (var product in products)
                WebHostFixture.Require(await host.PostAsync("/api/workspace/cart", new { scope, product, quantity = 2 }));
            var version = (await host.GetAsync($"/api/workspace/cart?scope={scope}")).Body.GetProperty("version").GetString();
            return WebHostFixture.Require(await host.PostAsync("/api/workspace/cart/invoice", new { scope, version }))
                .GetProperty("sessionId").GetString()!;
        }
        Task<(HttpStatusCode Status, JsonElement Body)> SaveAsync(string session) =>
            host.PostAsync($"{Form}/records/0", new { sessionId = session, values = new { a_nazwa = "Klient", waluta_kod = "PLN" } });

        var saved = WebHostFixture.Require(await SaveAsync(await CheckoutAsync(1, 2))).GetProperty("recordId").GetString()!;
        Assert.Equal(["Produkt 1 2 23", "Produkt 2 2 8"], await LinesAsync(connection, saved));
        // The company's logo, a JPEG of 200 kB (the print takes one of up to 1 MB), does not stop the print.
        var logo = new byte[200_000];
        (logo[0], logo[1]) = ((byte)0xFF, (byte)0xD8);
        await using (var company = new MySqlCommand("ALTER TABLE dk_company ADD logo LONGBLOB; UPDATE dk_company SET logo=@logo", connection))
        {
            company.Parameters.AddWithValue("@logo", logo);
            await company.ExecuteNonQueryAsync();
        }
        var vatRows = WebHostFixture.Require(await host.PostAsync($"/api/print/invoices/{saved}")).GetProperty("totals").GetProperty("vatRows");
        Assert.Equal([("23", 80m, 18.4m), ("8", 20m, 1.6m)], vatRows.EnumerateArray().Select(row =>
            (row.GetProperty("rate").GetString(), row.GetProperty("net").GetDecimal(), row.GetProperty("vat").GetDecimal())));

        // A product added to the cart after its checkout: a stale version is refused, and so is
        // the save of the invoice prepared before it.
        var session = await CheckoutAsync(1);
        WebHostFixture.Require(await host.PostAsync("/api/workspace/cart", new { scope, product = 2, quantity = 1 }));
        Assert.Equal(HttpStatusCode.Conflict, (await host.PostAsync("/api/workspace/cart/invoice", new { scope, version = "0" })).Status);
        var refused = await SaveAsync(session);
        Assert.Equal((HttpStatusCode.Conflict, "cart_changed"), (refused.Status, refused.Body.GetProperty("errorCode").GetString()));
        await using var invoices = new MySqlCommand("SELECT COUNT(*) FROM dk_faktury", connection);
        Assert.Equal(1L, await invoices.ExecuteScalarAsync());
    }
}
