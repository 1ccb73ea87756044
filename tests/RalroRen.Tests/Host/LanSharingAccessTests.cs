using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Sharing;

namespace RalroRen.Tests.Host;

// Joining a shared database over the LAN: the pairing PIN with its lifetime and lockouts, the
// sharing login kept in a file beside the profiles, and what a joined device may call.
public sealed class LanSharingAccessTests : IDisposable
{
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lan-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void ThePinLocksOutAGuessingPeerAndExpires()
    {
        var clock = new Clock();
        var pin = new LanPairingPin(clock);
        pin.Rotate();
        var code = pin.Code!;
        var wrong = code == "000000" ? "000001" : "000000";

        for (var i = 0; i < 5; i++)
            Assert.Equal(LanPinResult.Rejected, pin.Verify(wrong, "10.0.0.2"));
        // Even the right code is refused to the locked-out peer; another peer still gets in.
        Assert.Equal(LanPinResult.Throttled, pin.Verify(code, "10.0.0.2"));
        Assert.Equal(LanPinResult.Accepted, pin.Verify(code, "10.0.0.3"));

        // After five minutes the lockout ends, and so does the code.
        clock.Now = clock.Now.AddMinutes(5);
        Assert.Equal(LanPinResult.Rejected, pin.Verify(code, "10.0.0.2"));
        pin.Rotate();
        Assert.NotEqual(code, pin.Code);
        Assert.Equal(LanPinResult.Accepted, pin.Verify(pin.Code!, "10.0.0.2"));
    }

    private LanSharingLogin Login() => new(new ConfigurationBuilder().AddInMemoryCollection(
        new Dictionary<string, string?> { ["DatabaseProfilesPath"] = Path.Combine(_folder, "profiles.json") }).Build());

    [Fact]
    public async Task TheSharingLoginIsKeptBesideTheProfiles()
    {
        await Login().ConfigureAsync(new LanSharingLoginRequest(true, " Biuro ", "tajne-haslo"));
        Assert.True(File.Exists(Path.Combine(_folder, "profiles.json.sharing-login.json")));

        var login = Login();
        Assert.True(login.Verify("biuro", "tajne-haslo"));
        Assert.False(login.Verify("biuro", "tajne-hasl0"));
        Assert.False(login.Verify("kasa", "tajne-haslo"));

        await login.ConfigureAsync(new LanSharingLoginRequest(false, "Biuro"));
        Assert.False(Login().Enabled);
    }

    [Fact]
    public void ADamagedLoginFileTurnsTheLoginOffWithAWarning()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "profiles.json.sharing-login.json"),
            """{"version":1,"username":"Biuro","salt":"AA==","hash":"AA=="}""");

        var login = Login();
        Assert.False(login.Enabled);
        Assert.NotNull(login.Warning);
        Assert.False(login.Verify("Biuro", "tajne-haslo"));
    }

    [Theory]
    [InlineData("GET", "/print-preview", true)] // pages outside /api
    [InlineData("GET", "/api/desktop", true)]
    [InlineData("POST", "/api/desktop", false)] // the desktop only to read
    [InlineData("POST", "/api/license", false)] // the licence only to read
    [InlineData("POST", "/api/sharing/connect", true)]
    [InlineData("POST", "/api/forms/04_faktury/dk_faktury/records", true)] // everything under a listed part
    [InlineData("GET", "/api/status/more", false)] // a whole-path entry admits nothing under it
    [InlineData("POST", "/api/backup/run", false)] // the host's own tools
    public void AJoinedDeviceReachesOnlyTheSharedParts(string method, string path, bool allowed) =>
        Assert.Equal(allowed, LanSharingService.AllowsRemote(new PathString(path), method));
}
