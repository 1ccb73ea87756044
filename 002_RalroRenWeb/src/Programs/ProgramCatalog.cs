using RalroRen.Web.Database;

namespace RalroRen.Web.Programs;

/// <summary>
/// Where a program resource was looked for and what the installation must supply, for the message
/// of a ProgramCatalogException.
/// </summary>
public sealed record ProgramCatalogIssue(string Setting, string Path, bool Exists,
    IReadOnlyList<string> Candidates, string Hint, int Product);

/// <summary>
/// The program catalogue or one of its resources (ai.ini, restrictions, data files) is missing or
/// invalid: an IOException, as a file that cannot be read.
/// </summary>
public sealed class ProgramCatalogException(string message, ProgramCatalogIssue? issue = null)
    : IOException(message)
{
    public ProgramCatalogIssue? Issue { get; } = issue;
}

/// <summary>
/// The programs of the installation, read from ai.ini (LegacyProgramIniPath): each program's
/// modules, and the modules that [info] makes global or hidden for all of them. The file is read
/// again when it changes; a file that cannot be read leaves no programs and says why in
/// Diagnostics.
/// </summary>
public sealed class ProgramCatalog(IConfiguration configuration)
{
    private readonly object _gate = new();
    private (string Path, DateTime Written, ProgramIni? Ini, string[] Diagnostics)? _loaded;

    /// <summary>
    /// Program selection is on (ProgramSelectionEnabled, true by default) and an ai.ini path is
    /// configured.
    /// </summary>
    public bool Enabled => configuration.GetValue("ProgramSelectionEnabled", true)
        && !string.IsNullOrWhiteSpace(configuration["LegacyProgramIniPath"]);

    public IReadOnlyList<LegacyProgram> Programs =>
        Load().Ini?.Programs.Values.OrderBy(program => program.Id).ToArray() ?? [];

    public IReadOnlyList<string> Diagnostics => Load().Diagnostics;

    /// <summary>The modules that [info] modules_global gives every program.</summary>
    public IReadOnlyList<string> GlobalModules => Load().Ini?.GlobalModules ?? [];

    public LegacyProgram Get(int id) =>
        Enabled && Load().Ini is { } ini && ini.Programs.TryGetValue(id, out var program)
            ? program
            : throw new ApiException(404, "program_not_found", "Nie znaleziono wybranego programu w katalogu programów.");

    public ProgramChoice Choice(LegacyProgram program) =>
        new(program.Id, program.Name, program.Title, program.Series, "", ModuleNames(program).Count);

    /// <summary>
    /// A program's own global list replaces the one of [info]; an empty one given by the program
    /// stays empty.
    /// </summary>
    public IReadOnlyList<string> GlobalModulesFor(LegacyProgram program) =>
        program.GlobalModules ?? GlobalModules;

    public IReadOnlyList<string> HiddenModulesFor(LegacyProgram program) =>
        program.HiddenModules ?? Load().Ini?.HiddenModules ?? [];

    /// <summary>The program's modules followed by its global ones, each name once.</summary>
    public IReadOnlyList<string> ModuleNames(LegacyProgram program) =>
        program.Modules.Concat(GlobalModulesFor(program)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private (string Path, DateTime Written, ProgramIni? Ini, string[] Diagnostics) Load()
    {
        var path = configuration["LegacyProgramIniPath"];
        if (string.IsNullOrWhiteSpace(path))
            return ("", default, null, []);
        path = Path.GetFullPath(path);
        var written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default;
        lock (_gate)
        {
            if (_loaded is { } loaded && loaded.Path == path && loaded.Written == written)
                return loaded;
            try
            {
                _loaded = (path, written, ProgramIni.Read(path), []);
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                _loaded = (path, written, null, [error.Message]);
            }
            return _loaded.Value;
        }
    }

    /// <summary>The installation's program data folder (LegacyProgramDataPath), or null.</summary>
    public static string? ResolveData(IConfiguration configuration) =>
        configuration["LegacyProgramDataPath"] is { } path && !string.IsNullOrWhiteSpace(path)
            ? Path.GetFullPath(path)
            : null;

    /// <summary>
    /// The full path of a program resource on this machine: device paths and links are refused,
    /// so a resource is always a plain file of the installation.
    /// </summary>
    public static string LocalPath(string path)
    {
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\?\", StringComparison.Ordinal) || full.StartsWith(@"\\.\", StringComparison.Ordinal))
            throw Invalid("Zasób programu musi leżeć na dysku lub w zwykłym udziale sieciowym.");
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw Invalid("Zasób programu nie może być dowiązaniem.");
        }
        return full;
    }

    /// <summary>
    /// The path must lie inside the data folder, and neither the folder nor anything between it
    /// and the path may be a link.
    /// </summary>
    public static void EnsureLocalTree(string root, string path)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(LocalPath(root)) + Path.DirectorySeparatorChar;
        var full = LocalPath(path);
        if (!full.StartsWith(fullRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw Invalid("Zasób programu leży poza katalogiem data.");
    }

    public static ProgramCatalogException Invalid(string message, ProgramCatalogIssue? issue = null) =>
        new(issue is null ? message : $"{message} {issue.Hint}", issue);
}
