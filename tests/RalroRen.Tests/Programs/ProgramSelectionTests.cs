using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;

namespace RalroRen.Tests.Programs;

// Choosing a program: its modules become the module set, and the restrictions of the data folder
// (global, then the program's own) decide what an edition may open.
public sealed class ProgramSelectionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "programs-" + Guid.NewGuid().ToString("N"));
    private readonly IConfiguration _configuration;
    private readonly ProgramSelection _selection;

    public ProgramSelectionTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "data", "2"));
        // Program 1 holds m1,m2 and program 2 holds m2,m3. The modules_global entries join every
        // program, and modules_hiden marks ukryty as hidden.
        File.WriteAllText(Path.Combine(_root, "ai.ini"),
            "[info]\nmodules_global=wspolne,ukryty\nmodules_hiden=ukryty\n[1]\nid=1\ntitle=Biuro\nseries=2024\nmodules=m1,m2\n[2]\nid=2\ntitle=Kasa\nseries=2024\nmodules=m2,m3\n");
        // Global rules: m2 needs pro and dk_magazyn needs business. The file under data/2 relaxes
        // m2 to free for program 2 only.
        File.WriteAllText(Path.Combine(_root, "data", "restrictions.xml"),
            """<restrictions><item type="module" name="m2" license="pro"/><item type="table" name="dk_magazyn" license="business"/></restrictions>""");
        File.WriteAllText(Path.Combine(_root, "data", "2", "restrictions.xml"),
            """<restrictions><item type="module" name="m2" license="free"/></restrictions>""");
        _configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["LegacyProgramIniPath"] = Path.Combine(_root, "ai.ini"),
            ["LegacyProgramDataPath"] = Path.Combine(_root, "data"),
        }).Build();
        _selection = new ProgramSelection(_configuration, new ProgramCatalog(_configuration));
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Only the edition varies between the statuses these tests build.
    /// </summary>
    private static LicenseStatus Registered(int edition) =>
        new("registered", false, true, 1, 2026, 7, 0, null, null, edition, 1, "", null);

    [Fact]
    public void TheChosenProgramScopesModulesAndRestrictions()
    {
        // Nothing is selected yet, so RequireSelected throws.
        Assert.Throws<ApiException>(() => _selection.RequireSelected());
        _selection.Select(1);

        Assert.True(ProgramSelection.ConfiguredModule(_configuration, "m1"));
        Assert.False(_selection.ContainsModule("m3"));
        // m2 needs the professional edition; a hidden global module works but is not shown.
        Assert.False(_selection.AllowsModule("m2", Registered(1)));
        Assert.True(_selection.AllowsModule("m2", Registered(2)));
        Assert.True(_selection.AllowsModule("ukryty", Registered(2)));
        Assert.False(_selection.AllowsModule("ukryty", Registered(2), visibleOnly: true));
        Assert.False(_selection.AllowsTable("dk_magazyn", Registered(2)));
        // A licence that can't be used refuses even a module with no restriction.
        Assert.False(_selection.AllowsModule("m1", Registered(2) with { CanUse = false }));

        // The second program's own file overrides the global rule, and m1 leaves the module set.
        _selection.Select(2);
        Assert.True(_selection.AllowsModule("m2", Registered(1)));
        Assert.False(ProgramSelection.ConfiguredModule(_configuration, "m1"));
        // The program's modules come first, then the global ones, and the hidden ukryty is
        // included.
        Assert.Equal(new[] { "m2", "m3", "wspolne", "ukryty" }, _selection.SchemaModules(Registered(2)));
    }

    [Fact]
    public void AFailedChoiceKeepsTheProgramBefore()
    {
        _selection.Select(1);
        // An unknown id gives 404 and leaves program 1 selected.
        Assert.Equal(404, Assert.Throws<ApiException>(() => _selection.Select(9)).StatusCode);

        // Without the global file, selecting 2 throws instead of treating the rules as empty. The
        // earlier choice and its module set stay in place.
        File.Delete(Path.Combine(_root, "data", "restrictions.xml"));
        Assert.Throws<ProgramCatalogException>(() => _selection.Select(2));
        Assert.Equal(1, _selection.SelectedId);
        Assert.True(ProgramSelection.ConfiguredModule(_configuration, "m1"));
    }

    [Fact]
    public void AnEditionsRestrictionsCoverBookmarksVariantsAndLimits()
    {
        var path = Path.Combine(_root, "restrictions.xml");
        File.WriteAllText(path, """
            <restrictions>
              <item type="bookmark" name="sprzedaz:faktury" license="pro"/>
              <item type="change_idname" name="dk_faktury" license="start" from="default" to="prosta"/>
              <item type="tablelimit" name="dk_faktury" license="start" limit="100" interval="month"/>
            </restrictions>
            """);
        // Rules for program 1 are read from the single file named by LegacyRestrictionsPath.
        var restrictions = LegacyRestrictions.ForConfiguration(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["LegacyRestrictionsPath"] = path }).Build(), 1);
        var bookmark = new SourceBookmark(["Sprzedaz"], ["Faktury", "Korekty"]);

        // "sprzedaz:faktury" matches the bookmark with names Sprzedaz and Faktury despite the
        // different case.
        Assert.False(restrictions.AllowsBookmark(bookmark, Registered(1)));
        Assert.True(restrictions.AllowsBookmark(bookmark, Registered(2)));
        // The start rule switches edition 1 from default to prosta. Edition 2 keeps default.
        Assert.Equal(("prosta", "default"), (restrictions.ResolveVariant("dk_faktury", "default", Registered(1)), restrictions.ResolveVariant("dk_faktury", "default", Registered(2))));
        // Table names match regardless of case. The monthly limit of 100 applies to edition 1
        // only.
        Assert.Equal(100, Assert.Single(restrictions.Limits("DK_FAKTURY", Registered(1))).Limit);
        Assert.Empty(restrictions.Limits("dk_faktury", Registered(2)));
    }
}
