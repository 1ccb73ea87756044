using System.Diagnostics;
using System.Globalization;
using RalroRen.Web;

namespace RalroRen.Desktop;

/// <summary>
/// Starting another copy of the program once this one has exited: an update hands over to the
/// selected version, and a finished update restarts the program. The hand-off runs this program
/// again as "--g5-update-handoff PID PROGRAM ARGUMENTS...", which waits for PID to end and then
/// starts PROGRAM with the arguments.
/// </summary>
internal static class AppUpdateBootstrap
{
    internal const string HandoffCommand = "--g5-update-handoff";

    internal static AppUpdateManager Manager(DesktopOptions options) =>
        new(ProductIdentity.LocalPath("Updates"), AppContext.BaseDirectory, ProductIdentity.DesktopExecutable);

    internal static void LaunchAfterExit(string executable, string[] arguments)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, ProductIdentity.DesktopExecutable))
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        };
        start.ArgumentList.Add(HandoffCommand);
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        start.ArgumentList.Add(executable);
        // A hand-off command among the arguments would start a chain of hand-offs, so it is not
        // passed on.
        foreach (var argument in arguments.SkipWhile(argument => argument == HandoffCommand)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Windows nie uruchomił aktualizacji programu.");
    }

    /// <summary>
    /// Exit codes: 2 for a malformed command, 1 when the waited process outlives two minutes or the
    /// program cannot be started, 0 once it is started.
    /// </summary>
    internal static int Handoff(string[] args)
    {
        if (args.Length < 3 || args[0] != HandoffCommand ||
            !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var processId) ||
            !Path.IsPathFullyQualified(args[2]) || !File.Exists(args[2]))
            return 2;
        try
        {
            using var previous = Process.GetProcessById(processId);
            if (!previous.WaitForExit(TimeSpan.FromMinutes(2))) return 1;
        }
        catch (ArgumentException)
        {
            // The process has already ended.
        }
        var start = new ProcessStartInfo(args[2])
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(args[2])!
        };
        foreach (var argument in args.Skip(3)) start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start);
            return process is null ? 1 : 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return 1;
        }
    }
}
