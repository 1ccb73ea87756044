using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// Opening a form: the catalog reads a module's config.xml from the merged modules folder into its
// forms and their data fields, and a changed config replaces the forms read before.
public sealed class FormCatalogTests : IDisposable
{
    private const string Module = "01_klienci";
    private readonly string _root = Directory.CreateTempSubdirectory("catalog-").FullName;
    private readonly FormCatalog _catalog;

    /// <summary>
    /// Every test gets its own modules folder, given to the catalog as MergedModulesPath, with an
    /// empty module folder ready for config.xml.
    /// </summary>
    public FormCatalogTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, Module));
        _catalog = new FormCatalog(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["MergedModulesPath"] = _root })
            .Build());
    }

    /// <summary>
    /// The catalog is disposed before the folder it reads is deleted.
    /// </summary>
    public void Dispose()
    {
        _catalog.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Each call overwrites the module's config.xml and wraps the given tables in a module element
    /// named after the folder.
    /// </summary>
    private void WriteConfig(string tables) => File.WriteAllText(Path.Combine(_root, Module, "config.xml"),
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?><module name=\"{Module}\"><tables name=\"t\">{tables}</tables></module>");

    [Fact]
    public void ConfigTablesWithAFormBecomeFormsWithTheirDataFields()
    {
        // Only dk_klienci becomes a form: dk_wirtualna is marked virtual, and dk_slownik has no
        // form element. "info" is a label, "saldo" is calculated by sql, and "NAZWA" repeats
        // "nazwa" in other letter case.
        WriteConfig("""
            <table name="dk_klienci" caption="Klienci" default="status=1;termin=%dzis%">
              <form/>
              <field name="id" type="int"/>
              <field name="nazwa" caption="Nazwa" type="varchar" size="60" required="true"/>
              <panel caption="Adres"><field name="miasto" type="varchar"/></panel>
              <field name="status" type="radio" values="Nowy|Stały[x]"/>
              <field name="termin" type="date"/>
              <field name="saldo" type="double" sql="select 1"/>
              <field name="info" type="label"/>
              <field name="NAZWA" caption="Druga nazwa"/>
            </table>
            <table name="dk_wirtualna" maintable="virtual"><form/></table>
            <table name="dk_slownik" caption="Bez formularza"/>
            """);

        // The whole module yields exactly one form.
        var form = Assert.Single(_catalog.ForModule(Module));

        // With no idname the key is the table name plus ":default".
        Assert.Equal(("dk_klienci:default", "dk_klienci", "Klienci"), (form.Key, form.Table, form.Caption));
        // Calculated (sql) and layout fields hold no data; a repeated name keeps its first definition.
        Assert.Equal(["id", "nazwa", "miasto", "status", "termin"], form.Fields.Select(f => f.Name));
        // The id column is read-only and is not written back by a save.
        var id = form.Fields[0];
        Assert.True(id.ReadOnly);
        Assert.False(id.Persist);
        Assert.True(form.Fields[1].Required);
        // A field inside a panel takes the panel's caption as its section.
        Assert.Equal("Adres", form.Fields[2].Section);
        var status = form.Fields[3];
        // Radio options are numbered from 0 in their listed order, and the marker in "Stały[x]" is
        // not part of the caption. The default "1" matches the table's status=1.
        Assert.Equal("1", status.Default);
        Assert.Equal([new FormOption("0", "Nowy"), new FormOption("1", "Stały")], status.Options);
        // A dynamic default of the table is not taken as a value, and the form says so.
        Assert.Null(form.Fields[4].Default);
        Assert.Contains(form.Warnings, w => w.StartsWith("Dynamiczne wartości domyślne", StringComparison.Ordinal));

        // A table that the catalog does not turn into a form answers 404, not an empty form.
        var missing = Assert.Throws<ApiException>(() => _catalog.Get(Module, "dk_wirtualna:default"));
        Assert.Equal(404, missing.StatusCode);
    }

    [Fact]
    public void AChangedConfigReplacesTheFormsReadBefore()
    {
        WriteConfig("<table name=\"dk_a\"><form/><field name=\"x\"/></table>");
        Assert.Equal("dk_a:default", Assert.Single(_catalog.ForModule(Module)).Key);

        // The idname attribute replaces "default" in the form key.
        WriteConfig("<table name=\"dk_b\" idname=\"krotki\"><form/><field name=\"y\"/></table>");

        Assert.Equal("dk_b:krotki", Assert.Single(_catalog.ForModule(Module)).Key);
        Assert.Equal("y", Assert.Single(_catalog.Get(Module, "dk_b:krotki").Fields).Name);
    }
}
