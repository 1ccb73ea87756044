/*
 * Holds process-wide error settings and uses them to record exceptions to a journal and show the
 * desktop error dialog. Configure should run first. Until it does, the journal is built from empty
 * configuration and debug mode is off. Configure reads appsettings.json and environment variables,
 * lets command-line flags override the two directory keys, and then rebuilds the journal and debug
 * flag from only those keys. Show records the error before displaying it, and CreateSender
 * assembles a submission service from the stored configuration with program selection forced off.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using RalroRen.Web;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Desktop;

internal static class DesktopErrors
{
    private static ErrorJournal _journal = new(new ConfigurationBuilder().Build(), null);
    private static IConfiguration _configuration = new ConfigurationBuilder().Build();
    private static bool _debugMode;

    internal static void Configure(string[] args)
    {
        try
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
            // Stored before the directory parsing, so CreateSender sees the file and environment
            // values even if a later step throws.
            _configuration = configuration;
            var directory = configuration["ErrorDirectory"];
            var debugDirectory = configuration["DebugModeDirectory"];
            // Later flags override earlier ones. "--ErrorDirectory=C:\logs" yields "C:\logs" after
            // the 17-character prefix. The two-token form consumes the next argument and is
            // ignored when it is last.
            for (var index = 0; index < args.Length; index++)
                if (args[index].StartsWith("--ErrorDirectory=", StringComparison.OrdinalIgnoreCase))
                    directory = args[index][17..];
                else if (args[index].Equals("--ErrorDirectory", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
                    directory = args[++index];
                else if (args[index].StartsWith("--DebugModeDirectory=", StringComparison.OrdinalIgnoreCase))
                    debugDirectory = args[index][21..];
                else if (args[index].Equals("--DebugModeDirectory", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
                    debugDirectory = args[++index];
            // Only the two directory keys reach the journal and runtime mode; other configuration
            // values are not passed to them.
            var activation = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ErrorDirectory"] = directory,
                ["DebugModeDirectory"] = debugDirectory
            }).Build();
            var runtime = new LegacyRuntimeMode(activation);
            _debugMode = runtime.DebugMode;
            _journal = new(activation, runtime);
        }
        catch (Exception exception)
        {
            // On failure, the failure itself goes to whichever journal existed before, and debug
            // mode keeps its earlier value.
            _journal.RecordException(exception, "desktop", "error_directory_configuration", null, null, null);
        }
    }

    internal static void Show(
        Exception error,
        System.Windows.Forms.IWin32Window? owner = null,
        string operation = "desktop_startup",
        ErrorJournal? journal = null,
        ErrorSubmissionService? sender = null)
    {
        var receipt = Record(error, operation, journal);
        var message = "Wystąpił błąd aplikacji. Spróbuj ponownie lub skontaktuj się z administratorem.";
        // Debug mode appends the exception type and up to 20 stack frames; otherwise only the
        // generic text is shown.
        if (_debugMode) message += Environment.NewLine + Environment.NewLine + Diagnostic(error);
        using var dialog = new DesktopErrorDialog(message, receipt, journal ?? _journal, sender);
        dialog.ShowDialog(owner);
    }

    internal static void Log(Exception error, string operation = "desktop_startup") => Record(error, operation);

    /// <summary>
    /// Reads the directory from the current journal, so calling this before Configure uses the
    /// default journal's path.
    /// </summary>
    internal static DailyExceptionLog StartDailyExceptions() => DailyExceptionLog.Start(_journal.DirectoryPath, true, null, 4096);

    internal static ErrorReceipt Record(
        Exception error,
        string operation,
        ErrorJournal? journal = null) =>
        (journal ?? _journal).RecordException(
            error,
            "desktop",
            operation,
            null,
            error is HttpRequestException { StatusCode: { } status } ? (int)status : null,
            null);

    internal static ErrorSubmissionService CreateSender(ErrorJournal journal)
    {
        // Later sources win, so the in-memory entry forces ProgramSelectionEnabled to "false" over
        // any configured value.
        var configuration = new ConfigurationBuilder()
            .AddConfiguration(_configuration)
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ProgramSelectionEnabled"] = "false" })
            .Build();
        var catalog = new RalroRen.Web.Programs.ProgramCatalog(configuration);
        var selection = new RalroRen.Web.Programs.ProgramSelection(configuration, catalog);
        var legacy = new RalroRen.Web.Database.LegacyDatabaseProfiles(configuration);
        var license = new RalroRen.Web.Licensing.LicenseService(
            configuration,
            new RalroRen.Web.Licensing.LegacyLicenseImport(legacy, configuration),
            null,
            selection);
        // The caller owns the returned service; the error dialog disposes the one it creates.
        return new(journal, configuration, selection, null, license);
    }

    private static string Diagnostic(Exception error) =>
        error.GetType().FullName + Environment.NewLine + string.Join(Environment.NewLine,
            (new StackTrace(error).GetFrames() ?? [])
            .Take(20)
            .Select(static frame => frame.GetMethod())
            .Where(static method => method is not null)
            .Select(method => method!.DeclaringType?.FullName + "." + method.Name));
}
