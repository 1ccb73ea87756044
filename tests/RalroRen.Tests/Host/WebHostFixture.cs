using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using RalroRen.Web;

namespace RalroRen.Tests.Host;

// The web app as src/Program.cs starts it (WebHostFactory.Create on a loopback port), over the
// example module tree packed by 003_Modules and a private MariaDB of scripts/mariadb, with the
// outside web services at the stand-in of stubs/OutsideServices; every folder the program writes
// or reads is under one temp folder. Shared by the "web host" tests.
public class WebHostFixture : IAsyncLifetime
{
    public const string User = "ralroren", Password = "ralroren";
    private static readonly string[] Environment = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    private readonly Dictionary<string, string?> _environment = new();
    private readonly string? _module;
    private readonly string[] _arguments;
    private WebApplication? _app;
    private Process? _stub;

    public WebHostFixture() : this(null) { }

    // A host over a copy of the example tree with one more module folder (added to the program's
    // modules), started with more arguments.
    protected WebHostFixture(string? module, params string[] arguments) => (_module, _arguments) = (module, arguments);

    public string Root { get; } = Directory.CreateTempSubdirectory("webhost-").FullName;
    public string Data => Path.Combine(Root, "data");
    public string Package => Path.Combine(Root, "package");
    public int MariaDbPort { get; private set; }
    public HttpClient Client { get; private set; } = null!;
    // The stand-in of the outside web services, on its own loopback port.
    public string StubUrl { get; private set; } = "";
    public HttpClient Stub { get; private set; } = null!;
    // The running host's services: the tests of jobs behind developer mode call the service that
    // the endpoint calls.
    public IServiceProvider Services => _app!.Services;

