using System.Diagnostics;
using RalroRen.Desktop;

namespace RalroRen.Tests.Desktop;

// A machine-wide installation: each Windows session gets its own web and database ports unless the
// command line names them, and the elevated profile command refuses a malformed call before it
// touches the registry.
public sealed class DesktopMachineInstallationTests
{
    [Fact]
    public void EachSessionGetsItsOwnPortsAndHandsThemToTheWebHost()
    {
        using var process = Process.GetCurrentProcess();
        var offset = process.SessionId % 4096;

        var options = DesktopMachineInstallation.UseSessionPorts(DesktopOptions.Parse([]), []);

        Assert.Equal((41_000 + offset, 35_000 + offset), (options.Port, options.EmbeddedPort));
        Assert.Equal(["--port", $"{41_000 + offset}", "--EmbeddedDatabasePort", $"{35_000 + offset}"], options.WebArguments[^4..]);
    }

    [Fact]
    public void PortsNamedOnTheCommandLineAreKept()
    {
        string[] args = ["--port", "6001", "--embedded-port=3400"];

        var options = DesktopMachineInstallation.UseSessionPorts(DesktopOptions.Parse(args), args);

        Assert.Equal((6001, 3400), (options.Port, options.EmbeddedPort));
        Assert.Equal(["--port", "6001", "--EmbeddedDatabasePort", "3400"], options.WebArguments[^4..]);
    }

    [Fact]
    public void AnOversizedProfileCommandExitsWithTwo() =>
        Assert.Equal(2, DesktopMachineInstallation.ChangeSharedProfile(
            [DesktopMachineInstallation.ProfileCommand, "publish", new string('A', 16 * 1024 + 1)]));
}
