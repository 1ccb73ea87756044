using System.Net;
using System.Net.Http.Json;
using FluentFTP;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using RalroRen.Desktop.Ftp;
using RalroRen.Web.Database;

namespace RalroRen.Tests.Desktop;

// The local FTP installation server: the settings page installs an account over a folder through its
// endpoints, the server runs on loopback and its transfer test writes, reads and removes a file; the
// saved account starts again with the program. A failed change keeps the previous server running,
// and a link leading out of the folder stays hidden from clients.
public sealed class LocalFtpServerTests : IDisposable
{
    private const string Password = "haslo-ftp-1";
    private readonly string _root = Directory.CreateTempSubdirectory("ftp-installation-").FullName;
    /// <summary>
    /// The settings file and the shared folder both live under the temp root.
    /// </summary>
    private string Settings => Path.Combine(_root, "settings", "ftp.json");
    private string Folder => Path.Combine(_root, "files");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The probe's port is released on dispose and then taken by the FTP server.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private async Task<LocalFtpServer> InstalledAsync(int port)
    {
        var server = new LocalFtpServer(Settings, Folder);
        // Each install uses the account "kasa" over the test folder on the given port.
        await server.InstallAsync(new FtpInstallationRequest(Folder, "kasa", Password, port, true), CancellationToken.None);
        return server;
    }

    [Fact]
    public async Task TheSettingsPageInstallsTheServerAndItsTransferTestPasses()
    {
        await using var server = new LocalFtpServer(Settings, Folder);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = _root });
        // Port 0 lets the system choose; app.Urls holds the real address once started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        // The folder resolver here always returns the test folder.
        app.MapFtpInstallation(server, _ => Task.FromResult<string?>(Folder));
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        (await http.PostAsJsonAsync("/api/desktop/ftp-installation",
            new FtpInstallationRequest(Folder, "kasa", Password, FreePort(), true))).EnsureSuccessStatusCode();
        var test = await http.PostAsync("/api/desktop/ftp-installation/test", null);
        var state = await http.GetFromJsonAsync<FtpInstallationState>("/api/desktop/ftp-installation");

        Assert.True((await test.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<FtpTransferTest>())!.Verified);
        Assert.True(state!.Installed && state.Running && state.HasPassword);
        // The transfer test removes the file it wrote, so the folder ends empty.
        Assert.Empty(Directory.GetFiles(Folder));
        await app.StopAsync();
    }

    [Fact]
    public async Task TheSavedAccountStartsAgainWithTheProgramWithoutItsPasswordInPlainText()
    {
        // Install, then dispose to stop the server; the saved settings must not hold the password
        // as written.
        await (await InstalledAsync(FreePort())).DisposeAsync();
        Assert.DoesNotContain(Password, await File.ReadAllTextAsync(Settings));

        await using var next = new LocalFtpServer(Settings, Folder);
        // A new instance reads the saved settings and starts the server again.
        await next.InitializeAsync(CancellationToken.None);

        Assert.True(next.State.Running);
        Assert.True((await next.TestAsync(CancellationToken.None)).Verified);
    }

    [Fact]
    public async Task AChangeToABusyPortIsRefusedAndThePreviousServerKeepsRunning()
    {
        var port = FreePort();
        await using var server = await InstalledAsync(port);
        // This listener keeps its port taken, so the change cannot bind there.
        using var busy = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        busy.Start();

        // An empty password keeps the saved one.
        var error = await Assert.ThrowsAsync<ApiException>(() => server.InstallAsync(
            new FtpInstallationRequest(Folder, "inny", "", ((IPEndPoint)busy.LocalEndpoint).Port, true), CancellationToken.None));

        Assert.Equal(422, error.StatusCode);
        // The refused change keeps the old port and user, and the old server still passes its
        // transfer test.
        Assert.Equal((true, port, "kasa"), (server.State.Running, server.State.Port, server.State.Username));
        Assert.True((await server.TestAsync(CancellationToken.None)).Verified);
    }

    [Fact]
    public async Task ALinkLeadingOutOfTheFolderIsHiddenFromClients()
    {
        var outside = Directory.CreateDirectory(Path.Combine(_root, "outside")).FullName;
        await File.WriteAllTextAsync(Path.Combine(outside, "poza.txt"), "poza");
        Directory.CreateDirectory(Folder);
        await File.WriteAllTextAsync(Path.Combine(Folder, "wlasny.txt"), "wlasny");
        // A symbolic link inside the folder points to a directory outside it.
        Directory.CreateSymbolicLink(Path.Combine(Folder, "link"), outside);
        var port = FreePort();
        await using var server = await InstalledAsync(port);
        using var client = new AsyncFtpClient("127.0.0.1", "kasa", Password, port);
        await client.Connect();

        // Only the real file is listed; the link is hidden and the file behind it unreachable.
        Assert.Equal(["wlasny.txt"], (await client.GetListing("/")).Select(item => item.Name));
        Assert.False(await client.FileExists("/link/poza.txt"));
    }
}
