using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Database;

// The saved database profiles of this computer (profiles.json) and the passwords remembered
// beside them: a profile saved with its password opens later without typing it; a delete hides
// profiles until a restore; the list file is checked as it is read.
public sealed class DatabaseProfilesTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"profiles-{Guid.NewGuid():N}");
    private readonly IConfiguration _configuration;

    public DatabaseProfilesTests()
    {
        Directory.CreateDirectory(_root);
        _configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DatabaseProfilesPath"] = Path.Combine(_root, "profiles.json"),
            // The remembered passwords' folder is not made yet, as on a fresh account: the store makes it.
            ["RememberedCredentialsPath"] = Path.Combine(_root, "local", "credentials.dat")
        }).Build();
    }

    public void Dispose() => Directory.Delete(_root, true);

    private static DatabaseProfileRequest Office(string host = " DB.local ") =>
        new(" Biuro ", "MariaDB", host, 3306, "firma", "ksiegowa", "required");

    // Saving without VerifyPassword never reaches the server: no session is needed.
    private (DatabaseProfiles Profiles, ConnectionCredentials Credentials) Store()
    {
        var credentials = new ConnectionCredentials(new RememberedCredentials(_configuration));
        return (new DatabaseProfiles(_configuration, null!, credentials), credentials);
    }

    [Fact]
    public async Task ASavedPasswordOpensTheProfileUntilItsTargetMoves()
    {
        var (profiles, credentials) = Store();
        var saved = await profiles.SaveWithPasswordAsync(new DatabaseProfileSaveRequest(Office(), Password: "tajne"));

        // The settings come back normalised, and a second store reads them from the file.
        var listed = Assert.Single(await Store().Profiles.GetAsync());
        Assert.Equal(("Biuro", "DB.local", "Required", true), (listed.Caption, listed.Host, listed.SslMode, listed.HasSavedPassword));
        var request = new DbConnectionRequest("db.LOCAL", 3306, "firma", "ksiegowa", "", "Required") { UseSavedPassword = true };
        Assert.Equal("tajne", (await credentials.ResolveAsync(request)).Password);
        // Typing a password while asking for the remembered one is refused.
        Assert.Equal("ambiguous_password", (await Assert.ThrowsAsync<ApiException>(() =>
            credentials.ResolveAsync(request with { Password = "inne" }))).Code);

        var moved = await profiles.UpdateAsync(saved.Id, Office("db2.local"));
        Assert.False(moved.HasSavedPassword);
        Assert.Equal("database_password_missing", (await Assert.ThrowsAsync<ApiException>(() =>
            credentials.ResolveAsync(request with { Host = "db2.local" }))).Code);
    }

    [Fact]
    public async Task HiddenProfilesLeaveTheListUntilRestored()
    {
        var (profiles, _) = Store();
        var first = await profiles.AddAsync(Office());
        var second = await profiles.AddAsync(Office("db2.local"));

        var hidden = await profiles.HideAsync([first.Id, first.Id], id => $"usunięto {id}");
        Assert.Equal(new DatabaseProfileBatchResult(1, $"usunięto {first.Id}"), hidden);
        Assert.Equal([second.Id], (await profiles.GetAsync()).Select(profile => profile.Id));
        // A hidden profile cannot be hidden or opened again, and a new one never takes its id.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => profiles.HideAsync([first.Id], _ => null))).StatusCode);
        Assert.Equal(3, (await profiles.AddAsync(Office("db3.local"))).Id);

        Assert.Equal(1, await profiles.RestoreAsync());
        Assert.Equal([1, 2, 3], (await profiles.GetAsync()).Select(profile => profile.Id));
    }

    [Fact]
    public async Task ACopyWithoutTheListScriptIsNamedAsACopy()
    {
        var (profiles, _) = Store();
        var source = await profiles.AddAsync(Office());
        var runtime = new PascalRuntime(new PascalRuntimeOptions { ModuleRoots = [_root] });

        var copy = await profiles.DuplicateFromSourceAsync(source.Id, runtime, _root);

        Assert.Equal((2, "Biuro (kopia)", "DB.local"), (copy.Id, copy.Caption, copy.Host));
        Assert.NotNull(copy.Notice);
        Assert.Equal(["Biuro", "Biuro (kopia)"], (await profiles.GetAsync()).Select(profile => profile.Caption));
    }

    [Theory]
    [InlineData("", "MariaDB", "db", 3306, "firma", "Preferred", "invalid_caption")]
    [InlineData("Biuro", "MariaDB", "db local", 3306, "firma", "Preferred", "invalid_host")]
    [InlineData("Biuro", "MariaDB", "db", 0, "firma", "Preferred", "invalid_port")]
    [InlineData("Biuro", "MariaDB", "db", 3306, "", "Preferred", "invalid_database")]
    [InlineData("Biuro", "MariaDB", "db", 3306, "firma", "2", "invalid_ssl")]
    public async Task AProfileIsCheckedAsItsConnectionWouldBe(string caption, string protocol, string host, int port,
        string database, string ssl, string code)
    {
        var error = await Assert.ThrowsAsync<ApiException>(() =>
            Store().Profiles.AddAsync(new(caption, protocol, host, port, database, "ksiegowa", ssl)));
        Assert.Equal((400, code), (error.StatusCode, error.Code));
        Assert.False(File.Exists(Path.Combine(_root, "profiles.json")));
    }

    [Fact]
    public async Task ADamagedListFileIsReportedAndKept()
    {
        var path = Path.Combine(_root, "profiles.json");
        await File.WriteAllTextAsync(path, "[{\"id\":1,");

        var error = await Assert.ThrowsAsync<ApiException>(() => Store().Profiles.AddAsync(Office()));

        Assert.Equal((422, "invalid_profile"), (error.StatusCode, error.Code));
        Assert.Equal("[{\"id\":1,", await File.ReadAllTextAsync(path));
    }
}
