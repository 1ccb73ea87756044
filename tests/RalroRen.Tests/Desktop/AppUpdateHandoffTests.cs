using System.Diagnostics;
using System.Globalization;
using RalroRen.Desktop;

namespace RalroRen.Tests.Desktop;

// The update hand-off: "--g5-update-handoff PID PROGRAM ARGUMENTS..." waits for the old copy to end
// and then starts the selected program with the arguments; a malformed command starts nothing.
public sealed class AppUpdateHandoffTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("app-handoff-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task StartsTheProgramOnceTheOldCopyHasEnded()
    {
        using var old = Process.Start("/bin/sleep", "1")!;
        var marker = Path.Combine(_root, "started");

        var code = AppUpdateBootstrap.Handoff([AppUpdateBootstrap.HandoffCommand, old.Id.ToString(CultureInfo.InvariantCulture),
            "/bin/sh", "-c", "echo started > \"$0\"", marker]);

        Assert.Equal(0, code);
        Assert.True(old.HasExited);
        for (var wait = 0; wait < 50 && !File.Exists(marker); wait++) await Task.Delay(100);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void AProgramThatIsNotThereIsNotStarted() =>
        Assert.Equal(2, AppUpdateBootstrap.Handoff([AppUpdateBootstrap.HandoffCommand, "1", Path.Combine(_root, "RalroRenDesktop.exe")]));
}
