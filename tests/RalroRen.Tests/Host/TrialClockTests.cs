using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

namespace RalroRen.Tests.Host;

// The trial clock behind every licence check: days left count from the first start, setting the
// clock back or deleting the store gives no day back, a damaged store ends the trial, and a bad
// serial registers nothing.
public sealed class TrialClockTests : IDisposable
{
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "trial-" + Guid.NewGuid().ToString("N"));
    private readonly Clock _clock = new(new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private string Store => Path.Combine(_folder, "license.dat");

    // A fresh service reads the stores again, as after a restart of the program.
    private LicenseService Start() => new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["LicenseStorePath"] = Store,
        ["DebugModeDirectory"] = _folder,
    }).Build(), null!, clock: _clock);

    [Fact]
    public async Task DaysLeftNeverComeBack()
    {
        var start = _clock.Now;
        Assert.Equal(("trial", 7), await Days(Start()));

        _clock.Now = start.AddDays(3);
        var service = Start();
        Assert.Equal(("trial", 4), await Days(service));
        // The clock set back: the last sighting counts.
        _clock.Now = start.AddDays(1);
        Assert.Equal(("trial", 4), await Days(Start()));
        // The store deleted: the trial clock beside it keeps the first start.
        File.Delete(Store);
        Assert.Equal(("trial", 4), await Days(Start()));

        _clock.Now = start.AddDays(8);
        var ended = await Start().StatusAsync();
        Assert.Equal(("trial-expired", 0, true, true), (ended.Mode, ended.DaysRemaining, ended.CanUse, ended.ReadOnly));
    }

    [Fact]
    public async Task ADamagedStoreEndsTheTrial()
    {
        await Start().StatusAsync();
        File.WriteAllBytes(Store, [1, 2, 3]);

        var status = await Start().StatusAsync();
        Assert.Equal(("trial-expired", true), (status.Mode, status.ReadOnly));
    }

    [Fact]
    public async Task ABadSerialRegistersNothing()
    {
        var service = Start();
        var error = await Assert.ThrowsAsync<ApiException>(() => service.RegisterAsync(new RegistrationRequest("ABCD-1234"), default));
        Assert.Equal(422, error.StatusCode);
        Assert.Equal("trial", (await Start().StatusAsync()).Mode);
    }

    private static async Task<(string, int)> Days(LicenseService service)
    {
        var status = await service.StatusAsync();
        return (status.Mode, status.DaysRemaining);
    }
}
