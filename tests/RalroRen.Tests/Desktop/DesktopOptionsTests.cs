using RalroRen.Desktop;

namespace RalroRen.Tests.Desktop;

// The desktop's command line: the shell's own options are read, the rest goes to the web host, and
// the ports always follow, so the host listens where the window navigates.
public sealed class DesktopOptionsTests
{
    [Fact]
    public void ReadsTheShellOptionsAndHandsTheRestToTheWebHost()
    {
        // Both "--name value" and "--name=value" are accepted.
        var options = DesktopOptions.Parse(
            ["--port", "6001", "--embedded-port=3400", "--program", "7", "--self-test", "--frameless", "--ErrorDirectory", "errors", "--Mode=x"]);

        Assert.Equal((6001, 3400, 7), (options.Port, options.EmbeddedPort, options.ShortcutProgramId));
        Assert.True(options.SelfTest && options.Frameless && options.EmbeddedEnabled);
        // Giving an embedded port moves off the default embedded target.
        Assert.False(options.UseDefaultEmbeddedTarget);
        // Unknown options pass through in order, then both ports are appended as --port and
        // --EmbeddedDatabasePort.
        Assert.Equal(
            new[] { "--ErrorDirectory", "errors", "--Mode=x", "--port", "6001", "--EmbeddedDatabasePort", "3400" },
            options.WebArguments);
    }

    [Fact]
    public void WithoutArgumentsUsesTheDefaultPortsAndTheDefaultEmbeddedTarget()
    {
        var options = DesktopOptions.Parse([]);

        Assert.Equal((DesktopOptions.DefaultPort, DesktopOptions.DefaultEmbeddedPort), (options.Port, options.EmbeddedPort));
        Assert.True(options.UseDefaultEmbeddedTarget && options.EmbeddedEnabled);
        Assert.Null(options.ShortcutProgramId);
        Assert.Null(options.EmbeddedDataRoot);
        Assert.False(options.SelfTest);
    }

    [Fact]
    public void AnOwnDataRootLeavesTheDefaultTargetAndNoEmbeddedDatabaseTurnsItOff()
    {
        var root = Path.Combine(Path.GetTempPath(), "mariadb-root");
        var options = DesktopOptions.Parse(["--embedded-data-root", root, "--no-embedded-database"]);

        // A relative or temp path is stored as a full path.
        Assert.Equal(Path.GetFullPath(root), options.EmbeddedDataRoot);
        Assert.False(options.UseDefaultEmbeddedTarget);
        Assert.False(options.EmbeddedEnabled);
    }

    [Theory]
    [InlineData("--port", "0")]
    [InlineData("--port", "70000")]
    [InlineData("--embedded-port", "port")]
    [InlineData("--program", "-3")]
    public void RefusesAnInvalidValue(string option, string value) =>
        Assert.Throws<ArgumentException>(() => DesktopOptions.Parse([option, value]));

    [Fact]
    public void RefusesAnOptionWithoutItsValue() =>
        Assert.Throws<ArgumentException>(() => DesktopOptions.Parse(["--self-test", "--port"]));
}
