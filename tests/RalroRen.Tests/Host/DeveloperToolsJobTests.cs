using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Host;

// The service and developer tools on the README's start. They stand behind developer mode, so each
// test calls the service that the endpoint calls (never passing the check): the SQL trace of the
// session's commands, the per-request timing, the self-test (which checks developer mode itself,
// so only its refusal is seen), a plugin installed from the catalogue, the column test's plugin
// and the local data folder.
[Collection("web host")]
public sealed class DeveloperToolsJobTests(WebHostFixture host)
{
    private T Service<T>() where T : notnull => host.Services.GetRequiredService<T>();

    private static string Code(JsonElement body) => body.GetProperty("errorCode").GetString()!;

    [Fact]
    public async Task SqlCaptureRecordsTheSessionsSaveReadAndConsoleQuery()
    {
        var (database, connectionId) = await host.LoginAsync();
        var (session, trace) = (Service<DatabaseSession>(), Service<SqlLiveTrace>());
        // Capture is switched off in finally because the host and its trace are shared by the
        // whole collection, so a failed assert must not leave recording on.
        trace.Capture(session.SqlTraceKey, true);
        try
        {
            var saved = await host.PostAsync("/api/forms/01_przyklad/dk_przyklad:default/records/0", new { values = new { nazwa = "Logowany" } });
            Assert.Equal(HttpStatusCode.OK, (await host.GetAsync("/api/forms/01_przyklad/dk_przyklad:default/records/" + saved.Body.GetProperty("recordId").GetString())).Status);
            var console = new { connectionId, mode = "read", sql = "SELECT COUNT(*) FROM dk_przyklad", limit = 5 };
            Assert.Equal(HttpStatusCode.OK, (await host.PostAsync("/api/tools/admin/sql/execute", console)).Status);
            // The console's read mode refuses a DELETE with 403 sql_read_only, and the refused
            // statement never reaches the trace.
            var write = await host.PostAsync("/api/tools/admin/sql/execute", console with { sql = "DELETE FROM dk_przyklad" });
            Assert.Equal((HttpStatusCode.Forbidden, "sql_read_only"), (write.Status, Code(write.Body)));

            var sql = trace.Read(session.SqlTraceKey).Entries.Select(entry => entry.Sql).ToArray();
            // The save is recorded with the table qualified by database name and backquoted. The
            // read by id is recorded with its @id parameter, not the value.
            Assert.Contains(sql, text => text.StartsWith($"INSERT INTO `{database}`.`dk_przyklad`"));
            Assert.Contains($"SELECT * FROM `{database}`.`dk_przyklad` WHERE `id`=@id", sql);
            Assert.Contains("SELECT COUNT(*) FROM dk_przyklad", sql);
            Assert.DoesNotContain("DELETE FROM dk_przyklad", sql);
        }
        finally { trace.Capture(session.SqlTraceKey, false); }
    }

    [Fact]
    public async Task ALoginRequestIsCountedInTheRequestTimings()
    {
        // This adds up the counts of every latency bucket for the login's server time, so one
        // login raises the sum by one whichever bucket it falls in.
        long Logins() => JsonSerializer.SerializeToElement(Service<OperationTimings>().Status()).GetProperty("Latencies")
            .GetProperty("login").GetProperty("Server").EnumerateArray().Sum(count => count.GetInt64());
        var before = Logins();
        await host.LoginAsync();
        await host.GetAsync("/health"); // the next request on the connection starts once the login's has ended
        Assert.Equal(before + 1, Logins());
    }

    [Fact]
    public async Task TheSelfTestIsRefusedOutsideDeveloperMode()
    {
        // The test host is not in developer mode, so only the refusal can be checked here.
        var read = await host.GetAsync("/api/developer/application-test");
        Assert.Equal((HttpStatusCode.Forbidden, "developer_required"), (read.Status, Code(read.Body)));
    }

    [Fact]
    public void APluginOfferedByTheCatalogueInstallsAndIsThenShownInstalled()
    {
        var (root, plugins, runtime) = (Service<FormCatalog>().ScriptRoot, Service<PluginInstallations>(), Service<PascalRuntime>());
        PluginManifestEntry Offered() => Assert.Single(PluginManifestCatalog.Read(root, 1, default, plugins.Sources(root, 1)), entry => entry.Folder == "Test");
        var offered = Offered();
        Assert.False(offered.Installed);

        // A hash other than the one the catalogue offered is refused with
        // plugin_install_source_changed, and nothing is installed.
        var changed = Assert.Throws<ApiException>(() => plugins.Install(root, 1, offered.Folder, new string('0', 64), runtime, default));
        Assert.Equal("plugin_install_source_changed", changed.Code);
        Assert.False(plugins.Install(root, 1, offered.Folder, offered.ManifestHash!, runtime, default).AlreadyInstalled);
        // Installing again reports AlreadyInstalled instead of failing, so installing is
        // repeatable.
        Assert.True(plugins.Install(root, 1, offered.Folder, offered.ManifestHash!, runtime, default).AlreadyInstalled);
        Assert.True(Offered().Installed);
    }

    [Fact]
    public async Task TheColumnTestsPluginGivesItsColumnsAndConfirmsOnlyOneOfThem()
    {
        Assert.True((await host.GetAsync("/api/plugins/availability")).Body.GetProperty("test").GetBoolean());
        var (runtime, root) = (Service<PascalRuntime>(), Service<FormCatalog>().ScriptRoot);
        var loaded = SourcePluginColumns.Load(runtime, root, ColumnPlugin.Test, "", new Dictionary<string, string>(), default);
        // The columns come in the plugin's order, and no message is given while nothing is chosen.
        Assert.Equal(["nazwa", "id"], loaded.First.Select(field => field.Value));
        Assert.Null(loaded.Message);
        Assert.Equal("Wybrano:id", SourcePluginColumns.Load(runtime, root, ColumnPlugin.Test, "", new Dictionary<string, string>(), default, "id").Message);
        // A column the plugin does not confirm is refused with plugin_choice.
        var refused = Assert.Throws<ApiException>(() => SourcePluginColumns.Load(runtime, root, ColumnPlugin.Test, "", new Dictionary<string, string>(), default, "cena"));
        Assert.Equal("plugin_choice", refused.Code);
    }

    [Fact]
    public void TheLocalDataFolderIsUnderTheUsersDataFolderEvenBeforeThatExists()
    {
        // Environment variables are process-wide, so the previous value is put back in finally for
        // the other tests in the process.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var share = Path.Combine(host.Root, "fresh", ".local", "share");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", share);
        // The "fresh" folder is never created; the path must be worked out without it existing.
        try { Assert.Equal(Path.Combine(share, "RalroRen", "logs"), ProductIdentity.LocalPath("logs")); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
