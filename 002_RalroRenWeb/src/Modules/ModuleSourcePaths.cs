/*
 * Turns the configured ModulesPath into a full path, fills module-related configuration keys that
 * are still unset, and registers the result with ModuleXmlIncludes; with no ModulesPath it changes
 * nothing. A relative path is anchored at the nearest ancestor folder holding both
 * Directory.Build.props and a modules folder. That search starts from the content root or current
 * directory, then the application base, and falls back to the start directory.
 */
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Modules;

public static class ModuleSourcePaths
{
    public static void Configure(IConfiguration configuration, string? contentRoot = null)
    {
        var configured = configuration["ModulesPath"];
        if (string.IsNullOrWhiteSpace(configured)) return;
        var start = contentRoot ?? Directory.GetCurrentDirectory();
        if (!Path.IsPathRooted(configured))
        {
            var project = FindProject(start) ?? FindProject(AppContext.BaseDirectory);
            start = project ?? start;
        }
        var modulesPath = Path.GetFullPath(Path.Combine(start, configured));
        foreach (var key in new[] { "MergedModulesPath", "LegacyModulesPath" })
            if (string.IsNullOrWhiteSpace(configuration[key])) configuration[key] = modulesPath;
        configuration["LegacyScriptFallbackPath"] ??= "";
        configuration["LegacyProgramIniPath"] ??= Path.Combine(modulesPath, "ini", "ai.ini");
        configuration["LegacyProgramDataPath"] ??= Path.Combine(modulesPath, "data");
        var programData = configuration["LegacyProgramDataPath"];
        // A relative data path resolves against the project folder, not against the modules path.
        if (!string.IsNullOrWhiteSpace(programData) && !Path.IsPathRooted(programData))
            configuration["LegacyProgramDataPath"] =
                Path.GetFullPath(Path.Combine(FindProject(start) ?? FindProject(AppContext.BaseDirectory) ?? start, programData));
        ModuleXmlIncludes.RegisterRoot(modulesPath);
    }

    private static string? FindProject(string start)
    {
        for (var dir = new DirectoryInfo(Path.GetFullPath(start)); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Directory.Build.props"))
                && Directory.Exists(Path.Combine(dir.FullName, "modules")))
                return dir.FullName;
        return null;
    }
}
