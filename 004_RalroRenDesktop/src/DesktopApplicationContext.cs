using System.Security.Principal;
using Microsoft.Win32;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Programs;

namespace RalroRen.Desktop;

/// <summary>
/// The message loop's owner: it opens the primary window, adds database windows, brings the
/// primary window forward when a second copy starts, and ends the loop when the last window has
/// closed. What the windows share lives in Shared; what must run after the loop (setup or an update)
/// is left in SetupAfterClose and UpdateExecutable.
/// </summary>
internal sealed class DesktopApplicationContext : ApplicationContext
{
    private readonly List<DesktopWindow> _windows = [];
    private readonly HashSet<DesktopWindow> _serviceChanges = [];
    private readonly SingleInstance _instance;
    private readonly DesktopOptions _options;
    private DesktopWindow? _primary;

    internal DesktopApplicationContext(DesktopOptions options, SingleInstance instance, bool machineClient)
    {
        _options = options;
        _instance = instance;
        MachineInstall = machineClient;
        InstallerProgramId = ReadInstallerProgram(machineClient);
        // Only a copy registered for the current user can switch versions itself; a machine-wide or
        // unregistered copy is updated by the setup program.
        SetupUpdateRequired = !DesktopMachineInstallation.HasCurrentUserRegistration();
        // On a machine-wide installation only a Windows administrator manages the program
        // assignment; a per-user installation belongs to its user.
        ProgramAssignment = new DesktopProgramAssignment(
            InstallerProgramId, () => !machineClient || IsAdministrator(), null, options.ShortcutProgramId);
        UsageStatistics = options.SelfTest ? null : new DesktopUsageStatistics(machineClient);
        _primary = Add(options, null, null, true);
        _instance.Listen(() => _primary?.RequestActivation());
    }

    internal DesktopSharedServices Shared { get; } = new();
    internal DesktopProgramAssignment ProgramAssignment { get; }
    internal DesktopUsageStatistics? UsageStatistics { get; }
    internal bool MachineInstall { get; }
    internal bool SetupUpdateRequired { get; }
    internal int? InstallerProgramId { get; }
    internal int WindowCount => _windows.Count;
    /// <summary>0 when every window closed cleanly, else the first failing window's code.</summary>
    internal int ExitCode { get; private set; }
    /// <summary>A downloaded setup program to start once the windows are gone.</summary>
    internal AppSetupDownload? SetupAfterClose { get; set; }
    internal string? UpdateExecutable { get; set; }
    internal string[]? UpdateArguments { get; set; }

    /// <summary>
    /// Opens a window on the UI thread. The primary window starts the private database; the others
    /// open a profile in a host of their own.
    /// </summary>
    internal DesktopWindow Add(DesktopOptions options, DatabaseProfile? profile, int? program, bool primary)
    {
        var window = new DesktopWindow(options, this, profile, program, primary);
        _windows.Add(window);
        window.FormClosed += (_, _) => Closed(window);
        window.Show();
        return window;
    }

    internal void BeginDatabaseServiceChange(DesktopWindow window) => _serviceChanges.Add(window);

    internal void EndDatabaseServiceChange(DesktopWindow window) => _serviceChanges.Remove(window);

    /// <summary>
    /// A screenshot window opens only while no window is stopping or starting the private database.
    /// </summary>
    internal bool OpenWhenAllowed() => _serviceChanges.Count == 0 && _windows.Count > 0;

    /// <summary>
    /// An error left unhandled on the UI thread is shown (logged only under --self-test); the
    /// windows stay open.
    /// </summary>
    internal void ReportThreadError(Exception error)
    {
        if (_options.SelfTest)
        {
            DesktopErrors.Log(error, "desktop_thread");
            return;
        }
        try { DesktopErrors.Show(error, _primary is { IsDisposed: false } owner ? owner : null, "desktop_thread"); }
        catch { DesktopErrors.Log(error, "desktop_thread"); }
    }

    private void Closed(DesktopWindow window)
    {
        _windows.Remove(window);
        _serviceChanges.Remove(window);
        if (ExitCode == 0) ExitCode = window.ExitCode;
        if (window == _primary) _primary = _windows.FirstOrDefault();
        if (_windows.Count == 0)
        {
            _instance.StopListening();
            ExitThread();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) UsageStatistics?.Dispose();
        base.Dispose(disposing);
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The program chosen in setup, kept as "Program" under the product key.</summary>
    private static int? ReadInstallerProgram(bool machineInstall)
    {
        try
        {
            using var key = (machineInstall ? Registry.LocalMachine : Registry.CurrentUser)
                .OpenSubKey(DesktopMachineInstallation.ProductKey);
            return key?.GetValue("Program") is int program && program > 0 ? program : null;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
