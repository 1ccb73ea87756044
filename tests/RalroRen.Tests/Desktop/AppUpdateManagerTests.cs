using System.Text.Json;
using RalroRen.Desktop;

namespace RalroRen.Tests.Desktop;

// The update store: a version selected by the user runs in place of this copy at start, unless it
// is this copy, revoked, or gone from its folder.
public sealed class AppUpdateManagerTests : IDisposable
{
    private const string Program = "RalroRenDesktop.exe";
    private readonly string _root = Directory.CreateTempSubdirectory("app-updates-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Installed(string version)
    {
        var directory = Directory.CreateDirectory(Path.Combine(_root, "versions", version)).FullName;
        File.WriteAllText(Path.Combine(directory, Program), "");
        return directory;
    }

    private static AppRelease Release(string version) =>
        new(version, "stable", DateTimeOffset.UnixEpoch, version + ".zip", 1, "", "standard", "1", true);

    private async Task<string?> SelectedAsync(string selected, int schema = 1, params AppRevocation[] revoked)
    {
        var current = Installed("1.0.0");
        var store = new AppUpdateStore(schema, 1, "", null, [Release("1.0.0"), Release("1.1.0")], revoked,
            [new(Release("1.0.0"), current, true), new(Release("1.1.0"), Installed("1.1.0"), false)], selected);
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
        Assert.Null(await SelectedAsync("1.0.0"));
        Assert.Null(await SelectedAsync("1.1.0", 1, new AppRevocation("1.1.0", "błąd")));
        Assert.Null(await SelectedAsync("1.1.0", 2));
        Assert.Null(await SelectedAsync("2.0.0"));
    }

    [Fact]
    public async Task AMissingOrBrokenStoreSelectsNothing()
    {
        using var manager = new AppUpdateManager(_root, _root, Program);
        Assert.Null(await manager.SelectedExecutableAsync());
        await File.WriteAllTextAsync(Path.Combine(_root, "store.json"), "{");
        Assert.Null(await manager.SelectedExecutableAsync());
    }

    [Fact]
    public void ABrokenTransferIsAnInterruptionAndOtherFailuresAreNot()
    {
        Assert.NotNull(AppUpdateManager.InterruptionMessage(new HttpRequestException()));
        Assert.NotNull(AppUpdateManager.InterruptionMessage(new AppManifestTimeoutException("manifest.json", "read")));
        Assert.Null(AppUpdateManager.InterruptionMessage(new InvalidDataException()));
    }
}
