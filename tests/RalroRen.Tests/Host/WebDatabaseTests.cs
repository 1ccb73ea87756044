using System.Net;

namespace RalroRen.Tests.Host;

// The database jobs by HTTP against the private MariaDB: a connection is tested, a new g5_ database
// is created (other names refused as JSON errors), saved as a profile, connected with the first run
// of the example's system module, and its Administrator logs in; a wrong password is refused.
[Collection("web host")]
public sealed class WebDatabaseTests(WebHostFixture host)
{
    [Fact]
    public async Task ANewDatabaseIsTestedCreatedAndRefusedUnderAnotherName()
    {
        var test = await host.PostAsync("/api/databases/test", host.Connection("mysql"));
        Assert.Equal((HttpStatusCode.OK, true), (test.Status, test.Body.GetProperty("success").GetBoolean()));

        var created = await host.PostAsync("/api/databases/create", new { connection = host.Connection("g5_Nowa"), testConfirmation = true });
        Assert.Equal((HttpStatusCode.OK, "g5_nowa"), (created.Status, created.Body.GetProperty("databaseName").GetString()));
        var again = await host.PostAsync("/api/databases/create", new { connection = host.Connection("g5_nowa"), testConfirmation = true });
        Assert.Equal((HttpStatusCode.BadRequest, "Baza o tej nazwie już istnieje. Wybierz inną nazwę."), (again.Status, again.Body.GetProperty("error").GetString()));
        var other = await host.PostAsync("/api/databases/create", new { connection = host.Connection("nowa"), testConfirmation = true });
        Assert.StartsWith("Nazwa nowej bazy testowej musi zaczynać się od g5_", other.Body.GetProperty("error").GetString());

        // A profile without a database is refused; the ApiException comes out as the JSON error reply.
        var profile = await host.PostAsync("/api/profiles", new { caption = "Bez bazy", protocol = "MariaDB", host = "127.0.0.1", port = host.MariaDbPort, database = "", username = WebHostFixture.User });
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_database"), (profile.Status, profile.Body.GetProperty("errorCode").GetString()));
    }

    [Fact]
    public async Task TheFirstRunsAdministratorLogsInAndAWrongPasswordIsRefused()
    {
        var (database, connectionId) = await host.LoginAsync();
        var status = await host.GetAsync("/api/status");
        Assert.Equal((database, "Administrator"), (status.Body.GetProperty("connection").GetProperty("database").GetString(),
            status.Body.GetProperty("applicationSession").GetProperty("user").GetProperty("name").GetString()));

        var wrong = await host.PostAsync("/api/login", new { userId = "1", password = "zle", branchId = "", connectionId });
        Assert.Equal((HttpStatusCode.BadRequest, "Niepoprawny użytkownik lub hasło."), (wrong.Status, wrong.Body.GetProperty("error").GetString()));
    }
}
