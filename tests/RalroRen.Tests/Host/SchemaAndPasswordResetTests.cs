using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using RalroRen.Web.Database;
using RalroRen.Web.Schema;

namespace RalroRen.Tests.Host;

// The schema plan and apply and the password reset stand behind developer mode. The plan and apply
// are run by the service their endpoints call: a database that lacks two of the module's columns
// gets them (and one's index) from the reviewed plan, and an apply of another plan than the one
// reviewed is refused. The reset checks developer mode in the service itself: only its refusal is seen.
[Collection("web host")]
public sealed class SchemaAndPasswordResetTests(WebHostFixture host)
{
    [Fact]
    public async Task TheModulesMissingColumnsArePlannedAndApplied()
    {
        var (database, _) = await host.LoginAsync();
        Assert.Equal(HttpStatusCode.Forbidden, (await host.PostAsync("/api/schema/01_przyklad/plan")).Status);
        var schema = host.Services.GetRequiredService<SchemaCoordinator>();
        // A plan with nothing to do applies before any migration has made the journal.
        var unchanged = await schema.PlanAsync("01_przyklad", default);
        Assert.Equal(0, JsonSerializer.SerializeToElement(await schema.ApplyAsync("01_przyklad", new(unchanged.Fingerprint), default)).GetProperty("applied").GetInt32());
        await using (var server = new MySqlConnection($"Server=127.0.0.1;Port={host.MariaDbPort};User ID={WebHostFixture.User};Password={WebHostFixture.Password};Database={database}"))
        {
            await server.OpenAsync();
            await new MySqlCommand("ALTER TABLE dk_przyklad DROP COLUMN modyfikowal_nazwa, DROP COLUMN modyfikowal_id", server).ExecuteNonQueryAsync();
        }

        var plan = await schema.PlanAsync("01_przyklad", default);
        Assert.Equal(["add_column dk_przyklad.modyfikowal_id", "add_column dk_przyklad.modyfikowal_nazwa", "add_index dk_przyklad.modyfikowal_id"], plan.Changes.Select(c => $"{c.Kind} {c.Table}.{c.Column}").Order());
        var stale = await Assert.ThrowsAsync<ApiException>(() => schema.ApplyAsync("01_przyklad", new(new string('0', 64)), default));
        Assert.Equal("schema_plan_changed", stale.Code);
        var applied = JsonSerializer.SerializeToElement(await schema.ApplyAsync("01_przyklad", new(plan.Fingerprint), default));
        Assert.Equal(3, applied.GetProperty("applied").GetInt32());
        Assert.Empty((await schema.PlanAsync("01_przyklad", default)).Changes);
    }

    [Fact]
    public async Task ThePasswordResetIsRefusedOutsideDeveloperMode()
    {
        var refused = await host.PostAsync("/api/login/password/reset", new { userId = "1", connectionId = "x", sqlUsername = WebHostFixture.User, sqlPassword = WebHostFixture.Password });
        Assert.Equal((HttpStatusCode.BadRequest, "Ta funkcja jest dostępna w trybie developera (Ctrl+Alt+B)."), (refused.Status, refused.Body.GetProperty("error").GetString()));
    }
}
