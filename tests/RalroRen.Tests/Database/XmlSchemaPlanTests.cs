using Microsoft.Extensions.Configuration;
using RalroRen.Web.Forms;
using RalroRen.Web.Schema;

namespace RalroRen.Tests.Database;

// A module's tables come from its config.xml: the planner turns them into a CREATE TABLE for a
// missing table and into ADD COLUMN / CREATE INDEX for one that exists, never changing a type.
public sealed class XmlSchemaPlanTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own module folder under the temp directory, deleted in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"schema-{Guid.NewGuid():N}");
    private readonly FormCatalog _catalog;

    public XmlSchemaPlanTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "05_zlecenia"));
        // One table per case: an indexed long varchar, a label, a category whose child fields
        // become columns, a decimal with a default, and an image. The remaining tables are a
        // virtual one, one conditional on another table, and a cloud-only one.
        File.WriteAllText(Path.Combine(_root, "05_zlecenia", "config.xml"), """
            <config><tables>
              <table name="dk_zlecenia" caption="Zlecenia">
                <field name="symbol" type="varchar" size="300" createindex="true"/>
                <field name="opis" type="label"/>
                <field type="category"><field name="id_firmy" type="int"/><field name="uwagi" type="text"/></field>
                <field name="cena" type="decimal(10,2)" default="1.50"/>
                <field name="zdjecie" type="image" mtype="image"/>
              </table>
              <table name="dk_robocza" maintable="virtual"/>
              <table name="dk_zlecenia_pr" iftableexists="dk_zlecenia"><field name="id_zlecenia" type="int"/></table>
              <table name="dk_chmura" ifcloud="1"><field name="nazwa" type="varchar" size="50"/></table>
            </tables></config>
            """);
        // The catalog reads modules from MergedModulesPath, here the temp folder.
        _catalog = new FormCatalog(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["MergedModulesPath"] = _root }).Build());
    }

    public void Dispose()
    {
        _catalog.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The tables passed in describe the existing database; none means an empty database. The
    /// target database is "firma".
    /// </summary>
    private SchemaPlan Plan(params SchemaExistingTable[] tables) =>
        XmlSchemaPlanner.BuildPlan(new XmlSchemaPlanner(_catalog).Load("05_zlecenia"), new SchemaSnapshot(tables), "firma");

    [Fact]
    public void MissingTablesAreCreatedWithKeysTechnicalColumnsAndIndexes()
    {
        var plan = Plan();

        // The child table's condition sees the parent table created earlier in the same plan.
        Assert.Equal([("create_table", "dk_zlecenia"), ("create_table", "dk_zlecenia_pr")], plan.Changes.Select(change => (change.Kind, change.Table)));
        var sql = plan.Changes[0].Sql!;
        // Every created table starts with its key id and the technical add_id_users column, before
        // the config's own fields.
        Assert.StartsWith("CREATE TABLE `dk_zlecenia` (`id` INT NOT NULL AUTO_INCREMENT, `add_id_users` INT NULL DEFAULT 0,", sql);
        // The declared decimal(10,2) is widened to DECIMAL(17,6); the default is kept as written.
        Assert.Contains("`cena` DECIMAL(17,6) NULL DEFAULT 1.50", sql);
        Assert.Contains("`inrdok` INT NULL DEFAULT 0", sql);
        // An image field becomes a LONGBLOB plus a paired _modyf DATETIME column.
        Assert.Contains("`zdjecie` LONGBLOB NULL, `zdjecie_modyf` DATETIME NULL", sql);
        Assert.Contains("`id_firmy` INT NULL DEFAULT 0", sql);
        Assert.Contains("PRIMARY KEY (`id`)", sql);
        // The varchar(300) column is indexed on its first 191 characters only.
        Assert.Contains("(`symbol`(191))", sql);
        // A label field gets no column.
        Assert.DoesNotContain("opis", sql);
        // The category's text field becomes a column but gets no index.
        Assert.DoesNotContain("(`uwagi`)", sql);
        Assert.Contains(plan.Issues, issue => issue.Code == "virtual_tables_skipped");
        // A cloud-only table (ifcloud="1", as "true") is not made on this database.
        Assert.Contains(plan.Issues, issue => issue.Code == "table_condition_false" && issue.Table == "dk_chmura");
    }

    [Fact]
    public void AnExistingTableGetsOnlyWhatItLacks()
    {
        // The existing table's name is given in upper case and still matches dk_zlecenia.
        var plan = Plan(new SchemaExistingTable("DK_ZLECENIA", "BASE TABLE",
            [new("id", "int(11)", "int", false, null, "auto_increment"), new("symbol", "varchar(100)", "varchar", true, null, "")],
            [new("PRIMARY", ["id"], true), new("symbol_idx", ["symbol"], false)]));

        Assert.DoesNotContain(plan.Changes, change => change.Kind == "create_table" && change.Table == "dk_zlecenia");
        Assert.Contains(plan.Changes, change => change.Sql == "ALTER TABLE `dk_zlecenia` ADD COLUMN `cena` DECIMAL(17,6) NULL DEFAULT 1.50");
        // Columns already present are never added again, even when their type differs.
        Assert.DoesNotContain(plan.Changes, change => change.Column is "id" or "symbol");
        // A missing index is still planned on an existing table.
        Assert.Contains(plan.Changes, change => change.Kind == "add_index" && change.Column == "id_firmy");
        // symbol is varchar(100) here but 300 in the config. This is reported as one issue, not
        // altered.
        var conflict = Assert.Single(plan.Issues, issue => issue.Code == "existing_type_conflict");
        Assert.Equal("symbol", conflict.Column);
    }
}
