using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using RalroRen.Web.Database;
using RalroRen.Web.Interface;

namespace RalroRen.Tests.Host;

// The interface language and look: languages offered from the modules' lang folders, a module's
// texts mapped from its default wording, overrides first; the shared colours stored in dk_configs.
public sealed class InterfaceLanguageTests : IDisposable
{
    /// <summary>
    /// A minimal host environment rooted in the test folder with empty file providers. Within this
    /// class the name hides System.Environment.
    /// </summary>
    private sealed class Environment(string root) : IWebHostEnvironment
    {
        public string WebRootPath { get; set; } = Path.Combine(root, "wwwroot");
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "RalroRenWeb";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = root;
        public string EnvironmentName { get; set; } = "Production";
    }

    /// <summary>
    /// A folder of its own for each test. xUnit makes a new instance per test and calls Dispose
    /// after it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "languages-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private void Write(string path, string text)
    {
        var full = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    [Fact]
    public void AModuleTranslationMapsItsDefaultWordingAndOverridesWin()
    {
        Write("modules/m1/lang/def/okno.lng", "[okno]\nzapisz=Zapisz\nanuluj=Anuluj\nnowy=Nowy\n");
        // A line starting with ";" is a comment. A quoted value loses its outer quotes, and a
        // doubled quote becomes one.
        Write("modules/m1/lang/en/okno.lng", "; texts\nzapisz=Save\nanuluj=\"Say \"\"no\"\"\"\nnowy=New\n");
        Write("modules/m1/lang/plold/okno.lng", "zapisz=Zapisz stare\n");
        // The override is keyed by the default wording, not by the key in the file, and it wins
        // over the module's "New".
        Write("overrides/m1/lang/en/okno.lng", "Nowy=Add\n");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MergedModulesPath"] = Path.Combine(_root, "modules"),
            ["InterfaceLanguageOverridesPath"] = Path.Combine(_root, "overrides"),
        }).Build();
        var catalog = new LanguageCatalog(configuration, new Environment(_root));

        // The def folder is offered as pl, while plold is not offered at all.
        Assert.Equal(new[] { "pl", "en" }, catalog.Choices().Select(c => c.Code));
        var texts = catalog.Bundle("en").Modules["m1"];
        Assert.Equal(("Save", "Say \"no\"", "Add"), (texts["Zapisz"], texts["Anuluj"], texts["Nowy"]));
        // A language that no module offers is refused with 400.
        Assert.Equal(400, Assert.Throws<ApiException>(() => catalog.Bundle("de")).StatusCode);
    }

    [Theory]
    [InlineData("""{"version":1,"revision":"0123456789abcdef0123456789abcdef","colors":{"accent":"#1769c2","background":"#f6f8fb","surface":"#ffffff","text":"#1f2937","sidebar":"#111c2f","sidebarText":"#d7e0ec"}}""", null)]
    [InlineData("""{"version":1,"revision":"0123456789abcdef0123456789abcdef","colors":{"accent":"#1769c2","background":"#f6f8fb","surface":"#ffffff","text":"#eeeeee","sidebar":"#111c2f","sidebarText":"#d7e0ec"}}""", "interface_global_invalid")] // unreadable text
    [InlineData("""{"version":1,"revision":"0123456789abcdef0123456789abcdef","colors":{"accent":"#1769c2"}}""", "interface_global_invalid")] // colours missing
    [InlineData("""{"version":2,"revision":"0123456789abcdef0123456789abcdef","colors":{"accent":"#1769c2","background":"#f6f8fb","surface":"#ffffff","text":"#1f2937","sidebar":"#111c2f","sidebarText":"#d7e0ec"}}""", "interface_global_invalid")] // another version
    public void TheSharedColoursAreReadOnlyWhenValidAndReadable(string json, string? error)
    {
        if (error is null)
            Assert.Equal("#1f2937", SharedInterfaceValue.Parse(json).Colors.Text);
        else
            Assert.Equal(error, Assert.Throws<ApiException>(() => SharedInterfaceValue.Parse(json)).Code);
    }
}
