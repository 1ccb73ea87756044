using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Tests.Navigation;

// The navigation menu and its list definitions are read from each module's XML: a menu's items
// with their table, filter and columns; a menu name given twice leaves neither and is reported; an
// item with an unknown condition stays listed but can't be read.
public sealed class NavigationCatalogTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("navigation-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private NavigationCatalog Catalog(string module, string xml)
    {
        Directory.CreateDirectory(Path.Combine(_root, module));
        File.WriteAllText(Path.Combine(_root, module, "config.xml"), xml);
        // The catalog reads each module folder's config.xml under MergedModulesPath.
        return new NavigationCatalog(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["MergedModulesPath"] = _root }).Build());
    }

    [Fact]
    public void ReadsTheListsOfEachMenuFromTheModuleXml()
    {
        var catalog = Catalog("01_przyklad", """
            <module name="01_przyklad">
              <menu name="menu1" caption="Przykład" position="5">
                <item name="lista" caption="Lista">
                  <query table="dk_przyklad" where="nazwa LIKE 'A%'" />
                  <field name="dk_przyklad.nazwa" caption="Nazwa" />
                  <field name="id" caption="Id" visible="false" />
                  <field name="suma" caption="Suma" sql="1+1" />
                </item>
                <item name="inna" caption="Inna" ifnieznany="1"><query table="dk_przyklad" /></item>
              </menu>
              <menu name="menu2" caption="A" /><menu name="menu2" caption="B" />
            </module>
            """);
        // menu2 is defined twice and is dropped entirely, leaving one menu. Its two items include
        // the unsupported one.
        var menu = Assert.Single(catalog.Menus());
        Assert.Equal(("menu1", 5, 2), (menu.Name, menu.Position, menu.Items.Count));
        var list = catalog.Get("01_przyklad", "menu1", "lista");
        Assert.Equal(("dk_przyklad", true, "nazwa LIKE 'A%'"), (list.Table, list.Supported, list.Where));
        // The table prefix is stripped from dk_przyklad.nazwa, and a field computed by sql has no
        // physical column. visible defaults to true.
        Assert.Equal([("nazwa", true), ("id", false), (null, true)], list.Fields.Select(f => (f.PhysicalColumn, f.Visible)));
        // The unknown attribute ifnieznany keeps the item in the menu but marks it unsupported.
        Assert.False(catalog.Get("01_przyklad", "menu1", "inna").Supported);
        // The duplicate menu yields exactly one diagnostic.
        Assert.Equal("navigation_menu_ambiguous", Assert.Single(catalog.Diagnostics()).Code);
        // Asking for the dropped menu behaves like a menu that never existed: 404
        // navigation_menu_missing.
        var error = Assert.Throws<ApiException>(() => catalog.Get("01_przyklad", "menu2", "lista"));
        Assert.Equal((404, "navigation_menu_missing"), (error.StatusCode, error.Code));
    }
}