    public static string Repository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "RalroRen.sln"))) directory = directory.Parent;
        return directory.FullName;
    }

    private static string Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(' ', args)}: {output.Result}{error}");
        return output.Result.Trim();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        var repository = Repository();
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        var modules = Path.Combine(repository, "examples", "modules");
        if (_module is not null)
        {
            Run("cp", "-r", modules, modules = Path.Combine(Root, "modules"));
            Run("cp", "-r", _module, modules);
            var ini = Path.Combine(modules, "ai.ini");
            File.WriteAllText(ini, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(ini), "^modules=.*$",
                "$0," + Path.GetFileName(_module), System.Text.RegularExpressions.RegexOptions.Multiline));
        }
        Run("dotnet", Path.Combine(repository, "003_Modules", "bin", configuration, "net10.0", "Modules.dll"),
            "--ai", Path.Combine(modules, "ai.ini"), "--modules", modules, "--output", Package);
        MariaDbPort = int.Parse(Run(Path.Combine(repository, "scripts", "mariadb"), "start", Path.Combine(Root, "mariadb")));
        var stub = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        stub.ArgumentList.Add(Path.Combine(repository, "stubs", "OutsideServices", "outside_services.py"));
        _stub = Process.Start(stub)!;
        var s = StubUrl = $"http://127.0.0.1:{await _stub.StandardOutput.ReadLineAsync()}";
        Stub = new HttpClient { BaseAddress = new Uri(s) };

        foreach (var name in Environment)
        {
            _environment[name] = System.Environment.GetEnvironmentVariable(name);
            System.Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Root, name.ToLowerInvariant())).FullName);
        }
        string In(string name) => Path.Combine(Data, name);
        Directory.CreateDirectory(Data);
        var port = FreePort();
        _app = WebHostFactory.Create(
        [
            $"--Port={port}", $"--LocalSettingsPath={In("preferences.json")}", $"--DatabaseProfilesPath={In("profiles.json")}",
            $"--LicenseStorePath={In("license.dat")}", $"--RememberedCredentialsPath={In("credentials.dat")}",
            $"--ErrorDirectory={In("errors")}", $"--SlowLogDirectory={In("slowlogs")}", $"--PerformanceDirectory={In("slowlogs")}",
            $"--DeveloperLogDirectory={In("logs")}", $"--LegacyDocumentsPath={In("documents")}", $"--LegacyCommonDataPath={In("common")}",
            $"--WorkspaceSettingsPath={In("workspace.json")}", $"--FormDataTemplatesPath={In("templates.json")}",
            $"--DatabaseBackupDirectory={In("backups")}", $"--AutomaticDatabaseBackupDirectory={In("auto-backups")}",
            $"--SourceDatabaseDirectory={In("MariaDB")}", $"--SourceTempDirectory={In("tmp")}", $"--CsvTempDirectory={In("csv")}",
            $"--LanShareStatePath={In("lan")}", $"--SourceThumbnailFilesPath={In("thumbnails")}", $"--DebugModeDirectory={In("debug")}",
            $"--MergedModulesPath={Path.Combine(Package, "source")}", $"--ModulesManifestPath={Path.Combine(Package, "manifest.json")}",
            $"--LegacyProgramIniPath={Path.Combine(modules, "ai.ini")}", $"--LegacyProgramDataPath={Path.Combine(modules, "data")}",
            $"--LegacyModulesPath={Path.Combine(repository, "examples", "legacy")}",
            // The private MariaDB stands for the program's own local server.
            $"--EmbeddedDatabasePort={MariaDbPort}",
            // The outside web services at the stand-in, as the README's start gives them.
            $"--GoogleAuthorizationEndpoint={s}/o/oauth2/v2/auth", $"--GoogleTokenEndpoint={s}/token",
            $"--GoogleUserInfoEndpoint={s}/v1/userinfo", $"--GoogleCalendarEndpoint={s}/calendar/v3/", $"--GooglePeopleEndpoint={s}/v1/",
            $"--Assistant:LocalOllamaUrl={s}", $"--Assistant:OpenAiUrl={s}", $"--NbpApiEndpoint={s}/api/", $"--InterestRatesEndpoint={s}/odsetki.xml",
            $"--VatStatusEndpoint={s}/vat/", $"--VatCheckEndpoint={s}/", $"--ViesEndpoint={s}/taxation_customs/vies/services/checkVatService",
            $"--CeidgEndpoint={s}/ceidg/index.php", $"--CepikEndpoint={s}/cepik/index.php", $"--ErrorSubmission:Endpoint={s}/api/desktop/errors.php",
            $"--DeveloperLogEndpoint={s}/api/desktop/logs.php", $"--LegacySmsSendEndpoint={s}/smsmaxapi/smsmaxapi.php",
            $"--LegacySmsCreditsEndpoint={s}/smsmaxapi/smsmaxapi.php", .. _arguments,
        ], Root);
        await _app.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public async Task DisposeAsync()
    {
        Client?.Dispose();
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
        foreach (var (name, value) in _environment) System.Environment.SetEnvironmentVariable(name, value);
        _stub?.Kill();
        Stub?.Dispose();
        Run(Path.Combine(Repository(), "scripts", "mariadb"), "stop", Path.Combine(Root, "mariadb"));
        Directory.Delete(Root, true);
    }

    // The program of the example selected, a new database created on the private MariaDB, saved as a
    // profile, connected with the first run and logged in as its Administrator; returns the
    // database's name and the connection id of the login.
    public async Task<(string Database, string ConnectionId)> LoginAsync()
    {
        var database = "g5_" + Guid.NewGuid().ToString("N")[..12];
        Require(await PostAsync("/api/databases/create", new { connection = Connection(database), testConfirmation = true }));
        return (database, await ConnectAsync(database, MariaDbPort, true));
    }

    // The program of the example selected, a database saved as a profile, connected with the first
    // run or without it and logged in as its Administrator; returns the connection id of the login.
    public async Task<string> ConnectAsync(string database, int port, bool initialize)
    {
        Require(await PostAsync("/api/programs/1"));
        var profile = Require(await PostAsync("/api/profiles", new
        {
            caption = database, protocol = "MariaDB", host = "127.0.0.1", port, database, username = User,
        }));
        Require(await PostAsync($"/api/profiles/{profile.GetProperty("id").GetInt32()}/connect",
            new { password = Password, initializeEmptyDatabase = initialize }));
        var connectionId = (await GetAsync("/api/login/options")).Body.GetProperty("connectionId").GetString()!;
        Require(await PostAsync("/api/login", new { userId = "1", password = "", branchId = "", connectionId }));
        return connectionId;
    }

    public object Connection(string database) =>
        new { host = "127.0.0.1", port = MariaDbPort, database, username = User, password = Password };

    public static JsonElement Require((HttpStatusCode Status, JsonElement Body) answer) =>
        (int)answer.Status is >= 200 and < 300 ? answer.Body : throw new InvalidOperationException($"{answer.Status}: {answer.Body}");

    // Posts a JSON body and returns the status with the answer's JSON (null when it has none).
    public async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string path, object? body = null)
    {
        using var response = await Client.PostAsJsonAsync(path, body ?? new { });
        return (response.StatusCode, await ReadAsync(response));
    }

    // Sends to the stand-in as the provider's own clients would (a rate table published, a model
    // pulled), or reads what its receivers took (GET /_log).
    public async Task<JsonElement> StubAsync(string path, object? body = null)
    {
        using var response = body is null ? await Stub.GetAsync(path) : await Stub.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> GetAsync(string path)
    {
        using var response = await Client.GetAsync(path);
        return (response.StatusCode, await ReadAsync(response));
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        if (text.Length == 0) return default;
        try { return JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return JsonSerializer.SerializeToElement(text); }
    }
}

[CollectionDefinition("web host")]
public sealed class WebHostCollection : ICollectionFixture<WebHostFixture>;
