using System.Text.Json;
using RalroRen.Desktop;

namespace RalroRen.Tests.Desktop;

// The update store: a version selected by the user runs in place of this copy at start, unless it
// is this copy, revoked, or gone from its folder.
public sealed class AppUpdateManagerTests : IDisposable
{
    /// <summary>
    /// A version counts as present only while this file is in its folder.
    /// </summary>
    private const string Program = "RalroRenDesktop.exe";
    /// <summary>
    /// The root holds store.json and versions/&lt;version&gt;/.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("app-updates-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Installed(string version)
    {
        // "Installed" here only means the version folder with an empty program file.
        var directory = Directory.CreateDirectory(Path.Combine(_root, "versions", version)).FullName;
        File.WriteAllText(Path.Combine(directory, Program), "");
        return directory;
    }

    /// <summary>
    /// Size and hash are not checked when a stored selection is read at start, so placeholders are
    /// enough.
    /// </summary>
    private static AppRelease Release(string version) =>
        new(version, "stable", DateTimeOffset.UnixEpoch, version + ".zip", 1, "", "standard", "1", true);

    /// <summary>
    /// 1.0.0 is this running copy and 1.1.0 sits installed beside it. Any schema other than 1 makes
    /// the store foreign.
    /// </summary>
    private async Task<string?> SelectedAsync(string selected, int schema = 1, params AppRevocation[] revoked)
    {
        var current = Installed("1.0.0");
        var store = new AppUpdateStore(schema, 1, "", null, [Release("1.0.0"), Release("1.1.0")], revoked,
            [new(Release("1.0.0"), current, true), new(Release("1.1.0"), Installed("1.1.0"), false)], selected);
        // Web defaults give the camelCase names the manager reads.
        await File.WriteAllTextAsync(Path.Combine(_root, "store.json"), JsonSerializer.Serialize(store, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        using var manager = new AppUpdateManager(_root, current, Program);
        return await manager.SelectedExecutableAsync();
    }

    [Fact]
    public async Task StartsTheSelectedVersionFromItsFolder() =>
        Assert.Equal(Path.Combine(_root, "versions", "1.1.0", Program), await SelectedAsync("1.1.0"));

    [Fact]
    public async Task RunsThisCopyWhenItIsSelectedRevokedOrTheStoreIsForeign()
    {
        // Null means keep this copy: it is itself selected, the selection is revoked, the store's
        // schema differs, or the version is unknown.
        Assert.Null(await SelectedAsync("1.0.0"));
        Assert.Null(await SelectedAsync("1.1.0", 1, new AppRevocation("1.1.0", "błąd")));
        Assert.Null(await SelectedAsync("1.1.0", 2));
        Assert.Null(await SelectedAsync("2.0.0"));
    }

    [Fact]
    public async Task AMissingOrBrokenStoreSelectsNothing()
    {
        // No store.json at all, then one holding broken JSON; both give null, not an exception.
        using var manager = new AppUpdateManager(_root, _root, Program);
        Assert.Null(await manager.SelectedExecutableAsync());
        await File.WriteAllTextAsync(Path.Combine(_root, "store.json"), "{");
        Assert.Null(await manager.SelectedExecutableAsync());
    }

    [Fact]
    public void ABrokenTransferIsAnInterruptionAndOtherFailuresAreNot()
    {
        // Transfer and manifest timeouts get a message as interruptions; bad data is not one and
        // gets null.
        Assert.NotNull(AppUpdateManager.InterruptionMessage(new HttpRequestException()));
        Assert.NotNull(AppUpdateManager.InterruptionMessage(new AppManifestTimeoutException("manifest.json", "read")));
        Assert.Null(AppUpdateManager.InterruptionMessage(new InvalidDataException()));
    }
}

// Downloading a version from the publisher's catalog: the release is checked against the manifest
// and its package description before it is recorded as installed and can be started.
public sealed class AppUpdateCatalogTests : IDisposable
{
    private const string Program = "RalroRenDesktop.exe";
    private readonly string _root = Directory.CreateTempSubdirectory("app-catalog-").FullName;
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    private readonly System.Net.HttpListener _server = new();
    private readonly Uri _catalog;

    public AppUpdateCatalogTests()
    {
        // The probe's port is released on dispose and then taken by the HttpListener.
        var port = FreePort();
        _catalog = new Uri($"http://127.0.0.1:{port}/catalog/");
        _server.Prefixes.Add(_catalog.AbsoluteUri);
        _server.Start();
        // The loop runs until Close makes GetContextAsync throw.
        _ = Task.Run(ServeAsync);
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_root, true);
    }

    private static int FreePort()
    {
        using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            System.Net.HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            // The path after /catalog/ is the file name; unknown names answer 404.
            var name = context.Request.Url!.AbsolutePath["/catalog/".Length..];
            if (_files.TryGetValue(name, out var body)) await context.Response.OutputStream.WriteAsync(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>A release zip holding the program and its package description.</summary>
    private static byte[] Package(string version, byte[] program, byte[]? listed = null)
    {
        using var stream = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            using (var entry = zip.CreateEntry(Program).Open()) entry.Write(program);
            // With listed set, the description's size and hash describe other bytes than the
            // zipped program.
            var described = listed ?? program;
            var package = new AppPackage(1, version, "win-x64", "standard", "1",
                [new AppPackageFile(Program, described.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(described)))]);
            using var description = zip.CreateEntry("package.json").Open();
            JsonSerializer.Serialize(description, package, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        return stream.ToArray();
    }

    private void Publish(params (string Version, byte[] Zip)[] releases)
    {
        foreach (var (version, zip) in releases) _files[version + ".zip"] = zip;
        // The second value orders manifests: a later one carrying 4 counts as older and is
        // refused.
        var manifest = new AppManifest(1, 5, DateTimeOffset.UtcNow,
            releases.Select(r => new AppRelease(r.Version, "stable", DateTimeOffset.UtcNow, r.Version + ".zip", r.Zip.Length,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(r.Zip)), "standard", "1", true)).ToArray(), []);
        _files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    [Fact]
    public async Task ADownloadedVersionIsInstalledAndStartsOnceSelected()
    {
        Publish(("2.0.0", Package("2.0.0", "program"u8.ToArray())));
        // AppContext.BaseDirectory stands as this copy, so 2.0.0 is another version to download.
        using var manager = new AppUpdateManager(_root, AppContext.BaseDirectory, Program, _catalog);

        await manager.RefreshAsync(CancellationToken.None);
        Assert.True(Assert.Single(manager.Versions(false)).CanDownload);
        var stages = new List<string>();
        // Progress stages are collected; the last must be "completed".
        await manager.DownloadAsync("2.0.0", progress => stages.Add(progress.Stage), CancellationToken.None);
        await manager.SelectAsync("2.0.0", CancellationToken.None);

        var view = Assert.Single(manager.Versions(false));
        Assert.True(view.Downloaded && view.CanActivate && !view.CanDownload);
        Assert.Equal("completed", stages[^1]);
        Assert.Equal(Path.Combine(_root, "versions", "2.0.0", Program), await manager.SelectedExecutableAsync());
    }

    [Fact]
    public async Task AFileThatDiffersFromItsDescriptionIsNotInstalled()
    {
        Publish(("2.0.0", Package("2.0.0", "program"u8.ToArray(), listed: "other"u8.ToArray())));
        using var manager = new AppUpdateManager(_root, AppContext.BaseDirectory, Program, _catalog);
        await manager.RefreshAsync(CancellationToken.None);

        await Assert.ThrowsAsync<InvalidDataException>(() => manager.DownloadAsync("2.0.0", _ => { }, CancellationToken.None));

        // A failed check leaves no version folder and nothing marked as downloaded.
        Assert.False(Assert.Single(manager.Versions(false)).Downloaded);
        Assert.False(Directory.Exists(Path.Combine(_root, "versions", "2.0.0")));
    }

    [Fact]
    public async Task AnOlderManifestThanTheStoredOneIsRefused()
    {
        Publish(("2.0.0", Package("2.0.0", "program"u8.ToArray())));
        using var manager = new AppUpdateManager(_root, AppContext.BaseDirectory, Program, _catalog);
        await manager.RefreshAsync(CancellationToken.None);
        var older = new AppManifest(1, 4, DateTimeOffset.UtcNow, [], []);
        _files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(older, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        // The refresh fails, and the previously stored version list is kept.
        await Assert.ThrowsAsync<InvalidDataException>(() => manager.RefreshAsync(CancellationToken.None));
        Assert.Single(manager.Versions(false));
    }
}
