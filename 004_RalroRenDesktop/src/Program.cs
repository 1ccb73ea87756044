/*
 * Handles a machine-profile command first, then sets up error logging and exception hooks, parses
 * options and adjusts the embedded database and shortcut ports. A single-instance guard hands a
 * second launch over to the running one. Ordinary launches may hand off to an update executable
 * before any window opens. After DesktopApplicationContext ends, shared resources are disposed,
 * and setup or an update may be started on a zero exit code. With --self-test, errors are logged
 * instead of shown, and a startup failure returns 1.
 */
using System.Globalization;
using RalroRen.Web;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Desktop;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // This command returns before DesktopErrors.Configure, so it runs without the daily
        // exception log.
        if (args.FirstOrDefault() == "--g5-machine-profile")
            return DesktopMachineInstallation.ChangeSharedProfile(args);
        DesktopErrors.Configure(args);
        using var exceptions = DesktopErrors.StartDailyExceptions();
        using var scope = exceptions.Bind("desktop");
        // Under --self-test the error is only logged, so no dialog waits for input. Otherwise it
        // is shown, and logged instead if showing it throws.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            if (eventArgs.ExceptionObject is Exception error)
            {
                if (args.Contains("--self-test", StringComparer.Ordinal))
                {
                    DesktopErrors.Log(error, "desktop_unhandled");
                    return;
                }
                try { DesktopErrors.Show(error, operation: "desktop_unhandled"); }
                catch { DesktopErrors.Log(error, "desktop_unhandled"); }
            }
        };
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
            DesktopErrors.Log(eventArgs.Exception, "desktop_task");
        try
        {
            ApplicationConfiguration.Initialize();
            if (args.FirstOrDefault() == "--g5-update-handoff")
                return AppUpdateBootstrap.Handoff(args);
            var options = DesktopOptions.Parse(args);
            // The port parsed before any session override is kept, so PreserveDefaultPort can
            // compare it with the port chosen afterwards.
            var defaultEmbeddedPort = options.EmbeddedPort;
            var machineClient = DesktopMachineInstallation.MatchesCurrentDirectory();
            if (machineClient)
                options = DesktopMachineInstallation.UseSessionPorts(options, args);
            if (options.UseDefaultEmbeddedTarget)
            {
                var embeddedPort = EmbeddedDatabase.PreserveDefaultPort(
                    ProductIdentity.LocalPath("MariaDB"),
                    defaultEmbeddedPort,
                    options.EmbeddedPort);
                // The web arguments change only when the port differs. Invariant culture keeps the
                // number free of locale formatting.
                if (embeddedPort != options.EmbeddedPort)
                    options = options with
                    {
                        EmbeddedPort = embeddedPort,
                        WebArguments =
                        [
                            .. options.WebArguments,
                            "--EmbeddedDatabasePort",
                            embeddedPort.ToString(CultureInfo.InvariantCulture)
                        ]
                    };
            }
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            using var application = SingleInstance.Create(options.Port, options.ShortcutProgramId);
            // A second launch only activates the running instance. Under self-test it returns 1,
            // so finding another instance counts as a failed test.
            if (!application.IsPrimary)
            {
                application.ActivatePrimary();
                return options.SelfTest ? 1 : 0;
            }
            // Update selection runs only for ordinary launches: not self-test, not a machine
            // client and not a shortcut. A selected executable is launched with the same arguments
            // after this process exits.
            if (!options.SelfTest && !machineClient && options.ShortcutProgramId is null)
            {
                using var updater = AppUpdateBootstrap.Manager(options);
                var selected = updater.SelectedExecutableAsync().GetAwaiter().GetResult();
                if (selected is not null)
                {
                    AppUpdateBootstrap.LaunchAfterExit(selected, args);
                    return 0;
                }
            }
            // A shortcut launch gets a derived port only when the user gave neither "--port" nor
            // "--port=…".
            if (options.ShortcutProgramId is { } program &&
                !args.Any(arg => arg == "--port" || arg.StartsWith("--port=", StringComparison.Ordinal)))
            {
                var shortcutPort = ShortcutPort(program);
                options = options with
                {
                    Port = shortcutPort,
                    WebArguments =
                    [
                        .. options.WebArguments,
                        "--port",
                        shortcutPort.ToString(CultureInfo.InvariantCulture)
                    ]
                };
            }
            using var windows = new DesktopApplicationContext(options, application, machineClient);
            Application.ThreadException += (_, error) => windows.ReportThreadError(error.Exception);
            try { Application.Run(windows); }
            finally
            {
                // Runs in finally so the shared state is disposed even if Run throws. Task.Run
                // moves the async disposal onto a thread pool thread, so it does not depend on the
                // UI message loop that has just ended.
                Task.Run(async () => await windows.Shared.DisposeAsync()).GetAwaiter().GetResult();
            }
            // Setup is checked before update, and each requires a zero exit code. The
            // single-instance handle is released before setup launches.
            if (windows.SetupAfterClose is { } setup && windows.ExitCode == 0)
            {
                application.Dispose();
                setup.Launch(machineClient, windows.InstallerProgramId);
            }
            else if (windows.UpdateExecutable is { } executable &&
                     windows.UpdateArguments is { } arguments && windows.ExitCode == 0)
            {
                AppUpdateBootstrap.LaunchAfterExit(executable, arguments);
            }
            return windows.ExitCode;
        }
        catch (Exception error)
        {
            if (args.Contains("--self-test", StringComparer.Ordinal))
                DesktopErrors.Log(error, "desktop_startup");
            else
                DesktopErrors.Show(error, operation: "desktop_startup");
            return 1;
        }
    }

    /// <summary>Resolve a shortcut program to its fixed loopback port; fall back to a free port only if that port is busy or denied.</summary>
    private static int ShortcutPort(int program)
    {
        // The port is a pure function of the id: 7 and 6007 both map to 42007. A negative id keeps
        // its sign under %, so −1 gives 41999. The probe listener is released as the using block
        // ends; socket errors other than denied or in-use propagate.
        var port = 42000 + program % 6000;
        using (var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port))
        {
            try
            {
                listener.Start();
                return port;
            }
            catch (System.Net.Sockets.SocketException exception) when (
                exception.SocketErrorCode is System.Net.Sockets.SocketError.AccessDenied or
                    System.Net.Sockets.SocketError.AddressAlreadyInUse)
            {
            }
        }
        // Port 0 lets the operating system pick a free loopback port, which is read back from the
        // bound endpoint.
        using var fallback = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        fallback.Start();
        return ((System.Net.IPEndPoint)fallback.LocalEndpoint).Port;
    }
}
