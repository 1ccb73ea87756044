using Microsoft.Extensions.Configuration;
using RalroRen.Web.Modules;

namespace RalroRen.Tests.Modules;

// Where the web app finds its modules: the module paths worked out from ModulesPath at the start,
// and the plugin list read from the plugins folders with each manifest's problems.
public sealed class ModuleSourcesTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sources-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Each instance gets its own GUID-named folder, so the recursive delete removes only this
    /// test's files.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    private void Write(string path, string text)
    {
        var full = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    [Fact]
    public void ARelativeModulesPathIsFoundFromTheProjectFolder()
    {
        // Start sits two folders below the root that holds Directory.Build.props, and the expected
        // paths show the relative "modules" and "dane" resolving against that root, not against
        // start.
        Write("Directory.Build.props", "<Project />");
        Directory.CreateDirectory(Path.Combine(_root, "modules"));
        var start = Path.Combine(_root, "002_RalroRenWeb", "bin");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ModulesPath"] = "modules",
            ["LegacyModulesPath"] = Path.Combine(_root, "inne"),
            ["LegacyProgramDataPath"] = "dane",
        }).Build();

        ModuleSourcePaths.Configure(configuration, start);

        var modules = Path.Combine(_root, "modules");
        // An absolute LegacyModulesPath comes back unchanged. The ini path is derived under the
        // merged modules path as ini/ai.ini.
        Assert.Equal(modules, configuration["MergedModulesPath"]);
        Assert.Equal(Path.Combine(_root, "inne"), configuration["LegacyModulesPath"]);
        Assert.Equal(Path.Combine(modules, "ini", "ai.ini"), configuration["LegacyProgramIniPath"]);
        Assert.Equal(Path.Combine(_root, "dane"), configuration["LegacyProgramDataPath"]);
    }

    [Fact]
    public void PluginsAreListedWithTheirProblems()
    {
        Write("plugins/kasa/plugin.xml", """<plugin name="Kasa" version="1.2" author="Biuro"><system src="start.pas"/></plugin>""");
        Write("plugins/kasa/start.pas", "begin end.");
        Write("plugins/raporty/plugin.xml", """<plugin version="2.0"><forms><form><script src="raport.pas"/></form></forms></plugin>""");
        Write("plugins/zla.nazwa/plugin.xml", "<plugin/>");
        Write("7/plugins/sklep/plugin.xml", """<plugin name="Sklep"/>""");
        Write("8/plugins/inny/plugin.xml", """<plugin name="Inny"/>""");

        // This first read only supplies kasa's manifest hash. An installed source has to carry
        // that hash for kasa to count as Installed.
        var first = PluginManifestCatalog.Read(_root, 7, default);
        var installed = new InstalledPluginSource(Path.Combine(_root, "plugins", "kasa"), first[0].ManifestHash!);
        var plugins = PluginManifestCatalog.Read(_root, 7, default, [installed]);

        // zla.nazwa is left out, and 8/plugins is skipped because program 7 is asked for. sklep
        // comes from 7/plugins.
        Assert.Equal(new[] { "kasa", "raporty", "sklep" }, plugins.Select(p => p.Folder));
        Assert.Equal(("Kasa", "1.2", null, true), (plugins[0].Name, plugins[0].Version, plugins[0].Problem, plugins[0].Installed));
        // With no name attribute the folder name stands in. A referenced script that isn't on disk
        // is reported as script_missing:<src>.
        Assert.Equal(("raporty", "script_missing:raport.pas", false), (plugins[1].Name, plugins[1].Problem, plugins[1].Installed));
        // A missing version reads "?", and a plugin found under the program's own folder is
        // flagged ProgramCopy.
        Assert.Equal(("Sklep", "?", true), (plugins[2].Name, plugins[2].Version, plugins[2].ProgramCopy));
    }
}
